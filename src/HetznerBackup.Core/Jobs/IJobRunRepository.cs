/*
 * Declares storage for job runs and their archive records. A run can be added and later updated,
 * and runs are queried per job Guid. Archive entries are grouped under a folder name string, which
 * is used to list, read and forget them.
 */
namespace HetznerBackup.Core.Jobs;

public interface IJobRunRepository
{
    Task AddAsync(JobRun run, CancellationToken cancellationToken = default);

    Task UpdateAsync(JobRun run, CancellationToken cancellationToken = default);

    Task<JobRun> GetAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Most recent first.</summary>
    Task<IReadOnlyList<JobRun>> ListForJobAsync(Guid jobId, int limit = 50, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike LastAsync, this asks only for the most recent successful run of the job.
    /// </summary>
    Task<JobRun> LastSuccessfulAsync(Guid jobId, CancellationToken cancellationToken = default);

    Task<JobRun> LastAsync(Guid jobId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a whole batch of entries in one call.
    /// </summary>
    Task AddArchiveEntriesAsync(IReadOnlyList<ArchiveEntry> entries, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ArchiveFolderSummary>> ListArchiveFoldersAsync(Guid jobId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ArchiveEntry>> ListArchiveEntriesAsync(string archiveFolder, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same folder string that ListArchiveEntriesAsync reads.
    /// </summary>
    Task ForgetArchiveFolderAsync(string archiveFolder, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SnapshotSummary>> ListSnapshotsAsync(Guid jobId, CancellationToken cancellationToken = default);
}
