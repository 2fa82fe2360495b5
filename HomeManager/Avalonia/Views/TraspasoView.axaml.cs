/*
 * Code-behind for an Avalonia user control; the constructor loads its XAML-declared layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;

namespace HomeManager.Avalonia.Views;

public partial class TraspasoView : UserControl
{
    public TraspasoView()
    {
        // Builds the controls from the paired XAML; named controls are unset until this runs.
        InitializeComponent();
    }
}
