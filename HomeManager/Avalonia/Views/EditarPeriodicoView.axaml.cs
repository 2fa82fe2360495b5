/*
 * Avalonia user control code-behind; the constructor loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace HomeManager.Avalonia.Views;

public partial class EditarPeriodicoView : UserControl
{
    public EditarPeriodicoView()
    {
        // Without this call the control's XAML-defined content is never built.
        InitializeComponent();
    }
}
