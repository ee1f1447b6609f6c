namespace HetznerBackup.Worker.Ipc;

/// <summary>
/// The slice of the worker's credential store that a client needs to know.
/// </summary>
public interface ICredentialStoreDescriptor
{
    /// <summary>
    /// The store's name is the only detail clients get about credentials.
    /// </summary>
    string Name { get; }
}
