using Avalonia.Controls;

namespace HomeManager.Avalonia.Views;

public partial class EditarCuentaView : UserControl
{
    public EditarCuentaView()
    {
        // Loads the markup, whose bindings expect a CuentaViewModel DataContext.
        InitializeComponent();
    }
}
