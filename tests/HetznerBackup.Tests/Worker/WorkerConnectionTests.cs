/*
 * Checks the worker's control calls for ping, connection create/list/delete, protocol probing and
 * pause through the shared worker fixture. The fixture points the worker at localhost as the
 * Storage Box host, so probes and connections reach the local SFTP service. Tests that change
 * shared state undo it, because every class in the worker collection uses the same process.
 */
using Google.Protobuf.WellKnownTypes;
using HetznerBackup.Contracts.V1;

namespace HetznerBackup.Tests.Worker;

/// <summary>Connections, probing and pause through the worker's socket, against the stand-in Storage Box.</summary>
[Collection(WorkerCollection.Name)]
public sealed class WorkerConnectionTests(WorkerFixture worker)
{
    private WorkerControl.WorkerControlClient Client => worker.Client;

    [Fact]
    public async Task Ping_answers_protocol_one()
    {
        // Called without CallOptions, so it has no deadline.
        var reply = await Client.PingAsync(new PingRequest { ClientVersion = "test" });

        Assert.Equal(1, reply.ProtocolVersion);
        Assert.NotEmpty(reply.WorkerVersion);
        Assert.Equal(Environment.MachineName, reply.MachineName);
        Assert.NotNull(reply.StartedAt);
    }

    [Theory]
    [InlineData(AuthMethod.Password)]
    [InlineData(AuthMethod.SshKey)]
    public async Task Create_list_and_delete_a_connection(AuthMethod auth)
    {
        var name = $"box-{auth}";
        var created = await Client.CreateConnectionAsync(new CreateConnectionRequest
        {
            Name = name, Username = "u123-sub1", Password = "pw", AuthMethod = auth, Protocol = TransferProtocol.Sftp,
        }, WorkerFixture.Call);

        // The host comes from HETZNERBACKUP_STORAGEBOX_HOST, which the fixture sets. No port is
        // given, yet 23 is expected, and the "-sub1" username is expected to be reported as a
        // sub-account.
        Assert.Equal("localhost", created.Connection!.Host);
        Assert.True(created.Connection.IsSubAccount);
        Assert.Equal(23, created.Connection.Port);
        Assert.Equal(auth, created.Connection.AuthMethod);
        // Only key authentication returns a public key line, its SHA256 fingerprint and an https
        // link for uploading the key. Password connections return an empty key line.
        if (auth == AuthMethod.SshKey)
        {
            Assert.StartsWith("ssh-rsa AAAA", created.PublicKeyLine);
            Assert.StartsWith("SHA256:", created.PublicKeyFingerprint);
            Assert.StartsWith("https://", created.KeyUploadDocsUrl);
        }
        else
        {
            Assert.Empty(created.PublicKeyLine);
        }

        var listed = await Client.ListConnectionsAsync(new Empty(), WorkerFixture.Call);
        Assert.Contains(listed.Connections, c => c.Id == created.Connection.Id && c.Name == name);

        // Deleting must remove the connection from the next listing, so repeated runs do not
        // accumulate connections.
        await Client.DeleteConnectionAsync(new IdRequest { Id = created.Connection.Id }, WorkerFixture.Call);
        listed = await Client.ListConnectionsAsync(new Empty(), WorkerFixture.Call);
        Assert.DoesNotContain(listed.Connections, c => c.Id == created.Connection.Id);
    }

    [Fact]
    public async Task Probe_recommends_sftp_on_23_and_reads_smb_as_switched_off()
    {
        var reply = await Client.ProbeProtocolsAsync(
            new ProbeProtocolsRequest { Username = WorkerFixture.User, Password = WorkerFixture.Password }, WorkerFixture.Call);

        // The recommended result must be SFTP on port 23 and carry a host key fingerprint. SMB is
        // the one protocol expected to be reported as switched off on the Storage Box, and every
        // other protocol must be available.
        var recommended = reply.Results[reply.RecommendedIndex];
        Assert.Equal((TransferProtocol.Sftp, 23, ProbeOutcome.Available), (recommended.Protocol, recommended.Port, recommended.Outcome));
        Assert.StartsWith("SHA256:", recommended.HostKeyFingerprint);
        Assert.All(reply.Results.Where(r => r.Protocol != TransferProtocol.Smb), r => Assert.Equal(ProbeOutcome.Available, r.Outcome));
        Assert.Equal(ProbeOutcome.DisabledOnStorageBox, reply.Results.Single(r => r.Protocol == TransferProtocol.Smb).Outcome);
        Assert.NotEmpty(reply.Headline);
    }

    [Fact]
    public async Task Probe_with_a_wrong_password_says_the_login_was_rejected()
    {
        var reply = await Client.ProbeProtocolsAsync(
            new ProbeProtocolsRequest { Username = WorkerFixture.User, Password = "wrong" }, WorkerFixture.Call);

        // When every login is rejected nothing is recommended, which is reported as index -1.
        Assert.Equal(-1, reply.RecommendedIndex);
        Assert.All(reply.Results.Where(r => r.Protocol != TransferProtocol.Smb),
            r => Assert.Equal(ProbeOutcome.AuthenticationFailed, r.Outcome));
    }

    [Fact]
    public async Task Probe_of_a_saved_connection_uses_its_stored_password()
    {
        var connection = await worker.CreateConnectionAsync("probe-saved");

        // Only the connection id is sent, so a successful probe shows that the worker used the
        // password it stored for the connection.
        var reply = await Client.ProbeProtocolsAsync(new ProbeProtocolsRequest { ConnectionId = connection.Id }, WorkerFixture.Call);

        Assert.Equal(ProbeOutcome.Available, reply.Results[0].Outcome);
        await Client.DeleteConnectionAsync(new IdRequest { Id = connection.Id }, WorkerFixture.Call);
    }

    [Fact]
    public async Task Pause_and_resume_show_in_settings_and_ping()
    {
        await Client.SetPausedAsync(new SetPausedRequest { Paused = true }, WorkerFixture.Call);
        var settings = await Client.GetSettingsAsync(new Empty(), WorkerFixture.Call);
        var paused = await Client.PingAsync(new PingRequest());

        // Pause is undone before any assertion, so a failure here cannot leave the shared worker
        // paused for later tests.
        await Client.SetPausedAsync(new SetPausedRequest { Paused = false }, WorkerFixture.Call);
        var resumed = await Client.GetSettingsAsync(new Empty(), WorkerFixture.Call);

        Assert.True(settings.Paused);
        Assert.Equal(WorkerState.Paused, paused.State);
        Assert.False(resumed.Paused);
        Assert.Equal(worker.DataDirectory, settings.DataDirectory);
        // Settings also report the data directory, the rclone version and a credential store name,
        // and the settings file must exist in the data directory.
        Assert.StartsWith("rclone v", settings.RcloneVersion);
        Assert.NotEmpty(settings.CredentialStoreName);
        Assert.True(File.Exists(Path.Combine(worker.DataDirectory, "worker-settings.json")));
    }
}
