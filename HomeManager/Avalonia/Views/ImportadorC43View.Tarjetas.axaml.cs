/*
 * Builds the view for importing C43 files and, in code, the pieces it repeats per item: an account
 * row card and a duplicate badge. Both pieces bind plain property paths, so they take their data
 * from the DataContext they inherit wherever they are placed. Brushes come from resource
 * observables, so they follow resource changes instead of being read once. AplicarTraduccion lets
 * both pieces set localized texts, whether the translation yields a live binding or a fixed value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using HomeManager.Avalonia.ViewModels;

namespace HomeManager.Avalonia.Views;

public partial class ImportadorC43View : UserControl
{
    public ImportadorC43View(ImportadorC43ViewModel vm)
    {
        InitializeComponent();
        // Setting the view model as DataContext lets the markup bindings resolve against it.
        DataContext = vm;
    }

    private static Control CrearFilaCuenta()
    {
        var borde = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 8)
        };
        // GetResourceObservable pushes the brush found for this control's place in the tree, and
        // pushes again when that resource changes.
        borde.Bind(Border.BackgroundProperty, borde.GetResourceObservable("FondoBrush"));
        borde.Bind(Border.BorderBrushProperty, borde.GetResourceObservable("BordeBrush"));

        // Two equal columns with a 16 px gap for the arrow; rows are label, 8 px spacer, value.
        var rejilla = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,16,*"),
            RowDefinitions = new RowDefinitions("Auto,8,Auto")
        };
        borde.Child = rejilla;

        var etiquetaFichero = new TextBlock();
        rejilla.Children.Add(etiquetaFichero);
        Grid.SetColumn(etiquetaFichero, 0);
        Grid.SetRow(etiquetaFichero, 0);
        AplicarTraduccion(etiquetaFichero, TextBlock.TextProperty, "C43_CuentaFichero");
        etiquetaFichero.Classes.Add("etiqueta");

        var cuentaFichero = new TextBlock
        {
            FontSize = 12,
            FontFamily = new FontFamily("Consolas, monospace"),
            TextWrapping = TextWrapping.Wrap
        };
        rejilla.Children.Add(cuentaFichero);
        Grid.SetColumn(cuentaFichero, 0);
        Grid.SetRow(cuentaFichero, 2);
        // Resolved against the inherited DataContext, so each row's data item must expose this
        // property.
        cuentaFichero.Bind(TextBlock.TextProperty, new Binding("DescripcionFichero"));

        var flecha = new TextBlock
        {
            Text = "→",
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        rejilla.Children.Add(flecha);
        Grid.SetColumn(flecha, 1);
        Grid.SetRow(flecha, 2);
        flecha.Bind(TextBlock.ForegroundProperty, flecha.GetResourceObservable("TextoSecundarioBrush"));

        var etiquetaCuenta = new TextBlock();
        rejilla.Children.Add(etiquetaCuenta);
        Grid.SetColumn(etiquetaCuenta, 2);
        Grid.SetRow(etiquetaCuenta, 0);
        AplicarTraduccion(etiquetaCuenta, TextBlock.TextProperty, "C43_CuentaHM");
        etiquetaCuenta.Classes.Add("etiqueta");

        var selectorCuenta = new ComboBox();
        rejilla.Children.Add(selectorCuenta);
        Grid.SetColumn(selectorCuenta, 2);
        Grid.SetRow(selectorCuenta, 2);
        selectorCuenta.Bind(ItemsControl.ItemsSourceProperty, new Binding("CuentasDisponibles"));
        selectorCuenta.Bind(ComboBox.SelectedItemProperty, new Binding("CuentaSeleccionada"));
        // Each account shows its Nombre rather than its ToString text.
        selectorCuenta.DisplayMemberBinding = new Binding("Nombre");
        // The placeholder shows while no account is selected.
        AplicarTraduccion(selectorCuenta, ComboBox.PlaceholderTextProperty, "C43_SinCuenta");
        selectorCuenta.HorizontalAlignment = HorizontalAlignment.Stretch;

        return borde;
    }

    private static Control CrearMarcaDuplicado()
    {
        var marca = new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(6, 2, 6, 2),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The badge appears only while EsDuplicado is true; when hidden it takes no layout space.
        marca.Bind(Visual.IsVisibleProperty, new Binding("EsDuplicado"));
        marca.Bind(Border.BackgroundProperty, marca.GetResourceObservable("ColorErrorBrush"));

        marca.Child = new TextBlock
        {
            Text = "⚠ dup",
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White
        };

        return marca;
    }

    private static void AplicarTraduccion(AvaloniaObject destino, AvaloniaProperty propiedad, string clave)
    {
        // The extension is created directly with the key and given no service provider.
        var valor = new TrExtension(clave).ProvideValue(null!);
        // A binding result is attached so the text can keep updating; any other result is set once
        // as a fixed value.
        if (valor is BindingBase enlace)
            destino.Bind(propiedad, enlace);
        else
            destino.SetValue(propiedad, valor);
    }
}
