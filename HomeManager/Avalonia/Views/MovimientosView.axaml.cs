using Avalonia.Controls;
using Avalonia.Input;
using HomeManager.Avalonia.ViewModels;

namespace HomeManager.Avalonia.Views;

/// <summary>
/// Vista de listado y gestión de movimientos con navegación por periodo, filtros y totales.
/// </summary>
public partial class MovimientosView : UserControl
{
    public MovimientosView()
    {
        InitializeComponent();
    }

    private void OnRowDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Any double-tap on the grid runs EditarCommand with a null parameter.
        if (DataContext is MovimientosViewModel vm)
            vm.EditarCommand.Execute(null);
    }
}
