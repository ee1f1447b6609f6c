namespace HetznerBackup.Contracts.Ipc;

/// <summary>Whose worker an endpoint belongs to: the signed-in user's, or the machine-wide service's.</summary>
public enum IpcScope
{
    User = 0,
    LocalSystem = 1,
}
