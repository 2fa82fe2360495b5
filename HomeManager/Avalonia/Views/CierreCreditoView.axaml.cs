using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace HomeManager.Avalonia.Views;

public partial class CierreCreditoView : UserControl
{
    public CierreCreditoView()
    {
        // Loads the paired markup; its bindings expect a CierreCreditoViewModel DataContext.
        InitializeComponent();
    }
}
