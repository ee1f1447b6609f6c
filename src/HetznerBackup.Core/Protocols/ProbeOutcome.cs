namespace HetznerBackup.Core.Protocols;

/// <summary>Outcome of one protocol probe.</summary>
public enum ProbeOutcome
{
    Available = 0,

    /// <summary>The server accepted the connection but rejected the credentials.</summary>
    AuthenticationFailed = 1,

    /// <summary>
    /// The server's host key differs from the expected one.
    /// </summary>
    HostKeyMismatch = 2,

    /// <summary>The protocol is reachable but disabled on the Storage Box.</summary>
    DisabledOnStorageBox = 3,

    /// <summary>The port is blocked on the network side.</summary>
    BlockedByNetwork = 4,

    /// <summary>A protocol responded but refused this credential type.</summary>
    CredentialsNotSupported = 5,

    /// <summary>The hostname didn't resolve.</summary>
    HostNotFound = 6,

    /// <summary>
    /// Any failure that matches none of the outcomes above.
    /// </summary>
    Error = 7,
}
