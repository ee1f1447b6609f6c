using Google.Protobuf.WellKnownTypes;
using HetznerBackup.Contracts.V1;

namespace HetznerBackup.Tests.Worker;

/// <summary>Jobs saved, run, previewed, guarded and cancelled through the worker, against the stand-in over SFTP.</summary>
[Collection(WorkerCollection.Name)]
public sealed class WorkerJobTests(WorkerFixture worker)
{
    private WorkerControl.WorkerControlClient Client => worker.Client;

    [Fact]
    public async Task A_job_is_listed_runs_archives_old_versions_and_previews_without_change()
    {
        var (job, source, remote) = await SaveJobAsync(r => { r.KeepDeletedFiles = true; r.MaxDeletePercent = 50; }, files: 8);
        var listed = (await Client.ListJobsAsync(new Empty(), WorkerFixture.Call)).Jobs.Single(j => j.Id == job.Id);
        Assert.NotNull(listed.NextRunAt);

        var first = await RunAsync(job.Id);
        Assert.Equal((JobRunStatus.Success, 8L, 8L), (first.Status, first.FilesTransferred, first.SourceFileCount));
        Assert.Equal("content 0", File.ReadAllText(Path.Combine(remote, "file0.txt")));

        File.WriteAllText(Path.Combine(source, "file0.txt"), "content 0, second version");
        File.Delete(Path.Combine(source, "file1.txt"));
        var second = await RunAsync(job.Id);
        Assert.Equal((JobRunStatus.Success, 1L, 1L), (second.Status, second.FilesTransferred, second.FilesDeleted));
        var archived = Path.Combine(remote, ".archive", second.ArchiveFolder);
        Assert.Equal("content 0", File.ReadAllText(Path.Combine(archived, "file0.txt")));
        Assert.True(File.Exists(Path.Combine(archived, "file1.txt")));
        Assert.False(File.Exists(Path.Combine(remote, "file1.txt")));

        File.Delete(Path.Combine(source, "file2.txt"));
        File.WriteAllText(Path.Combine(source, "new.txt"), "new");
        var preview = await RunAsync(job.Id, dryRun: true);
        Assert.Equal((JobRunStatus.Success, 1L, 1L), (preview.Status, preview.FilesTransferred, preview.FilesDeleted));
        Assert.True(File.Exists(Path.Combine(remote, "file2.txt")));
        Assert.False(File.Exists(Path.Combine(remote, "new.txt")));

        var runs = await Client.ListRunsAsync(new ListRunsRequest { JobId = job.Id }, WorkerFixture.Call);
        Assert.Equal([preview.Id, second.Id, first.Id], runs.Runs.Select(r => r.Id));
    }

    [Fact]
    public async Task Guards_stop_a_mass_deletion_and_an_emptied_source_until_confirmed()
    {
        var (job, source, remote) = await SaveJobAsync(r => { r.MaxDeletePercent = 10; r.SourceShrinkThresholdPercent = 90; }, files: 10);
        await RunAsync(job.Id);

        foreach (var file in Directory.GetFiles(source).Take(5))
        {
            File.Delete(file);
        }
        var tooMany = await RunAsync(job.Id);
        Assert.Equal(JobRunStatus.DeletionThresholdExceeded, tooMany.Status);
        Assert.True(tooMany.BlockedByGuard);

        foreach (var file in Directory.GetFiles(source))
        {
            File.Delete(file);
        }
        var emptied = await RunAsync(job.Id);
        Assert.Equal((JobRunStatus.SourceCheckFailed, true), (emptied.Status, emptied.BlockedByGuard));
        Assert.Equal(9, Directory.GetFiles(remote).Length);

        await Client.SaveJobAsync(Request(job, r => r.MaxDeletePercent = 100), WorkerFixture.Call);
        var confirmed = await RunAsync(job.Id, confirmShrink: true);
        Assert.Equal(JobRunStatus.Success, confirmed.Status);
        Assert.Empty(Directory.GetFiles(remote));
    }

    [Fact]
    public async Task A_running_job_can_be_cancelled_and_its_events_arrive_on_the_stream()
    {
        var (job, source, _) = await SaveJobAsync(r => r.BandwidthLimitKbps = 64, files: 0);
        File.WriteAllBytes(Path.Combine(source, "big.bin"), new byte[2 * 1024 * 1024]);
        using var stream = Client.StreamEvents(new Empty());
        using var listening = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var events = new List<WorkerEvent>();
        // Saving again publishes JobsChanged; once that arrives, the subscription is in place.
        await Client.SaveJobAsync(Request(job, _ => { }), WorkerFixture.Call);
        while (await stream.ResponseStream.MoveNext(listening.Token) && stream.ResponseStream.Current.Kind != WorkerEventKind.JobsChanged)
        {
        }

        Assert.True((await Client.RunJobNowAsync(new RunJobNowRequest { Id = job.Id }, WorkerFixture.Call)).Started);
        var again = await Client.RunJobNowAsync(new RunJobNowRequest { Id = job.Id }, WorkerFixture.Call);
        Assert.False(again.Started);
        Assert.NotEmpty(again.Reason);

        while (await stream.ResponseStream.MoveNext(listening.Token))
        {
            var next = stream.ResponseStream.Current;
            if (next.Run?.JobId != job.Id && next.Progress?.JobId != job.Id)
            {
                continue;
            }
            events.Add(next);
            if (next.Kind == WorkerEventKind.Progress && next.Progress!.BytesTransferred > 0)
            {
                await Client.CancelJobAsync(new IdRequest { Id = job.Id }, WorkerFixture.Call);
            }
            if (next.Kind == WorkerEventKind.RunFinished)
            {
                break;
            }
        }

        Assert.Equal(WorkerEventKind.RunStarted, events[0].Kind);
        Assert.Contains(events, e => e.Kind == WorkerEventKind.Progress);
        Assert.Equal(JobRunStatus.Cancelled, events[^1].Run!.Status);
    }

    private static SaveJobRequest Request(JobInfo job, Action<SaveJobRequest> change)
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
    internal async Task<(JobInfo Job, string Source, string Remote)> SaveJobAsync(Action<SaveJobRequest> change, int files, JobMode mode = JobMode.Mirror)
    {
        var name = $"t-{Guid.NewGuid():N}";
        var connection = await worker.CreateConnectionAsync(name);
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
        var job = await Client.SaveJobAsync(request, WorkerFixture.Call);
        var live = mode == JobMode.Versioned ? $"jobs/{name}/current" : $"jobs/{name}";
        return (job, source, Path.Combine(WorkerFixture.StorageBoxRoot, live));
    }

    /// <summary>Starts the job and waits for the run it started to end.</summary>
    internal async Task<JobRunInfo> RunAsync(string jobId, bool dryRun = false, bool confirmShrink = false)
    {
        var before = (await Client.ListRunsAsync(new ListRunsRequest { JobId = jobId }, WorkerFixture.Call)).Runs.Count;
        var reply = await Client.RunJobNowAsync(new RunJobNowRequest { Id = jobId, DryRun = dryRun, ConfirmSourceShrink = confirmShrink }, WorkerFixture.Call);
        Assert.True(reply.Started, reply.Reason);
        for (var attempt = 0; attempt < 300; attempt++)
        {
            var runs = (await Client.ListRunsAsync(new ListRunsRequest { JobId = jobId }, WorkerFixture.Call)).Runs;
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
}
