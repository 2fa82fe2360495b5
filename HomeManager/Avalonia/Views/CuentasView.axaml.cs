using Avalonia.Controls;
using Avalonia.Input;
using HomeManager.Avalonia.ViewModels;

namespace HomeManager.Avalonia.Views;

public partial class CuentasView : UserControl
{
    public CuentasView()
    {
        InitializeComponent();
    }

    // Doble tap sobre la fila → EditarCommand. Equivalente a DataGrid.MouseDoubleClick
    // de WPF: el binding SelectedItem ya empuja la fila al VM, así que EditarCommand
    // resuelve la cuenta sola sin necesidad de un handler custom.
    private void OnRowDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Fires on double taps anywhere in the grid, headers included, and does nothing unless
        // DataContext is a CuentasViewModel.
        if (DataContext is CuentasViewModel vm)
            vm.EditarCommand.Execute(null);
    }
}
