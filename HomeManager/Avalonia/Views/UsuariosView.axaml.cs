/*
 * Code-behind for a user control whose constructor loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace HomeManager.Avalonia.Views;

public partial class UsuariosView : UserControl
{
    public UsuariosView()
    {
        InitializeComponent();
    }
}
