/*
 * Window code-behind that closes the window and passes a list box's selected remote entry to the
 * view model's enter command.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using HetznerBackup.App.ViewModels;

namespace HetznerBackup.App.Views;

public partial class JobWizardWindow : Window
{
    public JobWizardWindow()
    {
        InitializeComponent();
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private void OnRemoteEntryActivated(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless the data context is the wizard view model and a remote entry is
        // selected.
        if (DataContext is JobWizardViewModel viewModel &&
            (sender as ListBox)?.SelectedItem is RemoteEntryViewModel entry)
        {
            viewModel.EnterCommand.Execute(entry);
        }
    }
}
