using System.Text.Json;

namespace HetznerBackup.Core.Jobs;

/// <summary>
/// Keeps the backup jobs in one JSON file. Every call reads the whole file, and every change writes
/// it anew through a temporary file, so a crash never leaves half a file behind.
/// </summary>
public sealed class JsonJobRepository : IJobRepository
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string _path;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public JsonJobRepository(string path)
    {
        _path = path;
    }

    public async Task<IReadOnlyList<BackupJob>> ListAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ReadAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>Null when no job has that id.</summary>
    public async Task<BackupJob> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var all = await ListAsync(cancellationToken).ConfigureAwait(false);
        return all.FirstOrDefault(j => j.Id == id)!;
    }

    public Task AddAsync(BackupJob job, CancellationToken cancellationToken = default)
    {
        return ChangeAsync(all => all.Add(job), cancellationToken);
    }

    /// <summary>Replaces the job with the same id; throws <see cref="KeyNotFoundException"/> when there is none.</summary>
    public Task UpdateAsync(BackupJob job, CancellationToken cancellationToken = default)
    {
        return ChangeAsync(all =>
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
        await ChangeAsync(all => removed = all.RemoveAll(j => j.Id == id) > 0, cancellationToken).ConfigureAwait(false);
        return removed;
    }

    private async Task ChangeAsync(Action<List<BackupJob>> change, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var all = await ReadAsync(cancellationToken).ConfigureAwait(false);
            change(all);

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            var temporary = _path + ".tmp";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(all, Options), cancellationToken).ConfigureAwait(false);
            File.Move(temporary, _path, overwrite: true);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>An absent file reads as no jobs.</summary>
    private async Task<List<BackupJob>> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path))
        {
            return [];
        }

        await using var stream = File.OpenRead(_path);
        return await JsonSerializer.DeserializeAsync<List<BackupJob>>(stream, Options, cancellationToken).ConfigureAwait(false) ?? [];
    }
}
