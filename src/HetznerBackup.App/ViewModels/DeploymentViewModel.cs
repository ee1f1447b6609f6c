/*
 * Drives the Deployment tab: commands install or remove the worker as a system service through
 * IServiceInstaller, and check for or apply product updates through UpdateService, with IsBusy
 * raised while a command runs. After every install or uninstall, whether it worked or not, the
 * installer's status is read again, so ServiceStatus and IsServiceInstalled follow the system
 * rather than the command's outcome. Download progress from UpdateService is posted onto the UI
 * thread before it reaches the bound DownloadProgress property.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HetznerBackup.App.Services;
using HetznerBackup.Core.Deployment;
using HetznerBackup.Core.Hosting;

namespace HetznerBackup.App.ViewModels;

/// <summary>The Deployment tab: the worker as a service of this machine, and updates of the product.</summary>
public sealed partial class DeploymentViewModel : ViewModelBase
{
    private readonly IServiceInstaller _installer;
    private readonly UpdateService _updates;

    [ObservableProperty] private string _serviceStatus = string.Empty;
    [ObservableProperty] private bool _isServiceInstalled;
    [ObservableProperty] private string _message = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _updateMessage = string.Empty;
    [ObservableProperty] private bool _isUpdateAvailable;
    [ObservableProperty] private double _downloadProgress;

    public DeploymentViewModel(IServiceInstaller installer, UpdateService updates)
    {
        _installer = installer;
        _updates = updates;
        // Progress arrives from the download's thread.
        _updates.DownloadProgress += value => Dispatcher.UIThread.Post(() => DownloadProgress = value);
        // The status is read once here, so the tab shows it before any command has run.
        RefreshStatus();
    }

    public bool IsSupported => _installer.IsSupported;

    public IReadOnlyList<string> Notes => _installer.Notes;

    public string CurrentVersion => "This version: " + _updates.CurrentVersion;

    [RelayCommand]
    private void RefreshStatus()
    {
        // On an unsupported system only the text is set; IsServiceInstalled keeps its previous
        // value and the installer is never asked for a status.
        if (!_installer.IsSupported)
        {
            ServiceStatus = "Installing the service is not supported on this system.";
            return;
        }

        var status = _installer.GetStatus();
        ServiceStatus = status.Detail;
        IsServiceInstalled = status.IsInstalled;
    }

    [RelayCommand]
    private async Task InstallAsync()
    {
        var worker = WorkerLauncher.FindExecutable();
        // With no worker program found, the installer is never called, IsBusy never goes up and
        // the status is not read again.
        if (worker is null)
        {
            Message = "The background service's program was not found, so there is nothing to install.";
            return;
        }

        await RunAsync(() => _installer.InstallAsync(worker));
    }

    [RelayCommand]
    private Task UninstallAsync() => RunAsync(() => _installer.UninstallAsync());

    /// <summary>
    /// Install and uninstall share this: the operation's message, or the exception's message,
    /// becomes Message, so a failure ends up as text on the tab instead of escaping the command.
    /// </summary>
    private async Task RunAsync(Func<Task<ServiceOperationResult>> operation)
    {
        IsBusy = true;
        try
        {
            Message = (await operation()).Message;
        }
        catch (Exception ex)
        {
            Message = ex.Message;
        }
        finally
        {
            IsBusy = false;
            RefreshStatus();
        }
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        IsBusy = true;
        try
        {
            var check = await _updates.CheckAsync();
            UpdateMessage = check.Message;
            IsUpdateAvailable = check.Available;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task InstallUpdateAsync()
    {
        IsBusy = true;
        // Reset before applying, so the bar starts empty rather than at the previous download's
        // value.
        DownloadProgress = 0;
        try
        {
            UpdateMessage = await _updates.ApplyAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }
}
