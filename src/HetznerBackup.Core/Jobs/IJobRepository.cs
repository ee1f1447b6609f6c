/*
 * Declares storage for backup jobs keyed by Guid: list them, get one, add, update, and delete one
 * with a bool result.
 */
namespace HetznerBackup.Core.Jobs;

public interface IJobRepository
{
    Task<IReadOnlyList<BackupJob>> ListAsync(CancellationToken cancellationToken = default);

    Task<BackupJob> GetAsync(Guid id, CancellationToken cancellationToken = default);

    Task AddAsync(BackupJob job, CancellationToken cancellationToken = default);

    Task UpdateAsync(BackupJob job, CancellationToken cancellationToken = default);

    Task<bool> DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
