/*
 * Code-behind for the main Avalonia window; it only loads the window's XAML markup.
 */
using Avalonia.Controls;

namespace HomeManager.Avalonia.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Without this call, the controls declared in the markup never appear.
        InitializeComponent();
    }
}
