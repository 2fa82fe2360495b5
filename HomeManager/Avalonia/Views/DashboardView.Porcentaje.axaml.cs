/*
 * Builds the dashboard's percentage indicator in code: a horizontal panel holding one fixed-width
 * column of two centred text lines. The top line shows the bound percentage. The small line under
 * it holds a translated label and is visible only while the data context reports pending
 * movements.
 */
using Avalonia;
using Avalonia.Controls;

namespace HomeManager.Avalonia.Views
{
    public partial class DashboardView : UserControl
    {
        public DashboardView()
        {
            // Assigning Content here replaces whatever the control held before, so this panel is
            // the view's whole visual tree.
            this.Content = new StackPanel
            {
                Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                Children =
                {
                    new StackPanel
                    {
                        // A fixed width keeps the column the same size whatever the length of the
                        // percentage text.
                        Width = 78,
                        Spacing = 1,
                        Children =
                        {
                            new TextBlock
                            {
                                // The [!Property] indexers attach bindings, not fixed values.
                                // Bindings resolve against the DataContext, and dynamic resource
                                // brushes update when the theme's resources change.
                                FontSize = 11,
                                FontWeight = global::Avalonia.Media.FontWeight.SemiBold,
                                [!TextBlock.ForegroundProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextoSecundarioBrush"),
                                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                                [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding("Porcentaje")
                            },
                            new TextBlock
                            {
                                FontSize = 8,
                                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                                Text = App.Traduccion("Mov_EstadoPrevisto"),
                                [!TextBlock.ForegroundProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ColorAdvertenciaBrush"),
                                [!TextBlock.IsVisibleProperty] = new global::Avalonia.Data.Binding("TieneMovimientosPendientes")
                            }
                        }
                    }
                }
            };
        }
    }
}
