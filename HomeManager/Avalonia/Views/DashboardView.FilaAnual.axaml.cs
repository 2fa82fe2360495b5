/*
 * Builds, in code rather than markup, one row of a yearly table whose bindings resolve against
 * whatever DataContext the row receives (properties EsCabecera, Concepto, Celdas, Total and
 * EsPositivo). The row stacks a thin separator above a horizontal line with a fixed-width concept
 * label, a horizontal list of cells made by BuildCeldaAnual and a fixed-width total. Pairs of
 * controls bound to opposite flags mean only one variant of the label and of the total shows at a
 * time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using HomeManager.Avalonia.ViewModels;

namespace HomeManager.Avalonia.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Each call returns new controls, so the builder can back a template that runs once per row
    /// item.
    /// </summary>
    private static Control BuildFilaAnual()
    {
        var fila = new StackPanel();

        // The one-pixel line shows only on header rows, so it sits above each header.
        var separador = new Border
        {
            Height = 1,
            Margin = new Thickness(10, 4, 10, 4),
            [!Visual.IsVisibleProperty] = new Binding("EsCabecera")
        };
        // The brush comes from a resource observable, so the line follows later changes to the
        // BordeBrush resource.
        separador.Bind(Border.BackgroundProperty, separador.GetResourceObservable("BordeBrush"));
        fila.Children.Add(separador);

        var contenido = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(10, 3, 10, 3)
        };
        fila.Children.Add(contenido);

        // This label and the next bind the same Concepto with opposite visibility; header rows get
        // the semi-bold one.
        var conceptoCabecera = new TextBlock
        {
            Width = 150,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("Concepto"),
            [!Visual.IsVisibleProperty] = new Binding("EsCabecera")
        };
        conceptoCabecera.Bind(TextBlock.ForegroundProperty, conceptoCabecera.GetResourceObservable("TextoPrimarioBrush"));
        contenido.Children.Add(conceptoCabecera);

        var concepto = new TextBlock
        {
            Width = 150,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("Concepto"),
            [!Visual.IsVisibleProperty] = new Binding("!EsCabecera")
        };
        concepto.Bind(TextBlock.ForegroundProperty, concepto.GetResourceObservable("TextoPrimarioBrush"));
        contenido.Children.Add(concepto);

        // The item template ignores its cell argument, so each cell's controls bind to the
        // DataContext of the container generated for that cell.
        var celdas = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Celdas"),
            ItemsPanel = new FuncTemplate<Panel?>(BuildPanelCeldas),
            ItemTemplate = new FuncDataTemplate<CeldaAnualItem>((celda, _) => BuildCeldaAnual())
        };
        contenido.Children.Add(celdas);

        // Like the label pair, EsPositivo picks which of these two totals shows, and with it which
        // brush resource colours the text.
        var totalPositivo = new TextBlock
        {
            Width = 90,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("Total"),
            [!Visual.IsVisibleProperty] = new Binding("EsPositivo")
        };
        totalPositivo.Bind(TextBlock.ForegroundProperty, totalPositivo.GetResourceObservable("ColorExitoBrush"));
        contenido.Children.Add(totalPositivo);

        var totalNegativo = new TextBlock
        {
            Width = 90,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("Total"),
            [!Visual.IsVisibleProperty] = new Binding("!EsPositivo")
        };
        totalNegativo.Bind(TextBlock.ForegroundProperty, totalNegativo.GetResourceObservable("ColorErrorBrush"));
        contenido.Children.Add(totalNegativo);

        return fila;
    }

    private static Panel BuildPanelCeldas()
    {
        var panel = new StackPanel();
        // Template priority is lower than a local value, so a style or explicit setting can still
        // override this orientation.
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        return panel;
    }
}
