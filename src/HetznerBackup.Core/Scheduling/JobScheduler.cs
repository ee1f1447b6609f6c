using System.Collections.Concurrent;
using HetznerBackup.Core.Jobs;

namespace HetznerBackup.Core.Scheduling;

/// <summary>
/// Runs backup jobs on their cron schedule.
/// </summary>
/// <remarks>
/// <para>
/// Every decision is made against <see cref="IClock.UtcNow"/>, and cron expressions are parsed with
/// <see cref="SchedulerOptions.TimeZone"/>.
/// </para>
/// <para>
/// Concurrency is capped at <see cref="SchedulerOptions.MaxConcurrentJobs"/>. Two full backups
/// hitting one offsite target at once is a fast way to find out what the target's upload limits are, and
/// both of them competing for the CPU and disk is worse still.
/// </para>
/// <para>
/// Missed runs: the first time a job comes up, the scheduler looks back over the gap since its last run
/// and reports any run that was due. Whether it runs is the job's
/// <see cref="BackupJob.MissedRunPolicy"/> — <see cref="MissedRunPolicy.RunOnWake"/> (the default)
/// or <see cref="MissedRunPolicy.SkipToNext"/>.
/// </para>
/// </remarks>
public sealed class JobScheduler : IAsyncDisposable
{
    private readonly IJobRepository _jobs;
    private readonly IJobRunRepository _runs;
    private readonly IJobExecutor _executor;
    private readonly IClock _clock;
    private readonly SchedulerOptions _options;
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _nextDue = new();
    private readonly ConcurrentDictionary<Guid, RunningJob> _running = new();
    private readonly SemaphoreSlim _slots;
    private bool _paused;
    private bool _disposed;

    public JobScheduler(IJobRepository jobs, IJobRunRepository runs, IJobExecutor executor, IClock clock, SchedulerOptions? options = null)
    {
        _jobs = jobs;
        _runs = runs;
        _executor = executor;
        _clock = clock;
        _options = options ?? new SchedulerOptions();
        _slots = new SemaphoreSlim(_options.MaxConcurrentJobs);
    }

    /// <summary>Parses the job's cron expression with the scheduler's time zone; the failure is what the UI shows.</summary>
    private bool TryParseSchedule(BackupJob job, out CronSchedule? schedule, out string? error)
        => CronSchedule.TryParse(job.CronExpression, out schedule, out error, _options.TimeZone);

    /// <summary>A job that fell due but could not start, and why — for the UI's "next run" / skipped-run history.</summary>
    public event Action<BackupJob, SkipReason>? Skipped;

    /// <summary>Ids of the jobs in flight right now.</summary>
    public IReadOnlyCollection<Guid> RunningJobs => (IReadOnlyCollection<Guid>)_running.Keys;

    public bool IsPaused
    {
        get => _paused;
        set
        {
            _paused = value;
            Serilog.Log.Information("Scheduler {State}", value ? "paused" : "resumed");
        }
    }

    /// <summary>When the job will next start, or <c>null</c> if it has not come up for computation yet.</summary>
    public DateTimeOffset? NextDueFor(Guid jobId) => _nextDue.TryGetValue(jobId, out var due) ? due : null;

    /// <summary>
    /// One pass of the scheduler: start every job that is due and has a slot free, and work out when every
    /// other job is next due.
    /// </summary>
    /// <returns>The jobs started by this pass.</returns>
    public async Task<IReadOnlyList<Guid>> TickAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var started = new List<Guid>();
        var now = _clock.UtcNow;
        var jobs = await _jobs.ListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var job in jobs)
        {
            if (!job.Enabled)
            {
                // Dropping the cached due time of a disabled job means re-enabling it triggers the
                // missed-run look-back again.
                _nextDue.TryRemove(job.Id, out _);
                continue;
            }
            if (!TryParseSchedule(job, out var schedule, out var problem))
            {
                Serilog.Log.Warning("Job {Job} has an unusable schedule and will not run: {Error}", job.Name, problem);
                continue;
            }

            var due = await DueTimeAsync(job, schedule!, now, cancellationToken).ConfigureAwait(false);
            // Jobs not yet due are left alone; their due time is cached for NextDueFor either way.
            if (due is null || due > now)
            {
                continue;
            }
            // Paused is checked only after the due time is worked out, so next-run times stay
            // current while paused and a due job simply stays due until resumed.
            if (_paused)
            {
                continue;
            }
            // This check comes before taking a slot, so a job still in flight never holds a second
            // slot.
            if (_running.ContainsKey(job.Id))
            {
                Skipped?.Invoke(job, SkipReason.AlreadyRunning);
                Serilog.Log.Information("Job {Job} was due but the previous run is still going; skipping", job.Name);
                // This due time is skipped once; later passes wait for the next one.
                _nextDue[job.Id] = schedule!.Next(now) ?? due.Value;
                continue;
            }
            // A zero timeout never waits: if all slots are busy the job is reported skipped now
            // and tried again on a later pass.
            if (!await _slots.WaitAsync(TimeSpan.Zero, cancellationToken).ConfigureAwait(false))
            {
                Skipped?.Invoke(job, SkipReason.NoFreeSlot);
                Serilog.Log.Debug("Job {Job} is due but all {Max} slots are busy", job.Name, _options.MaxConcurrentJobs);
                continue;
            }

            // The run uses up this due time, so the passes during it wait for the next one.
            _nextDue[job.Id] = schedule!.Next(now) ?? due.Value;
            // Start takes ownership of the slot just taken; ExecuteAsync releases it exactly once,
            // in its finally block.
            Start(job, schedule!, JobExecutionOptions.Default, cancellationToken);
            started.Add(job.Id);
        }

        return started;
    }

    /// <summary>Starts a job right away, regardless of its schedule. <c>false</c> if it does not exist, is already running or no slot can be taken now.</summary>
    public async Task<bool> RunNowAsync(Guid jobId, JobExecutionOptions? executionOptions = null, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var job = await _jobs.GetAsync(jobId, cancellationToken).ConfigureAwait(false);
        if (job is null || _running.ContainsKey(jobId))
        {
            return false;
        }
        if (!await _slots.WaitAsync(TimeSpan.Zero, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }
        // A bad schedule does not block a manual run; schedule is then null and the job gets no
        // next due time after it finishes.
        TryParseSchedule(job, out var schedule, out _);
        Start(job, schedule, executionOptions ?? JobExecutionOptions.Default, cancellationToken);
        return true;
    }

    /// <summary>Waits until no job is in flight.</summary>
    public Task WhenIdleAsync()
        => Task.WhenAll(_running.Values.Select(r => r.Task).ToArray());

    /// <summary>
    /// Cancels one running job. <c>false</c> if it is not running.
    /// </summary>
    public bool Cancel(Guid jobId)
    {
        if (!_running.TryGetValue(jobId, out var running))
        {
            return false;
        }
        try
        {
            // Cancel only signals; the job leaves RunningJobs when its executor returns.
            running.Cancellation.Cancel();
            return true;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    /// <summary>
    /// The host's power-state notifications, fed straight through: suspend or shutdown
    /// cancels whatever is in flight, because a half-finished repository operation must not be stitched
    /// together across a sleep, and resume forgets the due-times so the next pass looks back for missed
    /// runs rather than trusting a clock that the machine was not running.
    /// </summary>
    public void OnPowerEvent(PowerEvent powerEvent)
    {
        switch (powerEvent)
        {
            case PowerEvent.Suspending:
            case PowerEvent.ShuttingDown:
                Serilog.Log.Information("{Event}: cancelling {Count} running job(s)", powerEvent, _running.Count);
                CancelAll();
                break;
            case PowerEvent.Resumed:
                Serilog.Log.Information("Resumed: re-checking schedules for missed runs");
                // Clearing every due time makes the next pass recompute each job from its last
                // run, so runs due while the machine slept are reported as missed.
                _nextDue.Clear();
                break;
            default:
                break;
        }
    }

    private void CancelAll()
    {
        foreach (var running in _running.Values)
        {
            try
            {
                running.Cancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Finished between the dictionary read and now.
            }
        }
    }

    /// <summary>
    /// The job's next due time. When it has not come up before, it is computed from the last run (or, with
    /// no runs at all, from when the job was created): a run that fell due inside that window was missed,
    /// and the job's policy decides whether it runs now or waits for the next slot.
    /// </summary>
    private async Task<DateTimeOffset?> DueTimeAsync(BackupJob job, CronSchedule schedule, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // Cached due-times are used as they stand; only the first pass after start-up or resume,
        // or a job with no cached time, looks back for missed runs.
        if (_nextDue.TryGetValue(job.Id, out var existing))
        {
            return existing;
        }

        // The anchor is the last run's start, or the job's creation time when it has never run, so
        // a job created before a due time that never ran still counts that time as missed.
        var anchor = (await _runs.LastAsync(job.Id, cancellationToken).ConfigureAwait(false))?.StartedAt ?? job.CreatedAt;
        // Only the latest missed time matters: several missed runs collapse into one catch-up run,
        // never one per missed slot.
        var missed = schedule.LastBetween(anchor, now);
        DateTimeOffset? due;
        if (missed is not null)
        {
            if (job.MissedRunPolicy == MissedRunPolicy.RunOnWake)
            {
                Serilog.Log.Information("Job {Job} missed its {Missed:u} run; running it now", job.Name, missed.Value.UtcDateTime);
                due = now;
            }
            else
            {
                Serilog.Log.Information("Job {Job} missed its {Missed:u} run; waiting for the next one", job.Name, missed.Value.UtcDateTime);
                due = schedule.Next(now);
            }
        }
        else
        {
            // If the anchor is in the future (a creation time or run start ahead of the clock),
            // the next run is counted from the anchor, so nothing falls due before it.
            due = schedule.Next(anchor > now ? anchor : now);
        }

        // A schedule with no further occurrence leaves nothing cached, so the next pass recomputes
        // it from the run history.
        if (due is { } d)
        {
            _nextDue[job.Id] = d;
        }

        return due;
    }

    private void Start(BackupJob job, CronSchedule? schedule, JobExecutionOptions executionOptions, CancellationToken outer)
    {
        // Linked to the caller's token, so cancelling the token passed to TickAsync or RunNowAsync
        // also cancels the jobs it started.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(outer);
        var running = new RunningJob(cancellation);
        // The entry is added before the task starts, so the finally block in ExecuteAsync always
        // finds and removes it.
        _running[job.Id] = running;
        running.Task = ExecuteAsync(job, schedule, executionOptions, running, cancellation.Token);
    }

    private async Task ExecuteAsync(BackupJob job, CronSchedule? schedule, JobExecutionOptions executionOptions, RunningJob running, CancellationToken cancellationToken)
    {
        try
        {
            await _executor.ExecuteAsync(job, executionOptions, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Job {Job} threw outside the executor", job.Name);
        }
        finally
        {
            // Removed before the source is disposed; Cancel and CancelAll still catch
            // ObjectDisposedException for a reader that got the entry just before removal.
            _running.TryRemove(job.Id, out _);
            // The next due time counts from when the run finished, not when it started, so a run
            // that overruns its slot skips the slots it covered.
            if (schedule is not null && schedule.Next(_clock.UtcNow) is { } next)
            {
                _nextDue[job.Id] = next;
            }
            else
            {
                _nextDue.TryRemove(job.Id, out _);
            }
            running.Cancellation.Dispose();
            // Released last, after the job is out of _running, so a pass that wins this slot sees
            // the job as not running.
            _slots.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }
        // Set before cancelling so new ticks and manual runs throw instead of starting jobs that
        // would outlive the semaphore.
        _disposed = true;
        CancelAll();
        try
        {
            await WhenIdleAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "A job did not stop cleanly during shutdown");
        }
        // Disposed only after every job has finished, since each one releases a slot on the way
        // out.
        _slots.Dispose();
    }

    private sealed class RunningJob
    {
        public RunningJob(CancellationTokenSource cancellation)
        {
            Cancellation = cancellation;
            Task = Task.CompletedTask;
        }

        public CancellationTokenSource Cancellation { get; }

        public Task Task { get; set; }
    }
}
