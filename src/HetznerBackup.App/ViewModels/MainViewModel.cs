/*
 * Backs the main window: it holds the view model for each tab, mirrors the worker status kept in
 * the shared AppState into bindable text and flags, and lets the user start the worker or toggle
 * pausing. The constructor hooks OnStatusChanged to the state's status and job events and runs it
 * once, and Dispose unhooks both. The flags below have no backing fields, so OnStatusChanged
 * raises their change notifications by name. Starting the worker launches it off the calling
 * thread and then pings until it answers or a grace period runs out.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HetznerBackup.App.Services;
using HetznerBackup.Core.Hosting;

namespace HetznerBackup.App.ViewModels;

/// <summary>The window itself: which tab is shown and whether the worker is alive.</summary>
public sealed partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>How long to wait for the worker we just started to start answering.</summary>
    private static readonly TimeSpan StartupGracePeriod = TimeSpan.FromSeconds(15);

    private readonly AppState _state;
    private readonly WorkerConnection _connection;

    [ObservableProperty]
    private int _selectedTab;

    [ObservableProperty]
    [NotNull]
    private string _statusHeadline = "Checking background service…";

    [ObservableProperty]
    [NotNull]
    private string _statusDetail = string.Empty;

    [ObservableProperty]
    [NotNull]
    private string _workerVersion = "—";

    [ObservableProperty]
    private bool _isBusy;

    public MainViewModel(
        AppState state,
        WorkerConnection connection,
        JobListViewModel jobs,
        ConnectionsViewModel connections,
        RestoreViewModel restore,
        DeploymentViewModel deployment,
        SettingsViewModel settings)
    {
        _state = state;
        _connection = connection;
        Jobs = jobs;
        Connections = connections;
        Restore = restore;
        Deployment = deployment;
        Settings = settings;
        Endpoint = connection.Endpoint;

        // Job changes are routed to the same handler because IsFirstRun depends on the job count
        // as well as on the connection state.
        _state.StatusChanged += OnStatusChanged;
        _state.JobsChanged += OnStatusChanged;
        // Runs once now so the headline, detail and flags match the current state before any event
        // fires.
        OnStatusChanged();
    }

    public JobListViewModel Jobs { get; }

    public ConnectionsViewModel Connections { get; }

    public RestoreViewModel Restore { get; }

    public DeploymentViewModel Deployment { get; }

    public SettingsViewModel Settings { get; }

    /// <summary>The address the app is talking to.</summary>
    public string Endpoint { get; }

    public bool IsConnected => _state.Status.State == WorkerConnectionState.Connected;

    /// <summary>
    /// A version mismatch is shown the same way as a fault.
    /// </summary>
    public bool IsFaulted => _state.Status.State is WorkerConnectionState.Faulted or WorkerConnectionState.Mismatch;

    public bool ShowStartButton => _state.Status.State == WorkerConnectionState.NotRunning;

    public bool IsPaused => _state.IsPaused;

    /// <summary>Whether the first-run card should be shown: connected, but no job exists yet.</summary>
    public bool IsFirstRun => IsConnected && _state.Jobs.Count == 0;

    private void OnStatusChanged()
    {
        var status = _state.Status;
        StatusHeadline = status.Headline;
        StatusDetail = status.Detail;
        // Shows the dash placeholder whenever there is no reply yet, for example while the worker
        // is not running.
        WorkerVersion = status.Reply?.WorkerVersion ?? "—";
        // These computed properties read _state directly, so the toolkit never raises
        // notifications for them; a new property derived from _state must be added to this list or
        // the view will not refresh it.
        foreach (var property in new[] { nameof(IsConnected), nameof(IsFaulted), nameof(ShowStartButton), nameof(IsPaused), nameof(IsFirstRun) })
        {
            OnPropertyChanged(property);
        }
    }

    /// <summary>Launches the worker binary and waits until it answers.</summary>
    [RelayCommand]
    private async Task StartWorkerAsync()
    {
        IsBusy = true;
        StatusHeadline = "Starting background service…";
        try
        {
            // Task.Run keeps the process launch off the calling thread, so the window stays
            // responsive while it runs.
            var result = await Task.Run(WorkerLauncher.Start);
            if (!result.Started)
            {
                Serilog.Log.Error("Could not start the worker: {Error}", result.Error);
                StatusHeadline = "Could not start the background service";
                StatusDetail = result.Error ?? string.Empty;
                // The finally block still clears IsBusy on this early return.
                return;
            }

            // Pings every 500 ms until the 15 s grace period runs out, about 30 attempts. Any
            // reply other than NotRunning ends the wait, Faulted and Mismatch included.
            var deadline = DateTime.UtcNow + StartupGracePeriod;
            while (DateTime.UtcNow < deadline)
            {
                var ping = await _connection.PingAsync();
                if (ping.State != WorkerConnectionState.NotRunning)
                {
                    // Returns without writing a final message; only the timeout path below sets
                    // one.
                    return;
                }

                await Task.Delay(TimeSpan.FromMilliseconds(500));
            }

            // Reached only when every ping in the grace period reported NotRunning.
            StatusHeadline = "Background service did not start";
            StatusDetail = result.ExecutablePath + " was launched but never began listening on " + Endpoint + ".";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task TogglePauseAsync()
    {
        try
        {
            // Asks for the opposite of the currently cached flag; a failure is shown in
            // StatusDetail instead of escaping the command.
            await _connection.SetPausedAsync(!IsPaused);
        }
        catch (Exception e)
        {
            StatusDetail = e.Message;
        }
    }

    /// <summary>Opens the create, or edit, wizard.</summary>
    public JobWizardViewModel CreateWizard(IFolderPicker folders, bool edit)
    {
        // Editing with nothing selected passes null, which is the same as creating a new job.
        return new JobWizardViewModel(_connection, _state, folders, edit ? Jobs.Selected?.Job : null);
    }

    public void Navigate(int tab)
    {
        SelectedTab = tab;
    }

    public void Dispose()
    {
        _state.StatusChanged -= OnStatusChanged;
        _state.JobsChanged -= OnStatusChanged;
        Jobs.Dispose();
        Restore.Dispose();
    }
}
