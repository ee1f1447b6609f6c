using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using HetznerBackup.App.Services;
using HetznerBackup.App.ViewModels;
using HetznerBackup.App.Views;
using HetznerBackup.Core.Deployment;
using HetznerBackup.Core.Diagnostics;
using HetznerBackup.Core.Updates;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace HetznerBackup.App;

/// <summary>
/// The app: one container of services for the whole run, the main window, and the tray, which
/// keeps the app running when the window closes and is the only way to quit.
/// </summary>
public partial class App : Application
{
    private IDisposable? _agentEntry;

    /// <summary>The app's services; built before any window, so windows take their view models from here.</summary>
    public static IServiceProvider Services { get; private set; } = null!;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        Services = BuildServices();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            Log.Logger = LoggingSetup.Create("ui").CreateLogger();
            _agentEntry = AgentRegistry.Register(AgentKind.Ui);
            Log.Information("App started");

            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var window = new MainWindow();
            desktop.MainWindow = window;
            Services.GetRequiredService<TrayController>().Attach(window);

            var state = Services.GetRequiredService<AppState>();
            LoadWhenConnected(state);
            state.Start();

            desktop.Exit += (_, _) =>
            {
                ((IDisposable)Services).Dispose();
                _agentEntry.Dispose();
                Log.CloseAndFlush();
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    private IServiceProvider BuildServices()
    {
        var services = new ServiceCollection();
        services.AddSingleton<WorkerConnection>();
        services.AddSingleton<AppState>();
        services.AddSingleton<UpdateService>();
        services.AddSingleton<IServiceInstaller, SystemdUserServiceInstaller>();
        services.AddSingleton<JobListViewModel>();
        services.AddSingleton<ConnectionsViewModel>();
        services.AddSingleton<RestoreViewModel>();
        services.AddSingleton<DeploymentViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<MainViewModel>();
        // Only the desktop lifetime has a tray, so it is made on first use.
        services.AddSingleton(provider => new TrayController(
            provider.GetRequiredService<AppState>(), provider.GetRequiredService<WorkerConnection>(),
            (IClassicDesktopStyleApplicationLifetime)ApplicationLifetime!));
        return services.BuildServiceProvider();
    }

    /// <summary>Connections and settings come from the worker, so they load each time it comes up.</summary>
    private static void LoadWhenConnected(AppState state)
    {
        var connected = false;
        state.StatusChanged += () =>
        {
            var now = state.Status.State == WorkerConnectionState.Connected;
            if (now && !connected)
            {
                _ = Services.GetRequiredService<ConnectionsViewModel>().LoadAsync();
                _ = Services.GetRequiredService<SettingsViewModel>().LoadAsync();
            }

            connected = now;
        };
    }
}
