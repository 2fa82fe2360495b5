/*
 * Code-behind for an Avalonia user control whose layout comes from its XAML markup.
 */
using Avalonia.Controls;

namespace HomeManager.Avalonia.Views;

public partial class EditarUsuarioView : UserControl
{
    public EditarUsuarioView()
    {
        InitializeComponent(true);
    }
}
