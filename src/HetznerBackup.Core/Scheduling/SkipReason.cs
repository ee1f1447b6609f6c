namespace HetznerBackup.Core.Scheduling;

public enum SkipReason
{
    /// <summary>The job is already running.</summary>
    AlreadyRunning = 0,

    /// <summary>No free concurrency slot.</summary>
    NoFreeSlot = 1,
}
