namespace HetznerBackup.Core.Rclone;

/// <summary>
/// What one <see cref="RcloneRcClient.SyncAsync"/> did (or, in a dry run, would do).
/// <paramref name="MovedToBackupDirectory"/> is whether a run that was given a backup folder moved
/// a replaced or deleted file into it. <paramref name="LogExcerpt"/> holds rclone's last notices and
/// errors; after a failure its first line is the reason.
/// </summary>
public sealed record RcloneSyncResult(
    bool Success,
    long FilesTransferred,
    long BytesTransferred,
    long FilesDeleted,
    long Errors,
    bool MaxDeleteExceeded,
    bool MovedToBackupDirectory,
    string LogExcerpt);
