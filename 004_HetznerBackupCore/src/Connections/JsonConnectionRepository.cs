using System.Text.Json;

namespace HetznerBackup.Core.Connections;

/// <summary>
/// Keeps the saved connections in one JSON file. Every call reads the whole file, and every change
/// writes it anew through a temporary file, so a crash never leaves half a file behind.
/// </summary>
public sealed class JsonConnectionRepository : IConnectionRepository
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string _path;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public JsonConnectionRepository(string path)
    {
        _path = path;
    }

    public async Task<IReadOnlyList<StoredConnection>> ListAsync(CancellationToken cancellationToken = default)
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

    /// <summary>Null when no connection has that id.</summary>
    public async Task<StoredConnection> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var all = await ListAsync(cancellationToken).ConfigureAwait(false);
        return all.FirstOrDefault(c => c.Id == id)!;
    }

    /// <summary>Names match regardless of case; null when none does.</summary>
    public async Task<StoredConnection> FindByNameAsync(string name, CancellationToken cancellationToken = default)
    {
        var all = await ListAsync(cancellationToken).ConfigureAwait(false);
        return all.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))!;
    }

    public Task AddAsync(StoredConnection connection, CancellationToken cancellationToken = default)
    {
        return ChangeAsync(all => all.Add(connection), cancellationToken);
    }

    /// <summary>Replaces the connection with the same id; throws <see cref="KeyNotFoundException"/> when there is none.</summary>
    public Task UpdateAsync(StoredConnection connection, CancellationToken cancellationToken = default)
    {
        return ChangeAsync(all =>
        {
            var index = all.FindIndex(c => c.Id == connection.Id);
            if (index < 0)
            {
                throw new KeyNotFoundException($"No connection has the id {connection.Id}.");
            }

            all[index] = connection;
        }, cancellationToken);
    }

    public async Task<bool> DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var removed = false;
        await ChangeAsync(all => removed = all.RemoveAll(c => c.Id == id) > 0, cancellationToken).ConfigureAwait(false);
        return removed;
    }

    private async Task ChangeAsync(Action<List<StoredConnection>> change, CancellationToken cancellationToken)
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

    /// <summary>An absent file reads as no connections.</summary>
    private async Task<List<StoredConnection>> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path))
        {
            return [];
        }

        await using var stream = File.OpenRead(_path);
        return await JsonSerializer.DeserializeAsync<List<StoredConnection>>(stream, Options, cancellationToken).ConfigureAwait(false) ?? [];
    }
}
