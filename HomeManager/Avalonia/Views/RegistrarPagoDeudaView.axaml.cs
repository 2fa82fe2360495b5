/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace HomeManager.Avalonia.Views;

public partial class RegistrarPagoDeudaView : UserControl
{
    public RegistrarPagoDeudaView()
    {
        // Builds the controls declared in the paired markup; without it the view stays empty.
        InitializeComponent();
    }
}
