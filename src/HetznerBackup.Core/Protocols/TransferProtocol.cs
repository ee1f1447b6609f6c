namespace HetznerBackup.Core.Protocols;

/// <summary>One Storage Box access protocol.</summary>
public enum TransferProtocol
{
    /// <summary>
    /// Explicit values keep the stored numbers stable.
    /// </summary>
    Sftp = 0,
    WebDav = 1,
    Ftps = 2,
    Smb = 3,
}
