namespace HetznerBackup.Core.Jobs;

/// <summary>One archive folder of a job as the run history records it.</summary>
public sealed record ArchiveFolderSummary
{
    /// <summary>Name of the archive folder, as in <see cref="ManagedFolder.Name"/>.</summary>
    public string ArchiveFolder { get; init; } = string.Empty;

    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>Files recorded in it.</summary>
    public long FileCount { get; init; }

    public long TotalBytes { get; init; }
}
