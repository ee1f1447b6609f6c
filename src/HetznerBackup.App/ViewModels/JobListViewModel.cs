/*
 * Keeps the Jobs tab in step with AppState. On each JobsChanged the rows are matched to the jobs
 * by id, and on each ProgressChanged the matching row's progress is replaced. Any change of
 * selection, or of the job list, reloads the selected job's run history from the worker. History
 * loads are numbered, so only the newest one may write to History. The commands act on the
 * selected row through WorkerConnection and report into Message; after starting or deleting a job
 * they refresh AppState's jobs.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HetznerBackup.App.Services;
using HetznerBackup.Contracts.V1;

namespace HetznerBackup.App.ViewModels;

/// <summary>The Jobs tab: one row per job from <see cref="AppState.Jobs"/>, live progress, and the selected job's runs.</summary>
public sealed partial class JobListViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// How many runs a history load asks the worker for.
    /// </summary>
    private const int HistoryLength = 20;

    private readonly AppState _state;
    private readonly WorkerConnection _connection;
    /// <summary>
    /// Counts history loads started; each load keeps its own number, so it can tell whether a newer
    /// load began while it was waiting.
    /// </summary>
    private int _historyLoads;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(NeedsShrinkConfirmation))]
    private JobRowViewModel? _selected;

    [ObservableProperty]
    private string _message = string.Empty;

    public JobListViewModel(AppState state, WorkerConnection connection)
    {
        _state = state;
        _connection = connection;
        _state.JobsChanged += OnJobsChanged;
        _state.ProgressChanged += OnProgressChanged;
        // Fill the rows from the jobs AppState already holds, since JobsChanged may have fired
        // before this view model existed.
        OnJobsChanged();
    }

    public ObservableCollection<JobRowViewModel> Rows { get; } = [];

    /// <summary>The selected job's recent runs, newest first, one line each.</summary>
    public ObservableCollection<string> History { get; } = [];

    public bool HasSelection => Selected is not null;

    /// <summary>The selected job's last run was held back by the shrink guard, so it may be run with the shrink confirmed.</summary>
    public bool NeedsShrinkConfirmation => Selected?.Job.LastRun is { BlockedByGuard: true };

    private void OnJobsChanged()
    {
        // Rows are updated in place where the job still exists, so the selection and the list's
        // scroll position survive a refresh.
        var jobs = _state.Jobs;
        // Walks backwards so that RemoveAt does not shift the rows still to be checked.
        for (var i = Rows.Count - 1; i >= 0; i--)
        {
            if (jobs.All(j => j.Id != Rows[i].Job.Id))
                Rows.RemoveAt(i);
        }

        foreach (var job in jobs)
        {
            var row = Rows.FirstOrDefault(r => r.Job.Id == job.Id);
            if (row is null)
            {
                Rows.Add(new JobRowViewModel(job, _state.ProgressFor(job.Id)));
            }
            else
            {
                row.Job = job;
                row.Progress = _state.ProgressFor(job.Id);
            }
        }

        // Setting Selected to null raises OnSelectedChanged, whose history load then clears
        // History.
        if (Selected is not null && !Rows.Contains(Selected))
            Selected = null;
        // The selected row's Job may have been replaced in place while Selected itself stayed the
        // same, so this flag is raised by hand.
        OnPropertyChanged(nameof(NeedsShrinkConfirmation));
        _ = LoadHistoryAsync();
    }

    private void OnProgressChanged(ProgressInfo progress)
    {
        var row = Rows.FirstOrDefault(r => r.Job.Id == progress.JobId);
        if (row is not null)
            row.Progress = progress;
    }

    partial void OnSelectedChanged(JobRowViewModel? value) => _ = LoadHistoryAsync();

    private async Task LoadHistoryAsync()
    {
        // The number is taken before the await. If load 3 is still waiting when a new selection
        // starts load 4, load 3 finds 3 != 4 when it returns and drops its runs. Clearing for an
        // empty selection also bumps the counter, so an older load cannot fill the list again
        // afterwards.
        var load = ++_historyLoads;
        var jobId = Selected?.Job.Id;
        if (jobId is null)
        {
            History.Clear();
            return;
        }

        try
        {
            var runs = await _connection.ListRunsAsync(jobId, HistoryLength);
            // A newer selection or refresh may have loaded meanwhile; only the newest load's runs are shown.
            if (load != _historyLoads)
                return;
            History.Clear();
            foreach (var run in runs)
                History.Add(Describe(run));
            // An empty reply gives one placeholder line instead of an empty list.
            if (History.Count == 0)
                History.Add("No runs yet.");
        }
        catch (Exception ex)
        {
            Message = ex.Message;
        }
    }

    [RelayCommand]
    private Task RunNowAsync() => RunAsync(confirmSourceShrink: false);

    [RelayCommand]
    private Task RunConfirmedAsync() => RunAsync(confirmSourceShrink: true);

    private async Task RunAsync(bool confirmSourceShrink)
    {
        if (Selected is not { } row)
            return;
        try
        {
            var reply = await _connection.RunJobNowAsync(row.Job.Id, confirmSourceShrink);
            // When the worker refuses, its Reason is shown instead. The jobs are refreshed either
            // way, so IsRunning and LastRun catch up.
            Message = reply.Started ? $"{row.Job.Name} started." : reply.Reason;
            await _state.RefreshJobsAsync();
        }
        catch (Exception ex)
        {
            Message = ex.Message;
        }
    }

    [RelayCommand]
    private async Task CancelAsync()
    {
        if (Selected is not { } row)
            return;
        try
        {
            // The jobs are not refreshed here; the row changes when AppState next reports the
            // jobs.
            await _connection.CancelJobAsync(row.Job.Id);
            Message = $"Cancelling {row.Job.Name}…";
        }
        catch (Exception ex)
        {
            Message = ex.Message;
        }
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (Selected is not { } row)
            return;
        try
        {
            // Only the job goes; what it backed up stays on the Storage Box.
            await _connection.DeleteJobAsync(row.Job.Id);
            Message = $"Deleted {row.Job.Name}. Its backups stay on the Storage Box.";
            await _state.RefreshJobsAsync();
        }
        catch (Exception ex)
        {
            Message = ex.Message;
        }
    }

    private static string Describe(JobRunInfo run)
    {
        // After the start time, a run with 1,234 files and 5,000,000 bytes reads "Success  1,234
        // files, 4.8 MB, 0 deleted"; the error count is added only when it is above zero.
        var line = $"{JobRowViewModel.When(run.StartedAt)}  {run.Status}  {run.FilesTransferred:N0} files, " +
                   $"{JobRowViewModel.FormatBytes(run.BytesTransferred)}, {run.FilesDeleted:N0} deleted";
        if (run.Errors > 0)
            line += $", {run.Errors:N0} errors";
        // && binds tighter than ||, so the excerpt is added whenever the guard blocked the run.
        // Otherwise it is added only for a status other than Success or Running, and only when the
        // excerpt is not empty.
        return run.BlockedByGuard || run.Status is not (JobRunStatus.Success or JobRunStatus.Running) && run.LogExcerpt.Length > 0
            ? line + " — " + run.LogExcerpt
            : line;
    }

    /// <summary>
    /// Removes the handlers, so AppState, which is registered as a singleton, stops holding on to
    /// this view model.
    /// </summary>
    public void Dispose()
    {
        _state.JobsChanged -= OnJobsChanged;
        _state.ProgressChanged -= OnProgressChanged;
    }
}
