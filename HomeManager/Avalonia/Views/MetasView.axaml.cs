using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using HomeManager.Avalonia.ViewModels;

namespace HomeManager.Avalonia.Views;

/// <summary>
/// Vista que muestra las metas de ahorro.
/// Soporta doble-click para editar una meta.
/// </summary>
public partial class MetasView : UserControl
{
    public MetasView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Hooked to the whole grid, so a double-tap anywhere on it runs this without a parameter.
    /// </summary>
    private void OnRowDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is MetasViewModel vm)
            vm.EditarCommand.Execute(null);
    }
}
