/*
 * Selects how a Storage Box login authenticates: password or SSH key.
 */
namespace HetznerBackup.Core.Protocols;

public enum StorageBoxAuthMethod
{
    Password = 0,
    SshKey = 1,
}
