namespace HetznerBackup.Core.Jobs;

public enum JobRunStatus
{
    Running = 0,
    Success = 1,
    Failed = 2,
    Cancelled = 3,
    /// <summary>
    /// Distinct from Failed, so the run history shows why a run stopped.
    /// </summary>
    DeletionThresholdExceeded = 4,

    /// <summary>The pre-flight glitch check refused to run.</summary>
    SourceCheckFailed = 5,
}
