using Grpc.Core;
using Grpc.Net.Client;
using HetznerBackup.Contracts.Ipc;
using HetznerBackup.Contracts.V1;
using HetznerBackup.Core;
using Serilog;
using System.Runtime.CompilerServices;

namespace HetznerBackup.App.Services;

public enum WorkerConnectionState
{
    /// <summary>Connected to a service that speaks this window's protocol version.</summary>
    Connected,

    /// <summary>Still trying.</summary>
    Connecting,

    /// <summary>The service is there but speaks a different protocol version.</summary>
    Mismatch,

    /// <summary>No service of ours answered.</summary>
    NotRunning,

    /// <summary>The service could not be used: access refused, or a failed answer.</summary>
    Faulted,
}

/// <summary>What the UI shows about the worker.</summary>
public sealed record WorkerStatus(
    WorkerConnectionState State,
    string Headline,
    string Detail,
    PingReply? Reply = null);

/// <summary>
/// The client half of the Worker protocol, as the app sees it. The Worker is a system
/// service the user almost never watches: they open the app, want their backups to
/// show up, and close it again without ever having thought about either process. Every
/// call here therefore has to spell out "no worker" in plain language rather than
/// surfacing a raw gRPC status, and none of them may throw into the UI.
/// </summary>
public sealed class WorkerConnection : IDisposable
{
    private const int ExpectedProtocolVersion = 1;

    /// <summary>
    /// CallTimeout is the default for every call that passes no timeout to Options. Only PingAsync
    /// uses the shorter PingTimeout, and only the remote-storage calls use ProbeTimeout.
    /// </summary>
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Calls that make the Worker reach out to remote storage (probing, browsing,
    /// restoring) can take far longer than a plain round trip to the local Worker,
    /// which is what <see cref="CallTimeout"/> is sized for; they get this longer
    /// per-request deadline instead.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(60);

    private readonly GrpcChannel _channel;
    private readonly WorkerControl.WorkerControlClient _client;

    /// <summary>
    /// Endpoint is only a description and is used purely in user-facing messages. The channel
    /// itself comes from WorkerChannelFactory.
    /// </summary>
    public string Endpoint { get; } = IpcEndpoint.Describe();

    public WorkerConnection()
    {
        _channel = WorkerChannelFactory.Create();
        _client = new WorkerControl.WorkerControlClient(_channel);
    }

    /// <summary>
    /// A cheap, short-timeout round trip that turns the app's four possible situations
    /// into values the UI can render without catching anything itself.
    /// </summary>
    public async Task<WorkerStatus> PingAsync(CancellationToken cancellationToken = default)
    {
        PingReply reply;
        try
        {
            reply = await _client.PingAsync(
                new PingRequest { ClientVersion = BuildInfo.Version },
                deadline: DateTime.UtcNow + PingTimeout,
                cancellationToken: cancellationToken);
        }
        catch (Exception exception) when (IsAccessDenied(exception))
        {
            // Named before the gRPC cases below on purpose: a denied account gets
            // its own remedy instead of a generic failure. Group membership granted
            // after this login session started is only picked up after signing out
            // and back in.
            return new WorkerStatus(
                WorkerConnectionState.Faulted,
                "Not allowed to control the backup service",
                "Backups are running, but this account cannot manage them. Add it to the \"HetznerBackup Users\" group, then sign out and back in — Windows only applies group membership at sign-in, so being added is not enough on its own.");
        }
        catch (RpcException exception) when (exception.StatusCode is StatusCode.Unavailable or StatusCode.DeadlineExceeded)
        {
            // These are expected states – the user can legitimately have the app
            // open while the service is stopped – so they are rendered, not logged
            // as errors.
            return new WorkerStatus(
                WorkerConnectionState.NotRunning,
                "Background service not running",
                "Nothing is listening on " + Endpoint + ". Backups will not run until it is started.");
        }
        catch (RpcException exception)
        {
            return new WorkerStatus(
                WorkerConnectionState.Faulted,
                "Background service is not responding",
                $"The service answered with {exception.StatusCode}: {exception.Status.Detail}. " +
                "Check the logs from Settings, then restart the service.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return new WorkerStatus(
                WorkerConnectionState.Faulted,
                "Could not reach the background service",
                $"{exception.Message} Check the logs from Settings, then restart the service.");
        }

        // An exact match is required, not a minimum. A service on either a lower or a higher
        // protocol is refused, and the reply is still passed along so the UI can show what the
        // service reported.
        if (reply.ProtocolVersion != ExpectedProtocolVersion)
        {
            // Deliberately not "out of date?" of either side – the Worker could be
            // the newer of the pair mid-update.
            return new WorkerStatus(
                WorkerConnectionState.Mismatch,
                "Background service version mismatch",
                $"The service speaks protocol v{reply.ProtocolVersion} but this window expects " +
                $"v{ExpectedProtocolVersion}. Restart the app to finish an update, or reinstall.",
                reply);
        }

        return new WorkerStatus(
            WorkerConnectionState.Connected,
            "Background service running",
            $"Connected to {reply.MachineName} over {Endpoint}.",
            reply);
    }

    /// <summary>
    /// Walks <paramref name="exception"/> and its inner exceptions looking for an
    /// access denial – Grpc.Net.Client sometimes surfaces the named-pipe
    /// UnauthorizedAccessException wrapped rather than at the top level depending
    /// on which call happens to be in flight.
    /// </summary>
    private static bool IsAccessDenied(Exception exception)
    {
        // The whole InnerException chain is walked, but AggregateException.InnerExceptions is not.
        // Only the first inner exception of an aggregate is examined.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is UnauthorizedAccessException)
            {
                return true;
            }
        }

        return false;
    }

    // ---- Saved connections -------------------------------------------------

    public async Task<IReadOnlyList<ConnectionInfo>> ListConnectionsAsync(
        CancellationToken cancellationToken = default)
    {
        // Unlike PingAsync, this and the other calls below let RpcException and cancellation
        // escape to the caller.
        var reply = await _client.ListConnectionsAsync(
            new Google.Protobuf.WellKnownTypes.Empty(), Options(cancellationToken));
        // ToList copies the protobuf repeated field, so the returned list is independent of the
        // reply message.
        return reply.Connections.ToList();
    }

    public Task<CreateConnectionReply> CreateConnectionAsync(
        CreateConnectionRequest request,
        CancellationToken cancellationToken = default) =>
        _client.CreateConnectionAsync(request, Options(cancellationToken)).ResponseAsync;

    public Task DeleteConnectionAsync(string id, CancellationToken cancellationToken = default) =>
        _client.DeleteConnectionAsync(new IdRequest { Id = id }, Options(cancellationToken))
            .ResponseAsync;

    /// <summary>
    /// Asks the Worker which protocols the given settings actually answer over. This
    /// talks to remote storage, so it gets the longer probe deadline.
    /// </summary>
    public Task<ProbeProtocolsReply> ProbeProtocolsAsync(
        ProbeProtocolsRequest request,
        CancellationToken cancellationToken = default) =>
        _client.ProbeProtocolsAsync(request, Options(cancellationToken, ProbeTimeout)).ResponseAsync;

    // ---- Jobs and runs ----------------------------------------------------

    public async Task<IReadOnlyList<JobInfo>> ListJobsAsync(CancellationToken cancellationToken = default)
    {
        var reply = await _client.ListJobsAsync(
            new Google.Protobuf.WellKnownTypes.Empty(), Options(cancellationToken));
        return reply.Jobs.ToList();
    }

    public Task<JobInfo> SaveJobAsync(SaveJobRequest request, CancellationToken cancellationToken = default) =>
        _client.SaveJobAsync(request, Options(cancellationToken)).ResponseAsync;

    public Task DeleteJobAsync(string id, CancellationToken cancellationToken = default) =>
        _client.DeleteJobAsync(new IdRequest { Id = id }, Options(cancellationToken)).ResponseAsync;

    /// <summary>
    /// Returns once the Worker has answered the start request, not once the run
    /// completes. <paramref name="confirmSourceShrink"/> carries the user's explicit
    /// confirmation that a shrunken source is expected; <paramref name="dryRun"/>
    /// asks for a run that does not change anything.
    /// </summary>
    public Task<RunJobNowReply> RunJobNowAsync(
        string id, bool confirmSourceShrink = false, bool dryRun = false,
        CancellationToken cancellationToken = default) =>
        _client.RunJobNowAsync(
            new RunJobNowRequest { Id = id, ConfirmSourceShrink = confirmSourceShrink, DryRun = dryRun },
            Options(cancellationToken)).ResponseAsync;

    public Task CancelJobAsync(string id, CancellationToken cancellationToken = default) =>
        _client.CancelJobAsync(new IdRequest { Id = id }, Options(cancellationToken)).ResponseAsync;

    public Task<ArchiveInventoryReply> GetArchiveInventoryAsync(
        string jobId, CancellationToken cancellationToken = default) =>
        _client.GetArchiveInventoryAsync(
            new ArchiveInventoryRequest { JobId = jobId }, Options(cancellationToken)).ResponseAsync;

    public Task<AdoptArchivesReply> AdoptArchivesAsync(
        string jobId, CancellationToken cancellationToken = default) =>
        _client.AdoptArchivesAsync(
            new AdoptArchivesRequest { JobId = jobId }, Options(cancellationToken)).ResponseAsync;

    /// <summary>
    /// The default limit of 50 is sent as given. Whether zero or a negative value means "no limit"
    /// is decided by the Worker.
    /// </summary>
    public async Task<IReadOnlyList<JobRunInfo>> ListRunsAsync(
        string jobId, int limit = 50, CancellationToken cancellationToken = default)
    {
        var reply = await _client.ListRunsAsync(
            new ListRunsRequest { JobId = jobId, Limit = limit }, Options(cancellationToken));
        return reply.Runs.ToList();
    }

    // ---- Browse & restore -------------------------------------------------

    public Task<BrowseRemoteReply> BrowseRemoteAsync(
        string connectionId, string path, CancellationToken cancellationToken = default) =>
        _client.BrowseRemoteAsync(
                new BrowseRemoteRequest { ConnectionId = connectionId, Path = path },
                Options(cancellationToken, ProbeTimeout))
            .ResponseAsync;

    public Task<ListRestorePointsReply> ListRestorePointsAsync(
        string jobId, CancellationToken cancellationToken = default) =>
        _client.ListRestorePointsAsync(
                new IdRequest { Id = jobId },
                Options(cancellationToken, ProbeTimeout))
            .ResponseAsync;

    public Task<BrowseRemoteReply> BrowseRestorePointAsync(
        string jobId, string restorePointPath, string relativePath,
        CancellationToken cancellationToken = default) =>
        _client.BrowseRestorePointAsync(
                new BrowseRestorePointRequest
                {
                    JobId = jobId,
                    RestorePointPath = restorePointPath,
                    RelativePath = relativePath,
                },
                Options(cancellationToken, ProbeTimeout))
            .ResponseAsync;

    public Task<RestoreReply> RestoreAsync(
        RestoreRequest request, CancellationToken cancellationToken = default) =>
        _client.RestoreAsync(request,
                Options(cancellationToken, ProbeTimeout))
            .ResponseAsync;

    // ---- App companion ----------------------------------------------------

    public Task<SettingsInfo> GetSettingsAsync(CancellationToken cancellationToken = default) =>
        _client.GetSettingsAsync(
                new Google.Protobuf.WellKnownTypes.Empty(), Options(cancellationToken, ProbeTimeout))
            .ResponseAsync;

    /// <summary>
    /// Writes the Worker's pause flag; this returns once the Worker has accepted the
    /// request, not once its scheduling has actually reacted to it.
    /// </summary>
    public Task SetPausedAsync(bool paused, CancellationToken cancellationToken = default) =>
        _client.SetPausedAsync(
                new SetPausedRequest { Paused = paused }, Options(cancellationToken))
            .ResponseAsync;

    // ---- Live events ------------------------------------------------------

    /// <summary>
    /// Every Worker event, <b>and</b> reconnects on its own. When the stream breaks
    /// (the Worker stopped, crashed or was updated) or cannot be opened at all
    /// (<see cref="TryOpenStream"/>), this waits out a short backoff and tries again,
    /// so a Worker that is genuinely down is never hammered in a tight loop. The
    /// sequence ends once <paramref name="cancellationToken"/> is cancelled.
    /// </summary>
    public async IAsyncEnumerable<WorkerEvent> StreamEventsAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The backoff is fixed, not growing. A Worker that stays down is retried every two seconds
        // for as long as the caller keeps enumerating.
        var backoff = TimeSpan.FromSeconds(2);

        while (!cancellationToken.IsCancellationRequested)
        {
            // TryOpenStream only catches an RpcException thrown synchronously while the call is
            // being set up. A Worker that is down usually shows up later, on the first
            // MoveNextAsync, and is then handled by the catch below.
            var enumerator = TryOpenStream(cancellationToken);
            if (enumerator is null)
            {
                await DelayQuietlyAsync(backoff, cancellationToken);
                continue;
            }

            while (true)
            {
                // The enumerator is never disposed when the loop abandons it. Each reconnect opens
                // a fresh call instead of resuming the old one.
                WorkerEvent? next;
                try
                {
                    // A normal end of the server stream and a broken one both become null here, so
                    // either way the inner loop breaks and the outer loop reconnects after the
                    // backoff. An exception cannot be yielded from inside a try block with a
                    // catch, which is why the value is captured first and yielded outside it.
                    next = await enumerator.MoveNextAsync() ? enumerator.Current : null;
                }
                catch (Exception exception) when (exception is RpcException or OperationCanceledException)
                {
                    // The stream broke mid-flight (the Worker stopped or was
                    // updated): not a reason to stop the UI forever, just a
                    // reconnect. Cancellation of the caller's own token is the
                    // OperationCanceledException case, and the outer while-check
                    // is what turns that into an actual stop.
                    next = null;
                }

                if (next is null)
                {
                    break;
                }

                yield return next;
            }

            // This delay also follows a clean end of the stream, so a Worker that keeps closing
            // the stream right away is retried at most once per backoff interval.
            await DelayQuietlyAsync(backoff, cancellationToken);
        }
    }

    /// <summary>
    /// Opening the stream can itself fail (the Worker simply not being up yet is the
    /// routine case, not an error worth a stack trace); returns null in that case so
    /// the caller's backoff + retry loop is the single recovery path rather than a
    /// second, exception-shaped one alongside it.
    /// </summary>
    private IAsyncEnumerator<WorkerEvent>? TryOpenStream(CancellationToken cancellationToken)
    {
        try
        {
            return _client
                .StreamEvents(new Google.Protobuf.WellKnownTypes.Empty(), cancellationToken: cancellationToken)
                .ResponseStream
                .ReadAllAsync(cancellationToken)
                .GetAsyncEnumerator(cancellationToken);
        }
        catch (RpcException exception)
        {
            // Logged at Debug level only, because a missing Worker is routine here. The retry loop
            // is the recovery path.
            Log.Debug(exception, "Could not open the worker event stream");
            // Returning null here, rather than throwing, keeps the caller's backoff loop as the
            // single recovery path.
            return null;
        }
    }

    private static async Task DelayQuietlyAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        try
        {
            // An already-cancelled token ends this immediately, so the outer while-check exits
            // without waiting out the delay.
            await Task.Delay(delay, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Whether this returns early or late does not matter: the caller's own
            // cancellation check handles the "we are done now" case.
        }
    }

    /// <summary>
    /// The deadline is an absolute UTC instant computed when the call is made, not when it is
    /// awaited. With the default CallTimeout, a call made at 12:00:00 fails with DeadlineExceeded
    /// at 12:00:15.
    /// </summary>
    private static CallOptions Options(
        CancellationToken cancellationToken, TimeSpan? timeout = null) =>
        new(deadline: DateTime.UtcNow + (timeout ?? CallTimeout), cancellationToken: cancellationToken);

    /// <summary>
    /// Disposing the channel ends every call still in flight on it, including an open event stream.
    /// </summary>
    public void
    Dispose() => _channel.Dispose();
}
