/*
 * Avalonia user control whose constructor only loads its XAML layout.
 */
using Avalonia.Controls;

namespace HomeManager.Avalonia.Views;

public partial class EditarFraccionamientoView : UserControl
{
    public EditarFraccionamientoView()
    {
        // Runs first so controls named in the XAML exist.
        InitializeComponent();
    }
}
