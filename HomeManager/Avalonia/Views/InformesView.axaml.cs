/*
 * Code-behind for an Avalonia user control that only loads its XAML layout.
 */
using Avalonia.Platform;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;


namespace HomeManager.Avalonia.Views;

public partial class InformesView : UserControl
{
    public InformesView()
    {
        InitializeComponent();
    }
}
