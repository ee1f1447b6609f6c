using System.Diagnostics;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using HetznerBackup.Contracts.Ipc;
using HetznerBackup.Contracts.V1;

namespace HetznerBackup.Tests.Worker;

/// <summary>
/// The worker program started as README says (its build output, with a data directory of its own and the
/// stand-in Storage Box as host), and a client on its socket. One per test run: the socket's place comes
/// from HETZNERBACKUP_DATA_DIR, which is process-wide.
/// </summary>
public sealed class WorkerFixture : IAsyncLifetime
{
    public const string User = "hbuser";
    public const string Password = "s3cret";

    /// <summary>Where the stand-in Storage Box (stubs/storagebox/start.sh) keeps the account's files.</summary>
    public const string StorageBoxRoot = "/tmp/hb-storagebox/data";

    private Process? _process;

    public WorkerFixture()
    {
        Environment.SetEnvironmentVariable(IpcEndpoint.DataDirectoryVariable, DataDirectory);
        Client = new WorkerControl.WorkerControlClient(WorkerChannelFactory.Create());
    }

    public string DataDirectory { get; } = Directory.CreateTempSubdirectory("hb-worker-").FullName;

    public WorkerControl.WorkerControlClient Client { get; }

    public static CallOptions Call => new(deadline: DateTime.UtcNow.AddSeconds(60));

    public static string WorkerAssembly
    {
        get
        {
            var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
            return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../..",
                "005_HetznerBackupWorkerIpc/bin", configuration, "net10.0/HetznerBackup.Worker.dll"));
        }
    }

    public async Task InitializeAsync()
    {
        var start = new ProcessStartInfo("dotnet", [WorkerAssembly]) { RedirectStandardOutput = true };
        start.Environment[IpcEndpoint.DataDirectoryVariable] = DataDirectory;
        start.Environment["HETZNERBACKUP_STORAGEBOX_HOST"] = "localhost";
        _process = Process.Start(start)!;
        _process.BeginOutputReadLine();

        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var reply = await Client.PingAsync(new PingRequest(), deadline: DateTime.UtcNow.AddSeconds(2));
                if (reply.State != WorkerState.Starting)
                {
                    return;
                }
            }
            catch (RpcException) when (attempt < 100)
            {
            }
            await Task.Delay(300);
        }
    }

    public async Task<ConnectionInfo> CreateConnectionAsync(string name) =>
        (await Client.CreateConnectionAsync(new CreateConnectionRequest
        {
            Name = name, Username = User, Password = Password, Protocol = TransferProtocol.Sftp, Port = 23,
        }, Call)).Connection!;

    public Task DisposeAsync()
    {
        _process?.Kill(entireProcessTree: true);
        _process?.WaitForExit();
        Directory.Delete(DataDirectory, recursive: true);
        return Task.CompletedTask;
    }
}

[CollectionDefinition(Name)]
public sealed class WorkerCollection : ICollectionFixture<WorkerFixture>
{
    public const string Name = "worker";
}
