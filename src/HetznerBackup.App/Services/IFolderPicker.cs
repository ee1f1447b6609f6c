namespace HetznerBackup.App.Services;

/// <summary>Asks the person for a local folder; the view models see only this.</summary>
public interface IFolderPicker
{
    /// <summary>The picked folder's local path, or null when nothing was picked.</summary>
    Task<string?> PickFolderAsync(string title, string? startAt = null);
}
