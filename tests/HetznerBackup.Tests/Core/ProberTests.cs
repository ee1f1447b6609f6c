using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using HetznerBackup.Core.Protocols;
using HetznerBackup.Core.Security;
using Renci.SshNet;
using Renci.SshNet.Security;

namespace HetznerBackup.Tests.Core;

public class ProberTests
{
    private static readonly StorageBoxCredentials Credentials = new() { Host = "127.0.0.1", Username = "u", Password = "p" };

    private static IProtocolProber Prober(TransferProtocol protocol, int port) => protocol switch
    {
        TransferProtocol.Sftp => new SftpProber(new(protocol, port)),
        TransferProtocol.WebDav => new WebDavProber(new(protocol, port)),
        _ => new SmbProber(new(protocol, port)),
    };

    // A refusal must reach ProbeDiagnosis with the prober's own target: on a port that can be
    // switched off that reads as switched off, not as a network block or an error. Ports 21 and 22
    // (the always-on ones) are served by the stand-in here, so a closed free port stands in.
    [Theory]
    [InlineData(TransferProtocol.Sftp)]
    [InlineData(TransferProtocol.WebDav)]
    [InlineData(TransferProtocol.Smb)]
    public async Task RefusedPortIsClassifiedForItsTarget(TransferProtocol protocol)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var result = await Prober(protocol, port).ProbeAsync(Credentials, CancellationToken.None);

        Assert.Equal(ProbeOutcome.DisabledOnStorageBox, result.Outcome);
        Assert.Equal(ProbeOutcome.BlockedByNetwork, ProbeDiagnosis.Classify(SocketError.ConnectionRefused, result.Target with { Port = 22 }));
    }

    // Something on the port that greets with text of another protocol and hangs up.
    [Theory]
    [InlineData(TransferProtocol.Sftp)]
    [InlineData(TransferProtocol.WebDav)]
    [InlineData(TransferProtocol.Smb)]
    public async Task WrongProtocolSpokenIsReported(TransferProtocol protocol)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var server = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            await client.GetStream().WriteAsync("HTTP/1.0 400 Bad Request\r\n\r\n"u8.ToArray());
            await Task.Delay(300);
        });

        var result = await Prober(protocol, ((IPEndPoint)listener.LocalEndpoint).Port).ProbeAsync(Credentials, CancellationToken.None);
        await server;
        listener.Stop();

        Assert.Equal(ProbeDiagnosis.WrongProtocolSpoken(), result.Outcome);
        Assert.False(result.IsUsable);
    }

    // A server that takes the connection and says nothing must become a result within the limit.
    [Fact]
    public async Task SilentServerTimesOutIntoAResult()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var detector = new ProtocolDetector([new SftpProber(new(TransferProtocol.Sftp, ((IPEndPoint)listener.LocalEndpoint).Port))], TimeSpan.FromSeconds(1));

        var report = await detector.DetectAsync(Credentials).WaitAsync(TimeSpan.FromSeconds(10));
        listener.Stop();

        Assert.Equal(ProbeOutcome.BlockedByNetwork, Assert.Single(report.Results).Outcome);
        Assert.Null(report.Recommended);
    }

    // The public line and fingerprint handed to the person must belong to the private key the
    // worker signs in with.
    [Fact]
    public void KeyPairPublicLineMatchesPrivateKey()
    {
        var pair = SshKeyPair.Generate("test");

        var key = new PrivateKeyFile(new MemoryStream(Encoding.UTF8.GetBytes(pair.PrivateKeyPem)));
        var blob = ((KeyHostAlgorithm)key.HostKeyAlgorithms.First()).Data;

        Assert.Equal($"ssh-rsa {Convert.ToBase64String(blob)} test", pair.PublicKeyLine);
        Assert.Equal("SHA256:" + Convert.ToBase64String(SHA256.HashData(blob)).TrimEnd('='), pair.Fingerprint);
    }
}
