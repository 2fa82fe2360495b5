using Avalonia.Controls;
using Avalonia.Input;
using HomeManager.Avalonia.ViewModels;

namespace HomeManager.Avalonia.Views;

/// <summary>
/// Vista de gestión de Deudas y Pagos Plazos de inmuebles.
/// Permite crear, editar, registrar pagos y gestionar el estado de las deudas.
/// </summary>
public partial class DeudasView : UserControl
{
    public DeudasView()
    {
        InitializeComponent();
    }

    private void OnRowDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Sends no parameter, so editing relies on the row bound to DeudaSeleccionada; does
        // nothing without a DeudasViewModel.
        if (DataContext is DeudasViewModel vm) vm.EditarCommand.Execute(null);
    }
}
