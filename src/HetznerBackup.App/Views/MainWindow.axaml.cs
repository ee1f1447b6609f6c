/*
 * Resolves the main view model from the app's service container, shares it with the status bar,
 * sends a chosen restore entry to the restore view model, opens the job wizard as a modal dialog,
 * and disposes the view model when the window closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using HetznerBackup.App.Services;
using HetznerBackup.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace HetznerBackup.App.Views;

/// <summary>
/// The app's one window.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = App.Services.GetRequiredService<MainViewModel>();
        // The status bar is given the same view model instance.
        StatusBarView.DataContext = DataContext;
    }

    private void OnRestoreEntryActivated(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless the list's selection is a restore entry.
        if (DataContext is MainViewModel vm && sender is ListBox { SelectedItem: RestoreEntryViewModel entry })
        {
            vm.Restore.EnterCommand.Execute(entry);
        }
    }

    private void OnNewJob(object? sender, RoutedEventArgs e)
        => OpenWizard(edit: false);

    private void OnEditJob(object? sender, RoutedEventArgs e)
        => OpenWizard(edit: true);

    private void OpenWizard(bool edit)
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        // The edit flag goes to CreateWizard, and this window is handed to the folder picker.
        var wizard = vm.CreateWizard(new FolderPicker(this), edit);
        var win = new JobWizardWindow { DataContext = wizard };
        // The wizard's data starts loading only once its window has opened.
        win.Opened += async (_, _) => await wizard.LoadAsync();
        win.ShowDialog(this);
    }

    protected override void OnClosed(System.EventArgs e)
    {
        // The view model is released before the base close runs.
        (DataContext as MainViewModel)?.Dispose();
        base.OnClosed(e);
    }
}
