/*
 * Drives a six-screen form that creates or edits a backup job, and talks to WorkerConnection for
 * connections, remote folder listings, saving, dry runs and archive inventory. Each observable
 * field generates a bindable property whose change hook raises notifications for the computed
 * properties that read it, so step visibility, the Next button's enabled state and the summaries
 * follow what the user types. LoadAsync is meant to run first: it fills Connections and selects
 * one, and SaveAsync needs SelectedConnection. Saving stores the returned job in _editing, which
 * later saves and the adoption commands then work on. SaveAndPreviewAsync saves, asks for a dry
 * run, then polls run history until that run leaves Running or three minutes pass.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HetznerBackup.App.Services;
using HetznerBackup.Contracts.V1;
using HetznerBackup.Core.Jobs;
using HetznerBackup.Core.Scheduling;
using ArchiveRetentionMode = HetznerBackup.Contracts.V1.ArchiveRetentionMode;
using JobMode = HetznerBackup.Contracts.V1.JobMode;
using JobRunStatus = HetznerBackup.Contracts.V1.JobRunStatus;
using MissedRunPolicy = HetznerBackup.Contracts.V1.MissedRunPolicy;

namespace HetznerBackup.App.ViewModels;

/// <summary>
/// The six-step "new backup job" wizard.
///
/// One decision per screen, each with a sensible default, and the
/// consequences of a choice shown before it is committed.
/// </summary>
public sealed partial class JobWizardViewModel : ViewModelBase
{
    private readonly WorkerConnection _connection;
    private readonly AppState _state;
    private readonly IFolderPicker _folders;
    /// <summary>
    /// Null while creating and set by the constructor when editing; SaveAsync replaces it with the
    /// job the worker returned. CheckForUnadoptedAsync and AdoptExistingAsync do nothing while it
    /// is null, and its Id, or an empty string, decides whether SaveJobRequest names an existing
    /// job.
    /// </summary>
    private JobInfo? _editing;

    /// <summary>
    /// The order here fixes the step numbers. Index 0 is the local folder screen and index 5 the
    /// review, matching the Show*Step properties and the cases in StepProblem. Its Count bounds
    /// Step in Next, IsLastStep and StepTitle.
    /// </summary>
    public static IReadOnlyList<string> StepTitles { get; } =
    [
        "Which folder, and where",
        "Pick the remote folder",
        "How to keep old versions",
        "When to run",
        "What to leave out",
        "Review and preview",
    ];

    /// <summary>
    /// Upper bound for AwaitPreviewAsync. At one poll every 500 ms this allows roughly 360 polls
    /// before it gives up with a message pointing at run history.
    /// </summary>
    private static readonly TimeSpan PreviewTimeout = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Each [ObservableProperty] field generates a public property (Step, Name and so on) that
    /// raises PropertyChanged and calls the matching partial On...Changed hook below. Step is the
    /// zero-based index into StepTitles.
    /// </summary>
    [ObservableProperty] private int _step;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private ConnectionInfo? _selectedConnection;
    [ObservableProperty] private string _sourcePath = string.Empty;
    [ObservableProperty] private string _remotePath = string.Empty;
    [ObservableProperty] private bool _isVersioned;

    [ObservableProperty] private string _cronExpression = "0 2 * * *";
    /// <summary>
    /// The defaults are joined with Environment.NewLine into one editable text; ExclusionPatterns
    /// splits it back into separate patterns.
    /// </summary>
    [ObservableProperty] private string _exclusionText =
        string.Join(Environment.NewLine, ExclusionDefaults.Patterns);
    [ObservableProperty] private bool _keepDeletedFiles = true;
    [ObservableProperty] private ArchiveRetentionMode _retentionMode = ArchiveRetentionMode.Age;
    /// <summary>
    /// SaveAsync sends only one of RetentionDays and RetentionCount, chosen by RetentionMode. The
    /// four tier counts are always sent.
    /// </summary>
    [ObservableProperty] private int _retentionDays = 90;
    [ObservableProperty] private int _retentionCount = 10;
    [ObservableProperty] private int _retentionDaily = 7;
    [ObservableProperty] private int _retentionWeekly = 4;
    [ObservableProperty] private int _retentionMonthly = 12;
    /// <summary>
    /// Starts at 0, so the Gfs summary leaves out the yearly tier until the user raises it.
    /// </summary>
    [ObservableProperty] private int _retentionYearly;
    [ObservableProperty] private bool _runOnWake = true;

    [ObservableProperty] private string _message = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _browseError = string.Empty;
    [ObservableProperty] private string _previewResult = string.Empty;
    [ObservableProperty] private bool _isSaved;
    [ObservableProperty] private string _adoptionMessage = string.Empty;
    [ObservableProperty] private bool _hasUnadoptedFolders;

    public ObservableCollection<ConnectionInfo> Connections { get; } = [];
    public ObservableCollection<RemoteEntryViewModel> RemoteEntries { get; } = [];

    public JobWizardViewModel(WorkerConnection connection, AppState state, IFolderPicker folders, JobInfo? editing = null)
    {
        _connection = connection;
        _state = state;
        _folders = folders;
        _editing = editing;

        // Copies an existing job into the form. The single RetentionValue is routed by mode, and a
        // value of 0 or less keeps the 90-day or 10-archive default, so switching modes later
        // still shows a usable number. Setting these properties here already fires their change
        // hooks.
        if (editing is not null)
        {
            Name = editing.Name;
            SourcePath = editing.SourcePath;
            RemotePath = editing.RemotePath;
            IsVersioned = editing.Mode == JobMode.Versioned;
            CronExpression = editing.CronExpression;
            ExclusionText = string.Join(Environment.NewLine, editing.ExclusionPatterns);
            KeepDeletedFiles = editing.KeepDeletedFiles;
            RunOnWake = editing.MissedRunPolicy == MissedRunPolicy.RunOnWake;
            RetentionMode = editing.RetentionMode;
            if (editing.RetentionMode == ArchiveRetentionMode.Age && editing.RetentionValue > 0)
                RetentionDays = editing.RetentionValue;
            if (editing.RetentionMode == ArchiveRetentionMode.Count && editing.RetentionValue > 0)
                RetentionCount = editing.RetentionValue;
            if (editing.RetentionMode == ArchiveRetentionMode.Gfs)
            {
                RetentionDaily = editing.RetentionDaily;
                RetentionWeekly = editing.RetentionWeekly;
                RetentionMonthly = editing.RetentionMonthly;
                RetentionYearly = editing.RetentionYearly;
            }
        }
    }

    /// <summary>
    /// These hooks keep the computed properties in step: anything StepProblem reads raises
    /// validation, and a change of Step raises every step-dependent property as well.
    /// </summary>
    partial void OnStepChanged(int value) => RaiseStepState();
    partial void OnNameChanged(string value) => RaiseValidation();
    partial void OnSelectedConnectionChanged(ConnectionInfo? value) => RaiseValidation();
    partial void OnSourcePathChanged(string value) => RaiseValidation();
    partial void OnRemotePathChanged(string value) => RaiseValidation();
    partial void OnIsVersionedChanged(bool value) => OnPropertyChanged(nameof(ModeSummary));

    partial void OnCronExpressionChanged(string value)
    {
        OnPropertyChanged(nameof(SchedulePreview));
        RaiseValidation();
    }

    /// <summary>
    /// Raises all four radio-button properties, because picking one mode also turns the previously
    /// selected button off in the view.
    /// </summary>
    partial void OnRetentionModeChanged(ArchiveRetentionMode value)
    {
        OnPropertyChanged(nameof(IsRetentionByAge));
        OnPropertyChanged(nameof(IsRetentionByCount));
        OnPropertyChanged(nameof(IsRetentionGfs));
        OnPropertyChanged(nameof(IsRetentionKeepEverything));
        RaiseRetention();
    }

    partial void OnRetentionDaysChanged(int value) => RaiseRetention();
    partial void OnRetentionCountChanged(int value) => RaiseRetention();
    partial void OnRetentionDailyChanged(int value) => RaiseRetention();
    partial void OnRetentionWeeklyChanged(int value) => RaiseRetention();
    partial void OnRetentionMonthlyChanged(int value) => RaiseRetention();
    partial void OnRetentionYearlyChanged(int value) => RaiseRetention();

    [RelayCommand]
    public async Task CheckForUnadoptedAsync()
    {
        // Only an existing job has archives to check, so for a new job AdoptionMessage stays as it
        // was.
        if (_editing is null) return;
        try
        {
            var inv = await _connection.GetArchiveInventoryAsync(_editing.Id);
            // An inventory error arrives as text rather than as an exception. It is shown, and the
            // adopt action is hidden by clearing HasUnadoptedFolders.
            if (!string.IsNullOrEmpty(inv.Error))
            {
                AdoptionMessage = "Could not check the Storage Box: " + inv.Error;
                HasUnadoptedFolders = false;
                return;
            }
            HasUnadoptedFolders = inv.UnclaimedFolders.Count > 0;
            if (!HasUnadoptedFolders)
            {
                AdoptionMessage = inv.ManagedCount > 0
                    ? $"{inv.ManagedCount} backup folder(s) are managed by this job."
                    : string.Empty;
                return;
            }

            // WouldDelete.Count is shown as the number the next run would delete after adoption.
            // With 5 unclaimed folders and 2 in WouldDelete, the message reads "5 backup folder(s)
            // … would delete 2 of them."
            var deleting = inv.WouldDelete.Count;
            AdoptionMessage =
                $"{inv.UnclaimedFolders.Count} backup folder(s) on the Storage Box are not " +
                $"managed by this job, so the retention policy ignores them. " +
                (deleting > 0
                    ? $"Adopting them means the next run would delete {deleting} of them."
                    : "Adopting them means the retention policy will start applying to them.");
        }
        catch (Exception ex)
        {
            AdoptionMessage = "Could not check the Storage Box: " + ex.Message;
            HasUnadoptedFolders = false;
        }
    }

    [RelayCommand]
    private async Task AdoptExistingAsync()
    {
        // A successful reply shows the worker's message and clears HasUnadoptedFolders. On failure
        // the flag keeps its value, so the adopt action stays available to retry.
        if (_editing is null) return;
        IsBusy = true;
        try
        {
            var reply = await _connection.AdoptArchivesAsync(_editing.Id);
            AdoptionMessage = reply.Message;
            HasUnadoptedFolders = false;
        }
        catch (Exception ex) { AdoptionMessage = "Could not adopt them: " + ex.Message; }
        finally { IsBusy = false; }
    }

    public string Title => _editing is null ? "New backup job" : $"Edit {_editing.Name}";

    /// <summary>
    /// Clamped so an out-of-range Step cannot index past the list. Because Step is zero-based,
    /// StepLabel shows Step 2 as "Step 3 of 6".
    /// </summary>
    public string StepTitle => StepTitles[Math.Clamp(Step, 0, StepTitles.Count - 1)];
    public string StepLabel => $"Step {Step + 1} of {StepTitles.Count}";
    public bool IsFirstStep => Step == 0;
    public bool IsLastStep => Step == StepTitles.Count - 1;
    public bool ShowLocalStep => Step == 0;
    public bool ShowRemoteStep => Step == 1;
    public bool ShowModeStep => Step == 2;
    public bool ShowScheduleStep => Step == 3;
    public bool ShowExclusionsStep => Step == 4;
    public bool ShowReviewStep => Step == 5;

    /// <summary>
    /// Why Next is disabled, or null if the step is complete.
    /// </summary>
    public string? StepProblem
    {
        get
        {
            // The checks run in order and the first one that fails is returned, so the user sees
            // one problem at a time. Steps 2, 4 and 5 have no checks and always allow Next.
            switch (Step)
            {
                case 0:
                    if (string.IsNullOrWhiteSpace(Name)) return "Give the job a name.";
                    if (SelectedConnection is null) return "Choose which Storage Box to back up to.";
                    if (string.IsNullOrWhiteSpace(SourcePath)) return "Choose the local folder to back up.";
                    // Reads the file system each time the property is evaluated, which happens on
                    // every validation raise.
                    if (!System.IO.Directory.Exists(SourcePath)) return "That folder does not exist.";
                    // A null verdict counts as allowed; only a verdict with Allowed false blocks
                    // Next, with its Reason as the message.
                    var verdict = SourcePathPolicy.Check(SourcePath);
                    if (verdict is not null && !verdict.Allowed) return verdict.Reason;
                    return null;

                case 1:
                    return string.IsNullOrWhiteSpace(RemotePath) ? "Choose or type a folder on the Storage Box." : null;

                case 3:
                    // The parser's own problem text becomes the explanation for the disabled Next
                    // button.
                    return CronSchedule.TryParse(CronExpression, out _, out var problem) ? null : problem;

                default:
                    return null;
            }
        }
    }

    public bool CanAdvance => StepProblem is null;

    public string SchedulePreview
    {
        get
        {
            // An expression that does not parse shows the parser's problem instead of times.
            if (!CronSchedule.TryParse(CronExpression, out _, out var problem))
                return problem;

            var upcoming = new List<string>();
            var when = DateTimeOffset.Now;
            // Walks forward through up to three firings, each starting from the previous one. If
            // Next returns null the schedule has no further times and the list stops short; with
            // none at all the text says it never fires.
            for (var i = 0; i < 3; i++)
            {
                var next = CronSchedule.TryParse(CronExpression, out var parsed, out _)
                    ? parsed.Next(when)
                    : null;
                if (next is null) break;
                // Converted to local time and formatted as abbreviated weekday, day, abbreviated
                // month and 24-hour time.
                upcoming.Add(next.Value.ToLocalTime().ToString("ddd d MMM, HH:mm"));
                when = next.Value;
            }
            return upcoming.Count == 0
                ? "This schedule never fires."
                : "Next: " + string.Join("  ·  ", upcoming);
        }
    }

    // ----- retention -----

    public bool IsRetentionByAge
    {
        get => RetentionMode == ArchiveRetentionMode.Age;
        set => Select(value, ArchiveRetentionMode.Age);
    }

    public bool IsRetentionByCount
    {
        get => RetentionMode == ArchiveRetentionMode.Count;
        set => Select(value, ArchiveRetentionMode.Count);
    }

    public bool IsRetentionGfs
    {
        get => RetentionMode == ArchiveRetentionMode.Gfs;
        set => Select(value, ArchiveRetentionMode.Gfs);
    }

    public bool IsRetentionKeepEverything
    {
        get => RetentionMode == ArchiveRetentionMode.KeepEverything;
        set => Select(value, ArchiveRetentionMode.KeepEverything);
    }

    // Each radio button binds to its own property. A ToggleButton only ever
    // sends value=true through a two-way binding — it never sets itself false
    // when another option in the group becomes checked — so binding the group
    // to one enum setter directly left several radio buttons appearing
    // selected at once. Selecting commits the mode only when this option is
    // the one that turned on.
    private void Select(bool isChecked, ArchiveRetentionMode mode)
    {
        if (isChecked) RetentionMode = mode;
    }

    /// <summary>
    /// Gfs is handled by the default arm, so any mode not named here also gets the tier summary.
    /// </summary>
    public string RetentionSummary => RetentionMode switch
    {
        ArchiveRetentionMode.Age => $"Archived versions are deleted after {RetentionDays} days.",
        ArchiveRetentionMode.Count => $"The {RetentionCount} most recent archives are kept; older ones are deleted.",
        ArchiveRetentionMode.KeepEverything => "Nothing is ever deleted. Storage use grows with every changed file.",
        _ => GfsSummary,
    };

    private string GfsSummary
    {
        get
        {
            var parts = new List<string>(4);
            if (RetentionDaily > 0) parts.Add($"one a day for {RetentionDaily} days");
            if (RetentionWeekly > 0) parts.Add($"one a week for {RetentionWeekly} weeks");
            if (RetentionMonthly > 0) parts.Add($"one a month for {RetentionMonthly} months");
            if (RetentionYearly > 0) parts.Add($"one a year for {RetentionYearly} years");
            // Tiers set to 0 are left out. The defaults 7, 4, 12 and 0 give "Keeps one a day for 7
            // days, one a week for 4 weeks, one a month for 12 months."
            return parts.Count == 0
                ? "Every tier is zero, so nothing would be kept — nothing will be deleted either. Set at least one."
                : "Keeps " + string.Join(", ", parts) + ".";
        }
    }

    public string ModeSummary => IsVersioned
        ? "Versioned — the live copy stays at current/, and anything replaced or deleted is moved into a " +
          "timestamped archive beside it. Each archive holds only what changed that run."
        : "Mirror — the Storage Box is kept identical to your folder, so deletions propagate. Deleted files " +
          "are still moved to a hidden archive first unless you turn that off.";

    /// <summary>
    /// Recomputed on each read; RaiseValidation and RaiseRetention raise it, so the review screen
    /// follows edits made on earlier steps. With no connection selected, the destination shows as
    /// ":path".
    /// </summary>
    public string ReviewSummary =>
        $"{Name}\n\n" +
        $"From:      {SourcePath}\n" +
        $"To:        {SelectedConnection?.Name}:{RemotePath}\n" +
        $"Mode:      {(IsVersioned ? "Versioned" : "Mirror")}\n" +
        $"Schedule:  {CronExpression}\n" +
        $"Exclusions: {ExclusionPatterns.Count} pattern(s)\n" +
        $"Missed runs: {(RunOnWake ? "run on wake" : "skip to the next one")}";

    private IReadOnlyList<string> ExclusionPatterns
    {
        get
        {
            var list = new List<string>();
            // Splits on '\n', trims each line (which also removes a trailing '\r') and drops blank
            // lines. For example, "bin\r\n\r\nobj" gives two patterns.
            list.AddRange(ExclusionText.Split('\n')
                .Select(l => l.Trim())
                .Where(l => l.Length > 0));
            return list;
        }
    }

    private void RaiseRetention()
    {
        OnPropertyChanged(nameof(RetentionSummary));
        OnPropertyChanged(nameof(ReviewSummary));
    }

    private void RaiseValidation()
    {
        OnPropertyChanged(nameof(StepProblem));
        OnPropertyChanged(nameof(CanAdvance));
        OnPropertyChanged(nameof(ReviewSummary));
    }

    /// <summary>
    /// Also raises validation, because StepProblem and CanAdvance depend on which step is showing.
    /// </summary>
    private void RaiseStepState()
    {
        foreach (var p in new[]
        {
            nameof(StepTitle), nameof(StepLabel), nameof(IsFirstStep), nameof(IsLastStep),
            nameof(ShowLocalStep), nameof(ShowRemoteStep), nameof(ShowModeStep),
            nameof(ShowScheduleStep), nameof(ShowExclusionsStep), nameof(ShowReviewStep),
        })
            OnPropertyChanged(p);
        RaiseValidation();
    }

    // ----- commands -----

    [RelayCommand]
    public async Task LoadAsync()
    {
        try
        {
            // Cleared first so running the command again does not duplicate entries.
            Connections.Clear();
            foreach (var c in await _connection.ListConnectionsAsync()) Connections.Add(c);

            // Pre-select the box already in use, so editing a job starts where
            // the user left it rather than at Connections[0].
            SelectedConnection = _editing is null
                ? Connections.FirstOrDefault()
                : Connections.FirstOrDefault(c => c.Id == _editing.ConnectionId);

            // An empty list leaves SelectedConnection null, which holds the user on step 0 through
            // StepProblem.
            if (Connections.Count == 0)
                Message = "Add a Storage Box connection first — a job needs somewhere to back up to.";
        }
        catch (Exception ex)
        {
            Message = ex.Message;
        }
        // Runs outside the try, so adoption status is still checked when listing connections
        // failed. It catches its own errors.
        await CheckForUnadoptedAsync();
    }

    [RelayCommand]
    private async Task PickSourceAsync()
    {
        var picked = await _folders.PickFolderAsync("Choose the folder to back up", SourcePath);
        if (picked is not null) SourcePath = picked;
    }

    [RelayCommand]
    private async Task BrowseAsync()
    {
        if (SelectedConnection is null) return;
        IsBusy = true;
        BrowseError = string.Empty;
        RemoteEntries.Clear();
        try
        {
            // Lists the folder named by RemotePath. Only directories from the reply become
            // entries, since the user is picking a destination folder.
            var reply = await _connection.BrowseRemoteAsync(SelectedConnection.Id, RemotePath ?? string.Empty);
            if (reply.Error.Length > 0) { BrowseError = reply.Error; return; }

            foreach (var entry in reply.Entries.Where(e => e.IsDirectory))
                RemoteEntries.Add(new RemoteEntryViewModel(entry.Name, entry.Path, entry.IsDirectory));

            // An empty listing is reported through BrowseError but does not block anything,
            // because the path can still be used.
            if (RemoteEntries.Count == 0)
                BrowseError = "No subfolders here. You can still back up into this path — it is created if needed.";
        }
        catch (Exception ex) { BrowseError = ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task EnterAsync(RemoteEntryViewModel entry)
    {
        if (entry is null) return;
        // Appends one segment: an empty path plus "photos" gives "photos", and "backups/" gives
        // "backups/photos".
        RemotePath = string.IsNullOrEmpty(RemotePath)
            ? entry.Name
            : RemotePath.TrimEnd('/') + "/" + entry.Name;
        await BrowseAsync();
    }

    [RelayCommand]
    private async Task GoUpAsync()
    {
        // Drops the last segment: "a/b/" trims to "a/b" and becomes "a". Both "a" and "/a", with
        // the slash at index -1 or 0, become the empty root.
        var path = (RemotePath ?? string.Empty).TrimEnd('/');
        var slash = path.LastIndexOf('/');
        RemotePath = slash <= 0 ? string.Empty : path[..slash];
        await BrowseAsync();
    }

    [RelayCommand]
    private void UsePreset(string expression) => CronExpression = expression;

    [RelayCommand]
    private void Next()
    {
        // Checked here as well as through the button's binding, and Step is capped at the last
        // index. Arriving on step 1 starts a browse without awaiting it, and only when no listing
        // is loaded, so going back and forward keeps an earlier listing.
        if (!CanAdvance) return;
        Step = Math.Min(Step + 1, StepTitles.Count - 1);
        // Reaching the remote step loads a listing to pick from.
        if (ShowRemoteStep && RemoteEntries.Count == 0) _ = BrowseAsync();
    }

    [RelayCommand]
    private void Back() => Step = Math.Max(Step - 1, 0);

    /// <summary>
    /// Saves the job and runs a preview — a dry run that reports what would be
    /// transferred without touching anything either side.
    /// </summary>
    [RelayCommand]
    private async Task SaveAndPreviewAsync()
    {
        // Clears both outputs first so a result from an earlier attempt is not shown while this
        // one runs.
        IsBusy = true;
        PreviewResult = string.Empty;
        Message = string.Empty;
        try
        {
            var saved = await SaveAsync();
            // confirmSourceShrink is false and dryRun is true, so this asks for a dry run of the job that
            // was just saved, not a real transfer.
            var reply = await _connection.RunJobNowAsync(saved.Id, confirmSourceShrink: false, dryRun: true);
            // When the run does not start, its Reason is shown in place of a preview.
            if (!reply.Started)
            {
                PreviewResult = reply.Reason;
                return;
            }

            // A preview has no totals of its own, so it is still in progress for
            // a moment after Started. Poll briefly rather than asking the user
            // to go and look at the dashboard.
            PreviewResult = "Working out what would be transferred…";
            // The placeholder is visible only while AwaitPreviewAsync polls; the described result
            // then replaces it.
            PreviewResult = await AwaitPreviewAsync(saved.Id);
        }
        catch (Exception ex)
        {
            Message = ex.Message;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task SaveOnlyAsync()
    {
        IsBusy = true;
        try
        {
            await SaveAsync();
            Message = "Saved. It will run on its schedule.";
        }
        catch (Exception ex)
        {
            Message = ex.Message;
        }
        finally { IsBusy = false; }
    }

    private async Task<JobInfo> SaveAsync()
    {
        // SelectedConnection! assumes step 0 passed; if it is null the dereference throws and the
        // caller's catch puts the message in Message. An empty Id asks for a new job.
        // RetentionValue carries RetentionCount for Count and RetentionDays for every other mode.
        var request = new SaveJobRequest
        {
            Id = _editing?.Id ?? string.Empty,
            ConnectionId = SelectedConnection!.Id,
            Name = Name,
            Enabled = true,
            SourcePath = SourcePath,
            RemotePath = RemotePath,
            Mode = IsVersioned ? JobMode.Versioned : JobMode.Mirror,
            CronExpression = CronExpression,
            KeepDeletedFiles = KeepDeletedFiles,
            MissedRunPolicy = RunOnWake ? MissedRunPolicy.RunOnWake : MissedRunPolicy.SkipToNext,
            RetentionMode = RetentionMode,
            RetentionValue = RetentionMode == ArchiveRetentionMode.Count ? RetentionCount : RetentionDays,
            RetentionDaily = RetentionDaily,
            RetentionWeekly = RetentionWeekly,
            RetentionMonthly = RetentionMonthly,
            RetentionYearly = RetentionYearly,
        };
        request.ExclusionPatterns.AddRange(ExclusionPatterns);

        var saved = await _connection.SaveJobAsync(request);
        // A later save in this wizard changes the saved job rather than adding another.
        _editing = saved;
        IsSaved = true;
        // Refreshes the shared job list so other views show the saved job.
        await _state.RefreshJobsAsync();
        return saved;
    }

    /// <summary>
    /// Waits for the preview run to finish and reports the result in plain
    /// words. Polls rather than subscribing so a missed event cannot leave the
    /// user staring at "Working out…" forever.
    /// </summary>
    private async Task<string> AwaitPreviewAsync(string jobId)
    {
        var deadline = DateTime.UtcNow + PreviewTimeout;
        while (DateTime.UtcNow < deadline)
        {
            // Reads only the newest run for the job. Once that run has left Running, its outcome
            // is described; otherwise the loop waits 500 ms and asks again.
            var runs = await _connection.ListRunsAsync(jobId, limit: 1);
            var run = runs.FirstOrDefault();
            if (run is not null && run.Status != JobRunStatus.Running)
                return Describe(run);
            await Task.Delay(TimeSpan.FromMilliseconds(500));
        }
        return "The preview is taking a while. It will appear in the job's run history when it finishes.";
    }

    /// <summary>
    /// Success reports counts with group separators and bytes through FormatBytes.
    /// DeletionThresholdExceeded and any other status show the run's log excerpt.
    /// </summary>
    private static string Describe(JobRunInfo run) => run.Status switch
    {
        JobRunStatus.Success =>
            $"Would transfer {run.FilesTransferred:N0} files ({JobRowViewModel.FormatBytes(run.BytesTransferred)}) " +
            $"and delete {run.FilesDeleted:N0}. Nothing was actually changed.\n\n" +
            $"Source has {run.SourceFileCount:N0} files.",
        JobRunStatus.DeletionThresholdExceeded =>
            "The preview stopped before it started: " + run.LogExcerpt,
        _ => $"The preview did not complete ({run.Status}).\n\n{run.LogExcerpt}",
    };
}
