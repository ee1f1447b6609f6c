using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using HetznerBackup.Core;
using HetznerBackup.Core.Updates;
using Serilog;

namespace HetznerBackup.App.Services;

public sealed record UpdateCheck(bool Available, string? Version, string Message);

/// <summary>
/// Ties the update pieces together for the UI: find the current signed release, decide whether
/// it is newer, download its installer (verifying as we go), and hand over to it.
///
/// Applying an update closes the application on purpose — the installer must overwrite files
/// that are in use, so prompting to restart the UI afterwards would only be asking it to close
/// itself again. A restart cannot be unattended for the same reason, and <see cref="RestartPlan"/>
/// makes that decision separately.
/// </summary>
public sealed class UpdateService : IDisposable
{
    /// <summary>
    /// Ten minutes rather than the default, as the same client downloads the installer.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly UpdateFeed _feed;
    private UpdateManifest? _pending;

    public UpdateService()
    {
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("HetznerBackup/" + BuildInfo.Version);
        _feed = new UpdateFeed(http: _http);
    }

    public bool IsInstalled => InstallInfo.IsInstalled;
    public string CurrentVersion => BuildInfo.Version;

    public async Task<UpdateCheck> CheckAsync(CancellationToken cancellationToken = default)
    {
        // Copies run from a build directory never reach the feed.
        if (!IsInstalled)
            return new UpdateCheck(false, CurrentVersion,
                "Updates apply to installed copies. This one is running from a build directory.");

        try
        {
            var result = await _feed.CheckAsync(CurrentVersion, cancellationToken);
            // Kept even when no update is available, so ApplyAsync acts only on the last manifest
            // this instance checked.
            _pending = result.Manifest;

            return result.Available
                ? new UpdateCheck(true, result.LatestVersion, $"Version {result.LatestVersion} is available.")
                : new UpdateCheck(false, CurrentVersion, $"Up to date ({CurrentVersion}).");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Update check failed");
            // Failures become a message rather than an exception, so the UI always receives an
            // UpdateCheck.
            return new UpdateCheck(false, CurrentVersion, "Could not check for updates: " + ex.Message);
        }
    }

    public event Action<double>? DownloadProgress;

    public async Task<string> ApplyAsync(CancellationToken cancellationToken = default)
    {
        if (_pending is null)
            return "Check for updates first.";

        InstallerDownload? installer = null;
        try
        {
            var progress = new Progress<double>(value => DownloadProgress?.Invoke(value));
            installer = await InstallerDownload.FetchAsync(_pending, _http, progress, cancellationToken);

            // Whether a current-user agent is active is passed to the installer's restart plan;
            // the third argument is always true from here.
            var plan = new RestartPlan(
                $"{Environment.UserDomainName}\\{Environment.UserName}",
                agent: AgentRegistry.Active().Any(r => r.Kind == AgentKind.Agent),
                true);

            // Launched before shutdown is scheduled; if launching throws, the app stays open and
            // the download is discarded.
            InstallerLauncher.LaunchInteractive(installer, plan);

            // The installer needs our files; hand over and get out of the way.
            ShutdownForInstaller();
            return "Restarting to finish the update…";
        }
        catch (UpdateVerificationException ex)
        {
            // installer is null if the fetch itself failed, so there is nothing to discard.
            installer?.Discard();
            Log.Error("Refused to install the update: {Reason}", ex.Message);
            return "That download did not match the signed release, so it was discarded. " + ex.Message;
        }
        catch (Exception ex)
        {
            installer?.Discard();
            Log.Error(ex, "Could not apply the update");
            return "Could not apply the update: " + ex.Message;
        }
    }

    private static void ShutdownForInstaller()
    {
        // Give the installer a moment to launch before we release the files it is about to write.
        DispatcherTimer.RunOnce(() =>
        {
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                lifetime.Shutdown();
        }, TimeSpan.FromSeconds(2));
    }

    public void Dispose() => _http.Dispose();
}
