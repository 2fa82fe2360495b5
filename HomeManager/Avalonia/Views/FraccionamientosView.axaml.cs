/*
 * Code-behind for a user control whose layout comes from its markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace HomeManager.Avalonia.Views;

public partial class FraccionamientosView : UserControl
{
    public FraccionamientosView()
    {
        // Builds the control tree from the paired XAML markup.
        this.InitializeComponent(loadXaml: true);
    }
}
