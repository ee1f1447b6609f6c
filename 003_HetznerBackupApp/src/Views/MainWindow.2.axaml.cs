using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using HetznerBackup.App.Grpc;
using HetznerBackup.App.Scripting;
using HetznerBackup.App.ViewModels;
using HetznerBackup.Proto;
using Microsoft.Extensions.DependencyInjection;

namespace HetznerBackup.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = App.Services.GetRequiredService<MainViewModel>();
        // The status bar binds to the same view model instance as the window, so both show one
        // shared state.
        StatusBarView.DataContext = DataContext;
        // Hand Designer a scripting host that runs against the daemon, and
        // the daemon client so the 'Source' palette can list the live
        // per-profile source groups.
        var main = (MainViewModel)DataContext!;
        main.Designer.ScriptingHost = new RemoteScriptingHost(main.Daemon);
        main.Designer.DaemonClient = main.Daemon;
    }

    private async void ScriptingToggle_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Only a switch to on starts the shell. Turning the toggle off does nothing here, so the
        // shell keeps running until the window closes.
        if (sender is not ToggleButton { IsChecked: true })
        {
            return;
        }

        var on = await TerminalPanel.StartShellAsync();
        if (!on)
        {
            // Service absent: flip back off so the toggle doesn't wear a dead
            // "on" state. Handlers fire after content is built, so panel/tab
            // references are valid here.
            ScriptingToggle.IsChecked = false;
        }
        else
        {
            // Show the second tab only once the shell has actually started.
            MainTabs.SelectedIndex = 1;
        }
    }

    protected override void OnClosed(System.EventArgs e)
    {
        // The panel is released before the view model it may read from, and both are released
        // before the base close runs.
        TerminalPanel.Dispose();
        (DataContext as MainViewModel)?.Dispose();
        base.OnClosed(e);
    }
}
