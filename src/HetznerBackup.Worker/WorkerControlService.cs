/*
 * Implements the worker's gRPC control calls. Each override checks its request, turns text ids
 * into Guids through ParseId, reads or writes the connection, job, run and credential stores, and
 * maps domain objects to contract messages through ContractMapper. A saved job is followed by a
 * runtime tick and a jobs-changed event, so next-due times and subscribers see the change.
 * Browsing and listing calls catch failures and return them in the reply's Error text, while
 * create, save, adopt and restore calls let RpcException statuses reach the caller. A restore runs
 * detached from its call, and its outcome reaches clients only as a notification on the stream
 * that StreamEvents relays.
 */
using System.Text;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using HetznerBackup.Contracts.Ipc;
using HetznerBackup.Contracts.V1;
using HetznerBackup.Core;
using HetznerBackup.Core.Connections;
using HetznerBackup.Core.Jobs;
using HetznerBackup.Core.Protocols;
using HetznerBackup.Core.Rclone;
using HetznerBackup.Core.Remote;
using HetznerBackup.Core.Scheduling;
using HetznerBackup.Core.Security;
using HetznerBackup.Core.Updates;
using HetznerBackup.Worker.Ipc;
using AuthMethod = HetznerBackup.Contracts.V1.AuthMethod;

namespace HetznerBackup.Worker;

/// <summary>The worker's side of <see cref="WorkerControl"/>: every call the app makes lands here.</summary>
public sealed class WorkerControlService : WorkerControl.WorkerControlBase
{
    /// <summary>
    /// Reported by Ping next to the build version and machine name.
    /// </summary>
    private const int ProtocolVersion = 1;
    /// <summary>
    /// Sent back only when CreateConnection generated a key pair; password connections get an empty
    /// string instead.
    /// </summary>
    private const string KeyUploadDocsUrl = "https://docs.hetzner.com/storage/storage-box/backup-space-ssh-keys/";

    private readonly WorkerRuntime _runtime;
    private readonly WorkerEventHub _events;
    private readonly IConnectionRepository _connections;
    private readonly ICredentialStore _credentials;
    private readonly ICredentialStoreDescriptor _credentialStoreDescriptor;
    private readonly IProtocolDetector _detector;
    private readonly IJobRepository _jobs;
    private readonly IJobRunRepository _runs;
    private readonly IRcloneClientProvider _rclone;
    private readonly ArchiveStore _archives;
    private readonly JobScheduler _scheduler;
    /// <summary>
    /// The settings file is read fresh by every GetSettings and rewritten by SetPaused; no copy of
    /// it is kept in memory here.
    /// </summary>
    private readonly string _settingsPath;
    /// <summary>
    /// Scopes the restore lock taken by Restore and the data directory reported by GetSettings.
    /// </summary>
    private readonly IpcScope _scope;

    /// <summary>
    /// Only stores the injected services; every call then works from whatever the stores hold when
    /// it runs.
    /// </summary>
    public WorkerControlService(
        WorkerRuntime runtime, WorkerEventHub events, IConnectionRepository connections, ICredentialStore credentials,
        ICredentialStoreDescriptor credentialStoreDescriptor, IProtocolDetector detector, IJobRepository jobs, IJobRunRepository runs,
        IRcloneClientProvider rclone, ArchiveStore archives, JobScheduler scheduler, string settingsPath, IpcScope scope)
    {
        _runtime = runtime;
        _events = events;
        _connections = connections;
        _credentials = credentials;
        _credentialStoreDescriptor = credentialStoreDescriptor;
        _detector = detector;
        _jobs = jobs;
        _runs = runs;
        _rclone = rclone;
        _archives = archives;
        _scheduler = scheduler;
        _settingsPath = settingsPath;
        _scope = scope;
    }

    /// <summary>
    /// Answers straight from runtime and build information without touching any store.
    /// </summary>
    public override Task<PingReply> Ping(PingRequest request, ServerCallContext context) => Task.FromResult(new PingReply
    {
        ProtocolVersion = ProtocolVersion,
        WorkerVersion = BuildInfo.Version,
        MachineName = Environment.MachineName,
        State = _runtime.State,
        StartedAt = _runtime.StartedAt,
    });

    // ---- Connections -------------------------------------------------------

    public override async Task<ListConnectionsReply> ListConnections(Empty request, ServerCallContext context)
    {
        var reply = new ListConnectionsReply();
        // Connections come back in whatever order ListAsync yields, each mapped by
        // ContractMapper.ToInfo.
        reply.Connections.AddRange((await _connections.ListAsync(context.CancellationToken)).Select(ContractMapper.ToInfo));
        return reply;
    }

    public override async Task<CreateConnectionReply> CreateConnection(CreateConnectionRequest request, ServerCallContext context)
    {
        // Whitespace-only values count as missing, and nothing has been stored or generated when
        // this throws.
        if (string.IsNullOrWhiteSpace(request.Name) || string.IsNullOrWhiteSpace(request.Username))
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, "A connection needs a name and a username."));
        }
        // Names are unique: a name already in use returns AlreadyExists before any key is
        // generated or secret is stored.
        if (await _connections.FindByNameAsync(request.Name, context.CancellationToken) is not null)
        {
            throw new RpcException(new Status(StatusCode.AlreadyExists, $"A connection named \"{request.Name}\" already exists."));
        }

        var protocol = ContractMapper.ToDomain(request.Protocol);
        var useKey = request.AuthMethod == AuthMethod.SshKey;
        // Key auth gets a freshly generated pair whose comment carries this machine's name; the
        // request's password is then ignored.
        var key = useKey ? SshKeyPair.Generate($"hetznerbackup@{Environment.MachineName}") : null;
        // One secret is kept per connection: the private key PEM for key auth, otherwise the
        // password. An empty password leaves CredentialReference null and stores nothing.
        var secret = key?.PrivateKeyPem ?? request.Password;
        // The host is always derived from the username. A port of 0 or less falls back to the
        // first catalog entry for the chosen protocol, and First throws if no entry has it. An
        // empty fingerprint is saved as null.
        var connection = new StoredConnection
        {
            Name = request.Name,
            Host = StorageBoxHost.For(request.Username),
            Username = request.Username,
            Protocol = protocol,
            Port = request.Port > 0 ? request.Port : ProtocolCatalog.ByPreference.First(t => t.Protocol == protocol).Port,
            AuthMethod = useKey ? StorageBoxAuthMethod.SshKey : StorageBoxAuthMethod.Password,
            HostKeyFingerprint = string.IsNullOrEmpty(request.HostKeyFingerprint) ? null : request.HostKeyFingerprint,
            CredentialReference = string.IsNullOrEmpty(secret)
                ? null
                : await _credentials.StoreAsync(request.Name, Encoding.UTF8.GetBytes(secret), context.CancellationToken),
        };
        // The secret was stored first, so the record is added already carrying its credential
        // reference.
        await _connections.AddAsync(connection, context.CancellationToken);

        // Protobuf string fields cannot hold null, so the key fields and the docs link become
        // empty strings when no key was made.
        return new CreateConnectionReply
        {
            Connection = ContractMapper.ToInfo(connection),
            PublicKeyLine = key?.PublicKeyLine ?? "",
            PublicKeyFingerprint = key?.Fingerprint ?? "",
            KeyUploadDocsUrl = key is null ? "" : KeyUploadDocsUrl,
        };
    }

    public override async Task<Empty> DeleteConnection(IdRequest request, ServerCallContext context)
    {
        // An unknown id gives null here, so no credential is deleted, but the record delete below
        // still runs for that id.
        var connection = await _connections.GetAsync(ParseId(request.Id), context.CancellationToken);
        // The stored secret is removed before the connection record that points at it.
        if (connection?.CredentialReference is { } reference)
        {
            await _credentials.DeleteAsync(reference, context.CancellationToken);
        }
        await _connections.DeleteAsync(ParseId(request.Id), context.CancellationToken);
        return new Empty();
    }

    /// <summary>Probes with the request's account, or with a saved connection's secret and host key when one is named.</summary>
    public override async Task<ProbeProtocolsReply> ProbeProtocols(ProbeProtocolsRequest request, ServerCallContext context)
    {
        StorageBoxCredentials credentials;
        // A named saved connection wins; the request's username and password are then not used at
        // all.
        if (!string.IsNullOrEmpty(request.ConnectionId))
        {
            var connection = await RequireConnectionAsync(request.ConnectionId, context.CancellationToken);
            // Stored bytes are decoded as UTF-8, the same encoding CreateConnection used when
            // storing them.
            var secret = connection.CredentialReference is { } reference
                ? Encoding.UTF8.GetString(await _credentials.RetrieveAsync(reference, context.CancellationToken))
                : null;
            // The single stored secret goes to PrivateKey or to Password according to the saved
            // auth method, never to both.
            var isKey = connection.AuthMethod == StorageBoxAuthMethod.SshKey;
            credentials = new StorageBoxCredentials
            {
                Host = connection.Host,
                Username = connection.Username,
                Password = isKey ? null : secret,
                PrivateKey = isKey ? secret : null,
                ExpectedHostKeyFingerprint = connection.HostKeyFingerprint,
            };
        }
        else
        {
            // An unsaved account is probed with password auth and no expected host key
            // fingerprint.
            credentials = new StorageBoxCredentials
            {
                Host = StorageBoxHost.For(request.Username),
                Username = request.Username,
                Password = request.Password,
            };
        }

        var report = await _detector.DetectAsync(credentials, context.CancellationToken);
        // RecommendedIndex is copied unchanged and Results keep the report's order, so an index
        // into the report's results still matches the reply's list.
        var reply = new ProbeProtocolsReply { Headline = report.Headline, RecommendedIndex = report.RecommendedIndex };
        reply.Results.AddRange(report.Results.Select(ContractMapper.ToInfo));
        return reply;
    }

    // ---- Jobs and runs -----------------------------------------------------

    public override async Task<ListJobsReply> ListJobs(Empty request, ServerCallContext context)
    {
        var reply = new ListJobsReply();
        // Jobs are mapped one after another; each one costs a connection lookup, two run queries
        // and two scheduler lookups.
        foreach (var job in await _jobs.ListAsync(context.CancellationToken))
        {
            reply.Jobs.Add(await ToInfoAsync(job, context.CancellationToken));
        }
        return reply;
    }

    /// <summary>Saves a new job, or the named one over itself; a scheduler pass then works out its next run.</summary>
    public override async Task<JobInfo> SaveJob(SaveJobRequest request, ServerCallContext context)
    {
        // An empty id means a new job. An id that does not parse throws InvalidArgument, and an id
        // with no stored job leaves existing null, so the job is added.
        var existing = string.IsNullOrEmpty(request.Id) ? null : await _jobs.GetAsync(ParseId(request.Id), context.CancellationToken);
        // Only the NotFound check matters here; the connection itself is not used.
        await RequireConnectionAsync(request.ConnectionId, context.CancellationToken);
        var job = ContractMapper.ToDomain(request, existing);
        if (existing is null)
        {
            await _jobs.AddAsync(job, context.CancellationToken);
        }
        else
        {
            await _jobs.UpdateAsync(job, context.CancellationToken);
        }

        // The tick comes before ToInfoAsync so that NextDueFor already reflects the saved
        // schedule, and before the event so subscribers refetch after it.
        await _runtime.TickAsync();
        _events.PublishJobsChanged();
        return await ToInfoAsync(job, context.CancellationToken);
    }

    public override async Task<Empty> DeleteJob(IdRequest request, ServerCallContext context)
    {
        // Any run of the job is cancelled before its record is removed.
        _scheduler.Cancel(ParseId(request.Id));
        await _jobs.DeleteAsync(ParseId(request.Id), context.CancellationToken);
        _events.PublishJobsChanged();
        return new Empty();
    }

    public override async Task<RunJobNowReply> RunJobNow(RunJobNowRequest request, ServerCallContext context)
    {
        var id = ParseId(request.Id);
        // A missing job, an already running job and busy slots are all answered in Reason with
        // Started false rather than as an error status.
        if (await _jobs.GetAsync(id, context.CancellationToken) is null)
        {
            return new RunJobNowReply { Reason = "That job no longer exists." };
        }
        if (_scheduler.RunningJobs.Contains(id))
        {
            return new RunJobNowReply { Reason = "It is already running." };
        }

        var options = new JobExecutionOptions { DryRun = request.DryRun, ConfirmSourceShrink = request.ConfirmSourceShrink };
        // The call's token is not passed on, so the end of this call does not reach RunNowAsync; a
        // false result is reported as every slot being busy.
        return await _scheduler.RunNowAsync(id, options, CancellationToken.None)
            ? new RunJobNowReply { Started = true }
            : new RunJobNowReply { Reason = "Every backup slot is busy; try again once a running backup has finished." };
    }

    public override Task<Empty> CancelJob(IdRequest request, ServerCallContext context)
    {
        // Returns without waiting for the run to stop.
        _scheduler.Cancel(ParseId(request.Id));
        return Task.FromResult(new Empty());
    }

    public override async Task<ListRunsReply> ListRuns(ListRunsRequest request, ServerCallContext context)
    {
        var reply = new ListRunsReply();
        // A limit of 0 or less means the 50 most recent runs.
        var runs = await _runs.ListForJobAsync(ParseId(request.JobId), request.Limit > 0 ? request.Limit : 50, context.CancellationToken);
        reply.Runs.AddRange(runs.Select(ContractMapper.ToInfo));
        return reply;
    }

    /// <summary>What lies at a path of a saved connection; a failure comes back in the reply's Error.</summary>
    public override async Task<BrowseRemoteReply> BrowseRemote(BrowseRemoteRequest request, ServerCallContext context)
    {
        // ParseId and the connection lookup are inside the try, so a bad or unknown id also comes
        // back as Error text; only cancellation escapes.
        var reply = new BrowseRemoteReply();
        try
        {
            var connection = await RequireConnectionAsync(request.ConnectionId, context.CancellationToken);
            var client = await _rclone.GetClientAsync(connection, context.CancellationToken);
            // The requested path is passed as the parent so each entry's path is given from the
            // listing's root.
            reply.Entries.AddRange((await client.ListAsync(request.Path, cancellationToken: context.CancellationToken))
                .Select(entry => ToEntry(entry, request.Path)));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            reply.Error = Describe(exception);
        }
        return reply;
    }

    // ---- Archives and restore ----------------------------------------------

    /// <summary>The archive folders on the Storage Box, and which of them retention would delete once adopted.</summary>
    public override async Task<ArchiveInventoryReply> GetArchiveInventory(ArchiveInventoryRequest request, ServerCallContext context)
    {
        var reply = new ArchiveInventoryReply();
        try
        {
            var job = await RequireJobAsync(request.JobId, context.CancellationToken);
            // Managed folders are those the job already owns; unclaimed ones sit in the remote
            // path without being claimed by the job.
            var inventory = await _archives.GetInventoryAsync(job, context.CancellationToken);
            reply.HasManifest = inventory.HasManifest;
            reply.ManagedCount = inventory.Managed.Count;
            reply.UnclaimedFolders.AddRange(inventory.Unclaimed.Select(f => f.Name));
            // Name set used to keep only unclaimed folders out of the retention result below.
            var unclaimed = inventory.Unclaimed.Select(f => f.Name).ToHashSet();
            // Retention runs over managed and unclaimed folders together at the current UTC time,
            // as if all were adopted, then only unclaimed names are listed. Example: managed A and
            // B, unclaimed C and D; if retention picks B and C, WouldDelete is just C.
            reply.WouldDelete.AddRange(job.ArchiveRetention
                .SelectForDeletion([.. inventory.Managed, .. inventory.Unclaimed], DateTimeOffset.UtcNow)
                .Where(f => unclaimed.Contains(f.Name))
                .Select(f => f.Name));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            reply.Error = Describe(exception);
        }
        return reply;
    }

    public override async Task<AdoptArchivesReply> AdoptArchives(AdoptArchivesRequest request, ServerCallContext context)
    {
        // Unlike the inventory call, a bad id or a failed adopt reaches the caller as an error
        // status.
        var job = await RequireJobAsync(request.JobId, context.CancellationToken);
        var adopted = await _archives.AdoptAsync(job, context.CancellationToken);
        return new AdoptArchivesReply
        {
            Adopted = adopted,
            Message = adopted == 0
                ? "There were no backup folders to adopt."
                : $"Adopted {adopted} backup folder(s). The job's retention policy applies to them from its next run.",
        };
    }

    /// <summary>The live copy and each archive folder, newest first.</summary>
    public override async Task<ListRestorePointsReply> ListRestorePoints(IdRequest request, ServerCallContext context)
    {
        var reply = new ListRestorePointsReply();
        try
        {
            // Points come back in the order ListRestorePointsAsync returns them; each is copied
            // field by field into the reply.
            var job = await RequireJobAsync(request.Id, context.CancellationToken);
            reply.Points.AddRange((await _archives.ListRestorePointsAsync(job, context.CancellationToken)).Select(point => new RestorePointInfo
            {
                RemotePath = point.RemotePath,
                TakenAt = Timestamp.FromDateTimeOffset(point.TakenAt),
                Files = point.Files,
                Bytes = point.Bytes,
                IsLiveCopy = point.IsLiveCopy,
                Label = point.Label,
            }));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            reply.Error = Describe(exception);
        }
        return reply;
    }

    public override async Task<BrowseRemoteReply> BrowseRestorePoint(BrowseRestorePointRequest request, ServerCallContext context)
    {
        var reply = new BrowseRemoteReply();
        try
        {
            var job = await RequireJobAsync(request.JobId, context.CancellationToken);
            // RelativePath is the parent, so entry paths are relative to the restore point's root.
            reply.Entries.AddRange((await _archives.BrowseAsync(job, request.RestorePointPath, request.RelativePath, context.CancellationToken))
                .Select(entry => ToEntry(entry, request.RelativePath)));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            reply.Error = Describe(exception);
        }
        return reply;
    }

    /// <summary>Starts the copy and answers at once; a notification tells how it ended.</summary>
    public override async Task<RestoreReply> Restore(RestoreRequest request, ServerCallContext context)
    {
        // The job is looked up first, so an unknown job fails with NotFound even when no
        // destination was given.
        var job = await RequireJobAsync(request.JobId, context.CancellationToken);
        if (string.IsNullOrWhiteSpace(request.DestinationDirectory))
        {
            // An empty destination answers with Started false and a message; nothing runs.
            return new RestoreReply { Message = "Choose a folder to restore into." };
        }

        // Copied before the detached task starts; an empty list restores the whole point, as the
        // reply message below says.
        var paths = request.RelativePaths.ToList();
        // The task is not awaited and receives no cancellation token, so it outlives this call;
        // its result goes out only as the notification below.
        _ = Task.Run(async () =>
        {
            var notification = new NotificationInfo { JobId = job.Id.ToString("d") };
            try
            {
                // The lock is held just for the copy and released before the notification is sent;
                // a failure to acquire it lands in the catch like any other failure.
                using (RunLock.Acquire($"restore of \"{job.Name}\"", _scope))
                {
                    await _archives.RestoreAsync(job, request.RestorePointPath, paths, request.DestinationDirectory);
                }
                notification.Severity = NotificationSeverity.Info;
                notification.Title = $"{job.Name}: restore finished";
                notification.Body = $"The files are in {request.DestinationDirectory}.";
            }
            catch (Exception exception)
            {
                // Every exception, cancellation included, is logged and turned into an error
                // notification.
                Serilog.Log.Error(exception, "Restore of {Job} failed", job.Name);
                notification.Severity = NotificationSeverity.Error;
                notification.Title = $"{job.Name}: restore failed";
                notification.Body = Describe(exception);
            }
            // Published on both paths, so each restore ends in exactly one notification.
            _events.Publish(new WorkerEvent { Kind = WorkerEventKind.Notification, Notification = notification });
        });

        return new RestoreReply
        {
            Started = true,
            Message = paths.Count == 0
                ? $"Restoring the whole backup into {request.DestinationDirectory}…"
                : $"Restoring {paths.Count} item(s) into {request.DestinationDirectory}…",
        };
    }

    // ---- Settings and events -----------------------------------------------

    public override async Task<SettingsInfo> GetSettings(Empty request, ServerCallContext context)
    {
        // Read from disk on every call, so edits made through SetPaused show up at once.
        var settings = WorkerSettings.Load(_settingsPath);
        var reply = new SettingsInfo
        {
            Paused = _scheduler.IsPaused,
            MaxConcurrentJobs = settings.MaxConcurrentJobs,
            BandwidthLimitBytesPerSecond = settings.BandwidthLimitBytesPerSecond,
            DataDirectory = AppPaths.DataDirectory(_scope),
            LogDirectory = AppPaths.LogDirectory(),
            CredentialStoreName = _credentialStoreDescriptor.Name,
            RcloneVersion = await RcloneRcClient.GetVersionAsync(context.CancellationToken),
            WorkerVersion = BuildInfo.Version,
        };

        // LoadOrCreate may create an identity, so even an unenrolled install reports an install
        // id.
        var identity = AgentIdentity.LoadOrCreate();
        reply.Managed = identity.IsEnrolled;
        reply.ManagementSummary = identity.IsEnrolled
            ? $"Managed as {identity.InstallId}"
            : $"Not enrolled (install {identity.InstallId})";
        // Absent server or customer values become empty strings for the protobuf fields.
        reply.ManagementServer = identity.EffectiveServerUrl ?? "";
        reply.ManagementCustomer = identity.CustomerName ?? "";

        return reply;
    }

    public override Task<Empty> SetPaused(SetPausedRequest request, ServerCallContext context)
    {
        // The live scheduler flag changes first; the file is then rewritten with only Paused
        // replaced and every other setting kept.
        _scheduler.IsPaused = request.Paused;
        (WorkerSettings.Load(_settingsPath) with { Paused = request.Paused }).Save(_settingsPath);
        return Task.FromResult(new Empty());
    }

    public override async Task StreamEvents(Empty request, IServerStreamWriter<WorkerEvent> responseStream, ServerCallContext context)
    {
        try
        {
            // The loop ends when the client's token is cancelled; the resulting
            // OperationCanceledException is swallowed so the call finishes normally.
            await foreach (var workerEvent in _events.SubscribeAsync(context.CancellationToken))
            {
                await responseStream.WriteAsync(workerEvent, context.CancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // The client went away.
        }
    }

    // ---- Helpers -------------------------------------------------------------

    private async Task<JobInfo> ToInfoAsync(BackupJob job, CancellationToken cancellationToken)
    {
        // A job whose connection was deleted still lists, under a placeholder connection name.
        var connection = await _connections.GetAsync(job.ConnectionId, cancellationToken);
        // The last success time is its FinishedAt, or StartedAt when no finish time was recorded.
        var lastSuccessful = await _runs.LastSuccessfulAsync(job.Id, cancellationToken);
        return ContractMapper.ToInfo(
            job,
            connection?.Name ?? "(deleted connection)",
            await _runs.LastAsync(job.Id, cancellationToken),
            lastSuccessful?.FinishedAt ?? lastSuccessful?.StartedAt,
            _scheduler.NextDueFor(job.Id),
            _scheduler.RunningJobs.Contains(job.Id));
    }

    /// <summary>An entry of a listing under <paramref name="parent"/>, its path from the listing's root.</summary>
    private static BrowseRemoteEntry ToEntry(RemoteEntry entry, string parent) => new()
    {
        Name = entry.Name,
        Path = string.IsNullOrEmpty(parent) ? entry.Path : $"{parent.TrimEnd('/')}/{entry.Path}",
        IsDirectory = entry.IsDirectory,
        SizeBytes = entry.Size,
        ModifiedAt = Timestamp.FromDateTimeOffset(entry.ModifiedAt),
    };

    /// <summary>
    /// Any text that Guid.TryParse rejects, the empty string included, becomes an InvalidArgument
    /// status quoting the input.
    /// </summary>
    private static Guid ParseId(string id) => Guid.TryParse(id, out var parsed)
        ? parsed
        : throw new RpcException(new Status(StatusCode.InvalidArgument, $"\"{id}\" is not an id."));

    /// <summary>
    /// Missing jobs become NotFound with the same wording RunJobNow uses in its Reason.
    /// </summary>
    private async Task<BackupJob> RequireJobAsync(string id, CancellationToken cancellationToken) =>
        await _jobs.GetAsync(ParseId(id), cancellationToken)
        ?? throw new RpcException(new Status(StatusCode.NotFound, "That job no longer exists."));

    /// <summary>
    /// For an RpcException only the status detail is returned, so the user sees the short sentence
    /// without the status code wrapped around it.
    /// </summary>
    private static string Describe(Exception exception) => exception is RpcException rpc ? rpc.Status.Detail : exception.Message;

    /// <summary>
    /// Missing connections become NotFound; both a bad id and a missing record are reported by this
    /// one call.
    /// </summary>
    private async Task<StoredConnection> RequireConnectionAsync(string id, CancellationToken cancellationToken) =>
        await _connections.GetAsync(ParseId(id), cancellationToken)
        ?? throw new RpcException(new Status(StatusCode.NotFound, "That connection no longer exists."));
}
