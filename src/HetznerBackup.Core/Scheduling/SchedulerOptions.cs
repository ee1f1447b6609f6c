namespace HetznerBackup.Core.Scheduling;

/// <summary>Settings of the <see cref="JobScheduler"/>.</summary>
public sealed record SchedulerOptions
{
    private readonly int _maxConcurrentJobs = 1;

    /// <summary>How many jobs may run at once: the scheduler's slot count. At least 1; 1 by default.</summary>
    public int MaxConcurrentJobs
    {
        get => _maxConcurrentJobs;
        init => _maxConcurrentJobs = value >= 1
            ? value
            : throw new ArgumentOutOfRangeException(nameof(MaxConcurrentJobs), value, "At least one job must be able to run.");
    }

    /// <summary>The zone every job's cron expression is read in; this machine's by default.</summary>
    public TimeZoneInfo TimeZone { get; init; } = TimeZoneInfo.Local;
}
