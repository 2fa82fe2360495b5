/*
 * Code-behind for a user control whose layout lives in markup.
 */
using Avalonia.Controls;

namespace HomeManager.Avalonia.Views;

public partial class BackupView : UserControl
{
    public BackupView()
    {
        // Builds the control tree from the paired AXAML file.
        InitializeComponent();
    }
}
