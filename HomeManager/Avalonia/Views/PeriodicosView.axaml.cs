/*
 * Code-behind for an Avalonia view that runs the view model's EditarCommand when a row is
 * double-tapped.
 */
using Avalonia.Controls;
using Avalonia.Input;
using HomeManager.Avalonia.ViewModels;

namespace HomeManager.Avalonia.Views;

public partial class PeriodicosView : UserControl
{
    public PeriodicosView()
    {
        InitializeComponent();
    }

    private void OnRowDoubleTapped(object? sender, TappedEventArgs e)
    {
        // With no PeriodicosViewModel as DataContext, the double-tap does nothing; the command
        // receives a null parameter.
        if (DataContext is PeriodicosViewModel vm)
        {
            vm.EditarCommand.Execute(null);
        }
    }
}
