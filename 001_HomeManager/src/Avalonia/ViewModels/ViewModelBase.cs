using CommunityToolkit.Mvvm.ComponentModel;

namespace HomeManager.Avalonia.ViewModels;

/// <summary>
/// Shared base so any page or dialog view model can be stored as ViewModelBase and raise change
/// notifications.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
