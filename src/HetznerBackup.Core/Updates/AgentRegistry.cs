using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using HetznerBackup.Contracts.Ipc;

namespace HetznerBackup.Core.Updates;

/// <summary>
/// The product's running programs, so the updater can stop them before installing. Each program
/// registers at start and leaves at exit; an entry is a file <c>agents/&lt;pid&gt;.json</c> under the
/// data directory (the system one for <see cref="AgentKind.Service"/>, else the user's).
/// </summary>
public static class AgentRegistry
{
    private const string FolderName = "agents";
    private const int SigTerm = 15;
    private static readonly TimeSpan StartTimeTolerance = TimeSpan.FromSeconds(2);

    /// <summary>Registers this process as <paramref name="kind"/> until the result is disposed.</summary>
    public static IDisposable Register(AgentKind kind) =>
        Register(kind, Environment.ProcessId,
            AppPaths.DataDirectory(kind == AgentKind.Service ? IpcScope.LocalSystem : IpcScope.User));

    internal static IDisposable Register(AgentKind kind, int processId, string dataDirectory)
    {
        using var process = Process.GetProcessById(processId);
        var entry = new AgentRegistration(processId, kind, $"{Environment.UserDomainName}\\{Environment.UserName}",
            process.StartTime.ToUniversalTime());
        var folder = Path.Combine(dataDirectory, FolderName);
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, processId + ".json");
        File.WriteAllText(file, JsonSerializer.Serialize(entry));
        return new Entry(file);
    }

    /// <summary>The registered programs still running; entries of ended ones are removed.</summary>
    public static IReadOnlyList<AgentRegistration> Active() => ActiveEntries().Select(e => e.Registration).ToList();

    /// <summary>
    /// Asks every active program to stop (SIGTERM on Unix, closing its window on Windows), waits up to
    /// <paramref name="timeout"/> for all of them, ends those still running and returns what it stopped.
    /// </summary>
    public static IReadOnlyList<AgentRegistration> StopActive(TimeSpan timeout)
    {
        var running = new List<(ActiveEntry Entry, Process Process)>();
        foreach (var entry in ActiveEntries())
        {
            try
            {
                var process = Process.GetProcessById(entry.Registration.ProcessId);
                if (OperatingSystem.IsWindows())
                {
                    process.CloseMainWindow();
                }
                else
                {
                    _ = kill(process.Id, SigTerm);
                }

                running.Add((entry, process));
            }
            catch (ArgumentException)
            {
                File.Delete(entry.File);
            }
        }

        var deadline = DateTime.UtcNow + timeout;
        foreach (var (entry, process) in running)
        {
            using (process)
            {
                var left = deadline - DateTime.UtcNow;
                if (!process.WaitForExit(left > TimeSpan.Zero ? left : TimeSpan.Zero))
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }

            File.Delete(entry.File);
        }

        return running.Select(r => r.Entry.Registration).ToList();
    }

    private static List<ActiveEntry> ActiveEntries()
    {
        var active = new List<ActiveEntry>();
        foreach (var dataDirectory in AppPaths.DataDirectories())
        {
            var folder = Path.Combine(dataDirectory, FolderName);
            if (!Directory.Exists(folder))
            {
                continue;
            }

            string[] files;
            try
            {
                files = Directory.GetFiles(folder, "*.json");
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var file in files)
            {
                AgentRegistration? registration;
                try
                {
                    registration = JsonSerializer.Deserialize<AgentRegistration>(File.ReadAllText(file));
                }
                catch (Exception ex) when (ex is IOException or JsonException)
                {
                    continue;
                }

                if (registration is not null && IsRunning(registration))
                {
                    active.Add(new ActiveEntry(registration, file));
                }
                else
                {
                    TryDelete(file);
                }
            }
        }

        return active;
    }

    private static bool IsRunning(AgentRegistration registration)
    {
        try
        {
            using var process = Process.GetProcessById(registration.ProcessId);
            return !process.HasExited
                   && (process.StartTime.ToUniversalTime() - registration.StartedAt).Duration() < StartTimeTolerance;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }

    private static void TryDelete(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);

    private sealed record ActiveEntry(AgentRegistration Registration, string File);

    private sealed class Entry(string file) : IDisposable
    {
        public void Dispose() => TryDelete(file);
    }
}
