using Google.Protobuf.WellKnownTypes;
using HetznerBackup.Contracts.V1;
using HetznerBackup.Core.Scheduling;

namespace HetznerBackup.Worker;

/// <summary>What the worker is doing right now, as every ping and event reports it.</summary>
public sealed class WorkerRuntime
{
    private readonly SemaphoreSlim _ticking = new(1, 1);
    private volatile bool _started;

    public Timestamp StartedAt { get; } = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow);

    /// <summary>Set once the scheduler exists; until then nothing can run or pause.</summary>
    public JobScheduler? Scheduler { get; set; }

    /// <summary>Starting until the host runs; then Paused, Running or Idle, in that order.</summary>
    public WorkerState State =>
        !_started || Scheduler is null ? WorkerState.Starting
        : Scheduler.IsPaused ? WorkerState.Paused
        : Scheduler.RunningJobs.Count > 0 ? WorkerState.Running
        : WorkerState.Idle;

    public void MarkStarted() => _started = true;

    /// <summary>
    /// One scheduler pass at a time: the timer's and the one after a save would otherwise both see a due
    /// job as not running and start it twice. Jobs a pass starts outlive its caller, so no caller's token
    /// reaches them.
    /// </summary>
    public async Task TickAsync()
    {
        await _ticking.WaitAsync();
        try
        {
            await Scheduler!.TickAsync(CancellationToken.None);
        }
        finally
        {
            _ticking.Release();
        }
    }
}
