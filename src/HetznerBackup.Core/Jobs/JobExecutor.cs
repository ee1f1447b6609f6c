using System.Globalization;
using HetznerBackup.Contracts.Ipc;
using HetznerBackup.Core.Rclone;
using HetznerBackup.Core.Updates;

namespace HetznerBackup.Core.Jobs;

/// <summary>
/// Runs one job: checks the source, then has rclone sync it to the job's live copy on the Storage
/// Box, moving replaced and deleted files into a new archive folder when the job keeps an archive
/// (see <see cref="ArchiveStore"/> for the layout). Every run is recorded, whatever its end.
/// </summary>
public sealed class JobExecutor : IJobExecutor
{
    /// <summary>Archive folder names: the run's UTC start, in the form <see cref="ArchiveManifest.TimestampOf"/> reads.</summary>
    internal const string ArchiveFolderFormat = "yyyy-MM-dd'T'HH-mm-ss-fff'Z'";

    private readonly IJobRunRepository _runs;
    private readonly ArchiveStore _archives;
    private readonly ISourceCheck _sourceCheck;
    private readonly Func<long> _workerBandwidthLimitBytesPerSecond;
    private readonly IpcScope _scope;

    public JobExecutor(
        IJobRunRepository runs,
        ArchiveStore archives,
        ISourceCheck sourceCheck,
        Func<long> workerBandwidthLimitBytesPerSecond,
        IpcScope scope)
    {
        _runs = runs;
        _archives = archives;
        _sourceCheck = sourceCheck;
        _workerBandwidthLimitBytesPerSecond = workerBandwidthLimitBytesPerSecond;
        _scope = scope;
    }

    /// <summary>Raised once the run is recorded as Running.</summary>
    public event Action<JobRun>? RunStarted;

    /// <summary>rclone's stats for the running job, about once a second.</summary>
    public event Action<Guid, JobProgress>? Progress;

    /// <summary>Raised once the finished run is recorded.</summary>
    public event Action<BackupJob, JobRun>? RunFinished;

    public async Task<JobRun> ExecuteAsync(BackupJob job, JobExecutionOptions? options = null, CancellationToken cancellationToken = default)
    {
        options ??= JobExecutionOptions.Default;
        var run = new JobRun { JobId = job.Id, StartedAt = DateTimeOffset.UtcNow, DryRun = options.DryRun };
        await _runs.AddAsync(run, CancellationToken.None).ConfigureAwait(false);
        RunStarted?.Invoke(run);
        Serilog.Log.Information("Job {Job} started{Preview}", job.Name, options.DryRun ? " (preview)" : string.Empty);

        try
        {
            // Held while the job runs, so the updater waits instead of stopping the worker midway.
            using var runLock = RunLock.Acquire($"job \"{job.Name}\"", _scope);
            var check = _sourceCheck.Inspect(job, await _runs.LastSuccessfulAsync(job.Id, cancellationToken).ConfigureAwait(false));
            run = run with { SourceFileCount = check.SourceFileCount };
            if (!check.CanProceed && !(options.ConfirmSourceShrink && check.Outcome == SourceCheckOutcome.Shrunk))
            {
                run = run with { Status = JobRunStatus.SourceCheckFailed, BlockedByGuard = true, LogExcerpt = check.Message };
            }
            else
            {
                run = await SyncAsync(job, run, options, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            run = run with { Status = JobRunStatus.Cancelled, LogExcerpt = "The run was cancelled." };
        }
        catch (Exception exception)
        {
            Serilog.Log.Error(exception, "Job {Job} failed", job.Name);
            run = run with { Status = JobRunStatus.Failed, LogExcerpt = exception.Message };
        }

        run = run with { FinishedAt = DateTimeOffset.UtcNow };
        await _runs.UpdateAsync(run, CancellationToken.None).ConfigureAwait(false);
        Serilog.Log.Information("Job {Job} ended {Status}: {Files} files, {Bytes} bytes sent, {Deleted} deleted, {Errors} errors",
            job.Name, run.Status, run.FilesTransferred, run.BytesTransferred, run.FilesDeleted, run.Errors);
        RunFinished?.Invoke(job, run);
        return run;
    }

    private async Task<JobRun> SyncAsync(BackupJob job, JobRun run, JobExecutionOptions options, CancellationToken cancellationToken)
    {
        var client = await _archives.ClientAsync(job, cancellationToken).ConfigureAwait(false);

        var mirror = job.Mode == JobMode.Mirror;
        var liveCopy = ArchiveStore.LiveCopyPath(job);
        var archiveRoot = ArchiveStore.ArchiveRootPath(job);
        var archiveFolder = run.StartedAt.UtcDateTime.ToString(ArchiveFolderFormat, CultureInfo.InvariantCulture);
        var archives = !mirror || job.KeepDeletedFiles;

        // The limit is a share of the files already in the live copy (a Mirror's archive lies inside
        // it and is not counted); a new, empty live copy has nothing to delete and needs none, and a
        // run the owner confirmed after a stop goes through without it.
        var existing = await client.CountFilesAsync(liveCopy, cancellationToken).ConfigureAwait(false);
        if (mirror && existing > 0)
        {
            existing -= await client.CountFilesAsync(archiveRoot, cancellationToken).ConfigureAwait(false);
        }

        long? maxDelete = existing > 0 && !options.ConfirmSourceShrink ? existing * job.MaxDeletePercent / 100 : null;

        var syncOptions = new RcloneSyncOptions
        {
            BackupDirectory = archives ? ArchiveStore.Join(archiveRoot, archiveFolder) : null,
            Exclusions = mirror ? [.. job.ExclusionPatterns, $"/{ArchiveStore.MirrorArchiveName}/**"] : job.ExclusionPatterns,
            BandwidthLimitBytesPerSecond = job.BandwidthLimitKbps is { } kibibytes ? kibibytes * 1024L : _workerBandwidthLimitBytesPerSecond(),
            MaxDelete = maxDelete,
            DryRun = options.DryRun,
        };
        var result = await client.SyncAsync(job.SourcePath, liveCopy, syncOptions, new ProgressSink(p => Progress?.Invoke(job.Id, p)), cancellationToken)
            .ConfigureAwait(false);

        var status = result.MaxDeleteExceeded ? JobRunStatus.DeletionThresholdExceeded
            : result.Success ? JobRunStatus.Success
            : JobRunStatus.Failed;
        var excerpt = result.MaxDeleteExceeded
            ? $"The run would delete more than {maxDelete:N0} of the {existing:N0} files in the backup (the job's limit of {job.MaxDeletePercent}%), so it stopped.\n{result.LogExcerpt}"
            : result.LogExcerpt;
        run = run with
        {
            Status = status,
            FilesTransferred = result.FilesTransferred,
            BytesTransferred = result.BytesTransferred,
            FilesDeleted = result.FilesDeleted,
            Errors = result.Errors,
            BlockedByGuard = result.MaxDeleteExceeded,
            LogExcerpt = excerpt.TrimEnd('\n'),
            // Named only when files were actually moved into it; a preview never moves any.
            ArchiveFolder = result.MovedToBackupDirectory ? archiveFolder : null,
        };

        if (status == JobRunStatus.Success && !options.DryRun && run.ArchiveFolder is not null)
        {
            // A failure here leaves the backup itself successful; the run's log tells of it.
            try
            {
                var deleted = await _archives.RecordAndPruneAsync(job, run.ArchiveFolder, cancellationToken).ConfigureAwait(false);
                if (deleted.Count > 0)
                {
                    Serilog.Log.Information("Job {Job}: retention deleted the archive folders {Folders}", job.Name, deleted.Select(f => f.Name));
                }
            }
            catch (Exception exception)
            {
                Serilog.Log.Warning(exception, "Job {Job}: the archive could not be recorded or pruned", job.Name);
                run = run with { LogExcerpt = (run.LogExcerpt + $"\nThe archive folder was not recorded or old ones pruned: {exception.Message}").TrimStart('\n') };
            }
        }

        return run;
    }

    /// <summary>Passes each report on as it comes, on rclone's reading thread.</summary>
    private sealed class ProgressSink(Action<JobProgress> report) : IProgress<JobProgress>
    {
        public void Report(JobProgress value) => report(value);
    }
}
