namespace HetznerBackup.Core.Protocols;

/// <summary>What a probe signs in with. Holds the password in memory only; never logged.</summary>
public sealed record StorageBoxCredentials
{
    public required string Host { get; init; }

    public required string Username { get; init; }

    /// <summary>Null or empty when the account signs in with an SSH key only.</summary>
    public string? Password { get; init; }

    public bool HasPassword => !string.IsNullOrEmpty(Password);

    /// <summary>The private half of an SSH key as OpenSSH or PEM text; when set, SFTP signs in with it instead of the password.</summary>
    public string? PrivateKey { get; init; }

    /// <summary>The SSH host key fingerprint saved for this box (<c>SHA256:…</c>); a server showing another key is refused.</summary>
    public string? ExpectedHostKeyFingerprint { get; init; }
}
