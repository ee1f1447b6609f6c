using HetznerBackup.Contracts.Ipc;

namespace HetznerBackup.Core;

/// <summary>
/// Where this product keeps its files. The root comes from <see cref="IpcEndpoint.DataRoot"/>, the
/// one place that reads HETZNERBACKUP_DATA_DIR, so data, logs and the socket always share it.
/// </summary>
public static class AppPaths
{
    /// <summary>The data directory of a scope; not created here.</summary>
    public static string DataDirectory(IpcScope scope) => IpcEndpoint.DataRoot(scope);

    /// <summary>The user and the system data directory, once each.</summary>
    internal static IEnumerable<string> DataDirectories() =>
        new[] { IpcScope.User, IpcScope.LocalSystem }.Select(DataDirectory).Distinct();

    /// <summary>
    /// The <c>logs</c> folder under the signed-in user's data directory, where every program writes
    /// its daily log file. Not created here; the log sink creates it on first write.
    /// </summary>
    public static string LogDirectory() => Path.Combine(DataDirectory(IpcScope.User), "logs");
}
