/*
 * Avalonia user control code-behind that only builds its XAML-defined layout.
 */
using Avalonia.Controls;

namespace HomeManager.Avalonia.Views;

public partial class ConfiguracionInicialView : UserControl
{
    public ConfiguracionInicialView()
    {
        // Named controls from the markup exist only after this call.
        InitializeComponent();
    }
}
