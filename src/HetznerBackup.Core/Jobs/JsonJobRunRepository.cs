using HetznerBackup.Core.Storage;

namespace HetznerBackup.Core.Jobs;

/// <summary>
/// Keeps the run history and the archive entries in one JSON file. Every call reads the whole file,
/// and every change writes it anew through a temporary file, so a crash never leaves half a file
/// behind.
/// </summary>
public sealed class JsonJobRunRepository : IJobRunRepository
{
    private readonly JsonFile<RunDocument> _file;

    public JsonJobRunRepository(string path)
    {
        _file = new JsonFile<RunDocument>(path);
    }

    public Task AddAsync(JobRun run, CancellationToken cancellationToken = default)
    {
        return _file.ChangeAsync(document => document.Runs.Add(run), cancellationToken);
    }

    /// <summary>Replaces the run with the same id; throws <see cref="KeyNotFoundException"/> when there is none.</summary>
    public Task UpdateAsync(JobRun run, CancellationToken cancellationToken = default)
    {
        return _file.ChangeAsync(document =>
        {
            var index = document.Runs.FindIndex(r => r.Id == run.Id);
            if (index < 0)
            {
                throw new KeyNotFoundException($"No run has the id {run.Id}.");
            }

            document.Runs[index] = run;
        }, cancellationToken);
    }

    /// <summary>Null when no run has that id.</summary>
    public async Task<JobRun> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var document = await _file.ReadAsync(cancellationToken).ConfigureAwait(false);
        return document.Runs.FirstOrDefault(r => r.Id == id)!;
    }

    public async Task<IReadOnlyList<JobRun>> ListForJobAsync(Guid jobId, int limit = 50, CancellationToken cancellationToken = default)
    {
        var document = await _file.ReadAsync(cancellationToken).ConfigureAwait(false);
        return RunsOf(document, jobId).Take(limit).ToList();
    }

    /// <summary>The newest successful run that was not a preview; null when there is none.</summary>
    public async Task<JobRun> LastSuccessfulAsync(Guid jobId, CancellationToken cancellationToken = default)
    {
        var document = await _file.ReadAsync(cancellationToken).ConfigureAwait(false);
        return RunsOf(document, jobId).FirstOrDefault(r => r.Status == JobRunStatus.Success && !r.DryRun)!;
    }

    /// <summary>Null when the job has never run.</summary>
    public async Task<JobRun> LastAsync(Guid jobId, CancellationToken cancellationToken = default)
    {
        var document = await _file.ReadAsync(cancellationToken).ConfigureAwait(false);
        return RunsOf(document, jobId).FirstOrDefault()!;
    }

    public Task AddArchiveEntriesAsync(IReadOnlyList<ArchiveEntry> entries, CancellationToken cancellationToken = default)
    {
        return _file.ChangeAsync(document => document.ArchiveEntries.AddRange(entries), cancellationToken);
    }

    /// <summary>
    /// The folders the job's runs recorded, newest first, with the count and size of the entries
    /// recorded in each.
    /// </summary>
    public async Task<IReadOnlyList<ArchiveFolderSummary>> ListArchiveFoldersAsync(Guid jobId, CancellationToken cancellationToken = default)
    {
        var document = await _file.ReadAsync(cancellationToken).ConfigureAwait(false);
        return RunsOf(document, jobId)
            .Where(r => r.ArchiveFolder is not null)
            .DistinctBy(r => r.ArchiveFolder)
            .Select(r =>
            {
                var entries = document.ArchiveEntries.Where(e => e.ArchiveFolder == r.ArchiveFolder).ToList();
                return new ArchiveFolderSummary
                {
                    ArchiveFolder = r.ArchiveFolder!,
                    CreatedAt = ArchiveManifest.TimestampOf(r.ArchiveFolder!) ?? r.StartedAt,
                    FileCount = entries.Count,
                    TotalBytes = entries.Sum(e => e.SizeBytes),
                };
            })
            .ToList();
    }

    public async Task<IReadOnlyList<ArchiveEntry>> ListArchiveEntriesAsync(string archiveFolder, CancellationToken cancellationToken = default)
    {
        var document = await _file.ReadAsync(cancellationToken).ConfigureAwait(false);
        return document.ArchiveEntries.Where(e => e.ArchiveFolder == archiveFolder).ToList();
    }

    /// <summary>Drops the folder's entries and clears <see cref="JobRun.ArchiveFolder"/> on the runs that named it.</summary>
    public Task ForgetArchiveFolderAsync(string archiveFolder, CancellationToken cancellationToken = default)
    {
        return _file.ChangeAsync(document =>
        {
            document.ArchiveEntries.RemoveAll(e => e.ArchiveFolder == archiveFolder);
            for (var i = 0; i < document.Runs.Count; i++)
            {
                if (document.Runs[i].ArchiveFolder == archiveFolder)
                {
                    document.Runs[i] = document.Runs[i] with { ArchiveFolder = null };
                }
            }
        }, cancellationToken);
    }

    /// <summary>One per successful run that was not a preview, newest first.</summary>
    public async Task<IReadOnlyList<SnapshotSummary>> ListSnapshotsAsync(Guid jobId, CancellationToken cancellationToken = default)
    {
        var document = await _file.ReadAsync(cancellationToken).ConfigureAwait(false);
        return RunsOf(document, jobId)
            .Where(r => r.Status == JobRunStatus.Success && !r.DryRun)
            .Select(r => new SnapshotSummary
            {
                RunId = r.Id,
                TakenAt = r.FinishedAt ?? r.StartedAt,
                FileCount = r.SourceFileCount,
                ArchiveFolder = r.ArchiveFolder,
            })
            .ToList();
    }

    /// <summary>The job's runs, most recent first.</summary>
    private static IEnumerable<JobRun> RunsOf(RunDocument document, Guid jobId)
        => document.Runs.Where(r => r.JobId == jobId).OrderByDescending(r => r.StartedAt);

    /// <summary>The file's content.</summary>
    private sealed class RunDocument
    {
        public List<JobRun> Runs { get; set; } = [];

        public List<ArchiveEntry> ArchiveEntries { get; set; } = [];
    }
}
