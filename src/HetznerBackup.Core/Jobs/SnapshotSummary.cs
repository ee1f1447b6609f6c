namespace HetznerBackup.Core.Jobs;

/// <summary>The state a successful run left the job's remote copy in.</summary>
public sealed record SnapshotSummary
{
    public Guid RunId { get; init; }

    /// <summary>When the run that made it finished.</summary>
    public DateTimeOffset TakenAt { get; init; }

    /// <summary>Files in the source when the run started.</summary>
    public long FileCount { get; init; }

    /// <summary>The archive folder the run filled, if it archived anything.</summary>
    public string? ArchiveFolder { get; init; }
}
