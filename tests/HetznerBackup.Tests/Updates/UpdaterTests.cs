/*
 * Runs the built updater program as a child process against a local update feed started from
 * stubs/update-feed, then judges it by its exit code, its log files and the feed's request log.
 * Each test gets a fresh temporary root holding the data directory, TMPDIR and the feed directory,
 * and Dispose stops the feed, kills any leftover processes and deletes the root. The same file
 * also tests the systemd user-service installer, with PATH and XDG_CONFIG_HOME pointed at a
 * scratch config directory and the scripts under stubs/bin.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using HetznerBackup.Contracts.Ipc;
using HetznerBackup.Core;
using HetznerBackup.Core.Deployment;
using HetznerBackup.Core.Updates;

namespace HetznerBackup.Tests.Updates;

/// <summary>The updater program run as README says, against stubs/update-feed.</summary>
public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own root, which Dispose
    /// deletes recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("hbkp-updater-").FullName;
    /// <summary>
    /// Every process a test starts is added here so that Dispose can kill it even after a failed
    /// assertion.
    /// </summary>
    private readonly List<Process> _agents = [];

    private string DataDir => Path.Combine(_root, "data");
    /// <summary>
    /// Creates the directory on each read, so the updater always finds an existing TMPDIR and tests
    /// can list it.
    /// </summary>
    private string TempDir => Directory.CreateDirectory(Path.Combine(_root, "tmp")).FullName;
    private string FeedDir => Path.Combine(_root, "feed");
    private string InstallerArgs => Path.Combine(FeedDir, "installer-args.txt");
    /// <summary>
    /// Read afresh on every access, so an assertion sees every request the feed has served up to
    /// that point.
    /// </summary>
    private string ServerLog => File.ReadAllText(Path.Combine(FeedDir, "server.log"));

    /// <summary>
    /// Climbs parent directories from the test output folder until one contains HetznerBackup.sln,
    /// which gives the paths to the stub scripts.
    /// </summary>
    internal static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "HetznerBackup.sln")))
            dir = dir.Parent!;
        return dir.FullName;
    }

    /// <summary>
    /// The arguments go through ArgumentList, so they reach bash unsplit and unquoted. The trimmed
    /// standard output is returned only after a zero exit code, and anything else fails the test.
    /// </summary>
    private static string Bash(params string[] args)
    {
        var start = new ProcessStartInfo("bash") { RedirectStandardOutput = true };
        foreach (var a in args)
            start.ArgumentList.Add(a);
        using var p = Process.Start(start)!;
        var output = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return output;
    }

    private string StartFeed(string version)
    {
        // Binding port 0 on loopback makes the OS choose a free port. It is released at once so
        // the feed script can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The script's standard output is used as the manifest URL passed to RunUpdater.
        return Bash(Path.Combine(RepoRoot(), "stubs/update-feed/start.sh"), version, port.ToString(), FeedDir);
    }

    private (int Code, string Log) RunUpdater(string manifestUrl, params string[] args)
    {
        // Uses DOTNET_HOST_PATH when the test host sets it, so the updater runs on the same dotnet
        // as the tests. Otherwise it falls back to dotnet on PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet");
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "HetznerBackup.Updater.dll"));
        foreach (var a in args)
            start.ArgumentList.Add(a);
        start.Environment[IpcEndpoint.DataDirectoryVariable] = DataDir;
        start.Environment[UpdateChannel.ManifestUrlVariable] = manifestUrl;
        start.Environment["TMPDIR"] = TempDir;
        using var p = Process.Start(start)!;
        // A run that takes longer than a minute fails the test instead of hanging it.
        Assert.True(p.WaitForExit(TimeSpan.FromSeconds(60)));
        var logs = Path.Combine(DataDir, "logs");
        // Concatenates every updater-*.log in data/logs, so the assertions do not depend on how
        // many log files one run writes.
        return (p.ExitCode, string.Concat(Directory.GetFiles(logs, "updater-*.log").Select(File.ReadAllText)));
    }

    private void SetManifestSha256(string sha256)
    {
        var manifest = Path.Combine(FeedDir, "manifest.json");
        // Rewrites only the first-level "sha256": "<lowercase hex>" pair in manifest.json, leaving
        // the rest of the manifest as the feed script wrote it.
        File.WriteAllText(manifest, System.Text.RegularExpressions.Regex.Replace(
            File.ReadAllText(manifest), "\"sha256\": \"[0-9a-f]+\"", $"\"sha256\": \"{sha256}\""));
    }

    private Process StartAgent(AgentKind kind)
    {
        // A sleep process serves as a registered agent. The updater has to stop it, and it ends by
        // itself after 300 seconds if nothing does.
        var sleep = Process.Start("sleep", "300");
        _agents.Add(sleep);
        AgentRegistry.Register(kind, sleep.Id, DataDir);
        return sleep;
    }

    [Theory]
    [InlineData("9.9.9", "Version 9.9.9 is available; --check means stopping here")]
    [InlineData(null, "Up to date")]
    public void CheckReportsTheFeedAndDownloadsNothing(string? version, string expected)
    {
        // A null version makes the feed announce the running build's own version, which must log
        // "Up to date". In both cases --check fetches only the manifest and never the installer.
        var (code, log) = RunUpdater(StartFeed(version ?? BuildInfo.Version), "--check");

        Assert.Equal(0, code);
        Assert.Contains(expected, log);
        Assert.Contains("GET /manifest.json", ServerLog);
        Assert.DoesNotContain("installer.sh", ServerLog);
    }

    [Fact]
    public void DefersWithCode2WhileARunHoldsTheLock()
    {
        var url = StartFeed("9.9.9");
        int code;
        string log;
        // While this lock is held the updater must exit with 2 and log the lock's detail text. It
        // must do so before contacting the feed at all, which is why no GET appears in the server
        // log.
        using (RunLock.Acquire("job \"Photos\"", DataDir))
            (code, log) = RunUpdater(url);

        Assert.Equal(2, code);
        Assert.Contains("a backup is running — job \"Photos\"", log);
        Assert.DoesNotContain("GET", ServerLog);

        // A holder that crashed leaves its files unlocked: not busy.
        File.WriteAllText(Path.Combine(DataDir, "runlock", "1-crashed.lock"), "");
        File.WriteAllText(Path.Combine(DataDir, "runlock", "1-crashed.detail"), "job \"Old\"");
        // The --check run must succeed and also clear the leftover lock and detail files, leaving
        // runlock empty.
        Assert.Equal(0, RunUpdater(url, "--check").Code);
        Assert.Empty(Directory.GetFiles(Path.Combine(DataDir, "runlock")));
    }

    [Fact]
    public void MismatchedSha256IsRefusedWithCode1AndStopsAndLaunchesNothing()
    {
        var url = StartFeed("9.9.9");
        // With the manifest's hash replaced, verification of the downloaded installer must fail.
        SetManifestSha256(new string('0', 64));
        var agent = StartAgent(AgentKind.Agent);

        var (code, log) = RunUpdater(url);

        Assert.Equal(1, code);
        Assert.Contains("Refused to install the update: The installer's SHA-256 is", log);
        // The refusal happens before any agent is stopped, the download is removed from TMPDIR,
        // and the brief wait shows the installer never wrote its argument file.
        Assert.False(agent.HasExited);
        Assert.Empty(Directory.GetFileSystemEntries(TempDir));
        Thread.Sleep(500);
        Assert.False(File.Exists(InstallerArgs));
    }

    [Fact]
    public void FullRunStopsTheAgentsAndLaunchesTheInstallerSilentlyWithThePlan()
    {
        var url = StartFeed("9.9.9");
        var agent = StartAgent(AgentKind.Agent);
        var ui = StartAgent(AgentKind.Ui);

        var (code, log) = RunUpdater(url);

        Assert.Equal(0, code);
        Assert.Contains("Installing 9.9.9", log);
        // Both registered agents must be stopped and their registrations removed before the
        // updater exits with 0.
        Assert.True(agent.WaitForExit(5000) && ui.WaitForExit(5000));
        Assert.Empty(Directory.GetFiles(Path.Combine(DataDir, "agents")));
        // The installer starts detached and writes its argument file itself, so this waits up to
        // ten seconds (100 × 100 ms) for it.
        for (var i = 0; i < 100 && !File.Exists(InstallerArgs); i++)
            Thread.Sleep(100);
        // The expected plan runs silently with a per-version log and restarts as the current user.
        // It passes --restart-agent and --restart-ui because one agent of each kind was running.
        Assert.Equal(
            ["--silent", "--log", Path.Combine(DataDir, "logs", "install-9.9.9.log"),
             "--restart-user", $"{Environment.UserDomainName}\\{Environment.UserName}", "--restart-agent", "--restart-ui"],
            File.ReadAllLines(InstallerArgs));
    }

    [Fact]
    public void InstallerThatCannotStartFailsWithCode1AndTheStoppedWorkerStartsAgain()
    {
        var url = StartFeed("9.9.9");
        // Not an executable: starting it fails after the agent was stopped.
        var installer = Path.Combine(FeedDir, "installer.sh");
        File.WriteAllText(installer, "not an installer\n");
        // The manifest gets the real hash of the replaced file, so verification passes and the
        // failure only comes when the updater tries to start it.
        SetManifestSha256(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(installer))));
        var agent = StartAgent(AgentKind.Agent);

        var (code, log) = RunUpdater(url);

        Assert.Equal(1, code);
        Assert.Contains("The installer did not start; starting the background service again", log);
        // The agent is stopped first. After the failed start, the updater must start the
        // background service again, which shows up as a new registration file.
        Assert.True(agent.WaitForExit(5000));
        var agents = Path.Combine(DataDir, "agents");
        // Waits up to 30 seconds (300 × 100 ms) for that registration to appear.
        for (var i = 0; i < 300 && Directory.GetFiles(agents).Length == 0; i++)
            Thread.Sleep(100);
        var worker = System.Text.Json.JsonSerializer.Deserialize<AgentRegistration>(File.ReadAllText(Assert.Single(Directory.GetFiles(agents))))!;
        // The restarted worker is tracked so that Dispose kills it.
        _agents.Add(Process.GetProcessById(worker.ProcessId));
        Assert.Equal(AgentKind.Agent, worker.Kind);
    }

    public void Dispose()
    {
        // Stops the feed first. Then it kills only the tracked processes still alive and disposes
        // all of them, and finally removes the whole root.
        Bash(Path.Combine(RepoRoot(), "stubs/update-feed/stop.sh"), FeedDir);
        foreach (var agent in _agents)
        {
            if (!agent.HasExited)
                agent.Kill();
            agent.Dispose();
        }

        Directory.Delete(_root, recursive: true);
    }
}

/// <summary>
/// Drives SystemdUserServiceInstaller through install, status and uninstall, against a systemctl
/// found first on PATH in stubs/bin.
/// </summary>
public sealed class SystemdUserServiceInstallerTests
{
    [Fact]
    public async Task InstallsReportsRunningAndUninstallsThroughSystemctl()
    {
        var config = Directory.CreateTempSubdirectory("hbkp-systemd-").FullName;
        var path = Environment.GetEnvironmentVariable("PATH");
        var configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // XDG_CONFIG_HOME and PATH are process-wide, so both are saved before they change and
        // restored in finally.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(UpdaterTests.RepoRoot(), "stubs", "bin") + ":" + path);
        try
        {
            var installer = new SystemdUserServiceInstaller();
            // The unit file is expected under the redirected config home, in systemd/user.
            var unit = Path.Combine(config, "systemd", "user", "hetznerbackup-worker.service");

            var installed = await installer.InstallAsync("/opt/hetznerbackup/HetznerBackup.Worker");
            Assert.True(installed.Success, installed.Message);
            // The executable path must appear quoted in ExecStart.
            Assert.Contains("ExecStart=\"/opt/hetznerbackup/HetznerBackup.Worker\"", File.ReadAllText(unit));
            Assert.Equal((true, true), (installer.GetStatus().IsInstalled, installer.GetStatus().IsRunning));

            var removed = await installer.UninstallAsync();
            Assert.True(removed.Success, removed.Message);
            Assert.False(File.Exists(unit));
            Assert.Equal((false, false), (installer.GetStatus().IsInstalled, installer.GetStatus().IsRunning));
            // After uninstall, the systemctl stub's state file under the config directory must no
            // longer contain "active".
            Assert.DoesNotContain("active", File.ReadAllText(Path.Combine(config, "systemctl-stub.state")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
            Directory.Delete(config, recursive: true);
        }
    }
}
