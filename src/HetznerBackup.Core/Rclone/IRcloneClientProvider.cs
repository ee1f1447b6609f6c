using HetznerBackup.Core.Connections;

namespace HetznerBackup.Core.Rclone;

/// <summary>Produces a ready-to-execute <see cref="RcloneRcClient"/> for any stored connection, on demand.</summary>
public interface IRcloneClientProvider
{
    /// <summary>
    /// Builds the client on demand for whichever stored connection is given.
    /// </summary>
    Task<RcloneRcClient> GetClientAsync(StoredConnection connection, CancellationToken cancellationToken = default);
}
