/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace HomeManager.Avalonia.Views;

public partial class EditarMovimientoView : UserControl
{
    public EditarMovimientoView()
    {
        InitializeComponent();
    }

}
