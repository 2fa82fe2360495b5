/*
 * Code-behind for an Avalonia user control with no logic of its own.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace HomeManager.Avalonia.Views;

public partial class ConfiguracionView : UserControl
{
    /// <summary>
    /// InitializeComponent loads the control's XAML markup, so its child controls exist.
    /// </summary>
    public ConfiguracionView() => InitializeComponent();
}
