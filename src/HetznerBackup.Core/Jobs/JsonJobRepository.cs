using HetznerBackup.Core.Storage;

namespace HetznerBackup.Core.Jobs;

/// <summary>
/// Keeps the backup jobs in one JSON file. Every call reads the whole file, and every change writes
/// it anew through a temporary file, so a crash never leaves half a file behind.
/// </summary>
public sealed class JsonJobRepository : IJobRepository
{
    private readonly JsonFile<List<BackupJob>> _file;

    public JsonJobRepository(string path)
    {
        _file = new JsonFile<List<BackupJob>>(path);
    }

    public async Task<IReadOnlyList<BackupJob>> ListAsync(CancellationToken cancellationToken = default)
    {
        return await _file.ReadAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Null when no job has that id.</summary>
    public async Task<BackupJob> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var all = await ListAsync(cancellationToken).ConfigureAwait(false);
        return all.FirstOrDefault(j => j.Id == id)!;
    }

    public Task AddAsync(BackupJob job, CancellationToken cancellationToken = default)
    {
        return _file.ChangeAsync(all => all.Add(job), cancellationToken);
    }

    /// <summary>Replaces the job with the same id; throws <see cref="KeyNotFoundException"/> when there is none.</summary>
    public Task UpdateAsync(BackupJob job, CancellationToken cancellationToken = default)
    {
        return _file.ChangeAsync(all =>
        {
            var index = all.FindIndex(j => j.Id == job.Id);
            if (index < 0)
            {
                throw new KeyNotFoundException($"No job has the id {job.Id}.");
            }

            all[index] = job;
        }, cancellationToken);
    }

    public async Task<bool> DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var removed = false;
        await _file.ChangeAsync(all => removed = all.RemoveAll(j => j.Id == id) > 0, cancellationToken).ConfigureAwait(false);
        return removed;
    }
}
