namespace HetznerBackup.Core.Protocols;

/// <summary>
/// Hetzner's protocol table, as data rather than as prose that can drift from the wire.
/// </summary>
public static class ProtocolCatalog
{
    /// <summary>
    /// Records compare by value, so any ProbeTarget with the same protocol and port equals these
    /// instances.
    /// </summary>
    public static ProbeTarget SftpHighPort { get; } = new(TransferProtocol.Sftp, 23);
    public static ProbeTarget Sftp { get; } = new(TransferProtocol.Sftp, 22);
    public static ProbeTarget WebDav { get; } = new(TransferProtocol.WebDav, 443);
    public static ProbeTarget Ftps { get; } = new(TransferProtocol.Ftps, 21);
    public static ProbeTarget Smb { get; } = new(TransferProtocol.Smb, 445);

    /// <summary>
    /// Preference order, most preferred first.
    /// </summary>
    public static IReadOnlyList<ProbeTarget> ByPreference { get; } =
    [
        SftpHighPort,
        Sftp,
        WebDav,
        Ftps,
        Smb,
    ];

    /// <summary>1-based rank; unknown targets sort last rather than throwing.</summary>
    public static int RankOf(ProbeTarget target)
    {
        // Linear scan is fine for five entries; matching compares protocol and port, so ranks
        // follow list order: port 23 is 1, SMB is 5.
        for (var index = 0; index < ByPreference.Count; index++)
        {
            if (ByPreference[index].Protocol == target.Protocol && ByPreference[index].Port == target.Port)
            {
                return index + 1;
            }
        }

        // int.MaxValue sorts unknown targets after all known ones; subtracting ranks could
        // overflow, so compare rather than subtract.
        return int.MaxValue;
    }
}
