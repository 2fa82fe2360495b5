using Avalonia.Controls;

namespace HomeManager.Avalonia.Views;

/// <summary>
/// Vista del formulario del presupuesto.
/// </summary>
public partial class EditarPresupuestoView : UserControl
{
    public EditarPresupuestoView()
    {
        // Loads the paired XAML markup; without it the form stays empty.
        InitializeComponent();
    }
}
