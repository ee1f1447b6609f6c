namespace HetznerBackup.Core.Jobs;

/// <summary>One file a run moved into an archive folder, and why.</summary>
public sealed record ArchiveEntry
{
    public Guid JobId { get; init; }

    public Guid RunId { get; init; }

    /// <summary>Name of the archive folder, as in <see cref="ManagedFolder.Name"/>.</summary>
    public string ArchiveFolder { get; init; } = string.Empty;

    /// <summary>The file's path relative to the job's live copy, with forward slashes.</summary>
    public string RelativePath { get; init; } = string.Empty;

    public ArchiveAction Action { get; init; }

    public long SizeBytes { get; init; }
}
