namespace HetznerBackup.Core.Jobs;

/// <summary>Pre-flight glitch detection for a job's source.</summary>
public interface ISourceCheck
{
    /// <summary>
    /// Compares the job's source against the last successful run to decide whether to proceed.
    /// </summary>
    SourceCheckResult Inspect(BackupJob job, JobRun lastSuccessful);
}
