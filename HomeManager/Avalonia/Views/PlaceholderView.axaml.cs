using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace HomeManager.Avalonia.Views;

public partial class PlaceholderView : UserControl
{
    /// <summary>
    /// Sets no DataContext; the inherited one must expose NombrePagina for the title.
    /// </summary>
    public PlaceholderView() { InitializeComponent(); }
}
