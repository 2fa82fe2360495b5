/*
 * Avalonia user control whose constructor only loads its paired markup layout.
 */
using Avalonia.Controls;
using HomeManager.Avalonia.ViewModels;

namespace HomeManager.Avalonia.Views;

public partial class AnadirAportacionView : UserControl
{
    public AnadirAportacionView() => InitializeComponent();
}
