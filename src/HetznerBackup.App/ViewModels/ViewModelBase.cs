using CommunityToolkit.Mvvm.ComponentModel;

namespace HetznerBackup.App.ViewModels;

/// <summary>Base for the app's view models (CommunityToolkit.Mvvm supplies INotifyPropertyChanged).</summary>
public abstract class ViewModelBase : ObservableObject;
