using Avalonia.Controls;

namespace HomeManager.Avalonia.Views;

public partial class EditarCuentaView : UserControl
{
    public EditarCuentaView()
    {
        // Loads the markup, whose bindings expect an EditarCuentaViewModel DataContext.
        InitializeComponent();
    }
}
