/*
 * Opens the real main window on the headless Avalonia platform, visits every tab and every job
 * wizard step, and fails if any binding warning or error was logged along the way. The assembly
 * attribute makes TestAppBuilder the host for every AvaloniaFact, so each one runs inside that
 * headless app. BindingErrors takes over the global Logger.Sink for the length of the test.
 * NoPicker answers every folder request with null, so the wizard can be built without a dialog.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.Threading;
using HetznerBackup.App.Services;
using HetznerBackup.App.ViewModels;
using HetznerBackup.App.Views;

[assembly: AvaloniaTestApplication(typeof(HetznerBackup.Tests.App.TestAppBuilder))]

namespace HetznerBackup.Tests.App;

/// <summary>The app itself on the headless platform.</summary>
public static class TestAppBuilder
{
    /// <summary>
    /// The assembly attribute points here, so this builder configures the app under test to use the
    /// headless platform instead of a real windowing system.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HetznerBackup.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public sealed class WindowTests
{
    [AvaloniaFact]
    public void Main_window_and_wizard_open_with_their_bindings_resolved()
    {
        var errors = new BindingErrors();
        // The sink is set before the window is built, so warnings raised during construction and
        // Show are captured too.
        Logger.Sink = errors;
        var window = new MainWindow();
        window.Show();
        var main = (MainViewModel)window.DataContext!;
        // The loop assumes five tabs. Selecting each one makes its content get created and bound.
        for (var tab = 0; tab < 5; tab++)
        {
            main.SelectedTab = tab;
            // RunJobs drains queued dispatcher work, so the layout and binding updates caused by
            // the tab change finish before the next tab is selected.
            Dispatcher.UIThread.RunJobs();
        }

        var wizard = main.CreateWizard(new NoPicker(), edit: false);
        var dialog = new JobWizardWindow { DataContext = wizard };
        dialog.Show();
        // The loop is bounded by StepTitles.Count, so a step added to the wizard is visited
        // without changing the test.
        for (var step = 0; step < JobWizardViewModel.StepTitles.Count; step++)
        {
            wizard.Step = step;
            Dispatcher.UIThread.RunJobs();
        }

        dialog.Close();
        // The sink is cleared before the assertion, so a failing assert does not leave the
        // collector attached.
        Logger.Sink = null;
        Assert.Empty(errors.Messages);
    }

    private sealed class NoPicker : IFolderPicker
    {
        public Task<string?> PickFolderAsync(string title, string? startAt = null) => Task.FromResult<string?>(null);
    }

    private sealed class BindingErrors : ILogSink
    {
        public List<string> Messages { get; } = [];

        /// <summary>
        /// Only Binding-area messages at Warning or above are kept. Everything else reports
        /// disabled and is dropped in Log.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
            Log(level, area, source, messageTemplate, []);

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            if (IsEnabled(level, area))
                Messages.Add($"{source}: {messageTemplate} [{string.Join(", ", propertyValues)}]");
        }
    }
}
