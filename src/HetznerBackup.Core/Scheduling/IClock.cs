namespace HetznerBackup.Core.Scheduling;

/// <summary>Abstracted so schedule math stays deterministic rather than reading the real clock.</summary>
public interface IClock
{
    /// <summary>
    /// Read this instead of DateTimeOffset.UtcNow so tests can fix the time.
    /// </summary>
    DateTimeOffset UtcNow { get; }
}
