namespace HetznerBackup.Core.Jobs;

public enum MissedRunPolicy
{
    /// <summary>Wait for the next occurrence, discarding the missed one.</summary>
    SkipToNext = 1,

    /// <summary>Run the missed occurrence as soon as the scheduler is back up.</summary>
    RunOnWake = 0,
}
