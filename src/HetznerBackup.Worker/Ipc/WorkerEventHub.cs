using System.Collections.Concurrent;
using System.Threading.Channels;
using Google.Protobuf.WellKnownTypes;
using HetznerBackup.Contracts.V1;
using HetznerBackup.Core.Jobs;
using JobRunStatus = HetznerBackup.Core.Jobs.JobRunStatus;

namespace HetznerBackup.Worker.Ipc;

/// <summary>
/// Fans worker events out to every connected UI. Kept in the worker assembly
/// because it reads <see cref="JobProgress"/>, a type the contract project
/// must not depend on.
/// </summary>
public sealed class WorkerEventHub
{
    /// <summary>
    /// Small and lossy by design: dashboards want "now", and a client that
    /// cannot keep up loses its oldest events rather than growing an
    /// unbounded queue on a worker meant to run for weeks.
    /// </summary>
    private const int QueueDepth = 64;

    private readonly WorkerRuntime _runtime;
    private readonly ConcurrentDictionary<Guid, Channel<WorkerEvent>> _subscribers = new();

    public WorkerEventHub(WorkerRuntime runtime)
    {
        _runtime = runtime;
    }

    /// <summary>
    /// Each subscriber owns a bounded channel; a slow one drops its own oldest
    /// events rather than stalling the worker or the others.
    /// </summary>
    public async IAsyncEnumerable<WorkerEvent> SubscribeAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // DropOldest means a full queue evicts its oldest event instead of refusing the write.
        // Only this enumerator reads the channel, so SingleReader holds.
        var channel = Channel.CreateBounded<WorkerEvent>(new BoundedChannelOptions(QueueDepth)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true
        });

        var id = Guid.NewGuid();
        // Registered before reading starts, so events published before subscribing are never
        // delivered to this client.
        _subscribers[id] = channel;
        try
        {
            await foreach (var item in channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                yield return item;
            }
        }
        finally
        {
            // Runs on cancellation, consumer break or disposal, so a gone client stops being
            // written to.
            _subscribers.TryRemove(id, out _);
        }
    }

    public int SubscriberCount => _subscribers.Count;

    public void Publish(WorkerEvent workerEvent)
    {
        // A timestamp the caller already set is kept.
        if (workerEvent.At is null)
        {
            workerEvent.At = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow);
        }

        // State rides every event so a client does not have to poll for it.
        workerEvent.State = _runtime.State;

        // Subscribers may join or leave during this loop; one added mid-loop may or may not get
        // this event.
        foreach (var channel in _subscribers.Values)
        {
            // The result is ignored: with DropOldest a full queue loses its oldest event and the
            // write still lands. Every subscriber gets the same instance, so At and State are set
            // before fan-out.
            channel.Writer.TryWrite(workerEvent);
        }
    }

    /// <summary>
    /// A null Eta goes out as 0 seconds.
    /// </summary>
    public void PublishProgress(Guid jobId, JobProgress progress) => Publish(new WorkerEvent
    {
        Kind = WorkerEventKind.Progress,
        Progress = new ProgressInfo
        {
            JobId = jobId.ToString("d"),
            CurrentFile = progress.CurrentFile,
            FilesTransferred = progress.FilesTransferred,
            BytesTransferred = progress.BytesTransferred,
            TotalBytes = progress.TotalBytes,
            BytesPerSecond = progress.BytesPerSecond,
            EtaSeconds = progress.Eta?.TotalSeconds ?? 0
        }
    });

    public void PublishRunStarted(JobRun run) => Publish(new WorkerEvent
    {
        Kind = WorkerEventKind.RunStarted,
        Run = ContractMapper.ToInfo(run)
    });

    public void PublishRunFinished(BackupJob job, JobRun run)
    {
        // Sent before the notification, so clients hold the final run state when the notice
        // arrives.
        Publish(new WorkerEvent
        {
            Kind = WorkerEventKind.RunFinished,
            Run = ContractMapper.ToInfo(run)
        });

        // Runs that need the owner's attention also go out as a notification
        // (see Describe).
        var notification = Describe(job, run);
        if (notification is not null)
        {
            Publish(new WorkerEvent { Kind = WorkerEventKind.Notification, Notification = notification });
        }
    }

    public void PublishJobsChanged() => Publish(new WorkerEvent { Kind = WorkerEventKind.JobsChanged });

    /// <summary>
    /// Only states that need the owner to act on something. Cancelled is the
    /// owner themselves.
    ///
    /// DeletionThresholdExceeded reads nothing like "failed": the worker stopped the run
    /// on purpose to protect the destination.
    /// </summary>
    private static NotificationInfo? Describe(BackupJob job, JobRun run) => run.Status switch
    {
        JobRunStatus.Success or JobRunStatus.Cancelled => null,
        JobRunStatus.DeletionThresholdExceeded => new NotificationInfo
        {
            Severity = NotificationSeverity.Warning,
            Title = $"{job.Name}: backup stopped to protect your files",
            Body = $"The run wanted to delete more than the safety limit allows, " +
                   $"so it stopped after {run.FilesDeleted:N0} deletions — and those " +
                   "went to the archive, not away. Check the source folder is " +
                   "complete, then re-run and confirm.",
            JobId = job.Id.ToString("d")
        },
        JobRunStatus.SourceCheckFailed => new NotificationInfo
        {
            Severity = NotificationSeverity.Warning,
            Title = $"{job.Name}: backup skipped, source looks wrong",
            Body = FirstLine(run.LogExcerpt),
            JobId = job.Id.ToString("d")
        },
        _ => new NotificationInfo
        {
            Severity = NotificationSeverity.Error,
            Title = $"{job.Name}: backup failed",
            Body = FirstLine(run.LogExcerpt),
            JobId = job.Id.ToString("d")
        }
    };

    /// <summary>
    /// An empty or newline-only excerpt yields the fallback text. A 250-character first line
    /// becomes its first 200 characters plus "…".
    /// </summary>
    private static string FirstLine(string excerpt)
    {
        var line = excerpt.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()
            ?? "See the log for detail.";
        return line.Length <= 200 ? line : line[..200] + "…";
    }
}
