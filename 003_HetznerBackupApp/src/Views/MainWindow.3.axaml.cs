using Avalonia.Controls;

namespace HetznerBackup.App.Views;

/// <summary>
/// The app's one window.
/// </summary>
public partial class MainWindow : Window
{
}
