/*
 * Exercises the app's view models through a real WorkerConnection against the shared worker from
 * the collection fixture. Each test builds its own view models, makes its own connection or job
 * with a random suffix so tests sharing the worker do not collide, and drives commands as the UI
 * would. Changes that arrive asynchronously through the event stream are awaited with Until, which
 * polls every 100 ms for up to a minute. A per-test temporary directory holds source folders and
 * restore targets and is deleted on Dispose.
 */
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using HetznerBackup.App.Services;
using HetznerBackup.App.ViewModels;
using HetznerBackup.Contracts.Ipc;
using HetznerBackup.Contracts.V1;
using HetznerBackup.Core.Deployment;
using HetznerBackup.Tests.Worker;

namespace HetznerBackup.Tests.App;

/// <summary>The app's view models through <see cref="WorkerConnection"/>, against the worker and the stand-in Storage Box.</summary>
[Collection(WorkerCollection.Name)]
public sealed class AppTests(WorkerFixture worker) : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own connection, released in
    /// Dispose.
    /// </summary>
    private readonly WorkerConnection _connection = new();
    /// <summary>
    /// Holds the source folder, restore destinations and the extra data directory; removed
    /// recursively in Dispose.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("hb-app-").FullName;

    public void Dispose()
    {
        _connection.Dispose();
        Directory.Delete(_temp, recursive: true);
    }

    /// <summary>
    /// Runs once with password auth and once with a generated SSH key.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Probe_pick_save_and_delete_a_connection(bool sshKey)
    {
        var vm = new ConnectionsViewModel(new AppState(_connection), _connection)
        {
            Name = $"app-box-{sshKey}", Username = WorkerFixture.User, Password = WorkerFixture.Password, UseSshKey = sshKey,
        };

        // The probe must end in a state that allows saving; vm.Message is shown if it does not.
        await vm.ProbeCommand.ExecuteAsync(null);
        Assert.True(vm.CanSave, vm.Message);
        // Single fails unless exactly one probe result is SFTP on port 22.
        var sftp22 = vm.Protocols.Single(p => p.Result is { Protocol: TransferProtocol.Sftp, Port: 22 });
        vm.SelectCommand.Execute(sftp22);
        // Selecting one result leaves exactly that one selected.
        Assert.Equal([sftp22], vm.Protocols.Where(p => p.IsSelected));

        await vm.SaveCommand.ExecuteAsync(null);
        var saved = Assert.Single(vm.Connections, c => c.Name == vm.Name);
        Assert.Equal((TransferProtocol.Sftp, 22), (saved.Protocol, saved.Port));
        Assert.Equal(sshKey ? AuthMethod.SshKey : AuthMethod.Password, saved.AuthMethod);
        Assert.Equal(sshKey, vm.HasGeneratedKey);
        // The password field is cleared once the connection is saved.
        Assert.Empty(vm.Password);

        await vm.DeleteCommand.ExecuteAsync(saved);
        Assert.DoesNotContain(vm.Connections, c => c.Id == saved.Id);
    }

    [AvaloniaTheory]
    [InlineData("/no/such/folder", "That folder does not exist.")]
    [InlineData("/", "A whole drive cannot be a backup source")]
    [InlineData("<data>", "holds this app's own data")]
    public async Task Wizard_refuses_a_bad_source_folder(string path, string problem)
    {
        // The data directory is only known when the fixture runs, so the placeholder text is
        // swapped for it here.
        var wizard = await OpenWizardAsync(path == "<data>" ? worker.DataDirectory : path);

        Assert.Contains(problem, wizard.StepProblem);
        Assert.False(wizard.CanAdvance);
    }

    [AvaloniaFact]
    public async Task Wizard_checks_the_schedule_then_saves_and_previews()
    {
        var source = Source();
        var wizard = await OpenWizardAsync(source);
        Assert.Null(wizard.StepProblem);
        wizard.NextCommand.Execute(null);
        // A random remote path keeps this job apart from others on the shared remote root.
        wizard.RemotePath = "app-" + Guid.NewGuid().ToString("N")[..8];
        wizard.NextCommand.Execute(null);
        wizard.NextCommand.Execute(null);
        Assert.True(wizard.ShowScheduleStep);

        // Minute 61 is outside 0 to 59, so the schedule is invalid.
        wizard.CronExpression = "61 * * * *";
        Assert.False(wizard.CanAdvance);
        // An invalid schedule shows its problem text in the preview area itself.
        Assert.Equal(wizard.StepProblem, wizard.SchedulePreview);
        wizard.NextCommand.Execute(null);
        // Next is refused while the cron is invalid, so the wizard stays on step 3.
        Assert.Equal(3, wizard.Step);

        // Preset for 03:00 every Sunday, so the next run shown starts with Sun.
        wizard.UsePresetCommand.Execute("0 3 * * 0");
        Assert.StartsWith("Next: Sun", wizard.SchedulePreview);
        wizard.NextCommand.Execute(null);
        wizard.NextCommand.Execute(null);
        Assert.True(wizard.ShowReviewStep);

        await wizard.SaveAndPreviewCommand.ExecuteAsync(null);
        Assert.True(wizard.IsSaved, wizard.Message);
        // The source holds a.txt and sub/b.txt, hence two files.
        Assert.StartsWith("Would transfer 2 files", wizard.PreviewResult);
        Assert.Contains("Nothing was actually changed", wizard.PreviewResult);
        // A preview changes nothing on the Storage Box.
        Assert.False(Directory.Exists(Path.Combine(WorkerFixture.StorageBoxRoot, wizard.RemotePath)));

        // Saving again in the same wizard changes the saved job instead of adding another.
        await wizard.SaveOnlyCommand.ExecuteAsync(null);
        // Single proves the second save updated the first job instead of adding another.
        Assert.Single(await _connection.ListJobsAsync(), j => j.RemotePath == wizard.RemotePath);
    }

    [AvaloniaFact]
    public async Task Job_list_runs_a_job_with_progress_and_history_then_deletes_it()
    {
        var job = await SaveJobAsync();
        using var state = new AppState(_connection);
        using var jobs = new JobListViewModel(state, _connection);
        state.Start();
        await Until(() => jobs.Rows.Any(r => r.Job.Id == job.Id));
        var row = jobs.Rows.Single(r => r.Job.Id == job.Id);
        var lines = new List<string>();
        // Records every status line as it changes, so the short-lived Running line is caught even
        // though the run may finish before any later assert.
        row.PropertyChanged += (_, _) => lines.Add(row.StatusLine);
        jobs.Selected = row;
        // A job that never ran shows a single placeholder line.
        await Until(() => jobs.History.SequenceEqual(["No runs yet."]));

        await jobs.RunNowCommand.ExecuteAsync(null);
        Assert.Equal($"{job.Name} started.", jobs.Message);
        // Waits for the newest history line to show success and for the row to stop running before
        // checking its status line.
        await Until(() => jobs.History.FirstOrDefault()?.Contains("  Success  2 files") == true && !row.Job.IsRunning);
        Assert.Contains(lines, l => l.StartsWith("Running"));
        Assert.StartsWith("Last run", row.StatusLine);
        Assert.Contains("Success, 2 files", row.StatusLine);

        await jobs.DeleteCommand.ExecuteAsync(null);
        await Until(() => jobs.Rows.All(r => r.Job.Id != job.Id));
    }

    [AvaloniaFact]
    public async Task Job_list_shows_a_run_started_elsewhere_as_running_then_finished()
    {
        var job = await SaveJobAsync();
        // A 320 KiB file joins the two source files, giving the run enough data under the 64 limit
        // that its Running status can be seen; the run then reports 3 files.
        File.WriteAllBytes(Path.Combine(job.SourcePath, "big.bin"), new byte[320 * 1024]);
        using var state = new AppState(_connection);
        using var jobs = new JobListViewModel(state, _connection);
        state.Start();
        await Until(() => jobs.Rows.Any(r => r.Job.Id == job.Id));
        JobRowViewModel Row() => jobs.Rows.Single(r => r.Job.Id == job.Id);
        // The saved limit arrives through the event stream, so the stream is up before the run starts.
        await worker.Client.SaveJobAsync(WorkerFixture.Request(job, r => r.BandwidthLimitKbps = 64), WorkerFixture.Call);
        await Until(() => Row().Job.BandwidthLimitKbps == 64);

        // Started through the worker client directly, not through the view model, so the row
        // learns of it only from events.
        await worker.Client.RunJobNowAsync(new RunJobNowRequest { Id = job.Id }, WorkerFixture.Call);
        await Until(() => Row().StatusLine.StartsWith("Running — "));
        await Until(() => Row().StatusLine.Contains("Success, 3 files"));
    }

    [AvaloniaFact]
    public async Task Restore_lists_points_and_restores_a_ticked_file()
    {
        var job = await SaveJobAsync();
        await worker.Client.RunJobNowAsync(new RunJobNowRequest { Id = job.Id }, WorkerFixture.Call);
        // Waits until the newest run of this job has succeeded.
        await Until(async () => (await _connection.ListRunsAsync(job.Id, 1)).FirstOrDefault()?.Status == JobRunStatus.Success);
        using var state = new AppState(_connection);
        using var restore = new RestoreViewModel(state, _connection);
        await state.RefreshJobsAsync();

        restore.Destination = Path.Combine(_temp, "restored");
        var canRestore = new List<bool>();
        // Collects each CanRestore change notification to check that the button was told its final
        // state.
        restore.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(RestoreViewModel.CanRestore))
                canRestore.Add(restore.CanRestore);
        };

        restore.Job = restore.Jobs.Single(j => j.Id == job.Id);
        // The live copy's root holds a.txt and the sub folder, hence two entries.
        await Until(() => restore.Entries.Count == 2 && !restore.IsBusy);
        // The Restore button hears that it is enabled once the point's browse is done.
        Assert.True(canRestore.Last());
        Assert.True(restore.Points[0].IsLiveCopy);
        Assert.Equal(["a.txt", "sub"], restore.Entries.Select(e => e.Name).Order());
        restore.Entries.Single(e => e.Name == "a.txt").IsSelected = true;
        Assert.Equal("1 item(s) ticked.", restore.SelectionSummary);

        await restore.RestoreCommand.ExecuteAsync(null);
        var restored = Path.Combine(restore.Destination, "a.txt");
        await Until(() => File.Exists(restored));
        Assert.Equal("alpha", await File.ReadAllTextAsync(restored));
        // Only the ticked file is copied; the unticked folder does not appear.
        Assert.False(Directory.Exists(Path.Combine(restore.Destination, "sub")));
    }

    [AvaloniaFact]
    public async Task Overlapping_loads_list_each_restore_point_once()
    {
        var job = await SaveJobAsync();
        // Two runs with a.txt changed between them leave a live copy and one archive, so two
        // restore points.
        await worker.RunAsync(job.Id);
        File.WriteAllText(Path.Combine(job.SourcePath, "a.txt"), "alpha, second version");
        await worker.RunAsync(job.Id);
        using var state = new AppState(_connection);
        using var restore = new RestoreViewModel(state, _connection);
        await state.RefreshJobsAsync();

        restore.Job = restore.Jobs.Single(j => j.Id == job.Id);
        // A second load starts while the one begun by setting Job may still run; the points must
        // not be listed twice.
        await restore.LoadPointsCommand.ExecuteAsync(null);
        await Until(() => !restore.IsBusy && restore.Entries.Count == 2);
        Assert.Equal(2, restore.Points.Select(p => p.RemotePath).Distinct().Count());
        Assert.Equal(2, restore.Points.Count);
    }

    [AvaloniaFact]
    public async Task Settings_pause_and_resume_and_read_the_worker_log()
    {
        var settings = new SettingsViewModel(new AppState(_connection), _connection);
        await settings.LoadAsync();
        Assert.False(settings.IsPaused);
        // The worker's log file name starts with worker-, and its text mentions Worker.
        Assert.StartsWith("worker-", settings.LogFileName);
        Assert.Contains("Worker", settings.LogText);

        await settings.TogglePauseCommand.ExecuteAsync(null);
        // Checks both the button label and the worker's saved Paused flag after each toggle.
        Assert.Equal(("Resume backups", true), (settings.PauseButtonLabel, (await _connection.GetSettingsAsync()).Paused));
        await settings.TogglePauseCommand.ExecuteAsync(null);
        Assert.Equal(("Pause all backups", false), (settings.PauseButtonLabel, (await _connection.GetSettingsAsync()).Paused));
    }

    /// <summary>
    /// A stopped worker: the socket's place comes from HETZNERBACKUP_DATA_DIR, so for this test the variable
    /// points at an empty data directory of its own; the worker the button starts inherits it.
    /// </summary>
    [AvaloniaFact]
    public async Task Start_button_starts_a_stopped_worker()
    {
        var data = Path.Combine(_temp, "data");
        // Set for the whole process, so the connection below and any worker the button starts use
        // this directory.
        Environment.SetEnvironmentVariable(IpcEndpoint.DataDirectoryVariable, data);
        try
        {
            using var connection = new WorkerConnection();
            using var state = new AppState(connection);
            using var main = new MainViewModel(state, connection, new JobListViewModel(state, connection),
                new ConnectionsViewModel(state, connection), new RestoreViewModel(state, connection),
                new DeploymentViewModel(new SystemdUserServiceInstaller(), new UpdateService()),
                new SettingsViewModel(state, connection));
            state.Start();
            // With no worker listening at this directory's socket, the headline reports the
            // service as not running.
            await Until(() => main.StatusHeadline == "Background service not running");
            Assert.True(main.ShowStartButton);

            await main.StartWorkerCommand.ExecuteAsync(null);
            // Stops waiting on either outcome, so a failed start shows StatusDetail rather than
            // just timing out.
            await Until(() => main.IsConnected || main.StatusHeadline.Contains("not start"));
            Assert.True(main.IsConnected, main.StatusDetail);
            Assert.False(main.ShowStartButton);
            // The started worker reports the directory set above, proving it inherited the
            // variable.
            Assert.Equal(data, (await connection.GetSettingsAsync()).DataDirectory);
        }
        finally
        {
            // Put back to the shared worker's directory for later tests, even when an assert
            // failed.
            Environment.SetEnvironmentVariable(IpcEndpoint.DataDirectoryVariable, worker.DataDirectory);
            StopWorkerOf(data);
        }
    }

    private async Task<JobWizardViewModel> OpenWizardAsync(string source)
    {
        var box = await worker.CreateConnectionAsync("app-wizard-box-" + Guid.NewGuid().ToString("N")[..8]);
        // The picker always returns the given path, so PickSourceCommand sets it without a dialog.
        var wizard = new JobWizardViewModel(_connection, new AppState(_connection), new Picker(source)) { Name = "app wizard" };
        await wizard.LoadAsync();
        wizard.SelectedConnection = wizard.Connections.Single(c => c.Id == box.Id);
        await wizard.PickSourceCommand.ExecuteAsync(null);
        Assert.Equal(source, wizard.SourcePath);
        return wizard;
    }

    private string Source()
    {
        // Calling this twice reuses the same folder and rewrites its two files.
        var source = Directory.CreateDirectory(Path.Combine(_temp, "source")).FullName;
        File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "beta");
        return source;
    }

    private async Task<JobInfo> SaveJobAsync()
    {
        var box = await worker.CreateConnectionAsync("app-job-box-" + Guid.NewGuid().ToString("N")[..8]);
        // Eight hex characters of a new Guid keep the job's name and remote path distinct between
        // tests.
        var id = Guid.NewGuid().ToString("N")[..8];
        return await worker.Client.SaveJobAsync(new SaveJobRequest
        {
            ConnectionId = box.Id, Name = "app job " + id, Enabled = true, SourcePath = Source(), RemotePath = "app-" + id,
            Mode = JobMode.Mirror, CronExpression = "0 2 * * *", KeepDeletedFiles = true,
            RetentionMode = ArchiveRetentionMode.Age, RetentionValue = 90, MissedRunPolicy = MissedRunPolicy.SkipToNext,
        }, WorkerFixture.Call);
    }

    /// <summary>
    /// Wraps a plain condition so both overloads share one polling loop.
    /// </summary>
    private static Task Until(Func<bool> condition) => Until(() => Task.FromResult(condition()));

    private static async Task Until(Func<Task<bool>> condition)
    {
        // The condition is checked before the deadline, so a condition already true passes at
        // once; otherwise it is polled every 100 ms for up to 60 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(100);
        }
    }

    /// <summary>Ends the worker whose environment names <paramref name="data"/> as its data directory.</summary>
    private static void StopWorkerOf(string data)
    {
        // Scans Linux /proc entries, where cmdline and environ hold NUL-separated strings.
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // Other tests' processes started meanwhile inherit the variable too; only the worker is ended.
                if (File.ReadAllText($"/proc/{process.Id}/cmdline").Contains("HetznerBackup.Worker")
                    && File.ReadAllText($"/proc/{process.Id}/environ").Contains($"{IpcEndpoint.DataDirectoryVariable}={data}\0"))
                    process.Kill(entireProcessTree: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
            }
        }
    }

    /// <summary>
    /// Folder picker that returns its fixed path whatever title or start folder it is given.
    /// </summary>
    private sealed class Picker(string path) : IFolderPicker
    {
        public Task<string?> PickFolderAsync(string title, string? startAt = null) => Task.FromResult<string?>(path);
    }
}
