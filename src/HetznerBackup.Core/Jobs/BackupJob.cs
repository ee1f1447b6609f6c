namespace HetznerBackup.Core.Jobs;

/// <summary>
/// One configured backup: which local folder goes where on which Storage Box, when, and how
/// deletions and archives are handled.
/// </summary>
public sealed record BackupJob
{
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>The <see cref="Connections.StoredConnection"/> the job backs up to.</summary>
    public Guid ConnectionId { get; init; }

    public string Name { get; init; } = string.Empty;

    /// <summary>A disabled job is never started by the scheduler; a manual run still starts it.</summary>
    public bool Enabled { get; init; } = true;

    public string SourcePath { get; init; } = string.Empty;

    /// <summary>The job's folder on the Storage Box.</summary>
    public string RemotePath { get; init; } = string.Empty;

    public JobMode Mode { get; init; } = JobMode.Mirror;

    /// <summary>Five-field cron expression, read by <see cref="Scheduling.CronSchedule"/>.</summary>
    public string CronExpression { get; init; } = string.Empty;

    /// <summary>rclone filter patterns of what is left out.</summary>
    public IReadOnlyList<string> ExclusionPatterns { get; init; } = ExclusionDefaults.Patterns;

    /// <summary>Upload limit in KiB/s; null means unlimited.</summary>
    public int? BandwidthLimitKbps { get; init; }

    /// <summary>A run that would delete more than this share of the remote files stops instead.</summary>
    public int MaxDeletePercent { get; init; } = 10;

    /// <summary>A source that shrank by more than this share since the last success is not backed up without confirmation.</summary>
    public int SourceShrinkThresholdPercent { get; init; } = 25;

    /// <summary>Mirror mode only: move deleted and overwritten files to the archive instead of discarding them.</summary>
    public bool KeepDeletedFiles { get; init; } = true;

    public ArchiveRetention ArchiveRetention { get; init; } = new(ArchiveRetentionMode.Age, Value: 90, Daily: 7, Weekly: 4, Monthly: 12, Yearly: 0);

    public MissedRunPolicy MissedRunPolicy { get; init; } = MissedRunPolicy.RunOnWake;

    /// <summary>Why this job keeps no archive, when it keeps none; null when it does.</summary>
    public string? ArchiveDisabledReason => Mode == JobMode.Mirror && !KeepDeletedFiles
        ? "This mirror does not keep deleted files, so files changed or deleted in the source are not kept on the Storage Box."
        : null;

    /// <summary>Also where the scheduler looks back from for missed runs while the job has never run.</summary>
    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }
}
