/*
 * Starts one worker process from its build output for the whole worker test collection, waits
 * until it leaves the Starting state, and exposes a gRPC client on its socket. It offers helpers
 * that the test classes chain together. SaveJobAsync creates a connection, a source folder and a
 * job. RunAsync starts a run and polls the run list until it ends. ListenAsync and WaitForAsync
 * subscribe to the event stream and find a matching event. DisposeAsync kills the worker's process
 * tree and removes its data directory.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using HetznerBackup.Contracts.Ipc;
using HetznerBackup.Contracts.V1;

namespace HetznerBackup.Tests.Worker;

/// <summary>
/// The worker program started as README says (its build output, with a data directory of its own and the
/// stand-in Storage Box as host), and a client on its socket. One per test run: the socket's place comes
/// from HETZNERBACKUP_DATA_DIR, which is process-wide.
/// </summary>
public sealed class WorkerFixture : IAsyncLifetime
{
    /// <summary>
    /// Account name and password accepted by the local Storage Box service.
    /// </summary>
    public const string User = "hbuser";
    public const string Password = "s3cret";

    /// <summary>Where the stand-in Storage Box (stubs/storagebox/start.sh) keeps the account's files.</summary>
    public const string StorageBoxRoot = "/tmp/hb-storagebox/data";

    private Process? _process;

    public WorkerFixture()
    {
        // The DataDirectory initializer runs before this body, so the variable already names the
        // new directory when the channel is created.
        Environment.SetEnvironmentVariable(IpcEndpoint.DataDirectoryVariable, DataDirectory);
        Client = new WorkerControl.WorkerControlClient(WorkerChannelFactory.Create());
    }

    public string DataDirectory { get; } = Directory.CreateTempSubdirectory("hb-worker-").FullName;

    public WorkerControl.WorkerControlClient Client { get; }

    /// <summary>
    /// Builds a new 60-second deadline on every access, counted from that moment.
    /// </summary>
    public static CallOptions Call => new(deadline: DateTime.UtcNow.AddSeconds(60));

    public static string WorkerAssembly
    {
        get
        {
            // The test output sits in bin/<configuration>/net10.0, so the parent folder's name
            // (for example Debug) is the configuration. Five levels up from there reach the
            // repository root.
            var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
            return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../..",
                "src/HetznerBackup.Worker/bin", configuration, "net10.0/HetznerBackup.Worker.dll"));
        }
    }

    public async Task InitializeAsync()
    {
        var start = new ProcessStartInfo("dotnet", [WorkerAssembly]) { RedirectStandardOutput = true };
        start.Environment[IpcEndpoint.DataDirectoryVariable] = DataDirectory;
        start.Environment["HETZNERBACKUP_STORAGEBOX_HOST"] = "localhost";
        _process = Process.Start(start)!;
        // Standard output is redirected and read asynchronously, so the worker never blocks on a
        // full pipe.
        _process.BeginOutputReadLine();

        // Polls ping with a 2-second deadline every 300 ms until the worker reports a state other
        // than Starting. RPC failures are ignored for the first 100 attempts, and after that they
        // propagate and fail the fixture.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var reply = await Client.PingAsync(new PingRequest(), deadline: DateTime.UtcNow.AddSeconds(2));
                if (reply.State != WorkerState.Starting)
                {
                    return;
                }
            }
            catch (RpcException) when (attempt < 100)
            {
            }
            await Task.Delay(300);
        }
    }

    public async Task<ConnectionInfo> CreateConnectionAsync(string name) =>
        (await Client.CreateConnectionAsync(new CreateConnectionRequest
        {
            Name = name, Username = User, Password = Password, Protocol = TransferProtocol.Sftp, Port = 23,
        }, Call)).Connection!;

    /// <summary>
    /// Copies a saved job's fields into a new save request and then applies the caller's change, so
    /// a resave alters only what the change sets.
    /// </summary>
    public static SaveJobRequest Request(JobInfo job, Action<SaveJobRequest> change)
    {
        var request = new SaveJobRequest
        {
            Id = job.Id, ConnectionId = job.ConnectionId, Name = job.Name, Enabled = true, SourcePath = job.SourcePath,
            RemotePath = job.RemotePath, Mode = job.Mode, CronExpression = job.CronExpression, KeepDeletedFiles = job.KeepDeletedFiles,
            MaxDeletePercent = job.MaxDeletePercent, SourceShrinkThresholdPercent = job.SourceShrinkThresholdPercent,
            BandwidthLimitKbps = job.BandwidthLimitKbps, RetentionMode = job.RetentionMode, RetentionValue = job.RetentionValue,
        };
        change(request);
        return request;
    }

    /// <summary>A job on a fresh connection, a source of <paramref name="files"/> small files, and where its live copy lands.</summary>
    public async Task<(JobInfo Job, string Source, string Remote)> SaveJobAsync(Action<SaveJobRequest> change, int files, JobMode mode = JobMode.Mirror)
    {
        // A unique name per job keeps connections, jobs and remote folders apart across tests that
        // share the worker.
        var name = $"t-{Guid.NewGuid():N}";
        var connection = await CreateConnectionAsync(name);
        var source = Directory.CreateTempSubdirectory("hb-source-").FullName;
        for (var i = 0; i < files; i++)
        {
            File.WriteAllText(Path.Combine(source, $"file{i}.txt"), $"content {i}");
        }

        var request = new SaveJobRequest
        {
            ConnectionId = connection.Id, Name = name, Enabled = true, SourcePath = source, RemotePath = $"jobs/{name}",
            Mode = mode, CronExpression = "0 3 * * *", MissedRunPolicy = MissedRunPolicy.SkipToNext,
        };
        change(request);
        var job = await Client.SaveJobAsync(request, Call);
        // Versioned jobs keep their live copy in a current subfolder of the remote path, and
        // mirror jobs use the remote path itself.
        var live = mode == JobMode.Versioned ? $"jobs/{name}/current" : $"jobs/{name}";
        return (job, source, Path.Combine(StorageBoxRoot, live));
    }

    /// <summary>Starts the job and waits for the run it started to end.</summary>
    public async Task<JobRunInfo> RunAsync(string jobId, bool dryRun = false, bool confirmShrink = false)
    {
        // A new run is recognised by the run count growing, with runs[0] taken as the newest.
        var before = (await Client.ListRunsAsync(new ListRunsRequest { JobId = jobId }, Call)).Runs.Count;
        var reply = await Client.RunJobNowAsync(new RunJobNowRequest { Id = jobId, DryRun = dryRun, ConfirmSourceShrink = confirmShrink }, Call);
        Assert.True(reply.Started, reply.Reason);
        // Polls every 200 ms for up to 60 seconds before giving up with a TimeoutException.
        for (var attempt = 0; attempt < 300; attempt++)
        {
            var runs = (await Client.ListRunsAsync(new ListRunsRequest { JobId = jobId }, Call)).Runs;
            if (runs.Count > before && runs[0].Status != JobRunStatus.Running)
            {
                // The scheduler frees the job's slot just after the run is recorded.
                await Task.Delay(200);
                return runs[0];
            }
            await Task.Delay(200);
        }
        throw new TimeoutException($"The run of {jobId} did not end.");
    }

    /// <summary>
    /// The worker's events from now on. Returns once the subscription is live: a subscription starts when the
    /// worker first reads for it, so the job is saved again until its JobsChanged shows on the stream.
    /// </summary>
    public async Task<ConcurrentQueue<WorkerEvent>> ListenAsync(JobInfo job, CancellationToken cancellationToken)
    {
        var events = new ConcurrentQueue<WorkerEvent>();
        var call = Client.StreamEvents(new Empty(), cancellationToken: cancellationToken);
        // Reads the stream in the background into a queue, and ends quietly when the call is
        // cancelled or fails.
        _ = Task.Run(async () =>
        {
            try
            {
                await foreach (var next in call.ResponseStream.ReadAllAsync(cancellationToken))
                {
                    events.Enqueue(next);
                }
            }
            catch (Exception exception) when (exception is RpcException or OperationCanceledException)
            {
            }
        });
        // Each resave should raise JobsChanged, and the first one seen proves the stream is
        // delivering events.
        while (!events.Any(e => e.Kind == WorkerEventKind.JobsChanged))
        {
            await Client.SaveJobAsync(Request(job, _ => { }), Call);
            await Task.Delay(200, cancellationToken);
        }
        return events;
    }

    /// <summary>
    /// Scans the whole queue, including events read before the call, and returns the first match.
    /// It checks every 200 ms for up to 60 seconds.
    /// </summary>
    public static async Task<WorkerEvent> WaitForAsync(ConcurrentQueue<WorkerEvent> events, Func<WorkerEvent, bool> match)
    {
        for (var attempt = 0; attempt < 300; attempt++)
        {
            if (events.FirstOrDefault(match) is { } found)
            {
                return found;
            }
            await Task.Delay(200);
        }
        throw new TimeoutException("The event did not come.");
    }

    public Task DisposeAsync()
    {
        // Kills the whole process tree and waits for it to exit before the data directory is
        // deleted.
        _process?.Kill(entireProcessTree: true);
        _process?.WaitForExit();
        Directory.Delete(DataDirectory, recursive: true);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Test classes marked with this collection share one WorkerFixture, and xUnit does not run them in
/// parallel with each other.
/// </summary>
[CollectionDefinition(Name)]
public sealed class WorkerCollection : ICollectionFixture<WorkerFixture>
{
    public const string Name = "worker";
}
