/*
 * Installs, removes and reports on the worker as a per-user systemd service. It writes a unit file
 * and runs systemctl --user for every change. Status comes from whether the unit file exists and
 * from the exit code of is-active. Install writes the file before reloading and enabling the unit,
 * and uninstall disables the unit before deleting the file and reloading.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace HetznerBackup.Core.Deployment;

/// <summary>
/// Runs the worker as a systemd user unit, <c>hetznerbackup-worker.service</c> in
/// <c>$XDG_CONFIG_HOME/systemd/user</c> (<c>~/.config</c> when unset), driven through <c>systemctl --user</c>.
/// </summary>
public sealed class SystemdUserServiceInstaller : IServiceInstaller
{
    /// <summary>
    /// Used both as the file name and in every systemctl command. Changing it leaves a unit already
    /// installed under the old name unmanaged.
    /// </summary>
    public const string UnitName = "hetznerbackup-worker.service";

    public bool IsSupported => OperatingSystem.IsLinux();

    /// <summary>Where the unit file lives.</summary>
    public static string UnitPath
    {
        get
        {
            var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // An unset or blank XDG_CONFIG_HOME falls back to $HOME/.config, giving
            // $HOME/.config/systemd/user/hetznerbackup-worker.service.
            if (string.IsNullOrWhiteSpace(config))
            {
                config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            }

            return Path.Combine(config, "systemd", "user", UnitName);
        }
    }

    public IReadOnlyList<string> Notes { get; } =
    [
        "The worker runs as a systemd user service, so by default it runs only while you are logged in. "
        + "To keep backups running after you log out, enable lingering: loginctl enable-linger $USER",
        "It needs a systemd user session; in containers and some minimal systems there is none.",
    ];

    public ServiceStatus GetStatus()
    {
        if (!File.Exists(UnitPath))
        {
            return new ServiceStatus(false, false, "Not installed.");
        }

        // Off the caller's thread, so a UI thread waiting here does not block the awaits inside.
        var (code, output) = Task.Run(() => Systemctl(["is-active", UnitName], CancellationToken.None)).GetAwaiter().GetResult();
        // is-active exits 0 only for an active unit. Any other code reports what it printed, such
        // as inactive or failed.
        return code == 0
            ? new ServiceStatus(true, true, $"Running ({UnitName}).")
            : new ServiceStatus(true, false, $"Installed, not running ({(output.Length > 0 ? output : "unknown")}).");
    }

    public async Task<ServiceOperationResult> InstallAsync(string workerExecutablePath, CancellationToken cancellationToken = default)
    {
        var path = UnitPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // An existing unit file is overwritten. The path is quoted so spaces survive, and each %
        // is doubled because systemd reads % as the start of a specifier. The raw string's
        // indentation is dropped, and its blank last line ends the file with a newline.
        await File.WriteAllTextAsync(path, $"""
            [Unit]
            Description=HetznerBackup worker (runs the backup jobs)

            [Service]
            ExecStart="{workerExecutablePath.Replace("%", "%%")}"
            Restart=on-failure

            [Install]
            WantedBy=default.target

            """, cancellationToken);

        // daemon-reload must come first so systemd sees the new file before enable --now starts
        // the unit. The first failure stops the loop and leaves the file in place.
        foreach (var command in new[] { new[] { "daemon-reload" }, ["enable", "--now", UnitName] })
        {
            var (code, output) = await Systemctl(command, cancellationToken);
            if (code != 0)
            {
                return new ServiceOperationResult(false, $"systemctl --user {string.Join(' ', command)} failed: {output}");
            }
        }

        return new ServiceOperationResult(true, $"Installed and started {UnitName}.");
    }

    public async Task<ServiceOperationResult> UninstallAsync(CancellationToken cancellationToken = default)
    {
        var path = UnitPath;
        if (!File.Exists(path))
        {
            return new ServiceOperationResult(true, "The service was not installed.");
        }

        // The unit is stopped and disabled while its file still exists; if that fails, nothing is
        // deleted.
        var (code, output) = await Systemctl(["disable", "--now", UnitName], cancellationToken);
        if (code != 0)
        {
            return new ServiceOperationResult(false, $"systemctl --user disable --now {UnitName} failed: {output}");
        }

        File.Delete(path);
        (code, output) = await Systemctl(["daemon-reload"], cancellationToken);
        return code == 0
            ? new ServiceOperationResult(true, $"Stopped and removed {UnitName}.")
            : new ServiceOperationResult(false, $"Removed {UnitName}, but systemctl --user daemon-reload failed: {output}");
    }

    /// <summary>Runs <c>systemctl --user</c>; the output is stdout and stderr, trimmed.</summary>
    private static async Task<(int Code, string Output)> Systemctl(string[] arguments, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo("systemctl")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // ArgumentList passes each argument as it is, with no quoting.
        start.ArgumentList.Add("--user");
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        try
        {
            using var process = Process.Start(start)!;
            // Both pipes are drained while waiting for exit, so a process that fills one of them
            // cannot stall.
            var stdout = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var stderr = process.StandardError.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            return (process.ExitCode, ((await stdout).Trim() + " " + (await stderr).Trim()).Trim());
        }
        catch (Win32Exception ex)
        {
            return (-1, "systemctl could not be started: " + ex.Message);
        }
    }
}
