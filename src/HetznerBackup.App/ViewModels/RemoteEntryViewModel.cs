namespace HetznerBackup.App.ViewModels;

/// <summary>One folder (or file) in the wizard's Storage Box listing.</summary>
public sealed class RemoteEntryViewModel : ViewModelBase
{
    public RemoteEntryViewModel(string name, string path, bool isDirectory)
    {
        Name = name;
        Path = path;
        IsDirectory = isDirectory;
    }

    public string Name { get; }

    public string Path { get; }

    public bool IsDirectory { get; }

    /// <summary>Folders end in a slash, so they read as folders in the list.</summary>
    public string DisplayName => IsDirectory ? Name + "/" : Name;
}
