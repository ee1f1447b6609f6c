/*
 * Declares storage operations for saved connections: list them all, look one up by Guid or by
 * name, add, update, and delete by Guid with a bool result.
 */
using HetznerBackup.Contracts;

namespace HetznerBackup.Core.Connections;

/// <summary>Persistence for the named-connection registry.</summary>
public interface IConnectionRepository
{
    Task<IReadOnlyList<StoredConnection>> ListAsync(CancellationToken cancellationToken = default);

    Task<StoredConnection> GetAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Looks a connection up by its name, separate from the Guid key that GetAsync and DeleteAsync
    /// use.
    /// </summary>
    Task<StoredConnection> FindByNameAsync(string name, CancellationToken cancellationToken = default);

    Task AddAsync(StoredConnection connection, CancellationToken cancellationToken = default);

    Task UpdateAsync(StoredConnection connection, CancellationToken cancellationToken = default);

    Task<bool> DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
