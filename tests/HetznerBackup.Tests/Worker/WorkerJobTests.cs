/*
 * Runs backup jobs end to end through the shared worker and checks counts and status in the run
 * records, plus the files on the Storage Box folder on disk. It covers normal runs that archive
 * replaced and deleted files, dry runs that change nothing, the mass-deletion and source-shrink
 * guards and their confirmation, and cancelling a transfer while watching its events arrive on the
 * stream.
 */
using Google.Protobuf.WellKnownTypes;
using HetznerBackup.Contracts.V1;

namespace HetznerBackup.Tests.Worker;

/// <summary>Jobs saved, run, previewed, guarded and cancelled through the worker, against the stand-in over SFTP.</summary>
[Collection(WorkerCollection.Name)]
public sealed class WorkerJobTests(WorkerFixture worker)
{
    private WorkerControl.WorkerControlClient Client => worker.Client;

    [Fact]
    public async Task A_job_is_listed_runs_archives_old_versions_and_previews_without_change()
    {
        // Eight files with a 50% deletion limit. Deleting one file later is 1 of 8, or 12.5%, so
        // the guard lets it through.
        var (job, source, remote) = await worker.SaveJobAsync(r => { r.KeepDeletedFiles = true; r.MaxDeletePercent = 50; }, files: 8);
        var listed = (await Client.ListJobsAsync(new Empty(), WorkerFixture.Call)).Jobs.Single(j => j.Id == job.Id);
        Assert.NotNull(listed.NextRunAt);

        var first = await worker.RunAsync(job.Id);
        Assert.Equal((JobRunStatus.Success, 8L, 8L), (first.Status, first.FilesTransferred, first.SourceFileCount));
        Assert.Equal("content 0", File.ReadAllText(Path.Combine(remote, "file0.txt")));

        File.WriteAllText(Path.Combine(source, "file0.txt"), "content 0, second version");
        File.Delete(Path.Combine(source, "file1.txt"));
        // Changing file0.txt and deleting file1.txt gives one transfer and one deletion. Both old
        // files move to .archive/<run's archive folder> instead of being lost.
        var second = await worker.RunAsync(job.Id);
        Assert.Equal((JobRunStatus.Success, 1L, 1L), (second.Status, second.FilesTransferred, second.FilesDeleted));
        var archived = Path.Combine(remote, ".archive", second.ArchiveFolder);
        Assert.Equal("content 0", File.ReadAllText(Path.Combine(archived, "file0.txt")));
        Assert.True(File.Exists(Path.Combine(archived, "file1.txt")));
        Assert.False(File.Exists(Path.Combine(remote, "file1.txt")));

        File.Delete(Path.Combine(source, "file2.txt"));
        File.WriteAllText(Path.Combine(source, "new.txt"), "new");
        // The dry run reports one new file and one deletion but leaves the remote untouched.
        var preview = await worker.RunAsync(job.Id, dryRun: true);
        Assert.Equal((JobRunStatus.Success, 1L, 1L), (preview.Status, preview.FilesTransferred, preview.FilesDeleted));
        Assert.True(File.Exists(Path.Combine(remote, "file2.txt")));
        Assert.False(File.Exists(Path.Combine(remote, "new.txt")));

        var runs = await Client.ListRunsAsync(new ListRunsRequest { JobId = job.Id }, WorkerFixture.Call);
        // Runs are listed newest first, and the dry run is recorded as a run too.
        Assert.Equal([preview.Id, second.Id, first.Id], runs.Runs.Select(r => r.Id));
    }

    [Fact]
    public async Task Guards_stop_a_mass_deletion_and_an_emptied_source_until_confirmed()
    {
        var (job, source, remote) = await worker.SaveJobAsync(
            r => { r.MaxDeletePercent = 10; r.SourceShrinkThresholdPercent = 90; r.KeepDeletedFiles = true; }, files: 10);
        await worker.RunAsync(job.Id);

        // Removing 5 of 10 files means 50% deleted, which is over the 10% limit.
        var removed = Directory.GetFiles(source).Take(5).Select(Path.GetFileName).Order().ToArray();
        foreach (var name in removed)
        {
            File.Delete(Path.Combine(source, name!));
        }
        var tooMany = await worker.RunAsync(job.Id);
        Assert.Equal(JobRunStatus.DeletionThresholdExceeded, tooMany.Status);
        Assert.True(tooMany.BlockedByGuard);

        // Confirmed, the run goes past the limit; the one file the stopped run moved sits in its own folder.
        var past = await worker.RunAsync(job.Id, confirmShrink: true);
        Assert.Equal(JobRunStatus.Success, past.Status);
        // GetFiles reads only the top level of the remote, so the .archive folder is not counted
        // and 5 live files remain.
        Assert.Equal(5, Directory.GetFiles(remote).Length);
        // Only runs that moved something have an archive folder. Together, those folders must hold
        // exactly the five removed files.
        var archived = new[] { tooMany, past }.Where(r => r.ArchiveFolder != "")
            .SelectMany(r => Directory.GetFiles(Path.Combine(remote, ".archive", r.ArchiveFolder)));
        Assert.Equal(removed, archived.Select(Path.GetFileName).Order());

        foreach (var file in Directory.GetFiles(source))
        {
            File.Delete(file);
        }
        // An emptied source shrinks by 100%, past the 90% threshold. The run stops as a failed
        // source check and the remote is left as it was.
        var emptied = await worker.RunAsync(job.Id);
        Assert.Equal((JobRunStatus.SourceCheckFailed, true), (emptied.Status, emptied.BlockedByGuard));
        Assert.Equal(5, Directory.GetFiles(remote).Length);

        var confirmed = await worker.RunAsync(job.Id, confirmShrink: true);
        Assert.Equal(JobRunStatus.Success, confirmed.Status);
        Assert.Empty(Directory.GetFiles(remote));
    }

    [Fact]
    public async Task A_running_job_can_be_cancelled_and_its_events_arrive_on_the_stream()
    {
        // A bandwidth limit of 64 and a 2 MiB file keep the run transferring long enough to be
        // cancelled mid-way.
        var (job, source, _) = await worker.SaveJobAsync(r => r.BandwidthLimitKbps = 64, files: 0);
        File.WriteAllBytes(Path.Combine(source, "big.bin"), new byte[2 * 1024 * 1024]);
        using var listening = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        var stream = await worker.ListenAsync(job, listening.Token);

        Assert.True((await Client.RunJobNowAsync(new RunJobNowRequest { Id = job.Id }, WorkerFixture.Call)).Started);
        // A second start while the job is running must be refused and must give a reason.
        var again = await Client.RunJobNowAsync(new RunJobNowRequest { Id = job.Id }, WorkerFixture.Call);
        Assert.False(again.Started);
        Assert.NotEmpty(again.Reason);
        // The cancel request is sent only after some bytes have moved, so it interrupts an actual
        // transfer.
        await WorkerFixture.WaitForAsync(stream, e => e.Progress?.JobId == job.Id && e.Progress.BytesTransferred > 0);
        await Client.CancelJobAsync(new IdRequest { Id = job.Id }, WorkerFixture.Call);
        await WorkerFixture.WaitForAsync(stream, e => e.Kind == WorkerEventKind.RunFinished && e.Run!.JobId == job.Id);

        // Keeps only this job's run and progress events. They must begin with RunStarted, include
        // progress, and end with a run record whose status is Cancelled.
        var events = stream.Where(e => e.Run?.JobId == job.Id || e.Progress?.JobId == job.Id).ToList();
        Assert.Equal(WorkerEventKind.RunStarted, events[0].Kind);
        Assert.Contains(events, e => e.Kind == WorkerEventKind.Progress);
        Assert.Equal(JobRunStatus.Cancelled, events[^1].Run!.Status);
    }
}
