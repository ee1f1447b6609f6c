namespace HetznerBackup.Core.Rclone;

/// <summary>How one <see cref="RcloneRcClient.SyncAsync"/> runs.</summary>
public sealed record RcloneSyncOptions
{
    /// <summary>Remote folder that replaced and deleted files move into; null to discard them.</summary>
    public string? BackupDirectory { get; init; }

    /// <summary>rclone filter patterns left out of the sync, on both sides.</summary>
    public IReadOnlyList<string> Exclusions { get; init; } = [];

    /// <summary>Upload limit in bytes per second; 0 means unlimited.</summary>
    public long BandwidthLimitBytesPerSecond { get; init; }

    /// <summary>The most files the sync may delete; null means no limit.</summary>
    public long? MaxDelete { get; init; }

    /// <summary>Report what would be done without changing anything.</summary>
    public bool DryRun { get; init; }
}
