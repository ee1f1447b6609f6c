namespace HetznerBackup.Core.Jobs;

/// <summary>Which local folders a job may back up.</summary>
public static class SourcePathPolicy
{
    /// <summary>
    /// Refuses a filesystem root (a whole-disk backup picks up the system and every mount on it) and
    /// the app's own data directory or anything inside it (its logs and state change during the very
    /// run that copies them). A folder that merely contains the data directory, such as a home
    /// folder, is allowed. Whether the folder exists is not checked here.
    /// </summary>
    public static SourcePathVerdict Check(string path)
    {
        var full = Normalise(path);

        var root = Path.GetPathRoot(full);
        if (!string.IsNullOrEmpty(root) && string.Equals(full, Normalise(root), Comparison))
        {
            return SourcePathVerdict.Refuse(
                "A whole drive cannot be a backup source. Choose the folders on it that hold your files.");
        }

        foreach (var data in AppPaths.DataDirectories().Select(Normalise))
        {
            if (string.Equals(full, data, Comparison) || full.StartsWith(data + Path.DirectorySeparatorChar, Comparison))
            {
                return SourcePathVerdict.Refuse(
                    $"{data} holds this app's own data and logs, which change while a backup runs. Choose another folder.");
            }
        }

        return SourcePathVerdict.Allow;
    }

    /// <summary>Windows and macOS file systems ignore case by default; Linux ones do not.</summary>
    private static StringComparison Comparison =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>Absolute, without a trailing separator except for a root that needs one ("/", "C:\").</summary>
    private static string Normalise(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
