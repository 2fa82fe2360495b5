/*
 * User control whose constructor builds its layout from the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace HomeManager.Avalonia.Views;

public partial class AlertasView : UserControl
{
    public AlertasView()
    {
        // Loads the markup; without it the control shows no content.
        InitializeComponent();
    }
}
