/*
 * Exercises archive handling of versioned and mirror jobs through the shared worker fixture. It
 * covers count-based retention of archive folders, adopting folders the worker did not create,
 * listing and browsing restore points, and restoring chosen files or a whole point. Results are
 * checked directly in the Storage Box directory on disk, and restores are confirmed through the
 * worker's event stream.
 */
using HetznerBackup.Contracts.V1;

namespace HetznerBackup.Tests.Worker;

/// <summary>Retention, adoption, restore points and restore through the worker, against the stand-in over SFTP.</summary>
[Collection(WorkerCollection.Name)]
public sealed class WorkerArchiveTests(WorkerFixture worker)
{
    private WorkerControl.WorkerControlClient Client => worker.Client;

    [Fact]
    public async Task Retention_keeps_the_newest_folders_and_adopted_ones_come_under_it()
    {
        // Versioned mode, keeping two archive folders by count. The live copy is under current, so
        // its parent is the job's remote root.
        var (job, source, live) = await worker.SaveJobAsync(r => { r.RetentionMode = ArchiveRetentionMode.Count; r.RetentionValue = 2; }, 4, JobMode.Versioned);
        var root = Path.GetDirectoryName(live)!;
        await worker.RunAsync(job.Id);
        var archived = new List<string>();
        // Each of three changed runs archives the previous file0.txt into a new folder. With a
        // count of 2, only the last two of these may remain, and the .hbkp file at the root must
        // list both.
        for (var run = 1; run <= 3; run++)
        {
            File.AppendAllText(Path.Combine(source, "file0.txt"), new string('x', run));
            archived.Add((await worker.RunAsync(job.Id)).ArchiveFolder);
        }

        Assert.Equal(archived[1..], Folders(root));
        Assert.All(archived[1..], name => Assert.Contains(name, File.ReadAllText(Path.Combine(root, ".hbkp"))));

        // Folders made by hand with timestamp-style names are not in the manifest, so the
        // inventory reports them as unclaimed. It must also report that only the 2020 one would be
        // deleted once adopted.
        string[] byHand = ["2020-01-01T00-00-00-000Z", "2030-01-01T00-00-00-000Z"];
        foreach (var name in byHand)
        {
            Directory.CreateDirectory(Path.Combine(root, name));
            File.WriteAllText(Path.Combine(root, name, "old.txt"), name);
        }
        var inventory = await Client.GetArchiveInventoryAsync(new ArchiveInventoryRequest { JobId = job.Id }, WorkerFixture.Call);
        Assert.Equal((true, 2, ""), (inventory.HasManifest, inventory.ManagedCount, inventory.Error));
        Assert.Equal(byHand, inventory.UnclaimedFolders.Order());
        Assert.Equal(["2020-01-01T00-00-00-000Z"], inventory.WouldDelete);

        var adopted = await Client.AdoptArchivesAsync(new AdoptArchivesRequest { JobId = job.Id }, WorkerFixture.Call);
        Assert.Equal(2, adopted.Adopted);
        File.AppendAllText(Path.Combine(source, "file0.txt"), "more");
        // After adopting both and running once more, the remaining folders are the new run's
        // folder and the 2030 folder.
        var last = await worker.RunAsync(job.Id);
        Assert.Equal([last.ArchiveFolder, byHand[1]], Folders(root).Order());
    }

    [Fact]
    public async Task Restore_points_browse_and_restore_ticked_files_or_a_whole_point()
    {
        // Two files plus sub/inner.txt make three files in the live copy. Changing file0.txt then
        // gives the second run an archive holding its old text.
        var (job, source, _) = await worker.SaveJobAsync(r => r.KeepDeletedFiles = true, 2);
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        File.WriteAllText(Path.Combine(source, "sub", "inner.txt"), "inner");
        await worker.RunAsync(job.Id);
        File.AppendAllText(Path.Combine(source, "file0.txt"), " changed");
        var second = await worker.RunAsync(job.Id);

        var points = await Client.ListRestorePointsAsync(new IdRequest { Id = job.Id }, WorkerFixture.Call);
        Assert.Empty(points.Error);
        // The live copy is listed first and the archive folder of the second run comes second.
        Assert.Equal([true, false], points.Points.Select(p => p.IsLiveCopy));
        Assert.EndsWith(second.ArchiveFolder, points.Points[1].RemotePath);
        Assert.Equal(3, points.Points[0].Files);

        var browsed = await Client.BrowseRestorePointAsync(
            new BrowseRestorePointRequest { JobId = job.Id, RestorePointPath = points.Points[0].RemotePath, RelativePath = "sub" }, WorkerFixture.Call);
        // Browsing sub returns entry paths relative to the restore point, with forward slashes.
        Assert.Equal(("inner.txt", "sub/inner.txt", false), (browsed.Entries.Single().Name, browsed.Entries[0].Path, browsed.Entries[0].IsDirectory));

        var ticked = await RestoreAsync(job, points.Points[0].RemotePath, "sub/inner.txt");
        Assert.Equal(["sub/inner.txt"], Files(ticked));
        Assert.Equal("inner", File.ReadAllText(Path.Combine(ticked, "sub", "inner.txt")));

        // No relative paths restores the whole point, and the archive point holds only the old
        // file0.txt.
        var whole = await RestoreAsync(job, points.Points[1].RemotePath);
        Assert.Equal(["file0.txt"], Files(whole));
        Assert.Equal("content 0", File.ReadAllText(Path.Combine(whole, "file0.txt")));
    }

    /// <summary>
    /// Lists folder names under the job root in ordinal order, leaving out the live current folder.
    /// </summary>
    private static string[] Folders(string root) =>
        [.. Directory.GetDirectories(root).Select(Path.GetFileName).Where(n => n != "current").Order()!];

    private static string[] Files(string root) =>
        [.. Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(root, f)).Order()];

    /// <summary>Restores into a new directory and waits for the notification that the copy ended.</summary>
    private async Task<string> RestoreAsync(JobInfo job, string point, params string[] paths)
    {
        // A fresh destination per call keeps restores from mixing.
        var destination = Path.Combine(Path.GetTempPath(), $"hb-restore-{Guid.NewGuid():N}");
        using var listening = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // Subscribes before the restore starts, so the completion notification cannot arrive
        // before anyone is listening. The subscription is capped at 60 seconds.
        var events = await worker.ListenAsync(job, listening.Token);
        var request = new RestoreRequest { JobId = job.Id, RestorePointPath = point, DestinationDirectory = destination };
        request.RelativePaths.AddRange(paths);

        Assert.True((await Client.RestoreAsync(request, WorkerFixture.Call)).Started);
        var done = await WorkerFixture.WaitForAsync(events, e => e.Notification?.JobId == job.Id);
        // An Info notification for the job marks a restore that finished without error.
        Assert.Equal(NotificationSeverity.Info, done.Notification!.Severity);
        return destination;
    }
}
