namespace HetznerBackup.Core.Jobs;

/// <summary>Runs one job end-to-end, persisting every <see cref="JobRun"/>.</summary>
public interface IJobExecutor
{
    /// <summary>
    /// Returns the finished run record for this job.
    /// </summary>
    Task<JobRun> ExecuteAsync(BackupJob job, JobExecutionOptions? options = null, CancellationToken cancellationToken = default);
}
