namespace HetznerBackup.Core.Protocols;

/// <summary>Probes a Storage Box with a saved credential, returning a diagnostic per protocol tried.</summary>
public interface IProtocolDetector
{
    /// <summary>
    /// Yields one diagnostic per protocol tried, all collected into a single report.
    /// </summary>
    Task<ProtocolDetectionReport> DetectAsync(StorageBoxCredentials credentials, CancellationToken cancellationToken = default);
}
