/*
 * Code-behind for an Avalonia user control whose layout is defined in XAML.
 */
using Avalonia.Markup.Xaml;
using Avalonia.Controls;

namespace HomeManager.Avalonia.Views;

public partial class ConfiguracionSmtpView : UserControl
{
    /// <summary>
    /// InitializeComponent loads the XAML markup into this control.
    /// </summary>
    public ConfiguracionSmtpView() { InitializeComponent(); }
}
