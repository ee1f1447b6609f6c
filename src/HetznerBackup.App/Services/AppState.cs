using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using HetznerBackup.Contracts.V1;
using Serilog;

namespace HetznerBackup.App.Services;

/// <summary>
/// All state the UI shows: the worker's connection, backup jobs, live progress, settings.
/// A single long-lived event stream keeps it current; polling is only the ping heartbeat.
/// Events are marshalled onto the Avalonia dispatcher, so view models update safely.
/// </summary>
public sealed class AppState : IDisposable
{
    private readonly WorkerConnection _connection;
    private readonly Dictionary<string, ProgressInfo> _progress = new();
    private readonly CancellationTokenSource _shutdown = new();
    private Task? _loops;
    // Counts the job refreshes started, so a reply that a newer one has replaced is dropped.
    private int _refreshes;
    public WorkerStatus Status { get; private set; } = new(WorkerConnectionState.NotRunning, "Checking background service…", string.Empty, null);
    public IReadOnlyList<JobInfo> Jobs { get; private set; } = [];
    public bool IsPaused { get; private set; }

    public AppState(WorkerConnection connection)
    {
        _connection = connection;
    }

    public event Action? StatusChanged;
    public event Action? JobsChanged;
    public event Action<ProgressInfo>? ProgressChanged;
    public event Action<NotificationInfo>? NotificationRaised;

    public ProgressInfo? ProgressFor(string jobId) => _progress.GetValueOrDefault(jobId);

    public void Start()
    {
        // Repeated calls are no-ops, so only one ping loop and one event stream ever run.
        if (_loops is not null)
        {
            return;
        }

        // The combined task finishes only when both loops end, which happens after the shutdown
        // token is cancelled.
        _loops = Task.WhenAll(PingLoopAsync(_shutdown.Token), EventLoopAsync(_shutdown.Token));
    }

    public async Task RefreshJobsAsync()
    {
        var refresh = Interlocked.Increment(ref _refreshes);
        try
        {
            var jobs = await _connection.ListJobsAsync(_shutdown.Token);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (refresh != Volatile.Read(ref _refreshes))
                {
                    return;
                }

                Jobs = jobs;
                JobsChanged?.Invoke();
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Debug(ex, "Could not refresh the job list");
        }
    }

    /// <summary>A heartbeat every three seconds: keeps the worker's status current and reloads the
    /// job list when the worker comes up.</summary>
    private async Task PingLoopAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(3));
        while (!cancellationToken.IsCancellationRequested)
        {
            var status = await _connection.PingAsync(cancellationToken);
            // Read before the status is replaced, so the jobs refresh below fires only on the
            // transition into Connected, not on every ping.
            var wasConnected = Status.State == WorkerConnectionState.Connected;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Status = status;
                // A failed ping has no reply, which counts as not paused.
                IsPaused = status.Reply?.State == WorkerState.Paused;
                StatusChanged?.Invoke();
            });

            if (!wasConnected && status.State == WorkerConnectionState.Connected)
            {
                await RefreshJobsAsync();
            }

            try
            {
                await timer.WaitForNextTickAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private async Task EventLoopAsync(CancellationToken cancellationToken)
    {
        await foreach (var workerEvent in _connection.StreamEventsAsync(cancellationToken))
        {
            // Applied on the UI thread so subscribers can touch bound properties directly.
            await Dispatcher.UIThread.InvokeAsync(() => Apply(workerEvent));
        }
    }

    private void Apply(WorkerEvent workerEvent)
    {
        switch (workerEvent.Kind)
        {
            // Events whose payload is missing fall through every case and are ignored.
            case WorkerEventKind.Progress when workerEvent.Progress is { } progress:
                _progress[progress.JobId] = progress;
                ProgressChanged?.Invoke(progress);
                break;
            case WorkerEventKind.JobsChanged:
            // A started run refreshes the list too, so a run this app did not start shows as running.
            case WorkerEventKind.RunStarted:
                // Fire-and-forget: the refresh catches its own errors, so the event loop is not
                // held up waiting for the list.
                _ = RefreshJobsAsync();
                break;
            case WorkerEventKind.RunFinished when workerEvent.Run is { } finished:
                // Clearing the entry stops the finished job from showing stale progress.
                _progress.Remove(finished.JobId);
                _ = RefreshJobsAsync();
                break;
            case WorkerEventKind.Notification when workerEvent.Notification is { } notification:
                NotificationRaised?.Invoke(notification);
                break;
        }
    }

    public void Dispose()
    {
        // Cancelling ends both loops and any pending job refresh.
        _shutdown.Cancel();
        _shutdown.Dispose();
    }
}
