using System.ComponentModel;
using System.Diagnostics;
using HetznerBackup.Core.Updates;

namespace HetznerBackup.Core.Hosting;

/// <summary>How starting the worker went; <paramref name="ExecutablePath"/> is what was (or would have been) started.</summary>
public sealed record WorkerLaunchResult(bool Started, string? Error, string? ExecutablePath);

/// <summary>
/// Starts the worker program for the signed-in user. An installed copy (<see cref="InstallInfo"/>) has
/// the worker beside the app's own executable; a build run takes it from the build tree, under
/// <c>src/HetznerBackup.Worker/bin/&lt;configuration&gt;/net10.0/</c> of the folder holding
/// <c>HetznerBackup.sln</c>, the configuration being the one the caller was built in.
/// </summary>
public static class WorkerLauncher
{
    private const string WorkerName = "HetznerBackup.Worker";
    private const string WorkerProjectFolder = "src/HetznerBackup.Worker";
    private const string SolutionFile = "HetznerBackup.sln";

    /// <summary>
    /// The worker's executable: its apphost where there is one, else its <c>.dll</c> (run through
    /// <c>dotnet</c>); null when neither is found.
    /// </summary>
    public static string? FindExecutable()
    {
        var apphost = WorkerName + (OperatingSystem.IsWindows() ? ".exe" : "");
        var baseDirectory = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        var folder = InstallInfo.IsInstalled ? baseDirectory : BuildTreeFolder(baseDirectory);
        if (folder is null)
        {
            return null;
        }

        return new[] { apphost, WorkerName + ".dll" }
            .Select(name => Path.Combine(folder, name))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// The worker's build output of the caller's configuration (a build output lies in
    /// <c>&lt;project&gt;/bin/&lt;configuration&gt;/&lt;framework&gt;</c>); null outside a build tree.
    /// </summary>
    private static string? BuildTreeFolder(string baseDirectory)
    {
        var configuration = Path.GetFileName(Path.GetDirectoryName(baseDirectory));
        for (var dir = new DirectoryInfo(baseDirectory); dir is not null && configuration is not null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, SolutionFile)))
            {
                return Path.Combine(dir.FullName, WorkerProjectFolder, "bin", configuration, "net10.0");
            }
        }

        return null;
    }

    /// <summary>
    /// Starts the worker detached, with this process's environment (so HETZNERBACKUP_DATA_DIR and
    /// the other settings carry over), and returns without waiting for it to listen.
    /// </summary>
    public static WorkerLaunchResult Start()
    {
        var path = FindExecutable();
        if (path is null)
        {
            return new WorkerLaunchResult(false,
                $"The background service ({WorkerName}) was not found (beside this program when installed, else in the build tree).", null);
        }

        var start = path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            ? new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { ArgumentList = { path } }
            : new ProcessStartInfo(path);
        start.UseShellExecute = false;

        try
        {
            // Not waited for and not kept: the worker outlives this process.
            using var process = Process.Start(start);
            return process is null
                ? new WorkerLaunchResult(false, "The background service did not start.", path)
                : new WorkerLaunchResult(true, null, path);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return new WorkerLaunchResult(false, $"Could not start {path}: {ex.Message}", path);
        }
    }
}
