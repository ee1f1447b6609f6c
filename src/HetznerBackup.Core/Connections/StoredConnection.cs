using HetznerBackup.Core.Protocols;

namespace HetznerBackup.Core.Connections;

/// <summary>
/// A saved Storage Box account and how to reach it. The secret itself (password or private key) is
/// never held here, only <see cref="CredentialReference"/>, the key the credential store gave for it.
/// </summary>
public sealed record StoredConnection
{
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>The name the person gave it; unique among connections.</summary>
    public string Name { get; init; } = string.Empty;

    public string Host { get; init; } = string.Empty;

    public string Username { get; init; } = string.Empty;

    public TransferProtocol Protocol { get; init; } = TransferProtocol.Sftp;

    public int Port { get; init; } = 23;

    public StorageBoxAuthMethod AuthMethod { get; init; } = StorageBoxAuthMethod.Password;

    /// <summary>A Hetzner sub-account's username is the main account's with a "-sub" suffix, e.g. "u123456-sub1".</summary>
    public bool IsSubAccount => Username.Contains("-sub", StringComparison.OrdinalIgnoreCase);

    /// <summary>The SSH host key accepted for this box; null until one is, and on transports without one.</summary>
    public string? HostKeyFingerprint { get; init; }

    /// <summary>What <see cref="Security.ICredentialStore.StoreAsync"/> returned for this connection's secret; null if none is stored.</summary>
    public string? CredentialReference { get; init; }
}
