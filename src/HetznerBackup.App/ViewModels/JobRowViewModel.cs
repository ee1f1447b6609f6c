/*
 * Turns one JobInfo, together with the latest ProgressInfo for it, into the texts a job-list row
 * binds to. Replacing Job or Progress raises change notices for the derived Name, Destination and
 * StatusLine, so the job list can update a row in place. The job list's history lines also use
 * FormatBytes and When.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using HetznerBackup.Contracts.V1;

namespace HetznerBackup.App.ViewModels;

/// <summary>One job in the job list: what it is, and a status line that follows a running job's progress.</summary>
public sealed partial class JobRowViewModel : ViewModelBase
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Name), nameof(Destination), nameof(StatusLine))]
    private JobInfo _job;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLine))]
    private ProgressInfo? _progress;

    public JobRowViewModel(JobInfo job, ProgressInfo? progress = null)
    {
        _job = job;
        _progress = progress;
    }

    public string Name => Job.Enabled ? Job.Name : Job.Name + " (disabled)";

    public string Destination => $"{Job.SourcePath} → {Job.ConnectionName}:{Job.RemotePath}";

    /// <summary>Live progress while running, else how the last run went and when the next one is.</summary>
    public string StatusLine
    {
        get
        {
            if (Job.IsRunning)
            {
                if (Progress is not { } p)
                    return "Running…";
                // A TotalBytes of 0 leaves out the " of …" part.
                var total = p.TotalBytes > 0 ? " of " + FormatBytes(p.TotalBytes) : "";
                var line = $"Running — {p.FilesTransferred:N0} files, {FormatBytes(p.BytesTransferred)}{total} at {FormatBytes((long)p.BytesPerSecond)}/s";
                // An empty CurrentFile drops the trailing file name.
                return p.CurrentFile.Length > 0 ? line + " · " + p.CurrentFile : line;
            }

            var last = Job.LastRun is not { } run
                ? "Never run"
                : run.BlockedByGuard
                    ? "Last run stopped by the safety check: " + run.LogExcerpt
                    : $"Last run {When(run.FinishedAt ?? run.StartedAt)}: {run.Status}, {run.FilesTransferred:N0} files ({FormatBytes(run.BytesTransferred)})";
            return Job.NextRunAt is null ? last : $"{last} · next {When(Job.NextRunAt)}";
        }
    }

    /// <summary>A byte count in binary units, e.g. "1.5 MB" for 1,572,864.</summary>
    public static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = 0;
        // For example, 5,000,000 becomes 4,882.8 and then 4.77, which prints as "4.8 MB". Division
        // stops at TB, and Math.Abs lets negative counts scale as well.
        while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        // Below 1024 the exact integer is printed, e.g. "1023 B".
        return unit == 0 ? $"{bytes} B" : $"{value:0.#} {units[unit]}";
    }

    /// <summary>
    /// A null time prints a dash; any other time is converted to local time before formatting.
    /// </summary>
    internal static string When(Google.Protobuf.WellKnownTypes.Timestamp? at) =>
        at is null ? "—" : at.ToDateTimeOffset().ToLocalTime().ToString("d MMM HH:mm");
}
