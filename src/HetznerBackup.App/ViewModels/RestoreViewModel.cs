/*
 * Drives the restore tab: choosing a job loads its restore points, choosing a point browses that
 * point's root, and entering or leaving folders changes Path and browses again. The work flows
 * through a chain of generated change hooks: setting Job runs LoadPointsAsync, which sets Point,
 * whose hook clears Path and runs BrowseAsync. Each load and browse takes a generation number
 * before awaiting, so a reply that a newer call has superseded is discarded. A restore sends the
 * ticked entries of the folder being viewed, or an empty list when nothing is ticked. The job list
 * is rebuilt from AppState whenever its jobs change.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HetznerBackup.App.Services;
using HetznerBackup.Contracts.V1;

namespace HetznerBackup.App.ViewModels;

/// <summary>One entry in the restore file browser, with a tick box so a single file doesn't have to be the whole restore.</summary>
public sealed partial class RestoreEntryViewModel : ViewModelBase
{
    public RestoreEntryViewModel(BrowseRemoteEntry entry)
    {
        Entry = entry;
    }

    public BrowseRemoteEntry Entry { get; }

    public string Name => Entry.Name;

    public string Path => Entry.Path;

    public bool IsDirectory => Entry.IsDirectory;

    /// <summary>
    /// For a file this gives the formatted size and the local modification time, such as
    /// "&lt;size&gt; · 3 Mar 2023 14:05".
    /// </summary>
    public string Detail => Entry.IsDirectory
        ? "folder"
        : $"{JobRowViewModel.FormatBytes(Entry.SizeBytes)} · {Entry.ModifiedAt.ToDateTimeOffset().ToLocalTime():d MMM yyyy HH:mm}";

    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>
/// Lists the restore points a job has on the destination and, from inside one of them, the files it holds.
/// </summary>
public sealed partial class RestoreViewModel : ViewModelBase, IDisposable
{
    private readonly AppState _state;
    private readonly WorkerConnection _connection;

    // Count the loads and browses started, so a reply that a newer one has replaced is dropped.
    private int _loads;
    private int _browses;

    [ObservableProperty]
    private JobInfo? _job;

    [ObservableProperty]
    private RestorePointInfo? _point;

    [ObservableProperty]
    [System.Diagnostics.CodeAnalysis.NotNull]
    private string _path = string.Empty;

    [ObservableProperty]
    [System.Diagnostics.CodeAnalysis.NotNull]
    private string _destination = string.Empty;

    [ObservableProperty]
    [System.Diagnostics.CodeAnalysis.NotNull]
    private string _message = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    public RestoreViewModel(AppState state, WorkerConnection connection)
    {
        _state = state;
        _connection = connection;
        _state.JobsChanged += OnJobsChanged;
        OnJobsChanged();
    }

    public ObservableCollection<JobInfo> Jobs { get; } = new();

    public ObservableCollection<RestorePointInfo> Points { get; } = new();

    public ObservableCollection<RestoreEntryViewModel> Entries { get; } = new();

    /// <summary>
    /// Nothing generates notifications for this computed value, so the point and destination hooks
    /// and each command's finally block raise them by hand.
    /// </summary>
    public bool CanRestore => Point is not null && Destination.Length > 0 && !IsBusy;

    public string SelectionSummary
    {
        get
        {
            // Counts only the rows in the current folder; Entries is cleared on every browse, so
            // ticks do not survive navigation.
            var ticked = Entries.Count(e => e.IsSelected);
            return ticked == 0 ? "Nothing ticked — the whole backup will be restored." : $"{ticked} item(s) ticked.";
        }
    }

    private void OnJobsChanged()
    {
        // Keeps the same job selected by id across the rebuild; if it is gone this falls back to
        // the first job, or to null when there are no jobs.
        var selected = Job?.Id;
        Jobs.Clear();
        foreach (var job in _state.Jobs)
        {
            Jobs.Add(job);
        }

        Job = Jobs.FirstOrDefault(j => j.Id == selected) ?? Jobs.FirstOrDefault();
    }

    partial void OnJobChanged(JobInfo? value)
    {
        // The returned task is discarded, so any load error appears only through Message.
        _ = LoadPointsAsync();
    }

    partial void OnPointChanged(RestorePointInfo? value)
    {
        Path = string.Empty;
        _ = BrowseAsync();
        OnPropertyChanged(nameof(CanRestore));
    }

    partial void OnDestinationChanged(string value)
    {
        OnPropertyChanged(nameof(CanRestore));
    }

    [RelayCommand]
    private async Task LoadPointsAsync()
    {
        // Takes this call's generation number before awaiting; a newer call increments _loads, so
        // the check after the await detects that this reply is stale.
        var load = ++_loads;
        Points.Clear();
        Entries.Clear();
        if (Job is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var reply = await _connection.ListRestorePointsAsync(Job.Id);
            // A superseded reply is dropped without touching Points or Message.
            if (load != _loads)
            {
                return;
            }

            // An empty Error string means the call succeeded.
            if (reply.Error.Length > 0)
            {
                Message = reply.Error;
                return;
            }

            foreach (var point in reply.Points)
            {
                Points.Add(point);
            }

            Message = Points.Count == 0 ? "This job has no restore points yet — it has not completed a backup." : string.Empty;
            // Setting Point fires OnPointChanged, which browses the root of the new point; with no
            // points it becomes null and the browse just clears Entries.
            Point = Points.FirstOrDefault();
        }
        catch (Exception e)
        {
            Message = e.Message;
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(CanRestore));
        }
    }

    [RelayCommand]
    private async Task BrowseAsync()
    {
        // This uses the same generation scheme as LoadPointsAsync, with _browses as its counter.
        var browse = ++_browses;
        Entries.Clear();
        if (Job is null || Point is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var reply = await _connection.BrowseRestorePointAsync(Job.Id, Point.RemotePath, Path);
            if (browse != _browses)
            {
                return;
            }

            if (reply.Error.Length > 0)
            {
                Message = reply.Error;
                return;
            }

            foreach (var entry in reply.Entries)
            {
                var row = new RestoreEntryViewModel(entry);
                // Each row's tick box change refreshes the summary text.
                row.PropertyChanged += (_, _) => OnPropertyChanged(nameof(SelectionSummary));
                Entries.Add(row);
            }

            OnPropertyChanged(nameof(SelectionSummary));
        }
        catch (Exception e)
        {
            Message = e.Message;
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(CanRestore));
        }
    }

    [RelayCommand]
    private async Task EnterAsync(RestoreEntryViewModel? entry)
    {
        if (entry is null || !entry.IsDirectory)
        {
            return;
        }

        // Appends the folder name to the current path: "" with "docs" gives "docs", and "docs/"
        // with "photos" gives "docs/photos".
        Path = string.IsNullOrEmpty(Path) ? entry.Name : Path.TrimEnd('/') + "/" + entry.Name;
        await BrowseAsync();
    }

    [RelayCommand]
    private async Task GoUpAsync()
    {
        var trimmed = Path.TrimEnd('/');
        var slash = trimmed.LastIndexOf('/');
        // Drops the last segment: "docs/photos" becomes "docs"; "docs" (no slash, index -1) and
        // "/docs" (index 0) both become the root.
        Path = slash <= 0 ? string.Empty : trimmed[..slash];
        await BrowseAsync();
    }

    [RelayCommand]
    private async Task RestoreAsync()
    {
        if (Job is null || Point is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var request = new RestoreRequest
            {
                JobId = Job.Id,
                RestorePointPath = Point.RemotePath,
                DestinationDirectory = Destination,
            };
            // Builds each path relative to the point's root in the same way as EnterAsync; with
            // nothing ticked the list stays empty, which the summary text describes as restoring
            // the whole backup.
            request.RelativePaths.AddRange(
                Entries.Where(e => e.IsSelected)
                    .Select(e => string.IsNullOrEmpty(Path) ? e.Name : Path.TrimEnd('/') + "/" + e.Name));

            var reply = await _connection.RestoreAsync(request);
            // The reply's message is shown as is, whether the restore succeeded or not.
            Message = reply.Message;
        }
        catch (Exception e)
        {
            Message = e.Message;
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(CanRestore));
        }
    }

    public void Dispose()
    {
        _state.JobsChanged -= OnJobsChanged;
    }
}
