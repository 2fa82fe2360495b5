/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace HomeManager.Avalonia.Views;

public partial class FinalizarFraccionamientoView : UserControl
{
    public FinalizarFraccionamientoView()
    {
        InitializeComponent();
    }
}
