/*
 * Tests the connection probes. ProbeDiagnosis.Classify turns socket errors and exception chains
 * into outcomes, with the port taking part in the decision. ProbeResult.From turns an outcome into
 * a summary, a usable flag and remediation text. FtpsProber is run against a loopback TcpListener
 * scripted to send a given greeting and reply, so FTP control-channel failures are checked without
 * a real server.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using HetznerBackup.Core.Protocols;

namespace HetznerBackup.Tests.Core;

public class ProbeDiagnosisTests
{
    [Theory]
    [InlineData(SocketError.ConnectionRefused, 22, ProbeOutcome.BlockedByNetwork)]
    [InlineData(SocketError.ConnectionRefused, 23, ProbeOutcome.DisabledOnStorageBox)]
    [InlineData(SocketError.HostNotFound, 23, ProbeOutcome.HostNotFound)]
    [InlineData(SocketError.TimedOut, 443, ProbeOutcome.BlockedByNetwork)]
    [InlineData(SocketError.AddressAlreadyInUse, 22, ProbeOutcome.Error)]
    public void SocketErrorsAreClassifiedByPort(SocketError error, int port, ProbeOutcome expected)
    {
        // The protocol is always Sftp here, so the rows show the port deciding. A refusal on 22 is
        // BlockedByNetwork, a refusal on 23 is DisabledOnStorageBox, a timeout is
        // BlockedByNetwork, and an unlisted error is Error.
        var target = new ProbeTarget(TransferProtocol.Sftp, port);
        Assert.Equal(expected, ProbeDiagnosis.Classify(error, target));
        // The same error wrapped as the inner SocketException of an HttpRequestException must give
        // the same outcome, so the classifier looks through inner exceptions.
        Assert.Equal(expected, ProbeDiagnosis.Classify(new HttpRequestException("wrapped", new SocketException((int)error)), target));
    }

    [Fact]
    public void ExceptionChainsAreClassifiedByTheFirstKnownType()
    {
        // A TLS failure inside an HttpRequestException, a plain IOException and a
        // TaskCanceledException all count as BlockedByNetwork. Any other exception type falls back
        // to Error.
        var target = ProtocolCatalog.WebDav;
        Assert.Equal(ProbeOutcome.BlockedByNetwork, ProbeDiagnosis.Classify(new HttpRequestException("tls", new AuthenticationException()), target));
        Assert.Equal(ProbeOutcome.BlockedByNetwork, ProbeDiagnosis.Classify(new IOException("reset"), target));
        Assert.Equal(ProbeOutcome.BlockedByNetwork, ProbeDiagnosis.Classify(new TaskCanceledException(), target));
        Assert.Equal(ProbeOutcome.Error, ProbeDiagnosis.Classify(new InvalidOperationException("odd"), target));
    }

    [Theory]
    [InlineData(TransferProtocol.Sftp, 23, ProbeOutcome.BlockedByNetwork, "Port 23 is not reachable")]
    [InlineData(TransferProtocol.Sftp, 22, ProbeOutcome.BlockedByNetwork, "Port 22 is not reachable")]
    [InlineData(TransferProtocol.Ftps, 21, ProbeOutcome.BlockedByNetwork, "Port 21 is not reachable")]
    [InlineData(TransferProtocol.Sftp, 23, ProbeOutcome.DisabledOnStorageBox, "SSH support is switched off")]
    [InlineData(TransferProtocol.WebDav, 443, ProbeOutcome.DisabledOnStorageBox, "WebDAV is switched off")]
    [InlineData(TransferProtocol.Ftps, 21, ProbeOutcome.DisabledOnStorageBox, "The service did not answer.")]
    [InlineData(TransferProtocol.Smb, 445, ProbeOutcome.Available, "Reachable: the service answered an SMB negotiation.")]
    [InlineData(TransferProtocol.Sftp, 23, ProbeOutcome.Available, "Available: SSH support is enabled")]
    [InlineData(TransferProtocol.Sftp, 22, ProbeOutcome.Available, "Available: the login succeeded.")]
    [InlineData(TransferProtocol.Sftp, 22, ProbeOutcome.HostNotFound, "The hostname did not resolve.")]
    [InlineData(TransferProtocol.Sftp, 22, (ProbeOutcome)99, "The probe failed for an unexpected reason.")]
    public void OutcomesLeadToTheirMessages(TransferProtocol protocol, int port, ProbeOutcome outcome, string summaryStart)
    {
        // The summary depends on the protocol and port as well as the outcome. Sftp on 23 and on
        // 22 read differently when Available. Ftps DisabledOnStorageBox gets the generic no-answer
        // text. An undefined outcome value gets the unexpected-reason text. Only the start of each
        // summary is compared.
        var result = ProbeResult.From(new ProbeTarget(protocol, port), outcome, Stopwatch.StartNew(), "detail");
        Assert.StartsWith(summaryStart, result.Summary);
        // IsUsable is true only for Available. The diagnostic string passes through unchanged.
        Assert.Equal(outcome == ProbeOutcome.Available, result.IsUsable);
        Assert.Equal("detail", result.Diagnostic);
    }

    [Theory]
    [InlineData(TransferProtocol.Sftp, true)]
    [InlineData(TransferProtocol.WebDav, false)]
    public void OnlySshTransportsGetTheKeyHint(TransferProtocol protocol, bool hint)
    {
        // For AuthenticationFailed, the remediation mentions an SSH key for Sftp but not for
        // WebDav.
        var result = ProbeResult.From(new ProbeTarget(protocol, 22), ProbeOutcome.AuthenticationFailed, Stopwatch.StartNew());
        Assert.Equal(hint, result.Remediation.Contains("SSH key"));
    }
}

public class FtpsProberTests
{
    private static readonly StorageBoxCredentials Login = new() { Host = "127.0.0.1", Username = "u1", Password = "secret" };

    [Theory]
    [InlineData("SSH-2.0-OpenSSH_9.6\r\n", null, ProbeOutcome.BlockedByNetwork, "non-FTP response: SSH-2.0-OpenSSH_9.6")]
    [InlineData("421 Too many connections\r\n", null, ProbeOutcome.BlockedByNetwork, "FTP 421: 421 Too many connections")]
    [InlineData("220-Welcome\r\n220-to the box\r\n220 Ready\r\n", "502 AUTH not understood\r\n", ProbeOutcome.Error,
        "server refused AUTH TLS: FTP 502: 502 AUTH not understood")]
    public async Task ServerThatWillNotDoFtpsIsReported(string greeting, string? authReply, ProbeOutcome expected, string diagnostic)
    {
        // Port 0 lets the OS pick a free port, which is then read back from LocalEndpoint.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        string? command = null;
        // The server sends the greeting. If an AUTH reply is scripted, it reads one line and
        // answers it. It then blocks on a read, which keeps the connection open until the prober
        // closes it or sends more.
        var server = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            await stream.WriteAsync(Encoding.ASCII.GetBytes(greeting));
            if (authReply is not null)
            {
                command = await new StreamReader(stream).ReadLineAsync();
                await stream.WriteAsync(Encoding.ASCII.GetBytes(authReply));
            }
            _ = await stream.ReadAsync(new byte[64]);
        });

        var result = await new FtpsProber(new ProbeTarget(TransferProtocol.Ftps, port)).ProbeAsync(Login, CancellationToken.None);
        // The ten-second bound makes a stuck server task fail the test instead of hanging it.
        // Waiting also makes sure command has been written before it is checked.
        await server.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(expected, result.Outcome);
        Assert.Equal(diagnostic, result.Diagnostic);
        Assert.Equal(authReply is null ? null : "AUTH TLS", command);
    }

    [Fact]
    public async Task NothingListeningIsARefusedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var target = new ProbeTarget(TransferProtocol.Ftps, ((IPEndPoint)listener.LocalEndpoint).Port);
        // Stopping the listener frees a port known to have nothing listening, so the connect
        // attempt is refused.
        listener.Stop();

        var result = await new FtpsProber(target).ProbeAsync(Login, CancellationToken.None);

        Assert.Equal(ProbeDiagnosis.Classify(SocketError.ConnectionRefused, target), result.Outcome);
        // Together the two assertions pin down that a refused connection to this Ftps target
        // counts as DisabledOnStorageBox.
        Assert.Equal(ProbeOutcome.DisabledOnStorageBox, result.Outcome);
    }

    [Fact]
    public async Task KeyOnlyLoginIsNotSupported()
    {
        // With no password, the prober reports CredentialsNotSupported.
        var result = await new FtpsProber(ProtocolCatalog.Ftps).ProbeAsync(Login with { Password = null }, CancellationToken.None);
        Assert.Equal(ProbeOutcome.CredentialsNotSupported, result.Outcome);
    }
}
