namespace HetznerBackup.Core.Rclone;

/// <summary>
/// One file or folder on the remote. <paramref name="Path"/> is relative to the listed folder, with
/// forward slashes; <paramref name="Size"/> is 0 for a folder.
/// </summary>
public sealed record RemoteEntry(string Name, string Path, bool IsDirectory, long Size, DateTimeOffset ModifiedAt);
