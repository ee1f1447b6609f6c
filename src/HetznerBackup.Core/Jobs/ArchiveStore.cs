using System.Globalization;
using HetznerBackup.Core.Connections;
using HetznerBackup.Core.Rclone;

namespace HetznerBackup.Core.Jobs;

/// <summary>
/// A job's remote copies: its archive folders and their manifest, the
/// retention applied to them, and the restore points browsed and copied back from them.
/// </summary>
public sealed class ArchiveStore
{
    /// <summary>The Mirror archive root's name inside the live copy, which the sync leaves alone.</summary>
    internal const string MirrorArchiveName = ".archive";

    /// <summary>One manifest change at a time, so an adoption and a run's pruning never overwrite each other.</summary>
    private readonly SemaphoreSlim _manifestLock = new(1, 1);
    private readonly IRcloneClientProvider _rclone;
    private readonly IConnectionRepository _connections;
    private readonly IJobRunRepository _runs;

    public ArchiveStore(IRcloneClientProvider rclone, IConnectionRepository connections, IJobRunRepository runs)
    {
        _rclone = rclone;
        _connections = connections;
        _runs = runs;
    }

    /// <summary>Where the job's current files lie: the remote path for Mirror, its <c>current</c> folder for Versioned.</summary>
    internal static string LiveCopyPath(BackupJob job)
        => job.Mode == JobMode.Mirror ? job.RemotePath.TrimEnd('/') : Join(job.RemotePath.TrimEnd('/'), "current");

    /// <summary>Where the job's archive folders and manifest lie: <c>.archive</c> in a Mirror's live copy, a Versioned job's remote path.</summary>
    internal static string ArchiveRootPath(BackupJob job)
        => job.Mode == JobMode.Mirror ? Join(job.RemotePath.TrimEnd('/'), MirrorArchiveName) : job.RemotePath.TrimEnd('/');

    /// <summary>Joins remote path parts with "/", so an empty root stays relative.</summary>
    internal static string Join(string folder, string name) => folder.Length == 0 ? name : name.Length == 0 ? folder : folder + "/" + name;

    /// <summary>The timestamp-named folders in the archive root, sorted by whether the manifest lists them. Throws <see cref="RcloneException"/> when listing fails.</summary>
    public async Task<ArchiveInventory> GetInventoryAsync(BackupJob job, CancellationToken cancellationToken = default)
    {
        var client = await ClientAsync(job, cancellationToken).ConfigureAwait(false);
        return (await ReadAsync(client, job, cancellationToken).ConfigureAwait(false)).Inventory;
    }

    /// <summary>Adds the unclaimed folders to the manifest, making one when there is none; returns how many it added.</summary>
    public async Task<int> AdoptAsync(BackupJob job, CancellationToken cancellationToken = default)
    {
        var client = await ClientAsync(job, cancellationToken).ConfigureAwait(false);
        await _manifestLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var (manifest, inventory) = await ReadAsync(client, job, cancellationToken).ConfigureAwait(false);
            if (inventory.Unclaimed.Count == 0)
            {
                return 0;
            }

            manifest = (manifest ?? ArchiveManifest.For(job)).WithAll(inventory.Unclaimed);
            await client.WriteTextAsync(ManifestPath(job), manifest.ToJson(), cancellationToken).ConfigureAwait(false);
            return inventory.Unclaimed.Count;
        }
        finally
        {
            _manifestLock.Release();
        }
    }

    /// <summary>
    /// Adds a run's new archive folder to the manifest, then deletes the managed folders the job's
    /// retention no longer keeps, from the Storage Box, the manifest and the run history. Returns the
    /// deleted folders.
    /// </summary>
    public async Task<IReadOnlyList<ManagedFolder>> RecordAndPruneAsync(BackupJob job, string archiveFolder, CancellationToken cancellationToken = default)
    {
        var client = await ClientAsync(job, cancellationToken).ConfigureAwait(false);
        await _manifestLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var (manifest, inventory) = await ReadAsync(client, job, cancellationToken).ConfigureAwait(false);
            var added = new ManagedFolder(archiveFolder, ArchiveManifest.TimestampOf(archiveFolder) ?? DateTimeOffset.UtcNow);
            manifest = (manifest ?? ArchiveManifest.For(job)).With(added.Name, added.CreatedAt);

            var managed = inventory.Managed.Any(f => f.Name == added.Name) ? inventory.Managed : [.. inventory.Managed, added];
            var deleted = new List<ManagedFolder>();
            try
            {
                foreach (var folder in job.ArchiveRetention.SelectForDeletion(managed, DateTimeOffset.UtcNow))
                {
                    await client.PurgeAsync(Join(ArchiveRootPath(job), folder.Name), cancellationToken).ConfigureAwait(false);
                    manifest = manifest.Without(folder.Name);
                    deleted.Add(folder);
                    await _runs.ForgetArchiveFolderAsync(folder.Name, cancellationToken).ConfigureAwait(false);
                }
            }
            finally
            {
                // Written even when a deletion failed, so the manifest names the new folder and no deleted one.
                await client.WriteTextAsync(ManifestPath(job), manifest.ToJson(), CancellationToken.None).ConfigureAwait(false);
            }

            return deleted;
        }
        finally
        {
            _manifestLock.Release();
        }
    }

    /// <summary>The live copy and every archive folder, managed or not, newest first, with what each holds.</summary>
    public async Task<IReadOnlyList<RestorePoint>> ListRestorePointsAsync(BackupJob job, CancellationToken cancellationToken = default)
    {
        var client = await ClientAsync(job, cancellationToken).ConfigureAwait(false);
        var points = new List<RestorePoint>();

        var liveCopy = LiveCopyPath(job);
        var liveFiles = (await client.ListAsync(liveCopy, recursive: true, cancellationToken).ConfigureAwait(false))
            .Where(e => !e.IsDirectory && !(job.Mode == JobMode.Mirror && e.Path.StartsWith(MirrorArchiveName + "/", StringComparison.Ordinal)))
            .ToList();
        var lastSuccess = await _runs.LastSuccessfulAsync(job.Id, cancellationToken).ConfigureAwait(false);
        if (lastSuccess is not null || liveFiles.Count > 0)
        {
            // Without a recorded success (history lost, or files put there otherwise) the newest file tells the time.
            var takenAt = lastSuccess is null ? liveFiles.Max(e => e.ModifiedAt) : lastSuccess.FinishedAt ?? lastSuccess.StartedAt;
            points.Add(new RestorePoint(liveCopy, takenAt, liveFiles.Count, liveFiles.Sum(e => e.Size), IsLiveCopy: true, "Latest backup"));
        }

        var inventory = (await ReadAsync(client, job, cancellationToken).ConfigureAwait(false)).Inventory;
        foreach (var folder in inventory.Managed.Concat(inventory.Unclaimed))
        {
            var path = Join(ArchiveRootPath(job), folder.Name);
            var takenAt = ArchiveManifest.TimestampOf(folder.Name) ?? folder.CreatedAt;
            var files = (await client.ListAsync(path, recursive: true, cancellationToken).ConfigureAwait(false)).Where(e => !e.IsDirectory).ToList();
            var label = "Versions replaced or deleted on " + takenAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
            points.Add(new RestorePoint(path, takenAt, files.Count, files.Sum(e => e.Size), IsLiveCopy: false, label));
        }

        return [.. points.OrderByDescending(p => p.TakenAt)];
    }

    /// <summary>The entries in a folder of a restore point, their paths relative to that folder.</summary>
    public async Task<IReadOnlyList<RemoteEntry>> BrowseAsync(BackupJob job, string restorePointPath, string relativePath, CancellationToken cancellationToken = default)
    {
        var point = restorePointPath.TrimEnd('/');
        var folder = relativePath.Trim('/');
        var client = await ClientAsync(job, cancellationToken).ConfigureAwait(false);
        var entries = await client.ListAsync(Join(point, folder), recursive: false, cancellationToken).ConfigureAwait(false);
        return IsMirrorLiveCopy(job, point) && folder.Length == 0 ? [.. entries.Where(e => e.Name != MirrorArchiveName)] : entries;
    }

    /// <summary>
    /// Copies the given files and folders of a restore point (the whole point when none are given)
    /// into the destination directory, keeping their relative paths. Throws when rclone fails.
    /// </summary>
    public async Task RestoreAsync(BackupJob job, string restorePointPath, IReadOnlyList<string> relativePaths, string destinationDirectory, CancellationToken cancellationToken = default)
    {
        var point = restorePointPath.TrimEnd('/');
        var ticked = relativePaths.Select(p => p.Trim('/')).Where(p => p.Length > 0).Distinct().ToList();
        var client = await ClientAsync(job, cancellationToken).ConfigureAwait(false);
        Directory.CreateDirectory(destinationDirectory);

        var mirrorLiveCopy = IsMirrorLiveCopy(job, point);
        if (ticked.Count == 0 && !mirrorLiveCopy)
        {
            await client.CopyToLocalAsync(point, destinationDirectory, [], cancellationToken).ConfigureAwait(false);
            return;
        }

        // rclone's --files-from-raw takes files only, so each folder is copied on its own; the whole live
        // copy of a Mirror is copied as its top-level entries but the archive.
        var folders = new HashSet<string>(StringComparer.Ordinal);
        if (ticked.Count == 0)
        {
            foreach (var entry in await client.ListAsync(point, recursive: false, cancellationToken).ConfigureAwait(false))
            {
                if (entry.Name != MirrorArchiveName)
                {
                    ticked.Add(entry.Path);
                }
            }
        }

        foreach (var parent in ticked.Select(p => p.Contains('/') ? p[..p.LastIndexOf('/')] : string.Empty).Distinct())
        {
            foreach (var entry in await client.ListAsync(Join(point, parent), recursive: false, cancellationToken).ConfigureAwait(false))
            {
                if (entry.IsDirectory)
                {
                    folders.Add(Join(parent, entry.Path));
                }
            }
        }

        var files = ticked.Where(p => !folders.Contains(p)).ToList();
        if (files.Count > 0)
        {
            await client.CopyToLocalAsync(point, destinationDirectory, files, cancellationToken).ConfigureAwait(false);
        }

        foreach (var folder in ticked.Where(folders.Contains))
        {
            await client.CopyToLocalAsync(Join(point, folder), Path.Combine(destinationDirectory, folder), [], cancellationToken).ConfigureAwait(false);
        }
    }

    private static string ManifestPath(BackupJob job) => Join(ArchiveRootPath(job), ArchiveManifest.FileName);

    private static bool IsMirrorLiveCopy(BackupJob job, string point) => job.Mode == JobMode.Mirror && point == LiveCopyPath(job);

    internal async Task<RcloneRcClient> ClientAsync(BackupJob job, CancellationToken cancellationToken)
    {
        var connection = await _connections.GetAsync(job.ConnectionId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The Storage Box connection this job uses no longer exists. Edit the job and choose one.");
        return await _rclone.GetClientAsync(connection, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The manifest (null when there is none or it cannot be read) and the inventory of the archive root.</summary>
    private static async Task<(ArchiveManifest? Manifest, ArchiveInventory Inventory)> ReadAsync(RcloneRcClient client, BackupJob job, CancellationToken cancellationToken)
    {
        var root = ArchiveRootPath(job);
        var text = await client.ReadTextAsync(ManifestPath(job), cancellationToken).ConfigureAwait(false);
        var manifest = text is null ? null : ArchiveManifest.TryParse(text);
        var managed = new List<ManagedFolder>();
        var unclaimed = new List<ManagedFolder>();
        foreach (var entry in await client.ListAsync(root, recursive: false, cancellationToken).ConfigureAwait(false))
        {
            if (!entry.IsDirectory || ArchiveManifest.TimestampOf(entry.Name) is not { } createdAt)
            {
                continue;
            }

            if (manifest?.Folders.FirstOrDefault(f => f.Name == entry.Name) is { } listed)
            {
                managed.Add(listed);
            }
            else
            {
                unclaimed.Add(new ManagedFolder(entry.Name, createdAt));
            }
        }

        return (manifest, new ArchiveInventory(managed, unclaimed, manifest is not null));
    }
}
