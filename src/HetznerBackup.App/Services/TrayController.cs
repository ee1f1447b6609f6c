/*
 * Drives a tray icon whose coloured dot, tooltip and menu are rebuilt from AppState whenever its
 * status or job list changes, and keeps the main window hidden instead of closed. The constructor
 * subscribes to AppState, but the icon only appears once Attach supplies the window. Refresh,
 * Notify and ShowWindow post their work to the UI thread, so their handlers can be raised from
 * other threads. Menu actions call WorkerConnection to run jobs or toggle pausing, and their
 * failures are only logged. Dispose removes the three subscriptions the constructor made.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Grpc.Core;
using HetznerBackup.App.ViewModels;
using HetznerBackup.Contracts.V1;
using Serilog;

namespace HetznerBackup.App.Services;

/// <summary>
/// The system tray. It keeps the user's confidence while holding the app open: a coloured dot
/// that says whether everything is fine, running, paused or needs attention, plus the handful of
/// actions worth having without opening the window.
/// </summary>
public sealed class TrayController : IDisposable
{
    private readonly TrayIcon _tray = new();
    private readonly NativeMenu _menu = new();
    private readonly AppState _state;
    private readonly WorkerConnection _connection;
    private readonly IClassicDesktopStyleApplicationLifetime _lifetime;
    private Window? _window;

    public TrayController(AppState state, WorkerConnection connection, IClassicDesktopStyleApplicationLifetime lifetime)
    {
        _state = state;
        _connection = connection;
        _lifetime = lifetime;

        _tray.Menu = _menu;
        // Before Attach runs, _window is null, so a click does nothing.
        _tray.Clicked += (_, _) => ShowWindow();

        _state.StatusChanged += Refresh;
        _state.JobsChanged += Refresh;
        _state.NotificationRaised += Notify;
    }

    public void Attach(Window window)
    {
        _window = window;

        // Closing the window hides it instead of quitting; the tray owns quitting.
        window.Closing += (_, e) =>
        {
            // The close is cancelled and the window hidden only in explicit-shutdown mode; in any
            // other mode the close goes ahead.
            if (_lifetime.ShutdownMode == ShutdownMode.OnExplicitShutdown)
            {
                e.Cancel = true;
                window.Hide();
            }
        };

        // Refresh only queues its work, so the icon image and menu are filled on the next
        // UI-thread pass.
        Refresh();
        _tray.IsVisible = true;
        TrayIcon.SetIcons(Application.Current!, [_tray]);
    }

    private void Refresh()
    {
        Dispatcher.UIThread.Post(() =>
        {
            var (kind, tooltip) = Describe();
            _tray.ToolTipText = tooltip;
            _tray.Icon = BuildIcon(kind);
            RebuildMenu();
        });
    }

    /// <summary>
    /// The checks run in priority order: disconnected beats paused, paused beats running, and
    /// running beats attention. For example, a connected, unpaused worker with one running job and
    /// two failed jobs yields "running" and "1 job(s) running".
    /// </summary>
    private (string Kind, string Tooltip) Describe()
    {
        if (_state.Status.State != WorkerConnectionState.Connected)
            return ("error", "Hetzner Backup — background service not running");
        if (_state.IsPaused)
            return ("paused", "Hetzner Backup — paused");

        var running = _state.Jobs.Count(j => j.IsRunning);
        if (running > 0)
            return ("running", $"Hetzner Backup — {running} job(s) running");

        // A job counts if its last run was blocked by the guard or ended Failed; a job with no
        // LastRun never counts.
        var attention = _state.Jobs.Count(j =>
            j.LastRun is { BlockedByGuard: true } or { Status: JobRunStatus.Failed });
        return attention > 0
            ? ("error", $"Hetzner Backup — {attention} job(s) need attention")
            : ("idle", "Hetzner Backup — idle");
    }

    private void RebuildMenu()
    {
        // The whole menu is rebuilt on every refresh instead of being patched item by item.
        _menu.Items.Clear();

        _menu.Items.Add(Item("Open", ShowWindow));

        var runMenu = new NativeMenuItem("Run job now") { Menu = new NativeMenu() };
        foreach (var job in _state.Jobs.Where(j => j.Enabled))
        {
            // Copying the id into a local makes each lambda capture its own job's id.
            var id = job.Id;
            // The task is discarded, but RunAsync catches every exception, so nothing escapes the
            // click handler.
            var item = Item(job.IsRunning ? $"{job.Name} (running)" : job.Name, () => _ = RunAsync(id));
            // Running jobs stay listed but disabled. If no job is enabled, the whole submenu is
            // disabled too.
            item.IsEnabled = !job.IsRunning;
            runMenu.Menu!.Items.Add(item);
        }
        runMenu.IsEnabled = runMenu.Menu.Items.Count > 0;
        _menu.Items.Add(runMenu);

        _menu.Items.Add(Item(_state.IsPaused ? "Resume all" : "Pause all",
            () => _ = TogglePauseAsync()));
        _menu.Items.Add(new NativeMenuItemSeparator());
        _menu.Items.Add(Item("Quit", Quit));
    }

    private static NativeMenuItem Item(string header, Action action)
    {
        var item = new NativeMenuItem(header);
        item.Click += (_, _) => action();
        return item;
    }

    private async Task RunAsync(string jobId)
    {
        try { await _connection.RunJobNowAsync(jobId); }
        catch (Exception ex) { Log.Warning(ex, "Could not start job {JobId} from the tray", jobId); }
    }

    private async Task TogglePauseAsync()
    {
        // The request asks for the opposite of the cached state; the menu label only changes on a
        // later Refresh.
        try { await _connection.SetPausedAsync(!_state.IsPaused); }
        catch (Exception ex) { Log.Warning(ex, "Could not change the paused state from the tray"); }
    }

    private void ShowWindow()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_window is null)
                return;
            _window.Show();
            // Setting Normal restores a minimised window before it is brought to the front.
            _window.WindowState = WindowState.Normal;
            _window.Activate();
        });
    }

    private void Quit()
    {
        _lifetime.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        _tray.IsVisible = false;
        _lifetime.Shutdown();
    }

    // Notifications are logged and shown in the tray tooltip; warnings and errors bring the
    // window forward.
    private void Notify(NotificationInfo notification)
    {
        Dispatcher.UIThread.Post(() =>
        {
            Log.Information("Notification: {Title} — {Body}", notification.Title, notification.Body);
            // This tooltip lasts until the next Refresh replaces it with the status text.
            _tray.ToolTipText = $"{notification.Title}\n{notification.Body}";

            if (notification.Severity is NotificationSeverity.Error or NotificationSeverity.Warning)
                ShowWindow();
        });
    }

    private static WindowIcon BuildIcon(string kind)
    {
        // Any kind not named here, including "error", gets red.
        var colour = kind switch
        {
            "ok" or "idle" => Avalonia.Media.Color.FromRgb(0x22, 0xC5, 0x5E),
            "running" => Avalonia.Media.Color.FromRgb(0x3B, 0x82, 0xF6),
            "paused" => Avalonia.Media.Color.FromRgb(0x9C, 0xA3, 0xAF),
            _ => Avalonia.Media.Color.FromRgb(0xEF, 0x44, 0x44),
        };

        // The bitmap is 32×32 pixels at 96 DPI; the 24-unit circle is inset 4 on each side, so it
        // sits centred.
        var bitmap = new RenderTargetBitmap(new PixelSize(32, 32), new Vector(96, 96));
        using (var context = bitmap.CreateDrawingContext())
            context.DrawEllipse(new Avalonia.Media.SolidColorBrush(colour), null,
                new Rect(4, 4, 24, 24));
        return new WindowIcon(bitmap);
    }

    public void Dispose()
    {
        _state.StatusChanged -= Refresh;
        _state.JobsChanged -= Refresh;
        _state.NotificationRaised -= Notify;
        _tray.IsVisible = false;
        _tray.Dispose();
    }
}
