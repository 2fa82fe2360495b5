/*
 * Constructs the importer view's whole control tree in code and keeps a reference only to the
 * file-selection button. BuildContent creates four step panels in the same Grid cell, each bound
 * to an EsPaso flag, and wires every text, brush, command and list to DataContext properties by
 * name, so the view model decides which step shows and what it holds. Local helpers are shared
 * throughout: Tr applies a translation key through TrExtension, Resource ties a property to a
 * resource lookup, and Card, Titulo and ErrorBanner return a fresh styled control on each call.
 * The name scope is filled while building and attached to the view at the end, which
 * InitializeComponent relies on when it calls FindControl afterwards.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using HomeManager.Avalonia.ViewModels;

namespace HomeManager.Avalonia.Views
{
    public partial class ImportadorC43View : UserControl
    {
        /// <summary>
        /// Stays null until InitializeComponent has run BuildContent and found the button through
        /// the view's name scope; it is the only control this class keeps a handle to after
        /// building.
        /// </summary>
        private Button? BtnSeleccionarFichero;

        /// <summary>La vista no tiene .axaml: la construye BuildContent.</summary>
        private void InitializeComponent()
        {
            BuildContent(null!, this);
            BtnSeleccionarFichero = this.FindControl<Button>("BtnSeleccionarFichero");
        }

        /// <summary>
        /// Builds the whole view tree in code: four stacked panels in one Grid, each shown only
        /// while its EsPaso* flag on the DataContext is true, so only one step of the
        /// import flow is visible at a time.
        /// </summary>
        private static void BuildContent(IServiceProvider serviceProvider, ImportadorC43View view)
        {
            // Collects named controls while the tree is built; only the file-selection button is
            // registered in it.
            var nameScope = new NameScope();
            // One fixed brush shared by the banner and result-card texts; unlike the other colours
            // it does not come from a resource, so it does not change when resources do.
            IBrush blanco = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFFFFFFF));

            // Applies a translation key to a property. TrExtension can yield either a binding,
            // which is attached so the text can keep updating, or a plain value, which is set
            // once; the type check handles both shapes.
            void Tr(AvaloniaObject target, AvaloniaProperty property, string key)
            {
                object? value = new TrExtension(key).ProvideValue(serviceProvider);
                if (value is BindingBase binding)
                    target.Bind(property, binding);
                else
                    target.SetValue(property, value);
            }

            // Binds instead of copying the resource, so the property takes a new value whenever
            // the lookup for key produces one, rather than keeping whatever it resolved to at
            // build time.
            void Resource(Control target, AvaloniaProperty property, string key)
            {
                target.Bind(property, target.GetResourceObservable(key));
            }

            // Each step gets its own banner instance because a control can have only one parent;
            // all of them show the same MensajeError property and hide when it is null or empty.
            Border ErrorBanner()
            {
                var banner = new Border { Padding = new Thickness(12, 8) };
                Resource(banner, Border.BackgroundProperty, "ColorErrorBrush");
                banner.Bind(Visual.IsVisibleProperty, new Binding("MensajeError") { Converter = StringConverters.IsNotNullOrEmpty });
                var texto = new TextBlock { Foreground = blanco, TextWrapping = TextWrapping.Wrap };
                texto.Bind(TextBlock.TextProperty, new Binding("MensajeError"));
                banner.Child = texto;
                return banner;
            }

            // Returns a new rounded panel with a one-pixel border whose fill and border colours
            // follow the SuperficieBrush and BordeBrush resources; callers pass 20 for the file
            // card and 16 for the others.
            Border Card(double padding)
            {
                var card = new Border
                {
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(padding)
                };
                Resource(card, Border.BackgroundProperty, "SuperficieBrush");
                Resource(card, Border.BorderBrushProperty, "BordeBrush");
                return card;
            }

            // Returns a new heading on every call because it appears on both the selection and the
            // result steps, and a control cannot sit in two panels.
            TextBlock Titulo()
            {
                var titulo = new TextBlock { FontSize = 20, FontWeight = FontWeight.Bold };
                Tr(titulo, TextBlock.TextProperty, "C43_Titulo");
                Resource(titulo, TextBlock.ForegroundProperty, "PrimarioBrush");
                return titulo;
            }

            var grid = new Grid();
            // The grid has no rows or columns, so every step panel added to it lands in the same
            // cell and they overlap; visibility alone decides which one is seen.
            view.Content = grid;

            // File selection
            var seleccionScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // File selection shows only while EsPaso0 is true; the other steps use EsPaso1 to
            // EsPaso3 the same way, so if more than one flag is true their panels draw over each
            // other.
            seleccionScroll.Bind(Visual.IsVisibleProperty, new Binding("EsPaso0"));
            grid.Children.Add(seleccionScroll);

            // MaxWidth caps the column at 560 on wide windows; the mapping step uses 680 and the
            // result step 560.
            var seleccionPanel = new StackPanel { Margin = new Thickness(24), Spacing = 20, MaxWidth = 560 };
            seleccionScroll.Content = seleccionPanel;

            seleccionPanel.Children.Add(Titulo());

            var descripcion = new TextBlock { TextWrapping = TextWrapping.Wrap };
            Tr(descripcion, TextBlock.TextProperty, "C43_Descripcion");
            Resource(descripcion, TextBlock.ForegroundProperty, "TextoSecundarioBrush");
            seleccionPanel.Children.Add(descripcion);

            // Each step gets its own banner instance; the selection and mapping banners are given
            // 4-pixel rounded corners after creation, while the preview banner keeps the square
            // default.
            var errorSeleccion = ErrorBanner();
            errorSeleccion.CornerRadius = new CornerRadius(4);
            seleccionPanel.Children.Add(errorSeleccion);

            var ficheroCard = Card(20);
            seleccionPanel.Children.Add(ficheroCard);
            var ficheroPanel = new StackPanel { Spacing = 14 };
            ficheroCard.Child = ficheroPanel;

            // Setting Name alone does not put the button in a scope when the tree is built in
            // code; the Register call below is what lets FindControl return it. No command is
            // bound to this button here, unlike the other buttons.
            var btnSeleccionarFichero = new Button
            {
                Name = "BtnSeleccionarFichero",
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(20, 10)
            };
            nameScope.Register("BtnSeleccionarFichero", btnSeleccionarFichero);
            // The primario class lets any style that selects that class apply to the button; the
            // analyse, preview, import and new-file buttons carry it as well.
            btnSeleccionarFichero.Classes.Add("primario");
            Tr(btnSeleccionarFichero, ContentControl.ContentProperty, "C43_SeleccionarFichero");
            ficheroPanel.Children.Add(btnSeleccionarFichero);

            var archivoPanel = new StackPanel { Spacing = 4 };
            // The chosen-path block and the no-file note are bound to TieneFichero and its
            // negation, so exactly one of them is visible at a time.
            archivoPanel.Bind(Visual.IsVisibleProperty, new Binding("TieneFichero"));
            ficheroPanel.Children.Add(archivoPanel);

            var ficheroSeleccionado = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
            Tr(ficheroSeleccionado, TextBlock.TextProperty, "C43_FicheroSeleccionado");
            Resource(ficheroSeleccionado, TextBlock.ForegroundProperty, "TextoSecundarioBrush");
            archivoPanel.Children.Add(ficheroSeleccionado);

            var archivo = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
            archivo.Bind(TextBlock.TextProperty, new Binding("RutaFichero"));
            Resource(archivo, TextBlock.ForegroundProperty, "PrimarioBrush");
            archivoPanel.Children.Add(archivo);

            var sinFichero = new TextBlock { FontSize = 12, FontStyle = FontStyle.Italic };
            Tr(sinFichero, TextBlock.TextProperty, "C43_SinFichero");
            // A leading ! in the binding path negates the boolean, giving this note the opposite
            // visibility of archivoPanel without a converter.
            sinFichero.Bind(Visual.IsVisibleProperty, new Binding("!TieneFichero"));
            Resource(sinFichero, TextBlock.ForegroundProperty, "TextoSecundarioBrush");
            ficheroPanel.Children.Add(sinFichero);

            var instruccionesCard = Card(16);
            seleccionPanel.Children.Add(instruccionesCard);
            var instruccionesPanel = new StackPanel { Spacing = 6 };
            instruccionesCard.Child = instruccionesPanel;

            var instrucciones = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold };
            Tr(instrucciones, TextBlock.TextProperty, "C43_Instrucciones");
            instruccionesPanel.Children.Add(instrucciones);

            var instruccionesDetalle = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
            Tr(instruccionesDetalle, TextBlock.TextProperty, "C43_InstruccionesDetalle");
            Resource(instruccionesDetalle, TextBlock.ForegroundProperty, "TextoSecundarioBrush");
            instruccionesPanel.Children.Add(instruccionesDetalle);

            var btnAnalizar = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(24, 10),
                FontSize = 13
            };
            btnAnalizar.Classes.Add("primario");
            Tr(btnAnalizar, ContentControl.ContentProperty, "C43_Analizar");
            btnAnalizar.Bind(Button.CommandProperty, new Binding("AnalizarFicheroCommand"));
            // Enabled and visibility both follow TieneFichero, so the analyse command can only be
            // triggered once a file has been chosen.
            btnAnalizar.Bind(InputElement.IsEnabledProperty, new Binding("TieneFichero"));
            btnAnalizar.Bind(Visual.IsVisibleProperty, new Binding("TieneFichero"));
            seleccionPanel.Children.Add(btnAnalizar);

            var progresoAnalisis = new ProgressBar
            {
                IsIndeterminate = true,
                Height = 4,
                CornerRadius = new CornerRadius(2)
            };
            // The same Procesando flag drives the progress bars on the selection, mapping and
            // preview steps; only the one inside the visible step is ever seen.
            progresoAnalisis.Bind(Visual.IsVisibleProperty, new Binding("Procesando"));
            seleccionPanel.Children.Add(progresoAnalisis);

            // Account mapping
            var mapeoScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // Account mapping step, shown while EsPaso1 is true; it is laid out like the selection
            // step but wider.
            mapeoScroll.Bind(Visual.IsVisibleProperty, new Binding("EsPaso1"));
            grid.Children.Add(mapeoScroll);

            var mapeoPanel = new StackPanel { Margin = new Thickness(24), Spacing = 20, MaxWidth = 680 };
            mapeoScroll.Content = mapeoPanel;

            // The back button docks left and the title, added last, fills the rest of the row, so
            // the order of the two Add calls matters.
            var cabeceraMapeo = new DockPanel();
            mapeoPanel.Children.Add(cabeceraMapeo);

            var btnVolver = new Button
            {
                Content = "← Volver",
                Padding = new Thickness(10, 6),
                FontSize = 12
            };
            DockPanel.SetDock(btnVolver, Dock.Left);
            // Both this button and the preview step's arrow bind RetrocederCommand, so going back
            // from either step goes through the same command.
            btnVolver.Bind(Button.CommandProperty, new Binding("RetrocederCommand"));
            Resource(btnVolver, TemplatedControl.ForegroundProperty, "TextoSecundarioBrush");
            cabeceraMapeo.Children.Add(btnVolver);

            var tituloMapeo = new TextBlock
            {
                FontSize = 18,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };
            Tr(tituloMapeo, TextBlock.TextProperty, "C43_TituloMapeo");
            Resource(tituloMapeo, TextBlock.ForegroundProperty, "PrimarioBrush");
            cabeceraMapeo.Children.Add(tituloMapeo);

            var errorMapeo = ErrorBanner();
            errorMapeo.CornerRadius = new CornerRadius(4);
            mapeoPanel.Children.Add(errorMapeo);

            var cuentasCard = Card(16);
            mapeoPanel.Children.Add(cuentasCard);
            var cuentasPanel = new StackPanel { Spacing = 12 };
            cuentasCard.Child = cuentasPanel;

            var cuentasEncontradas = new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold };
            Tr(cuentasEncontradas, TextBlock.TextProperty, "C43_CuentasEncontradas");
            cuentasPanel.Children.Add(cuentasEncontradas);

            // Builds one row per item of Mapeos by calling CrearFilaCuenta; the template ignores
            // its arguments, so each row reaches its MapeoC43Item only through the DataContext the
            // ItemsControl assigns it.
            var mapeos = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<MapeoC43Item>((_, _) => CrearFilaCuenta())
            };
            mapeos.Bind(ItemsControl.ItemsSourceProperty, new Binding("Mapeos"));
            cuentasPanel.Children.Add(mapeos);

            var categoriaCard = Card(16);
            mapeoPanel.Children.Add(categoriaCard);
            var categoriaPanel = new StackPanel { Spacing = 8 };
            categoriaCard.Child = categoriaPanel;

            var categoriaDefecto = new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold };
            Tr(categoriaDefecto, TextBlock.TextProperty, "C43_CategoriaDefecto");
            categoriaPanel.Children.Add(categoriaDefecto);

            var categoriaHint = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
            Tr(categoriaHint, TextBlock.TextProperty, "C43_CategoriaDefectoHint");
            Resource(categoriaHint, TextBlock.ForegroundProperty, "TextoSecundarioBrush");
            categoriaPanel.Children.Add(categoriaHint);

            // DisplayMemberBinding shows each category by its Nombre property, while the selected
            // item passed to CategoriaSeleccionada is the whole object.
            var categorias = new ComboBox
            {
                DisplayMemberBinding = new Binding("Nombre"),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            categorias.Bind(ItemsControl.ItemsSourceProperty, new Binding("Categorias"));
            // SelectedItem is two-way by default, so picking a category writes CategoriaSeleccionada
            // back to the view model.
            categorias.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("CategoriaSeleccionada"));
            // Placeholder text is shown while no category is selected, i.e. when CategoriaSeleccionada
            // is null.
            Tr(categorias, ComboBox.PlaceholderTextProperty, "C43_SinCategoria");
            categoriaPanel.Children.Add(categorias);

            var duplicadosCard = Card(16);
            mapeoPanel.Children.Add(duplicadosCard);
            var omitirDuplicados = new CheckBox();
            Tr(omitirDuplicados, ContentControl.ContentProperty, "C43_OmitirDuplicados");
            // IsChecked on a toggle button binds two-way by default, so ticking the box writes
            // OmitirDuplicados back to the view model.
            omitirDuplicados.Bind(ToggleButton.IsCheckedProperty, new Binding("OmitirDuplicados"));
            duplicadosCard.Child = omitirDuplicados;

            var accionesMapeo = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            mapeoPanel.Children.Add(accionesMapeo);

            var btnVerPreview = new Button
            {
                Padding = new Thickness(24, 10),
                FontSize = 13
            };
            btnVerPreview.Classes.Add("primario");
            Tr(btnVerPreview, ContentControl.ContentProperty, "C43_VerPreview");
            // Moves on to the preview through IrAPreviewCommand; the progress bar beside it has a
            // fixed width of 120 so it keeps a size inside the horizontal stack.
            btnVerPreview.Bind(Button.CommandProperty, new Binding("IrAPreviewCommand"));
            accionesMapeo.Children.Add(btnVerPreview);

            var progresoPreview = new ProgressBar
            {
                IsIndeterminate = true,
                Width = 120,
                Height = 4,
                CornerRadius = new CornerRadius(2),
                VerticalAlignment = VerticalAlignment.Center
            };
            progresoPreview.Bind(Visual.IsVisibleProperty, new Binding("Procesando"));
            accionesMapeo.Children.Add(progresoPreview);

            // Movement preview
            var previewPanel = new DockPanel();
            // The preview step uses a DockPanel rather than a ScrollViewer, so the DataGrid, added
            // last, fills the remaining height and scrolls its own rows.
            previewPanel.Bind(Visual.IsVisibleProperty, new Binding("EsPaso2"));
            grid.Children.Add(previewPanel);

            var cabeceraPreview = new Border { Padding = new Thickness(16, 12) };
            // Docked to the top; the header, the bottom error banner and the grid must be added in
            // this order, because a DockPanel gives its last child whatever space is left.
            DockPanel.SetDock(cabeceraPreview, Dock.Top);
            Resource(cabeceraPreview, Border.BackgroundProperty, "PrimarioBrush");
            previewPanel.Children.Add(cabeceraPreview);

            var cabeceraDock = new DockPanel();
            cabeceraPreview.Child = cabeceraDock;

            // The colour has a zero alpha component, so the background is transparent and the
            // arrow sits directly on the PrimarioBrush header; its text colour comes from
            // PrimarioTextoBrush like the header titles.
            var btnAtras = new Button
            {
                Content = "←",
                Padding = new Thickness(10, 6),
                Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x00FFFFFF)),
                BorderThickness = new Thickness(0)
            };
            DockPanel.SetDock(btnAtras, Dock.Left);
            btnAtras.Bind(Button.CommandProperty, new Binding("RetrocederCommand"));
            Resource(btnAtras, TemplatedControl.ForegroundProperty, "PrimarioTextoBrush");
            cabeceraDock.Children.Add(btnAtras);

            var accionesPreview = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The actions dock right before the title panel is added, so the title, as the last
            // child, takes the middle space between the back arrow and the actions.
            DockPanel.SetDock(accionesPreview, Dock.Right);
            cabeceraDock.Children.Add(accionesPreview);

            var progresoImportar = new ProgressBar
            {
                IsIndeterminate = true,
                Width = 100,
                Height = 4
            };
            progresoImportar.Bind(Visual.IsVisibleProperty, new Binding("Procesando"));
            accionesPreview.Children.Add(progresoImportar);

            var btnImportar = new Button
            {
                Padding = new Thickness(20, 8),
                FontSize = 13
            };
            btnImportar.Classes.Add("primario");
            Tr(btnImportar, ContentControl.ContentProperty, "C43_Importar");
            btnImportar.Bind(Button.CommandProperty, new Binding("ImportarCommand"));
            // Import is disabled while Procesando is true, which prevents a second ImportarCommand
            // run while one is in progress; the progress bar beside it is visible for the same
            // period.
            btnImportar.Bind(InputElement.IsEnabledProperty, new Binding("!Procesando"));
            accionesPreview.Children.Add(btnImportar);

            var tituloPreviewPanel = new StackPanel
            {
                Margin = new Thickness(12, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2
            };
            cabeceraDock.Children.Add(tituloPreviewPanel);

            var tituloPreview = new TextBlock { FontSize = 16, FontWeight = FontWeight.Bold };
            Tr(tituloPreview, TextBlock.TextProperty, "C43_TituloPreview");
            Resource(tituloPreview, TextBlock.ForegroundProperty, "PrimarioTextoBrush");
            tituloPreviewPanel.Children.Add(tituloPreview);

            // ResumenPreview is shown as text directly under the title, slightly faded by the 0.8
            // opacity.
            var resumenPreview = new TextBlock { FontSize = 12, Opacity = 0.8 };
            resumenPreview.Bind(TextBlock.TextProperty, new Binding("ResumenPreview"));
            Resource(resumenPreview, TextBlock.ForegroundProperty, "PrimarioTextoBrush");
            tituloPreviewPanel.Children.Add(resumenPreview);

            var errorPreview = ErrorBanner();
            // Docked to the bottom, so when MensajeError is set the banner appears below the grid
            // and shrinks the grid's height rather than covering rows.
            DockPanel.SetDock(errorPreview, Dock.Bottom);
            previewPanel.Children.Add(errorPreview);

            // The grid as a whole allows editing, but every text and template column below is
            // read-only, leaving the Incluir checkbox as the only cell a user can change.
            // AutoGenerateColumns is off, so only the columns added here are shown, whatever other
            // properties the rows have.
            var movimientos = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserReorderColumns = true,
                CanUserResizeColumns = true,
                CanUserSortColumns = true,
                IsReadOnly = false,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                Margin = new Thickness(0)
            };
            movimientos.Bind(DataGrid.ItemsSourceProperty, new Binding("MovimientosPreview"));
            previewPanel.Children.Add(movimientos);

            // The first column and the only editable one; it binds each row's Incluir value
            // through a checkbox 60 pixels wide.
            var colIncluir = new DataGridCheckBoxColumn
            {
                Binding = new Binding("Incluir"),
                Width = new DataGridLength(60),
                IsReadOnly = false
            };
            Tr(colIncluir, DataGridColumn.HeaderProperty, "C43_Incluir");
            movimientos.Columns.Add(colIncluir);

            // Shared factory for the read-only text columns: binds the cell to path, applies the
            // width and localizes the header from headerKey through Tr.
            DataGridTextColumn TextColumn(string path, string headerKey, DataGridLength width)
            {
                var column = new DataGridTextColumn
                {
                    Binding = new Binding(path),
                    Width = width,
                    IsReadOnly = true
                };
                Tr(column, DataGridColumn.HeaderProperty, headerKey);
                return column;
            }

            // The Fecha and Tipo columns bind the FechaTexto and TipoTexto properties rather than
            // raw values; Importe is bound directly with no converter.
            movimientos.Columns.Add(TextColumn("FechaTexto", "Mov_Fecha", new DataGridLength(100)));
            movimientos.Columns.Add(TextColumn("TipoTexto", "Mov_Tipo", new DataGridLength(90)));
            movimientos.Columns.Add(TextColumn("Importe", "Mov_Importe", new DataGridLength(110)));
            // The star width gives Descripcion whatever the fixed columns leave: they take 100,
            // 90, 110 and 150 plus 60 for Incluir and 90 for Duplicado, 600 in total, so a grid
            // 1000 pixels wide leaves roughly 400 for descriptions.
            movimientos.Columns.Add(TextColumn("Descripcion", "Mov_Descripcion", new DataGridLength(1, DataGridLengthUnitType.Star)));
            movimientos.Columns.Add(TextColumn("NombreCuenta", "Mov_Cuenta", new DataGridLength(150)));

            // Cells come from CrearMarcaDuplicado for each row; as with the mapping rows, the
            // template ignores its arguments and the cell reaches its MovimientoC43Item through
            // its DataContext.
            var colDuplicado = new DataGridTemplateColumn
            {
                Width = new DataGridLength(90),
                IsReadOnly = true,
                CellTemplate = new FuncDataTemplate<MovimientoC43Item>((_, _) => CrearMarcaDuplicado())
            };
            Tr(colDuplicado, DataGridColumn.HeaderProperty, "C43_Duplicado");
            movimientos.Columns.Add(colDuplicado);

            // Import result
            var resultadoScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // Import result step, shown while EsPaso3 is true; it reuses Titulo for a second,
            // separate heading.
            resultadoScroll.Bind(Visual.IsVisibleProperty, new Binding("EsPaso3"));
            grid.Children.Add(resultadoScroll);

            var resultadoPanel = new StackPanel { Margin = new Thickness(24), Spacing = 20, MaxWidth = 560 };
            resultadoScroll.Content = resultadoPanel;

            resultadoPanel.Children.Add(Titulo());

            var exitoCard = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(16) };
            Resource(exitoCard, Border.BackgroundProperty, "ColorExitoBrush");
            // The success and error cards are bound to ResultadoExitoso and its negation, so
            // exactly one is visible; both display the same TextoResultado text under different
            // titles and backgrounds.
            exitoCard.Bind(Visual.IsVisibleProperty, new Binding("ResultadoExitoso"));
            resultadoPanel.Children.Add(exitoCard);

            var exitoPanel = new StackPanel { Spacing = 6 };
            exitoCard.Child = exitoPanel;

            var exitoTitulo = new TextBlock { FontSize = 14, FontWeight = FontWeight.Bold, Foreground = blanco };
            Tr(exitoTitulo, TextBlock.TextProperty, "C43_ExitoTitulo");
            exitoPanel.Children.Add(exitoTitulo);

            var resumenExito = new TextBlock { FontSize = 13, Foreground = blanco, TextWrapping = TextWrapping.Wrap };
            resumenExito.Bind(TextBlock.TextProperty, new Binding("TextoResultado"));
            exitoPanel.Children.Add(resumenExito);

            var errorCard = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(16) };
            Resource(errorCard, Border.BackgroundProperty, "ColorErrorBrush");
            errorCard.Bind(Visual.IsVisibleProperty, new Binding("!ResultadoExitoso"));
            resultadoPanel.Children.Add(errorCard);

            var errorPanel = new StackPanel { Spacing = 6 };
            errorCard.Child = errorPanel;

            var errorTitulo = new TextBlock { FontSize = 14, FontWeight = FontWeight.Bold, Foreground = blanco };
            Tr(errorTitulo, TextBlock.TextProperty, "C43_ErrorTitulo");
            errorPanel.Children.Add(errorTitulo);

            var resumenError = new TextBlock { FontSize = 13, Foreground = blanco, TextWrapping = TextWrapping.Wrap };
            resumenError.Bind(TextBlock.TextProperty, new Binding("TextoResultado"));
            errorPanel.Children.Add(resumenError);

            var errorDetalle = new TextBlock
            {
                FontSize = 12,
                Foreground = blanco,
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.85
            };
            errorDetalle.Bind(TextBlock.TextProperty, new Binding("MensajeError"));
            // The detail line hides when MensajeError is null or empty, so a failure without a
            // message shows only the title and TextoResultado.
            errorDetalle.Bind(Visual.IsVisibleProperty, new Binding("MensajeError") { Converter = StringConverters.IsNotNullOrEmpty });
            errorPanel.Children.Add(errorDetalle);

            var btnNuevoFichero = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(24, 10),
                FontSize = 13
            };
            btnNuevoFichero.Classes.Add("primario");
            Tr(btnNuevoFichero, ContentControl.ContentProperty, "C43_NuevoFichero");
            // NuevoFicheroCommand is the only action on the result step; there is no back button
            // here.
            btnNuevoFichero.Bind(Button.CommandProperty, new Binding("NuevoFicheroCommand"));
            resultadoPanel.Children.Add(btnNuevoFichero);

            // Attaching the scope to the view is what makes the registered button visible to
            // FindControl in InitializeComponent; Complete then marks the scope as finished, after
            // which it takes no further registrations.
            NameScope.SetNameScope(view, nameScope);
            nameScope.Complete();
        }
    }
}
