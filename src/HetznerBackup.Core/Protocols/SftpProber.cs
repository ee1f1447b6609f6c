using System.Diagnostics;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace HetznerBackup.Core.Protocols;

/// <summary>
/// Probes an SFTP endpoint of a storage box: opens an SFTP session and records the server's host
/// key fingerprint (<c>SHA256:…</c>).
///
/// When the credentials carry a saved fingerprint and the server shows another key, the key is
/// refused before any credential is sent and the result is <see cref="ProbeOutcome.HostKeyMismatch"/>.
/// A server that never sends an SSH identification is reported as
/// <see cref="ProbeDiagnosis.WrongProtocolSpoken"/>.
/// </summary>
public sealed class SftpProber : IProtocolProber
{
    public SftpProber(ProbeTarget target)
    {
        Target = target;
    }

    public ProbeTarget Target { get; }

    public async Task<ProbeResult> ProbeAsync(StorageBoxCredentials credentials, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        string? fingerprint = null;
        var mismatch = false;
        ConnectionInfo? connection = null;

        try
        {
            // A private key, when given, is the only method offered, so a key login is really tested.
            AuthenticationMethod method = credentials.PrivateKey is { } key
                ? new PrivateKeyAuthenticationMethod(credentials.Username, new PrivateKeyFile(new MemoryStream(Encoding.UTF8.GetBytes(key))))
                : new PasswordAuthenticationMethod(credentials.Username, credentials.Password ?? string.Empty);

            connection = new ConnectionInfo(credentials.Host, Target.Port, credentials.Username, method);
            using var client = new SftpClient(connection);
            client.HostKeyReceived += (_, e) =>
            {
                fingerprint = "SHA256:" + e.FingerPrintSHA256;
                if (credentials.ExpectedHostKeyFingerprint is { } expected && !string.Equals(expected, fingerprint, StringComparison.Ordinal))
                {
                    mismatch = true;
                    e.CanTrust = false;
                }
            };

            await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
            client.Disconnect();

            return ProbeResult.From(Target, ProbeOutcome.Available, stopwatch, connection.ServerVersion, hostKeyFingerprint: fingerprint);
        }
        catch (Exception) when (mismatch)
        {
            return ProbeResult.From(Target, ProbeOutcome.HostKeyMismatch, stopwatch,
                $"expected {credentials.ExpectedHostKeyFingerprint}, server showed {fingerprint}", hostKeyFingerprint: fingerprint);
        }
        catch (SshConnectionException ex) when (connection?.ServerVersion is null && ex.InnerException is null)
        {
            // The port took the connection but never said it speaks SSH.
            return ProbeResult.From(Target, ProbeDiagnosis.WrongProtocolSpoken(), stopwatch, ex.Message);
        }
        catch (SshAuthenticationException ex)
        {
            return ProbeResult.From(Target, ProbeOutcome.AuthenticationFailed, stopwatch, ex.Message, hostKeyFingerprint: fingerprint);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || cancellationToken.IsCancellationRequested)
        {
            return ProbeResult.From(Target, ProbeDiagnosis.Classify(ex, Target), stopwatch, ex.Message, hostKeyFingerprint: fingerprint);
        }
    }
}
