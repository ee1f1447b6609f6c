using HetznerBackup.Contracts.Ipc;
using HetznerBackup.Core;
using HetznerBackup.Core.Connections;
using HetznerBackup.Core.Diagnostics;
using HetznerBackup.Core.Jobs;
using HetznerBackup.Core.Protocols;
using HetznerBackup.Core.Rclone;
using HetznerBackup.Core.Scheduling;
using HetznerBackup.Core.Security;
using HetznerBackup.Core.Updates;
using HetznerBackup.Worker;
using HetznerBackup.Worker.Ipc;
using Serilog;

// The background service: serves WorkerControl on the local endpoint and runs the scheduled jobs.
var scope = args.Contains("--system") ? IpcScope.LocalSystem : IpcScope.User;
Log.Logger = LoggingSetup.Create("worker").CreateLogger();
try
{
    var data = AppPaths.DataDirectory(scope);
    Directory.CreateDirectory(data);
    var settingsPath = Path.Combine(data, "worker-settings.json");
    var settings = WorkerSettings.Load(settingsPath);

    using var registration = AgentRegistry.Register(scope == IpcScope.LocalSystem ? AgentKind.Service : AgentKind.Agent);

    var builder = WebApplication.CreateBuilder(args.Where(a => a != "--system").ToArray());
    builder.Services.AddSerilog();
    IpcListener.Configure(builder, scope);
    builder.Services.AddGrpc();

    var runtime = new WorkerRuntime();
    var events = new WorkerEventHub(runtime);
    var connections = new JsonConnectionRepository(Path.Combine(data, "connections.json"));
    var credentials = new FileCredentialStore(Path.Combine(data, "credentials"));
    var jobs = new JsonJobRepository(Path.Combine(data, "jobs.json"));
    var runs = new JsonJobRunRepository(Path.Combine(data, "runs.json"));
    var rclone = new RcloneClientProvider(credentials);
    var archives = new ArchiveStore(rclone, connections, runs);
    var executor = new JobExecutor(runs, archives, new SourceCheck(),
        () => WorkerSettings.Load(settingsPath).BandwidthLimitBytesPerSecond, scope);
    executor.RunStarted += events.PublishRunStarted;
    executor.Progress += events.PublishProgress;
    executor.RunFinished += events.PublishRunFinished;
    var scheduler = new JobScheduler(jobs, runs, executor, new SystemClock(),
        new SchedulerOptions { MaxConcurrentJobs = settings.MaxConcurrentJobs }) { IsPaused = settings.Paused };
    runtime.Scheduler = scheduler;

    builder.Services.AddSingleton(new WorkerControlService(runtime, events, connections, credentials,
        new CredentialStoreDescriptor(credentials), new ProtocolDetector(), jobs, runs, rclone, archives, scheduler, settingsPath, scope));

    var app = builder.Build();
    app.MapGrpcService<WorkerControlService>();
    app.Lifetime.ApplicationStarted.Register(runtime.MarkStarted);
    app.Lifetime.ApplicationStopped.Register(() => IpcListener.Cleanup(scope));

    // The scheduler is ticked for as long as the host runs; a tick starts what is due.
    using var ticks = new PeriodicTimer(TimeSpan.FromSeconds(30));
    var ticking = Task.Run(async () =>
    {
        do
        {
            try
            {
                await runtime.TickAsync();
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Log.Error(exception, "Scheduler pass failed");
            }
        }
        while (await ticks.WaitForNextTickAsync(app.Lifetime.ApplicationStopping));
    });

    Log.Information("Worker {Version} listening on {Endpoint}", BuildInfo.Version, IpcEndpoint.Describe(scope));
    await app.RunAsync();
    await ticking.ContinueWith(_ => { });
    await scheduler.DisposeAsync();
    return 0;
}
catch (Exception exception)
{
    Log.Fatal(exception, "Worker stopped");
    return 1;
}
finally
{
    await Log.CloseAndFlushAsync();
}
