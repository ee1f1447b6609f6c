/*
 * Opens the owning window's native single-folder picker, optionally starting at a given path, and
 * returns the chosen folder's local path or null.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace HetznerBackup.App.Services;

/// <summary>Avalonia's folder picker behind the core app's abstraction.</summary>
public sealed class FolderPicker : IFolderPicker
{
    private readonly Window _owner;

    public FolderPicker(Window owner)
    {
        _owner = owner;
    }

    public async Task<string?> PickFolderAsync(string title, string? startAt = null)
    {
        var provider = TopLevel.GetTopLevel(_owner)?.StorageProvider;
        // Without a storage provider no dialog can open, so null is returned.
        if (provider is null)
        {
            return null;
        }

        var options = new FolderPickerOpenOptions { Title = title, AllowMultiple = false };
        if (!string.IsNullOrWhiteSpace(startAt))
        {
            options.SuggestedStartLocation = await provider.TryGetFolderFromPathAsync(startAt);
        }

        var folders = await provider.OpenFolderPickerAsync(options);
        // A cancelled dialog gives an empty list and null, and a chosen folder with no local path
        // also gives null.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }
}
