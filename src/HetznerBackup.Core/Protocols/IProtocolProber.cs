namespace HetznerBackup.Core.Protocols;

/// <summary>One concrete probe per target protocol (<see cref="ProbeTarget"/>), behind a common interface.</summary>
public interface IProtocolProber
{
    /// <summary>
    /// Identifies which protocol this probe covers.
    /// </summary>
    ProbeTarget Target { get; }

    Task<ProbeResult> ProbeAsync(StorageBoxCredentials credentials, CancellationToken cancellationToken);
}
