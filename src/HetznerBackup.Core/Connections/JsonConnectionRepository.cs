using HetznerBackup.Core.Storage;

namespace HetznerBackup.Core.Connections;

/// <summary>
/// Keeps the saved connections in one JSON file. Every call reads the whole file, and every change
/// writes it anew through a temporary file, so a crash never leaves half a file behind.
/// </summary>
public sealed class JsonConnectionRepository : IConnectionRepository
{
    private readonly JsonFile<List<StoredConnection>> _file;

    public JsonConnectionRepository(string path)
    {
        _file = new JsonFile<List<StoredConnection>>(path);
    }

    public async Task<IReadOnlyList<StoredConnection>> ListAsync(CancellationToken cancellationToken = default)
    {
        return await _file.ReadAsync(cancellationToken).ConfigureAwait(false);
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
        return _file.ChangeAsync(all => all.Add(connection), cancellationToken);
    }

    /// <summary>Replaces the connection with the same id; throws <see cref="KeyNotFoundException"/> when there is none.</summary>
    public Task UpdateAsync(StoredConnection connection, CancellationToken cancellationToken = default)
    {
        return _file.ChangeAsync(all =>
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
        await _file.ChangeAsync(all => removed = all.RemoveAll(c => c.Id == id) > 0, cancellationToken).ConfigureAwait(false);
        return removed;
    }
}
