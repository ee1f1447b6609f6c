/*
 * Drives the connection setup screen through the worker connection. A probe sends the typed
 * credentials and fills Protocols with one row per result, preselecting the recommended one. The
 * user may pick another row, and save then creates the connection from the chosen row's protocol,
 * port and host key fingerprint. Computed properties such as CanSave, HasProbed and
 * HasGeneratedKey raise no change events of their own, so the methods that alter their inputs
 * announce them by hand. Errors from each worker call are shown in Message rather than thrown.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HetznerBackup.App.Services;
using HetznerBackup.Contracts.V1;

namespace HetznerBackup.App.ViewModels;

/// <summary>Connection creation: probe the access protocols, pick one, save, then show
/// the public key to upload if SSH was chosen.</summary>
public sealed partial class ConnectionsViewModel : ViewModelBase
{
    private readonly AppState state;
    private readonly WorkerConnection worker;

    [ObservableProperty]
    private string name = "My Storage Box";

    [ObservableProperty]
    private string username = string.Empty;

    [ObservableProperty]
    private string password = string.Empty;

    /// <summary>
    /// Only decides which AuthMethod is sent on save; the password is sent either way.
    /// </summary>
    [ObservableProperty]
    private bool useSshKey;

    [ObservableProperty]
    private bool isProbing;

    [ObservableProperty]
    private string headline = string.Empty;

    [ObservableProperty]
    private string message = string.Empty;

    /// <summary>
    /// Filled from the save reply; an empty value means there is no key to upload, which drives
    /// HasGeneratedKey and the save message.
    /// </summary>
    [ObservableProperty]
    private string generatedPublicKey = string.Empty;

    [ObservableProperty]
    private string keyUploadDocsUrl = string.Empty;

    public ConnectionsViewModel(AppState state, WorkerConnection connection)
    {
        this.state = state;
        this.worker = connection;
        this.Connections = new ObservableCollection<ConnectionInfo>();
        this.Protocols = new ObservableCollection<ProtocolRowViewModel>();
    }

    public ObservableCollection<ConnectionInfo> Connections { get; }

    public ObservableCollection<ProtocolRowViewModel> Protocols { get; }

    public bool HasProbed => this.Protocols.Count > 0;

    public bool HasGeneratedKey => this.GeneratedPublicKey.Length > 0;

    /// <summary>
    /// Keys only on a hyphen, so "u12345-sub1" gets the first text and "u12345" the second.
    /// </summary>
    public string UsernameHint =>
        this.Username.Contains('-')
            ? "This looks like a sub-account, which is the safer choice — it scopes this app to one directory."
            : "Consider a sub-account (u12345-sub1): it limits this app to one directory instead of the whole box.";

    /// <summary>
    /// The selected row must also be usable, so a recommended but unusable row still blocks saving.
    /// </summary>
    public bool CanSave => this.Protocols.Any(p => p.IsSelected && p.IsUsable) && this.Name.Length > 0 && this.Username.Length > 0;

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Cleared before the await, so a failed load leaves the list empty rather than stale.
        this.Connections.Clear();
        try
        {
            foreach (var c in await this.worker.ListConnectionsAsync(CancellationToken.None))
            {
                this.Connections.Add(c);
            }
        }
        catch (Exception ex)
        {
            this.Message = ex.Message;
        }
    }

    partial void OnNameChanged(string value)
    {
        this.OnPropertyChanged(nameof(this.CanSave));
    }

    partial void OnUsernameChanged(string value)
    {
        this.OnPropertyChanged(nameof(this.UsernameHint));
        this.OnPropertyChanged(nameof(this.CanSave));
    }

    [RelayCommand]
    private async Task ProbeAsync()
    {
        this.IsProbing = true;
        // Cleared up front so rows from an earlier probe never mix with new ones, and a failed
        // probe leaves HasProbed false.
        this.Protocols.Clear();
        this.Message = string.Empty;
        try
        {
            var reply = await this.worker.ProbeProtocolsAsync(
                new ProbeProtocolsRequest { Username = this.Username, Password = this.Password },
                CancellationToken.None);
            for (var i = 0; i < reply.Results.Count; i++)
            {
                // If RecommendedIndex matches no position, no row starts selected and CanSave
                // stays false until the user picks one.
                this.Protocols.Add(new ProtocolRowViewModel(reply.Results[i]) { IsSelected = i == reply.RecommendedIndex });
            }

            this.Headline = reply.Headline;
        }
        catch (Exception ex)
        {
            this.Message = ex.Message;
        }
        finally
        {
            this.IsProbing = false;
            // Raised on success and failure alike, because Protocols was cleared in both cases.
            this.OnPropertyChanged(nameof(this.HasProbed));
            this.OnPropertyChanged(nameof(this.CanSave));
        }
    }

    [RelayCommand]
    private void Select(ProtocolRowViewModel row)
    {
        foreach (var p in this.Protocols)
        {
            // Reference comparison keeps the selection exclusive; a row not in the list deselects
            // all.
            p.IsSelected = ReferenceEquals(p, row);
        }

        this.OnPropertyChanged(nameof(this.CanSave));
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Repeats the CanSave test, so a save with nothing usable selected does nothing.
        var chosen = this.Protocols.FirstOrDefault(p => p.IsSelected && p.IsUsable);
        if (chosen is null)
        {
            return;
        }

        try
        {
            var reply = await this.worker.CreateConnectionAsync(
                new CreateConnectionRequest
                {
                    Name = this.Name,
                    Username = this.Username,
                    Protocol = chosen.Result.Protocol,
                    Port = chosen.Result.Port,
                    AuthMethod = this.UseSshKey ? AuthMethod.SshKey : AuthMethod.Password,
                    Password = this.Password,
                    HostKeyFingerprint = chosen.Result.HostKeyFingerprint,
                },
                CancellationToken.None);
            this.GeneratedPublicKey = reply.PublicKeyLine;
            this.KeyUploadDocsUrl = reply.KeyUploadDocsUrl;
            this.Message = reply.PublicKeyLine.Length > 0 ? "Saved. Upload the public key below to your Storage Box before the first backup." : "Saved.";
            // Cleared only after success, so a failed save keeps the password for a retry.
            this.Password = string.Empty;
            await this.LoadAsync();
            // Shared state refreshes its jobs after the new connection exists, so they can see it.
            await this.state.RefreshJobsAsync();
        }
        catch (Exception ex)
        {
            this.Message = ex.Message;
        }
        finally
        {
            // HasGeneratedKey is derived from GeneratedPublicKey, so its change is announced here.
            this.OnPropertyChanged(nameof(this.HasGeneratedKey));
        }
    }

    [RelayCommand]
    private async Task DeleteAsync(ConnectionInfo? item)
    {
        if (item is null)
        {
            return;
        }

        try
        {
            await this.worker.DeleteConnectionAsync(item.Id, CancellationToken.None);
            await this.LoadAsync();
        }
        catch (Exception ex)
        {
            this.Message = ex.Message;
        }
    }
}
