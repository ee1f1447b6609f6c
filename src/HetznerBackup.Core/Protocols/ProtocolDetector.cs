using System.Diagnostics;

namespace HetznerBackup.Core.Protocols;

/// <summary>
/// Tries every protocol of a Storage Box at once, each within a time limit, and reports them best
/// first with the one to use.
/// </summary>
public sealed class ProtocolDetector : IProtocolDetector
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    private readonly IReadOnlyList<IProtocolProber> _probers;
    private readonly TimeSpan _timeout;

    /// <summary>Without probers, one per <see cref="ProtocolCatalog.ByPreference"/> target.</summary>
    public ProtocolDetector(IEnumerable<IProtocolProber>? probers = null, TimeSpan? timeout = null)
    {
        _probers = probers?.ToArray() ?? ProtocolCatalog.ByPreference.Select(CreateProber).ToArray();
        _timeout = timeout ?? DefaultTimeout;
    }

    public async Task<ProtocolDetectionReport> DetectAsync(StorageBoxCredentials credentials, CancellationToken cancellationToken = default)
    {
        var results = await Task.WhenAll(_probers.Select(p => ProbeWithinLimitAsync(p, credentials, cancellationToken))).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        return new ProtocolDetectionReport(results);
    }

    private static IProtocolProber CreateProber(ProbeTarget target) => target.Protocol switch
    {
        TransferProtocol.Sftp => new SftpProber(target),
        TransferProtocol.WebDav => new WebDavProber(target),
        TransferProtocol.Ftps => new FtpsProber(target),
        TransferProtocol.Smb => new SmbProber(target),
        _ => throw new ArgumentOutOfRangeException(nameof(target), target, "No prober for this protocol."),
    };

    /// <summary>
    /// A prober that has not answered when the limit passes is reported as a timeout, classified
    /// like any other failure, even if it ignores its cancellation token.
    /// </summary>
    private async Task<ProbeResult> ProbeWithinLimitAsync(IProtocolProber prober, StorageBoxCredentials credentials, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(_timeout);

        try
        {
            return await prober.ProbeAsync(credentials, limit.Token).WaitAsync(limit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            return ProbeResult.From(prober.Target, ProbeDiagnosis.Classify(ex, prober.Target), stopwatch,
                $"no answer within {_timeout.TotalSeconds:0} s");
        }
    }
}
