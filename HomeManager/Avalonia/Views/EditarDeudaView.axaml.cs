/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace HomeManager.Avalonia.Views;

public partial class EditarDeudaView : UserControl
{
    public EditarDeudaView()
    {
        InitializeComponent();
    }
}
