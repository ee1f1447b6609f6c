using HetznerBackup.Core;
using HetznerBackup.Core.Diagnostics;
using HetznerBackup.Core.Hosting;
using HetznerBackup.Core.Updates;
using Serilog;

// Checks for, downloads, and installs an update.
const int DeferredExitCode = 2;

return await Run(args);

static async Task<int> Run(string[] args)
{
    // "--check" matches in any letter case. It reports availability and exits 0 without
    // downloading.
    var checkOnly = args.Contains("--check", StringComparer.OrdinalIgnoreCase);

    Log.Logger = LoggingSetup.Create("updater").CreateLogger();
    try
    {
        Log.Information("Update check starting (running {Version}, feed {Feed})", BuildInfo.Version, UpdateChannel.ManifestUrl);
        if (!UpdateChannel.RequiresSignature)
            Log.Warning("No expected publisher is configured, so the installer's signature is not checked. "
                        + "The manifest's SHA-256 is still enforced");

        // Checked before any network work, so a busy machine never downloads anything. Exit code 2
        // tells the scheduler the update was put off, not that it failed.
        var activity = RunLock.Check();
        if (activity.Busy)
        {
            Log.Information("Deferring to the next check: a backup is running — {Detail}", activity.Detail);
            return DeferredExitCode;
        }

        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("HetznerBackup/" + BuildInfo.Version);

        var feed = new UpdateFeed(http: http);
        var check = await feed.CheckAsync();
        // A missing manifest is treated as up to date, because nothing can be downloaded without
        // one.
        if (!check.Available || check.Manifest is null)
        {
            Log.Information("Up to date ({Version})", check.CurrentVersion);
            return 0;
        }

        if (checkOnly)
        {
            Log.Information("Version {Version} is available; --check means stopping here", check.LatestVersion);
            return 0;
        }

        // Verify BEFORE asking anyone to stop: while the installer is still running, a hash mismatch is just a
        // discarded download. A bad update must never cost someone their restore.
        var installer = await InstallerDownload.FetchAsync(check.Manifest, http, cancellationToken: CancellationToken.None);

        // The download is the long part, and a backup may have started during it. Stopping now would kill it for
        // an update that could have waited a night.
        var late = await RunLock.WaitForIdleAsync(TimeSpan.FromMinutes(15), TimeSpan.FromSeconds(30));
        // A backup still running after the 15-minute wait, polled every 30 seconds, defers the
        // update. The verified download is thrown away, so the next scheduled check fetches it
        // again.
        if (late.Busy)
        {
            Log.Information("Deferring to the next check: a backup started during the download and is still going — {Detail}", late.Detail);
            installer.Discard();
            return DeferredExitCode;
        }

        var logPath = Path.Combine(AppPaths.LogDirectory(), $"install-{check.LatestVersion}.log");
        // Stopping comes only after verification and the idle wait. The plan records whose agent
        // and UI were stopped so the installer can restart them for that user.
        var plan = RestartPlan.From(AgentRegistry.StopActive(TimeSpan.FromSeconds(30)));
        if (plan.User is not null)
            Log.Information("Stopped {User}'s processes (agent: {Agent}, UI: {Ui}); the installer will restart them",
                plan.User, plan.Agent, plan.Ui);
        try
        {
            InstallerLauncher.LaunchSilent(installer, logPath, plan);
        }
        catch when (plan.Agent)
        {
            // No installer runs to start the stopped worker again, so it starts here and backups go on.
            Log.Information("The installer did not start; starting the background service again: {Result}", WorkerLauncher.Start());
            throw;
        }
        Log.Information("Installing {Version}; setup logs to {LogPath}", check.LatestVersion, logPath);
        return 0;
    }
    catch (UpdateVerificationException ex)
    {
        // Refusing is the correct outcome, not a malfunction; it must not masquerade as one.
        Log.Error("Refused to install the update: {Reason}", ex.Message);
        return 1;
    }
    catch (Exception ex)
    {
        Log.Error(ex, "Update check failed");
        return 1;
    }
    finally
    {
        // Runs on every return path, including deferrals, so buffered log events are written
        // before the process exits.
        await Log.CloseAndFlushAsync();
    }
}
