/*
 * Backs the settings page: it loads the worker's settings over the connection, flips the worker's
 * pause flag, and shows the last lines of the newest worker log file, optionally re-read every
 * second. Settings feeds the computed labels and supplies the log directory, so LoadAsync must run
 * before the log tail or the diagnostics have anything to show. The computed labels get no
 * generated change notifications, so each command raises them itself after changing the fields
 * they read. Errors go into Message or LogText rather than escaping the commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HetznerBackup.App.Services;
using HetznerBackup.Contracts.V1;
using HetznerBackup.Core;

namespace HetznerBackup.App.ViewModels;

/// <summary>Logs (live), the backup pause button and settings.</summary>
public sealed partial class SettingsViewModel : ViewModelBase
{
    private const int LogTailLines = 400;
    private static readonly TimeSpan FollowInterval = TimeSpan.FromSeconds(1);
    private readonly AppState _state;
    private readonly WorkerConnection _connection;
    /// <summary>
    /// Non-null only while following; a new timer is created on each switch-on and dropped on
    /// switch-off.
    /// </summary>
    private DispatcherTimer? _followTimer;

    [ObservableProperty] private SettingsInfo? _settings;
    [ObservableProperty] private string _logText = string.Empty;
    [ObservableProperty] private string _message = string.Empty;
    [ObservableProperty] private bool _isPaused;
    [ObservableProperty] private bool _isFollowingLog;
    [ObservableProperty] private string _logFileName = string.Empty;

    /// <summary>Caret position in the log box — pinned to the end while following, so new lines show.</summary>
    [ObservableProperty] private int _logCaretIndex;

    public SettingsViewModel(AppState state, WorkerConnection connection)
    {
        _state = state;
        _connection = connection;
    }

    public string FollowButtonLabel => IsFollowingLog ? "Stop following" : "Follow live";

    /// <summary>
    /// Only a positive limit is formatted; null settings or a limit of 0 show Unlimited.
    /// </summary>
    public string BandwidthLimit => Settings is { BandwidthLimitBytesPerSecond: > 0 } s
        ? $"{JobRowViewModel.FormatBytes(s.BandwidthLimitBytesPerSecond)}/s" : "Unlimited";

    public string PauseButtonLabel => IsPaused ? "Resume backups" : "Pause all backups";

    public string Concurrency => Settings is null ? "—" : $"{Settings.MaxConcurrentJobs} jobs at once";

    [RelayCommand]
    public async Task LoadAsync()
    {
        try
        {
            // On failure Settings keeps its previous value and the error text goes to Message.
            Settings = await _connection.GetSettingsAsync();
            IsPaused = Settings.Paused;
            OnPropertyChanged(nameof(PauseButtonLabel));
            // Runs after Settings is set because the tail reads the log directory from it.
            LoadLogTail();
            OnPropertyChanged(nameof(BandwidthLimit));
            OnPropertyChanged(nameof(Concurrency));
        }
        catch (Exception ex)
        {
            Message = ex.Message;
        }
    }

    [RelayCommand]
    private async Task TogglePauseAsync()
    {
        try
        {
            await _connection.SetPausedAsync(!IsPaused);
            // Flipped only after the worker accepted the change, so a failed call leaves the
            // button as it was.
            IsPaused = !IsPaused;
            OnPropertyChanged(nameof(PauseButtonLabel));
            Message = IsPaused ? "Paused. Running jobs finish; nothing new starts." : "Resumed.";
        }
        catch (Exception ex)
        {
            Message = ex.Message;
        }
    }

    [RelayCommand]
    private void ToggleFollowLog()
    {
        IsFollowingLog = !IsFollowingLog;
        OnPropertyChanged(nameof(FollowButtonLabel));
        if (!IsFollowingLog)
        {
            _followTimer?.Stop();
            _followTimer = null;
            return;
        }

        LoadLogTail();
        // DispatcherTimer ticks on the UI thread, so each one-second reload reads the file
        // synchronously there.
        _followTimer = new DispatcherTimer { Interval = FollowInterval };
        _followTimer.Tick += (_, _) => LoadLogTail();
        _followTimer.Start();
    }

    /// <summary>The UI owns the log window: the worker writes the rolling log file, and the UI reads
    /// its tail — bounded to <see cref="LogTailLines"/> so the box can't be flooded.</summary>
    [RelayCommand]
    private void LoadLogTail()
    {
        try
        {
            var directory = Settings?.LogDirectory;
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                LogText = "No log directory yet.";
                return;
            }

            // The worker's rolling log file — not the UI's own.
            var files = new DirectoryInfo(directory).GetFiles("*.log");
            // Prefers the newest file whose name starts with worker-, matched case-insensitively;
            // if there is none, it falls back to the newest .log file of any name.
            var file = files
                           .Where(f => f.Name.StartsWith("worker-", StringComparison.OrdinalIgnoreCase))
                           .OrderByDescending(f => f.LastWriteTimeUtc)
                           .FirstOrDefault()
                       ?? files.OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
            if (file is null)
            {
                LogText = "No log files yet.";
                return;
            }

            LogFileName = file.Name;
            // A streaming tail: keep only the last N lines in memory, however big the file is.
            using var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            var tail = new Queue<string>(LogTailLines);
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                // Once the queue holds 400 lines, the oldest is dropped before each new one, so
                // memory stays bounded however long the file is.
                if (tail.Count == LogTailLines) tail.Dequeue();
                tail.Enqueue(line);
            }

            var text = string.Join(Environment.NewLine, tail);
            // Unchanged text leaves the caret alone, so a tick with no new lines does not move the
            // view; new text moves the caret to the end.
            if (text != LogText)
            {
                LogText = text;
                LogCaretIndex = text.Length;
            }
        }
        catch (Exception ex)
        {
            LogText = "Could not read the log: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task CopyDiagnosticsAsync()
    {
        var builder = new StringBuilder();
        builder.AppendLine("Hetzner Storage Box Backup — diagnostics");
        builder.AppendLine($"UI version:        {BuildInfo.Version}");
        builder.AppendLine($"Worker version:    {Settings?.WorkerVersion ?? "unknown"}");
        // A null or empty rclone version reads as not running; the null-forgiving access is
        // reached only when the string is non-empty.
        builder.AppendLine($"rclone version:    {(string.IsNullOrEmpty(Settings?.RcloneVersion) ? "not running" : Settings!.RcloneVersion)}");
        builder.AppendLine($"Credential store:  {Settings?.CredentialStoreName ?? "unknown"}");
        builder.AppendLine($"IPC endpoint:      {_connection.Endpoint}");
        builder.AppendLine($"Data directory:    {Settings?.DataDirectory}");
        builder.AppendLine($"Worker state:      {_state.Status.State}");
        builder.AppendLine($"Jobs:              {_state.Jobs.Count}");
        builder.AppendLine($"OS:                {Environment.OSVersion}");
        builder.AppendLine();
        builder.AppendLine("--- recent log ---");
        // Appends whatever the log box last showed, which may be a status message instead of log
        // lines.
        builder.AppendLine(LogText);

        // The clipboard comes from the main window of a classic desktop lifetime; any other
        // lifetime or a missing window yields null.
        var clipboard = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
            ?.MainWindow?.Clipboard;
        if (clipboard is null)
        {
            Message = "No clipboard available.";
            return;
        }

        await clipboard.SetTextAsync(builder.ToString());
        Message = "Diagnostics copied. Credentials are never included.";
    }

    [RelayCommand]
    private void OpenDataFolder()
    {
        var dir = Settings?.DataDirectory;
        // A null or empty data directory makes the command do nothing.
        if (dir is not { Length: > 0 })
        {
            return;
        }

        try
        {
            // UseShellExecute hands the folder path to the operating system's default handler
            // instead of starting it as a program; a failure lands in Message.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dir) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Message = ex.Message;
        }
    }
}
