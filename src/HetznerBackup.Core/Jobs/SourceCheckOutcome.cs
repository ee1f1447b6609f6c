namespace HetznerBackup.Core.Jobs;

/// <summary>Outcome of the pre-flight glitch check.</summary>
public enum SourceCheckOutcome
{
    /// <summary>
    /// Only Ok lets a run proceed, and the other values explain the refusal.
    /// </summary>
    Ok = 0,

    /// <summary>The source doesn't exist.</summary>
    Missing = 1,

    /// <summary>The source exists but reading it failed.</summary>
    Unreadable = 2,

    /// <summary>Readable, but reports zero total size.</summary>
    Empty = 3,

    /// <summary>The current size has fallen well below the prior successful run's size.</summary>
    Shrunk = 4,
}
