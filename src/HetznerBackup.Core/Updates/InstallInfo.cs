namespace HetznerBackup.Core.Updates;

/// <summary>Whether this copy was installed by the installer or runs from a build directory.</summary>
public static class InstallInfo
{
    /// <summary>The marker file the installer leaves beside the executables.</summary>
    public const string MarkerFileName = "hetznerbackup.installed";

    public static bool IsInstalled => File.Exists(Path.Combine(AppContext.BaseDirectory, MarkerFileName));
}
