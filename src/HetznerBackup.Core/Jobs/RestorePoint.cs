namespace HetznerBackup.Core.Jobs;

/// <summary>
/// A state of a job's files that can be restored: the live copy, or one archive folder of the
/// versions a run replaced or deleted. <paramref name="Files"/> and <paramref name="Bytes"/> count
/// what lies in it.
/// </summary>
public sealed record RestorePoint(string RemotePath, DateTimeOffset TakenAt, long Files, long Bytes, bool IsLiveCopy, string Label);
