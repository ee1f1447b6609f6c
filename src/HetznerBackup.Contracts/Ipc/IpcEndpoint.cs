namespace HetznerBackup.Contracts.Ipc;

/// <summary>
/// Where the worker listens: a named pipe on Windows, a unix socket in a directory of its own
/// everywhere else. The app and the worker both take the address from here.
/// </summary>
public static class IpcEndpoint
{
    /// <summary>Overrides the root of data, logs and the socket; tests and tries set it.</summary>
    public const string DataDirectoryVariable = "HETZNERBACKUP_DATA_DIR";

    public static bool UsesNamedPipe => OperatingSystem.IsWindows();

    /// <summary>
    /// The root every file of this product lives under: the variable above when it is set, else the
    /// per-OS data directory of the scope.
    /// </summary>
    public static string DataRoot(IpcScope scope)
    {
        var configured = Environment.GetEnvironmentVariable(DataDirectoryVariable);
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return Path.GetFullPath(configured);
        }

        if (scope == IpcScope.User)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HetznerBackup");
        }

        return OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "HetznerBackup")
            : "/var/lib/hetznerbackup";
    }

    public static string SocketPath(IpcScope scope) => Path.Combine(DataRoot(scope), "ipc", "worker.sock");

    public static string PipeName(IpcScope scope) =>
        scope == IpcScope.User ? $"HetznerBackup.Worker.{Environment.UserName}" : "HetznerBackup.Worker";

    /// <summary>The address in words, for messages shown to a person.</summary>
    public static string Describe(IpcScope scope = IpcScope.User) =>
        UsesNamedPipe ? $@"\\.\pipe\{PipeName(scope)}" : SocketPath(scope);
}
