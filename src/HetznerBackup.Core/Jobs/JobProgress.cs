namespace HetznerBackup.Core.Jobs;

/// <summary>A running job's progress at one moment.</summary>
public sealed record JobProgress
{
    public string CurrentFile { get; init; } = string.Empty;

    public long FilesTransferred { get; init; }

    public long BytesTransferred { get; init; }

    /// <summary>Bytes the run expects to move in all; 0 while unknown.</summary>
    public long TotalBytes { get; init; }

    public double BytesPerSecond { get; init; }

    /// <summary>Time left; null while unknown.</summary>
    public TimeSpan? Eta { get; init; }
}
