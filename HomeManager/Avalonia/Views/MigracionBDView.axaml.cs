/*
 * Avalonia user control with no logic of its own; its constructor only loads the layout declared
 * in its markup.
 */
using Avalonia.Controls;

namespace HomeManager.Avalonia.Views;

public partial class MigracionBDView : UserControl
{
    public MigracionBDView() => InitializeComponent();
}
