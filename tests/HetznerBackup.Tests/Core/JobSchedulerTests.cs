/*
 * Drives JobScheduler one tick at a time under a clock the test sets by hand. In-memory job and
 * run repositories back it, and an executor holds every run open until the test releases or
 * cancels it. Each test adds hourly jobs, moves _clock, calls TickAsync to start due jobs, and
 * then reads the started ids, RunningJobs, NextDueFor and the Skipped events collected in
 * _skipped. GateExecutor writes each run into the shared Runs store when it starts, so the
 * scheduler's view of the last run follows what the executor did. Tests release or cancel gates
 * and await WhenIdleAsync before checking state after a run.
 */
using System.Collections.Concurrent;
using HetznerBackup.Core.Jobs;
using HetznerBackup.Core.Scheduling;

namespace HetznerBackup.Tests.Core;

public class JobSchedulerTests
{
    /// <summary>
    /// T0 is 10:30 UTC, halfway between hourly slots, so T0+30 minutes is 11:00 and T0+90 is 12:00.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2025, 1, 6, 10, 30, 0, TimeSpan.Zero);

    private readonly Clock _clock = new() { UtcNow = T0 };
    private readonly Jobs _jobs = new();
    private readonly Runs _runs = new();
    private readonly GateExecutor _executor;
    /// <summary>
    /// Every Skipped event is recorded in order, so a test can assert both the reason and that a
    /// slot was skipped exactly once.
    /// </summary>
    private readonly List<(Guid Job, SkipReason Reason)> _skipped = [];

    public JobSchedulerTests() => _executor = new GateExecutor(_runs, _clock);

    /// <summary>
    /// slots becomes MaxConcurrentJobs. The UTC zone makes cron slot times line up directly with
    /// the T0 arithmetic.
    /// </summary>
    private JobScheduler Scheduler(int slots = 1)
    {
        var scheduler = new JobScheduler(_jobs, _runs, _executor, _clock,
            new SchedulerOptions { MaxConcurrentJobs = slots, TimeZone = TimeZoneInfo.Utc });
        scheduler.Skipped += (job, reason) => _skipped.Add((job.Id, reason));
        return scheduler;
    }

    /// <summary>An hourly job created at <paramref name="createdAt"/>, last run at <paramref name="lastRun"/> if given.</summary>
    private BackupJob AddJob(DateTimeOffset createdAt, DateTimeOffset? lastRun = null, MissedRunPolicy policy = MissedRunPolicy.RunOnWake)
    {
        // With no recorded run, the tests show the creation time as the starting point. A job
        // created at T0 is first due at 11:00, and one created two hours earlier is already due at
        // T0.
        var job = new BackupJob { Name = "hourly", CronExpression = "0 * * * *", CreatedAt = createdAt, MissedRunPolicy = policy };
        _jobs.List.Add(job);
        if (lastRun is { } at)
        {
            // The scheduler learns of earlier runs only through LastAsync, which reads this
            // dictionary.
            _runs.Last[job.Id] = new JobRun { JobId = job.Id, StartedAt = at };
        }
        return job;
    }

    [Fact]
    public async Task JobStartsWhenDueAndIsRescheduledFromWhenItFinished()
    {
        await using var scheduler = Scheduler();
        var job = AddJob(T0);

        Assert.Empty(await scheduler.TickAsync());
        Assert.Equal(T0.AddMinutes(30), scheduler.NextDueFor(job.Id));

        _clock.UtcNow = T0.AddMinutes(30);
        Assert.Equal([job.Id], await scheduler.TickAsync());
        Assert.Contains(job.Id, scheduler.RunningJobs);

        // Finishing at 12:05 means the 12:00 slot passed during the run. The next due time is
        // counted from the finish, so it is 13:00 (T0+150), not 12:00.
        _clock.UtcNow = T0.AddMinutes(95);
        // Release completes the gate. WhenIdleAsync then waits until the scheduler has handled the
        // finished run before its state is read.
        _executor.Release(job.Id);
        await scheduler.WhenIdleAsync();
        Assert.Empty(scheduler.RunningJobs);
        Assert.Equal(T0.AddMinutes(150), scheduler.NextDueFor(job.Id));
    }

    [Theory]
    [InlineData(MissedRunPolicy.RunOnWake, true)]
    [InlineData(MissedRunPolicy.SkipToNext, false)]
    public async Task MissedRunFollowsThePolicy(MissedRunPolicy policy, bool runsNow)
    {
        await using var scheduler = Scheduler();
        // Last ran at 08:00; 09:00 and 10:00 were missed.
        var job = AddJob(T0.AddHours(-5), lastRun: T0.AddMinutes(-150), policy);

        // Two slots were missed, but RunOnWake expects only one run to start. SkipToNext expects
        // none and moves on to the 11:00 slot.
        var started = await scheduler.TickAsync();

        Assert.Equal(runsNow ? 1 : 0, started.Count);
        Assert.Equal(runsNow ? 1 : 0, _executor.Started.Count);
        if (!runsNow)
        {
            Assert.Equal(T0.AddMinutes(30), scheduler.NextDueFor(job.Id));
        }
        // Any held gate is freed before the scheduler is disposed at the end of the test.
        _executor.ReleaseAll();
    }

    [Fact]
    public async Task PausedDueJobStaysDueAndRunsOnceResumed()
    {
        await using var scheduler = Scheduler();
        var job = AddJob(T0.AddHours(-2));
        // The job was created at 08:30, so it is overdue at T0. While paused, the tick starts
        // nothing, but the due time stays at T0 instead of moving to the next slot, so the next
        // tick after resuming runs it.
        scheduler.IsPaused = true;

        Assert.Empty(await scheduler.TickAsync());
        Assert.Equal(T0, scheduler.NextDueFor(job.Id));

        scheduler.IsPaused = false;
        Assert.Equal([job.Id], await scheduler.TickAsync());
        _executor.ReleaseAll();
    }

    [Theory]
    [InlineData(1, 1)]
    [InlineData(2, 2)]
    public async Task SlotCapLimitsConcurrentJobs(int slots, int expectedStarted)
    {
        await using var scheduler = Scheduler(slots);
        AddJob(T0.AddHours(-2));
        AddJob(T0.AddHours(-2));

        // Both jobs are due at T0. With one slot, one starts and the other raises NoFreeSlot. With
        // two slots, both start and nothing is skipped.
        var started = await scheduler.TickAsync();

        Assert.Equal(expectedStarted, started.Count);
        Assert.Equal(2 - expectedStarted, _skipped.Count(s => s.Reason == SkipReason.NoFreeSlot));

        // A freed slot goes to the job that was turned away.
        _executor.ReleaseAll();
        await scheduler.WhenIdleAsync();
        // The clock has not moved. With one slot, the job that was turned away now starts (one
        // start). With two slots, both jobs already ran, so nothing is due (zero starts).
        Assert.Equal(2 - expectedStarted, (await scheduler.TickAsync()).Count);
        _executor.ReleaseAll();
    }

    [Fact]
    public async Task DueJobStillRunningIsSkippedNotStartedTwice()
    {
        // Two slots rule out NoFreeSlot, so any skip here can only be AlreadyRunning.
        await using var scheduler = Scheduler(slots: 2);
        var job = AddJob(T0.AddHours(-2));
        await scheduler.TickAsync();

        // Passes before the next slot find nothing due; the 11:00 slot that falls inside the run is
        // skipped once, however many passes follow.
        Assert.Empty(await scheduler.TickAsync());
        Assert.Empty(_skipped);
        // T0+31 is 11:01, so the 11:00 slot now falls inside the run that is still going.
        _clock.UtcNow = T0.AddMinutes(31);
        Assert.Empty(await scheduler.TickAsync());
        Assert.Empty(await scheduler.TickAsync());
        // RunNowAsync on a running job returns false and starts nothing.
        Assert.False(await scheduler.RunNowAsync(job.Id));

        // Exactly one skip is recorded across both ticks and the RunNowAsync call, and the job's
        // next due time moves on to 12:00.
        Assert.Equal([(job.Id, SkipReason.AlreadyRunning)], _skipped);
        Assert.Equal(T0.AddMinutes(90), scheduler.NextDueFor(job.Id));
        Assert.Single(_executor.Started);
        _executor.ReleaseAll();
    }

    [Fact]
    public async Task CancelStopsTheRunningJob()
    {
        await using var scheduler = Scheduler();
        var job = AddJob(T0.AddHours(-2));
        await scheduler.TickAsync();

        // Cancel returns true while a run is active. The executor sees it as cancellation of its
        // token. Once the run has ended, a second Cancel has nothing to stop and returns false.
        Assert.True(scheduler.Cancel(job.Id));
        await scheduler.WhenIdleAsync();

        Assert.Equal([job.Id], _executor.Cancelled);
        Assert.Empty(scheduler.RunningJobs);
        Assert.False(scheduler.Cancel(job.Id));
    }

    [Fact]
    public async Task SuspendCancelsAndResumeLooksBackForMissedRuns()
    {
        await using var scheduler = Scheduler();
        var job = AddJob(T0, policy: MissedRunPolicy.SkipToNext);
        // RunNowAsync starts the job at 10:30, outside its schedule.
        Assert.True(await scheduler.RunNowAsync(job.Id));

        scheduler.OnPowerEvent(PowerEvent.Suspending);
        await scheduler.WhenIdleAsync();
        Assert.Equal([job.Id], _executor.Cancelled);
        // Cancelling on suspend leaves the 11:00 slot as the next due time.
        Assert.Equal(T0.AddMinutes(30), scheduler.NextDueFor(job.Id));

        // Asleep through 11:00–13:00: on resume the stale 11:00 slot counts as missed, and this
        // job's policy waits for 14:00 instead of running.
        _clock.UtcNow = T0.AddHours(3);
        scheduler.OnPowerEvent(PowerEvent.Resumed);

        Assert.Empty(await scheduler.TickAsync());
        Assert.Equal(T0.AddMinutes(210), scheduler.NextDueFor(job.Id));
    }

    private sealed class Clock : IClock
    {
        public DateTimeOffset UtcNow { get; set; }
    }

    private sealed class Jobs : IJobRepository
    {
        /// <summary>
        /// ListAsync hands out a copy of this list, so the scheduler works on a snapshot. The write
        /// methods throw, so any write by the scheduler fails the test.
        /// </summary>
        public List<BackupJob> List { get; } = [];

        public Task<IReadOnlyList<BackupJob>> ListAsync(CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<BackupJob>>(List.ToList());
        public Task<BackupJob> GetAsync(Guid id, CancellationToken cancellationToken = default) => Task.FromResult(List.FirstOrDefault(j => j.Id == id)!);
        public Task AddAsync(BackupJob job, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task UpdateAsync(BackupJob job, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<bool> DeleteAsync(Guid id, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    private sealed class Runs : IJobRunRepository
    {
        /// <summary>
        /// The executor writes here from run tasks while the scheduler reads, so the dictionary is
        /// concurrent.
        /// </summary>
        public ConcurrentDictionary<Guid, JobRun> Last { get; } = new();

        /// <summary>
        /// A job with no entry yields null, which is how the scheduler sees a job that never ran.
        /// </summary>
        public Task<JobRun> LastAsync(Guid jobId, CancellationToken cancellationToken = default) => Task.FromResult(Last.GetValueOrDefault(jobId)!);
        public Task AddAsync(JobRun run, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task UpdateAsync(JobRun run, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<JobRun> GetAsync(Guid id, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<JobRun>> ListForJobAsync(Guid jobId, int limit = 50, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<JobRun> LastSuccessfulAsync(Guid jobId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task AddArchiveEntriesAsync(IReadOnlyList<ArchiveEntry> entries, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<ArchiveFolderSummary>> ListArchiveFoldersAsync(Guid jobId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<ArchiveEntry>> ListArchiveEntriesAsync(string archiveFolder, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task ForgetArchiveFolderAsync(string archiveFolder, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<SnapshotSummary>> ListSnapshotsAsync(Guid jobId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    /// <summary>Records each run as started and holds it until released or cancelled.</summary>
    private sealed class GateExecutor(Runs runs, Clock clock) : IJobExecutor
    {
        private readonly ConcurrentDictionary<Guid, TaskCompletionSource> _gates = new();

        public ConcurrentQueue<Guid> Started { get; } = new();

        public ConcurrentQueue<Guid> Cancelled { get; } = new();

        public async Task<JobRun> ExecuteAsync(BackupJob job, JobExecutionOptions? options = null, CancellationToken cancellationToken = default)
        {
            // The run is stored as the job's last run before the wait begins, so the scheduler
            // sees its start time while it is still running.
            var run = new JobRun { JobId = job.Id, StartedAt = clock.UtcNow };
            runs.Last[job.Id] = run;
            // RunContinuationsAsynchronously keeps TrySetResult in Release from running the rest
            // of this method, and the scheduler's follow-up work, inline on the test thread.
            var gate = _gates[job.Id] = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Started.Enqueue(job.Id);
            try
            {
                // WaitAsync lets cancellation end the wait even though the gate itself never
                // completes. The id is recorded and the exception rethrown, so the scheduler sees
                // the run as cancelled.
                await gate.Task.WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                Cancelled.Enqueue(job.Id);
                throw;
            }
            // FinishedAt is read after release, so it is whatever the test set the clock to before
            // calling Release. In the first test that is 12:05.
            return run with { Status = JobRunStatus.Success, FinishedAt = clock.UtcNow };
        }

        public void Release(Guid jobId)
        {
            // TryRemove makes releasing an unknown or already released id do nothing.
            if (_gates.TryRemove(jobId, out var gate))
            {
                gate.TrySetResult();
            }
        }

        public void ReleaseAll()
        {
            // ConcurrentDictionary.Keys returns a snapshot, so Release can remove entries while
            // this loop runs.
            foreach (var id in _gates.Keys)
            {
                Release(id);
            }
        }
    }
}
