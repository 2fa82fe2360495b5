/*
 * Loads its markup and, from a tap handler, runs EditarCommand on a PresupuestosViewModel data
 * context.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace HomeManager.Avalonia.Views;

public partial class PresupuestosView : UserControl
{
    public PresupuestosView()
    {
        InitializeComponent();
    }

    private void OnRowDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Ignores null or other data contexts; the command runs with a null parameter.
        if (DataContext is ViewModels.PresupuestosViewModel vm)
            vm.EditarCommand.Execute(null);
    }
}
