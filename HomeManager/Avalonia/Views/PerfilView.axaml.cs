/*
 * Code-behind for an Avalonia user control that only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace HomeManager.Avalonia.Views;

public partial class PerfilView : UserControl
{
    public PerfilView()
    {
        // Builds the controls declared in the paired markup.
        InitializeComponent();
    }
}
