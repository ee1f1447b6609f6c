namespace HetznerBackup.Core.Jobs;

/// <summary>One run of a job: added when it starts, updated as it goes and when it ends.</summary>
public sealed record JobRun
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public Guid JobId { get; init; }

    public DateTimeOffset StartedAt { get; init; }

    /// <summary>Null while the run is going.</summary>
    public DateTimeOffset? FinishedAt { get; init; }

    public JobRunStatus Status { get; init; } = JobRunStatus.Running;

    public long FilesTransferred { get; init; }

    public long BytesTransferred { get; init; }

    public long FilesDeleted { get; init; }

    public long Errors { get; init; }

    /// <summary>Name of the archive folder this run moved replaced and deleted files into; null if none.</summary>
    public string? ArchiveFolder { get; init; }

    /// <summary>The last lines of the run's log; its first line is the one a notification shows.</summary>
    public string LogExcerpt { get; init; } = string.Empty;

    /// <summary>Files in the source when the run started; the baseline of the next run's source check.</summary>
    public long SourceFileCount { get; init; }

    /// <summary>A preview: rclone reported what it would do and changed nothing.</summary>
    public bool DryRun { get; init; }

    /// <summary>Whether a safety guard (delete limit, source check) stopped the run.</summary>
    public bool BlockedByGuard { get; init; }
}
