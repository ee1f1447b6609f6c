using HetznerBackup.Core.Security;

namespace HetznerBackup.Worker.Ipc;

/// <summary>
/// Describes the worker's credential store to connected clients.
/// </summary>
public sealed class CredentialStoreDescriptor : ICredentialStoreDescriptor
{
    public CredentialStoreDescriptor(ICredentialStore store)
    {
        // Copied once here, so clients see the name the store had at construction.
        Name = store.Name;
    }

    public string Name { get; }
}
