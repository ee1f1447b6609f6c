namespace HetznerBackup.Core.Protocols;

/// <summary>
/// One concrete protocol endpoint a Storage Box can be reached on.
/// </summary>
public sealed record ProbeTarget(TransferProtocol Protocol, int Port)
{
    /// <summary>Lower is preferred. See <see cref="ProtocolCatalog.RankOf(ProbeTarget)"/>.</summary>
    public int Rank => ProtocolCatalog.RankOf(this);

    /// <summary>Ports 21 and 22 cannot be switched off on a Storage Box.</summary>
    public bool AlwaysEnabledOnStorageBox => Port is 21 or 22;

    /// <summary>Every other port may legitimately be switched off in the Hetzner Console.</summary>
    public bool IsOptIn => !AlwaysEnabledOnStorageBox;

    /// <summary>SSH keys authenticate the <b>SSH channel</b> of a transport, so they work over SFTP on either port.</summary>
    public bool SupportsKeyAuthentication => Protocol == TransferProtocol.Sftp;

    /// <summary>
    /// Known protocols get fixed names; any other enum value falls back to its ToString.
    /// </summary>
    public string DisplayName => Protocol switch
    {
        TransferProtocol.Sftp => $"SFTP on port {Port}",
        TransferProtocol.WebDav => $"WebDAV on port {Port}",
        TransferProtocol.Ftps => $"FTPS on port {Port}",
        TransferProtocol.Smb => $"SMB on port {Port}",
        _ => $"{Protocol} on port {Port}",
    };

    /// <summary>
    /// Used by ProbeResult.ToString, so log lines read like "SFTP on port 23: Available (...)".
    /// </summary>
    public override string ToString() => DisplayName;
}
