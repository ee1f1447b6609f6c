using HetznerBackup.Contracts.Ipc;

namespace HetznerBackup.Core.Updates;

/// <summary>
/// The lock the worker holds while a job or a restore runs, so the updater never stops it midway.
/// Each holder keeps a file <c>runlock/&lt;id&gt;.lock</c> under the data directory open and locked
/// (FileShare.None, which .NET on Unix turns into an advisory flock), with its detail beside it in
/// <c>&lt;id&gt;.detail</c>. The operating system drops the lock when the holder ends, so a crashed
/// worker leaves nothing busy.
/// </summary>
public static class RunLock
{
    private const string FolderName = "runlock";

    /// <summary>
    /// Takes the lock for one run until the result is disposed; several runs may hold it at once.
    /// <paramref name="detail"/> names the run, e.g. <c>job "Photos"</c>.
    /// </summary>
    public static IDisposable Acquire(string detail, IpcScope scope) =>
        Acquire(detail, AppPaths.DataDirectory(scope));

    internal static IDisposable Acquire(string detail, string dataDirectory)
    {
        var folder = Path.Combine(dataDirectory, FolderName);
        Directory.CreateDirectory(folder);
        var stem = Path.Combine(folder, $"{Environment.ProcessId}-{Guid.NewGuid():N}");
        File.WriteAllText(stem + ".detail", detail);

        // Locked under a name Check ignores, then renamed: Check never sees the file unlocked.
        // Windows needs FileShare.Delete to rename and delete an open file; on Unix anything but
        // FileShare.None takes a shared lock.
        var share = OperatingSystem.IsWindows() ? FileShare.Delete : FileShare.None;
        var stream = new FileStream(stem + ".tmp", FileMode.CreateNew, FileAccess.ReadWrite, share);
        File.Move(stem + ".tmp", stem + ".lock");
        return new Holder(stem, stream);
    }

    /// <summary>Busy when any holder in either scope's data directory still holds its file.</summary>
    public static RunActivity Check()
    {
        var details = new List<string>();
        foreach (var dataDirectory in AppPaths.DataDirectories())
        {
            var folder = Path.Combine(dataDirectory, FolderName);
            if (!Directory.Exists(folder))
            {
                continue;
            }

            string[] locks;
            try
            {
                locks = Directory.GetFiles(folder, "*.lock");
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var file in locks)
            {
                var stem = file[..^".lock".Length];
                try
                {
                    // Opening succeeds only when no live holder has it: the file is left from a crash.
                    using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None, 1, FileOptions.DeleteOnClose))
                    {
                    }
                    File.Delete(stem + ".detail");
                }
                catch (FileNotFoundException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (IOException)
                {
                    details.Add(ReadDetail(stem));
                }
            }
        }

        return new RunActivity(details.Count > 0, details.Count > 0 ? string.Join("; ", details) : null);
    }

    /// <summary>Checks every <paramref name="poll"/> until idle or until <paramref name="timeout"/> has passed; returns the last check.</summary>
    public static async Task<RunActivity> WaitForIdleAsync(TimeSpan timeout, TimeSpan poll, CancellationToken cancellationToken = default)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            var activity = Check();
            if (!activity.Busy || DateTime.UtcNow >= deadline)
            {
                return activity;
            }

            await Task.Delay(poll, cancellationToken);
        }
    }

    private static string ReadDetail(string stem)
    {
        try
        {
            return File.ReadAllText(stem + ".detail").Trim();
        }
        catch (IOException)
        {
            return "a backup";
        }
    }

    private sealed class Holder(string stem, FileStream stream) : IDisposable
    {
        public void Dispose()
        {
            File.Delete(stem + ".lock");
            stream.Dispose();
            File.Delete(stem + ".detail");
        }
    }
}
