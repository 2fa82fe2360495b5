/*
 * Avalonia user control whose code-behind only builds its XAML-declared layout.
 */
using Avalonia.Controls;

namespace HomeManager.Avalonia.Views;

public partial class RecuperarPasswordView : UserControl
{
    /// <summary>
    /// InitializeComponent builds the XAML-declared child controls when the view is constructed.
    /// </summary>
    public RecuperarPasswordView() => InitializeComponent();
}
