namespace HetznerBackup.Core.Jobs;

/// <summary>How a file changed relative to the previous archive folder.</summary>
public enum ArchiveAction
{
    /// <summary>
    /// Explicit values suggest these are stored, so keep them fixed.
    /// </summary>
    Modified = 0,
    Deleted = 1,
}
