/*
 * Shows the warranties of one Ambito as coloured cards in a left-hand list and edits the selected
 * one, or a new one, in a two-tab detail panel on the right. On Load every caption is translated
 * through T, the filter and type combos are filled, and GarantiaService supplies the records that
 * become cards. Clicking a card stores the record in _garantiaSeleccionada and copies it into the
 * controls, while the New button clears the controls and sets _modoNuevo instead. Save validates
 * the controls, builds a Garantia from them, and sends it to Crear or Editar according to that
 * flag. It then reloads the list and reselects the stored record, while Delete calls Desactivar
 * and returns to the empty panel.
 */
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager;

public class FormGarantias : FormBase
{
    // ==================== CAMPOS ====================

    private readonly Usuario _usuario;
    /// <summary>
    /// Supplies IdAmbito for loading the list and IdTenant and IdAmbito for every record that is
    /// saved.
    /// </summary>
    private readonly Ambito _ambito;
    /// <summary>
    /// Record currently shown in the detail panel; it is null while the empty panel is shown or a
    /// new record is being typed, and Cancel and Delete read it.
    /// </summary>
    private Garantia? _garantiaSeleccionada;
    /// <summary>
    /// Decides whether Save calls Crear or Editar and whether Cancel goes back to the empty panel
    /// or reloads the stored record; SeleccionarGarantia resets it to false.
    /// </summary>
    private bool _modoNuevo = false;

    /// <summary>
    /// Disposed in Dispose together with the form.
    /// </summary>
    private System.ComponentModel.IContainer? components = null;
    private Panel pnlCabecera;
    private Label lblTitulo;
    private Button btnNueva;
    private ComboBox cmbFiltro;
    private Panel pnlContenido;
    private Panel pnlIzquierdo;
    private Panel pnlLista;
    private Panel pnlDerecho;
    private Panel pnlSinSeleccion;
    private Label lblSinSeleccion;
    private Panel pnlDetalle;
    private TabControl tabControl;
    private TabPage tabProducto;
    private TabPage tabGarantia;
    private Label lblNombreLabel;
    private TextBox txtNombre;
    private Label lblDescLabel;
    private TextBox txtDescripcion;
    private Label lblMarcaLabel;
    private TextBox txtMarca;
    private Label lblModeloLabel;
    private TextBox txtModelo;
    private Label lblSerieLabel;
    private TextBox txtSerie;
    private Label lblTipoLabel;
    private ComboBox cmbTipo;
    private Label lblPrecioLabel;
    private TextBox txtPrecio;
    private Label lblFechaCompraLabel;
    private DateTimePicker dtpFechaCompra;
    private Label lblFinGarantiaLabel;
    private DateTimePicker dtpFinGarantia;
    private CheckBox chkExtendida;
    private Label lblFinExtendidaLabel;
    private DateTimePicker dtpFinExtendida;
    private Label lblTiendaLabel;
    private TextBox txtTienda;
    private Label lblProveedorLabel;
    private TextBox txtProveedor;
    private Label lblTelefonoLabel;
    private TextBox txtTelefono;
    private Label lblEmailLabel;
    private TextBox txtEmail;
    private Label lblWebLabel;
    private TextBox txtWeb;
    private Label lblContratoLabel;
    private TextBox txtContrato;
    private Panel pnlBotones;
    private Button btnGuardar;
    private Button btnCancelar;
    private Button btnEliminar;

    // ==================== CONSTRUCTOR ====================

    public FormGarantias(Usuario usuario, Ambito ambito)
    {
        _usuario = usuario;
        _ambito = ambito;
        InitializeComponent();
        // Captions and data are set in Load rather than here, so they run once the form is shown.
        this.Load += FormGarantias_Load;
    }

    // ==================== CARGA ====================

    private void FormGarantias_Load(object? sender, EventArgs e)
    {
        this.Text = T("Gar_Titulo");
        lblTitulo.Text = T("Gar_Titulo");
        btnNueva.Text = T("Gar_Nueva");
        tabProducto.Text = T("Gar_TabProducto");
        tabGarantia.Text = T("Gar_TabGarantia");

        // Etiquetas del panel de detalle
        lblNombreLabel.Text = T("Gar_Nombre") + ":";
        lblDescLabel.Text = T("Gar_Descripcion") + ":";
        lblMarcaLabel.Text = T("Gar_Marca") + ":";
        lblModeloLabel.Text = T("Gar_Modelo") + ":";
        lblSerieLabel.Text = T("Gar_NumeroSerie") + ":";
        lblTipoLabel.Text = T("Gar_Tipo") + ":";
        lblPrecioLabel.Text = T("Gar_PrecioCompra") + ":";
        lblFechaCompraLabel.Text = T("Gar_FechaCompra") + ":";
        lblFinGarantiaLabel.Text = T("Gar_FechaFinGarantia") + ":";
        chkExtendida.Text = T("Gar_TieneExtendida");
        lblFinExtendidaLabel.Text = T("Gar_FechaFinExtendida") + ":";
        lblTiendaLabel.Text = T("Gar_Tienda") + ":";
        lblProveedorLabel.Text = T("Gar_Proveedor") + ":";
        lblTelefonoLabel.Text = T("Gar_Telefono") + ":";
        lblEmailLabel.Text = T("Gar_Email") + ":";
        lblWebLabel.Text = T("Gar_Web") + ":";
        lblContratoLabel.Text = T("Gar_NumeroContrato") + ":";
        btnGuardar.Text = T("App_Guardar");
        btnCancelar.Text = T("App_Cancelar");
        btnEliminar.Text = T("App_Eliminar");

        // Combo filtro
        cmbFiltro.Items.Clear();
        // The order of these four items must match the indexes tested in CargarGarantias: 0 all, 1
        // in force, 2 ending soon, 3 expired.
        cmbFiltro.Items.Add(T("Gar_FiltroTodas"));
        cmbFiltro.Items.Add(T("Gar_FiltroVigentes"));
        cmbFiltro.Items.Add(T("Gar_FiltroProximas"));
        cmbFiltro.Items.Add(T("Gar_FiltroCaducadas"));
        // SelectedIndexChanged is already wired in InitializeComponent, so this assignment already
        // runs CargarGarantias and MostrarPanelVacio once, before cmbTipo has items.
        cmbFiltro.SelectedIndex = 0;

        // Combo tipo
        cmbTipo.Items.Clear();
        // Item i sits at index i - 1, so MostrarDetalle subtracts one from Tipo and
        // ConstruirGarantia adds one back; type 3, for example, is index 2.
        for (int i = 1; i <= 10; i++)
            cmbTipo.Items.Add(T($"Gar_Tipo{i}"));

        // Rebuilds the cards again now that both combos are filled, then hides the detail panel.
        CargarGarantias();
        MostrarPanelVacio();
    }

    // ==================== CARGA DE GARANTÍAS ====================

    private void CargarGarantias()
    {
        // All records of the Ambito are fetched, and the filter is applied in memory on every
        // reload.
        List<Garantia> todas = GarantiaService.ObtenerTodas(_ambito.IdAmbito);

        // Filtrar
        List<Garantia> filtradas = cmbFiltro.SelectedIndex switch
        {
            1 => todas.FindAll(g => g.EstaEnGarantia && !g.GarantiaProximaVencer),
            2 => todas.FindAll(g => g.GarantiaProximaVencer),
            3 => todas.FindAll(g => !g.EstaEnGarantia),
            _ => todas
        };

        // Old cards are removed before either branch, so an empty result leaves only the message
        // label.
        pnlLista.Controls.Clear();

        if (filtradas.Count == 0)
        {
            Label lblVacia = new()
            {
                Text = T("Gar_SinGarantias"),
                Font = FuentePequena,
                ForeColor = ColorGrisTexto,
                AutoSize = false,
                Size = new Size(pnlLista.Width - 16, 60),
                Location = new Point(8, 16),
                TextAlign = ContentAlignment.MiddleCenter
            };
            pnlLista.Controls.Add(lblVacia);
            return;
        }

        // Cards are stacked by hand: each is 96 high with a 6-pixel gap, so they start at y = 4,
        // 106, 208 and so on.
        int y = 4;
        foreach (Garantia g in filtradas)
        {
            Panel tarjeta = CrearTarjeta(g);
            tarjeta.Location = new Point(4, y);
            pnlLista.Controls.Add(tarjeta);
            y += tarjeta.Height + 6;
        }
    }

    // ==================== TARJETA ====================

    private Panel CrearTarjeta(Garantia g)
    {
        // One colour drives the left bar, the progress fill, the status text and the day count, so
        // they always agree.
        Color colorEstado = ObtenerColorEstado(g);

        // Tag holds the record so that ResaltarTarjeta can find which card belongs to which
        // IdGarantia.
        Panel tarjeta = new()
        {
            Size = new Size(pnlLista.Width - 20, 96),
            BackColor = ColorBlanco,
            Cursor = Cursors.Hand,
            Tag = g
        };

        // Borde izquierdo de color
        Panel barraEstado = new()
        {
            Dock = DockStyle.Left,
            Width = 6,
            BackColor = colorEstado
        };

        // Icono y nombre
        Label lblIcono = new()
        {
            Text = ObtenerIconoTipo(g.Tipo),
            Font = new Font("Segoe UI Emoji", 18F),
            Size = new Size(40, 40),
            Location = new Point(14, 10),
            TextAlign = ContentAlignment.MiddleCenter
        };

        // The text columns are tarjeta.Width - 180 wide, starting at x 60, which leaves the
        // right-hand 120 pixels for the status, end date and days labels.
        Label lblNombre = new()
        {
            Text = g.Nombre,
            Font = FuenteSubtitulo,
            ForeColor = ColorVerdeOscuro,
            AutoSize = false,
            Size = new Size(tarjeta.Width - 180, 20),
            Location = new Point(60, 8),
            TextAlign = ContentAlignment.MiddleLeft
        };

        Label lblMarca = new()
        {
            Text = $"{g.Marca} {g.Modelo}".Trim(),
            Font = FuentePequena,
            ForeColor = ColorGrisTexto,
            AutoSize = false,
            Size = new Size(tarjeta.Width - 180, 16),
            Location = new Point(60, 28),
            TextAlign = ContentAlignment.MiddleLeft
        };

        Label lblTienda = new()
        {
            Text = g.Tienda ?? string.Empty,
            Font = FuentePequena,
            ForeColor = ColorGrisTexto,
            AutoSize = false,
            Size = new Size(tarjeta.Width - 180, 16),
            Location = new Point(60, 44),
            TextAlign = ContentAlignment.MiddleLeft
        };

        // Barra de progreso garantía
        Panel barraProgreso = new()
        {
            Location = new Point(60, 64),
            Size = new Size(tarjeta.Width - 180, 8),
            BackColor = ColorGrisClaro
        };

        // The bar shows the share of the warranty still left, clamped to 0..100; with 365 total
        // days and 73 elapsed it is 100 - 20 = 80 percent, and a zero or negative span gives 0.
        int totalDias = (g.FechaFinGarantiaEfectiva - g.FechaCompra).Days;
        int diasTranscurridos = (DateTime.Today - g.FechaCompra).Days;
        int porcentaje = totalDias > 0
            ? Math.Max(0, Math.Min(100, 100 - (int)(diasTranscurridos * 100.0 / totalDias)))
            : 0;

        // Fill width is proportional to the percentage, e.g. a 200-pixel bar at 80 percent gets
        // 160 pixels.
        Panel barraVerde = new()
        {
            Location = new Point(0, 0),
            Size = new Size(barraProgreso.Width * porcentaje / 100, 8),
            BackColor = colorEstado
        };
        barraProgreso.Controls.Add(barraVerde);

        // Estado y días
        Label lblEstado = new()
        {
            Text = ObtenerTextoEstado(g),
            Font = new Font(FuentePequena.FontFamily, FuentePequena.Size, FontStyle.Bold),
            ForeColor = colorEstado,
            AutoSize = false,
            Size = new Size(110, 20),
            Location = new Point(tarjeta.Width - 120, 8),
            TextAlign = ContentAlignment.MiddleRight
        };

        Label lblFechaFin = new()
        {
            Text = g.FechaFinGarantiaEfectiva.ToString("dd/MM/yyyy"),
            Font = FuentePequena,
            ForeColor = ColorGrisTexto,
            AutoSize = false,
            Size = new Size(110, 16),
            Location = new Point(tarjeta.Width - 120, 28),
            TextAlign = ContentAlignment.MiddleRight
        };

        // Remaining days are shown only while the warranty is in force; expired cards leave this
        // label blank.
        Label lblDias = new()
        {
            Text = g.EstaEnGarantia
                ? $"{g.DiasRestantesGarantia} {T("Gar_DiasRestantes")}"
                : string.Empty,
            Font = FuentePequena,
            ForeColor = colorEstado,
            AutoSize = false,
            Size = new Size(110, 16),
            Location = new Point(tarjeta.Width - 120, 44),
            TextAlign = ContentAlignment.MiddleRight
        };

        tarjeta.Controls.AddRange(new Control[]
        {
            barraEstado, lblIcono, lblNombre, lblMarca, lblTienda,
            barraProgreso, lblEstado, lblFechaFin, lblDias
        });

        // Click en tarjeta y todos sus hijos
        EventHandler clickTarjeta = (_, _) => SeleccionarGarantia(g);
        // Child labels and panels receive their own clicks, so the same handler is attached to
        // each direct child as well as the card.
        tarjeta.Click += clickTarjeta;
        foreach (Control c in tarjeta.Controls)
            c.Click += clickTarjeta;

        return tarjeta;
    }

    // ==================== SELECCIÓN Y DETALLE ====================

    private void SeleccionarGarantia(Garantia g)
    {
        // Choosing a card always leaves new mode, so a following Save edits this record.
        _garantiaSeleccionada = g;
        _modoNuevo = false;
        MostrarDetalle(g);
        // Only the card with the matching id gets the tinted background; every other card is reset
        // to white.
        ResaltarTarjeta(g.IdGarantia);
    }

    private void MostrarDetalle(Garantia g)
    {
        pnlSinSeleccion.Visible = false;
        pnlDetalle.Visible = true;

        txtNombre.Text = g.Nombre;
        txtDescripcion.Text = g.Descripcion ?? string.Empty;
        txtMarca.Text = g.Marca ?? string.Empty;
        txtModelo.Text = g.Modelo ?? string.Empty;
        txtSerie.Text = g.NumeroSerie ?? string.Empty;
        // Tipo must lie between 1 and 10 to map onto one of the ten combo items.
        cmbTipo.SelectedIndex = g.Tipo - 1;
        txtPrecio.Text = g.PrecioCompra.HasValue ? g.PrecioCompra.Value.ToString("F2") : string.Empty;
        dtpFechaCompra.Value = g.FechaCompra;
        dtpFinGarantia.Value = g.FechaFinGarantia;

        bool tieneExtendida = g.FechaFinGarantiaExtendida.HasValue;
        chkExtendida.Checked = tieneExtendida;
        dtpFinExtendida.Enabled = tieneExtendida;
        lblFinExtendidaLabel.Enabled = tieneExtendida;
        // Without an extended date the picker still gets a value, one year after the normal end,
        // so ticking the box starts from a plausible date.
        dtpFinExtendida.Value = tieneExtendida
            ? g.FechaFinGarantiaExtendida!.Value
            : g.FechaFinGarantia.AddYears(1);

        txtTienda.Text = g.Tienda ?? string.Empty;
        txtProveedor.Text = g.Proveedor ?? string.Empty;
        txtTelefono.Text = g.Telefono ?? string.Empty;
        txtEmail.Text = g.Email ?? string.Empty;
        txtWeb.Text = g.Web ?? string.Empty;
        txtContrato.Text = g.NumeroContrato ?? string.Empty;

        // Delete is shown only for an existing record; btnNueva_Click hides it again.
        btnEliminar.Visible = true;
        btnGuardar.Visible = true;
    }

    private void MostrarPanelVacio()
    {
        pnlSinSeleccion.Visible = true;
        pnlDetalle.Visible = false;
        // Clearing the selection here means Cancel and Delete do nothing until another card is
        // chosen.
        _garantiaSeleccionada = null;
    }

    private void ResaltarTarjeta(int idGarantia)
    {
        foreach (Control c in pnlLista.Controls)
        {
            if (c is Panel tarjeta)
            {
                Garantia? g = tarjeta.Tag as Garantia;
                if (g != null)
                {
                    // Cards without a Garantia in Tag, such as the empty-list label, are skipped
                    // by the type and null checks.
                    tarjeta.BackColor = (g.IdGarantia == idGarantia)
                        ? Color.FromArgb(240, 248, 240)
                        : ColorBlanco;
                }
            }
        }
    }

    // ==================== NUEVA ====================

    private void btnNueva_Click(object? sender, EventArgs e)
    {
        // The selection is dropped so that ConstruirGarantia uses id 0 and Cancel returns to the
        // empty panel.
        _modoNuevo = true;
        _garantiaSeleccionada = null;

        txtNombre.Text = string.Empty;
        txtDescripcion.Text = string.Empty;
        txtMarca.Text = string.Empty;
        txtModelo.Text = string.Empty;
        txtSerie.Text = string.Empty;
        // Defaults to the first type, i.e. Tipo 1.
        cmbTipo.SelectedIndex = 0;
        txtPrecio.Text = string.Empty;
        dtpFechaCompra.Value = DateTime.Today;
        // The defaults already satisfy ValidarFormulario: the end is one year after purchase, and
        // the extended end is a further year later.
        dtpFinGarantia.Value = DateTime.Today.AddYears(1);
        chkExtendida.Checked = false;
        dtpFinExtendida.Value = DateTime.Today.AddYears(2);
        dtpFinExtendida.Enabled = false;
        lblFinExtendidaLabel.Enabled = false;
        txtTienda.Text = string.Empty;
        txtProveedor.Text = string.Empty;
        txtTelefono.Text = string.Empty;
        txtEmail.Text = string.Empty;
        txtWeb.Text = string.Empty;
        txtContrato.Text = string.Empty;

        btnEliminar.Visible = false;
        btnGuardar.Visible = true;
        pnlSinSeleccion.Visible = false;
        pnlDetalle.Visible = true;
        // The first tab holds the required name field, so focus can land on it.
        tabControl.SelectedIndex = 0;
        txtNombre.Focus();
    }

    // ==================== CHKEXTENDIDA ====================

    private void chkExtendida_CheckedChanged(object? sender, EventArgs e)
    {
        // The picker and its label follow the box; the date is saved only when it is ticked.
        dtpFinExtendida.Enabled = chkExtendida.Checked;
        lblFinExtendidaLabel.Enabled = chkExtendida.Checked;
    }

    // ==================== FILTRO ====================

    private void cmbFiltro_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // A filter change rebuilds the list and discards any selection or unsaved new record.
        CargarGarantias();
        MostrarPanelVacio();
    }

    // ==================== GUARDAR ====================

    private void btnGuardar_Click(object? sender, EventArgs e)
    {
        // Validation can switch tabs and move focus to the offending field before returning.
        if (!ValidarFormulario()) return;

        Garantia g = ConstruirGarantia();

        // The flag is read before saving, because SeleccionarGarantia later clears it.
        ResultadoOperacion resultado = _modoNuevo
            ? GarantiaService.Crear(g)
            : GarantiaService.Editar(g);

        if (!resultado.Exitoso)
        {
            MostrarError(resultado.Mensaje, T("App_Error"));
            return;
        }

        MostrarExito(T("Gar_ExitoGuardada"), T("App_Exito"));
        // Reloading rebuilds every card, so the selection highlight has to be reapplied by
        // SeleccionarGarantia below.
        CargarGarantias();

        // A new record has no id on the client, so the id returned in IdGenerado is used; edits
        // reuse the id already held.
        Garantia? refrescada = GarantiaService.ObtenerPorId(_modoNuevo ? resultado.IdGenerado : g.IdGarantia);
        if (refrescada != null)
            SeleccionarGarantia(refrescada);
    }

    // ==================== CANCELAR ====================

    private void btnCancelar_Click(object? sender, EventArgs e)
    {
        // Cancel discards typed changes by refilling the controls from the stored record, which
        // was not modified.
        if (_modoNuevo)
            MostrarPanelVacio();
        else if (_garantiaSeleccionada != null)
            MostrarDetalle(_garantiaSeleccionada);
    }

    // ==================== ELIMINAR ====================

    private void btnEliminar_Click(object? sender, EventArgs e)
    {
        // Nothing is selected in new mode or on the empty panel, so the click is ignored.
        if (_garantiaSeleccionada == null) return;

        if (!PedirConfirmacion(T("Gar_ConfirmarEliminar"), T("App_Eliminar")))
            return;

        // Only the id is sent; any unsaved edits in the controls play no part.
        ResultadoOperacion resultado = GarantiaService.Desactivar(_garantiaSeleccionada.IdGarantia);

        if (!resultado.Exitoso)
        {
            MostrarError(resultado.Mensaje, T("App_Error"));
            return;
        }

        MostrarExito(T("Gar_ExitoEliminada"), T("App_Exito"));
        CargarGarantias();
        // After a successful removal the list no longer has a selection, so the empty panel is
        // shown.
        MostrarPanelVacio();
    }

    // ==================== VALIDACIÓN ====================

    private bool ValidarFormulario()
    {
        // Name is the only required text; every other text field may be blank and is saved as
        // null.
        if (string.IsNullOrWhiteSpace(txtNombre.Text))
        {
            MostrarError(T("Err_CampoObligatorio") + ": " + T("Gar_Nombre"), T("App_Error"));
            tabControl.SelectedIndex = 0;
            txtNombre.Focus();
            return false;
        }

        // Un precio escrito que no se lee no se guarda como 0
        if (txtPrecio.Text.Trim().Length > 0 &&
            !decimal.TryParse(txtPrecio.Text.Replace(",", "."),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out _))
        {
            // Reached when the price is not blank and fails to parse after commas become dots;
            // "12,50", for example, is read as 12.50, while "12 euros" ends up here.
            MostrarError(T("Err_ImporteInvalido") + ": " + T("Gar_PrecioCompra"), T("App_Error"));
            tabControl.SelectedIndex = 0;
            txtPrecio.Focus();
            return false;
        }

        // Equal dates are rejected as well; the end must be strictly later than the purchase date.
        if (dtpFinGarantia.Value <= dtpFechaCompra.Value)
        {
            MostrarError("La fecha de fin de garantía debe ser posterior a la fecha de compra.", T("App_Error"));
            tabControl.SelectedIndex = 1;
            return false;
        }

        // The extended date is compared only when the box is ticked, and it must be strictly after
        // the normal end.
        if (chkExtendida.Checked && dtpFinExtendida.Value <= dtpFinGarantia.Value)
        {
            MostrarError("La garantía extendida debe terminar después de la garantía normal.", T("App_Error"));
            tabControl.SelectedIndex = 1;
            return false;
        }

        return true;
    }

    // ==================== CONSTRUCCIÓN ====================

    private Garantia ConstruirGarantia()
    {
        // If parsing fails, precio stays 0, but ValidarFormulario has already rejected any
        // unreadable non-blank price, so 0 is never stored from bad text.
        decimal.TryParse(txtPrecio.Text.Replace(",", "."),
            System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out decimal precio);

        // Blank or whitespace-only fields become null and others are trimmed; dates lose their
        // time part through .Date, and the id is 0 in new mode.
        return new Garantia
        {
            IdGarantia = _modoNuevo ? 0 : _garantiaSeleccionada!.IdGarantia,
            IdTenant = _ambito.IdTenant,
            IdAmbito = _ambito.IdAmbito,
            IdUsuario = _usuario.IdUsuario,
            Nombre = txtNombre.Text.Trim(),
            Descripcion = string.IsNullOrWhiteSpace(txtDescripcion.Text) ? null : txtDescripcion.Text.Trim(),
            Marca = string.IsNullOrWhiteSpace(txtMarca.Text) ? null : txtMarca.Text.Trim(),
            Modelo = string.IsNullOrWhiteSpace(txtModelo.Text) ? null : txtModelo.Text.Trim(),
            NumeroSerie = string.IsNullOrWhiteSpace(txtSerie.Text) ? null : txtSerie.Text.Trim(),
            Tipo = cmbTipo.SelectedIndex + 1,
            PrecioCompra = txtPrecio.Text.Trim().Length > 0 ? precio : null,
            FechaCompra = dtpFechaCompra.Value.Date,
            FechaFinGarantia = dtpFinGarantia.Value.Date,
            FechaFinGarantiaExtendida = chkExtendida.Checked ? dtpFinExtendida.Value.Date : null,
            Tienda = string.IsNullOrWhiteSpace(txtTienda.Text) ? null : txtTienda.Text.Trim(),
            Proveedor = string.IsNullOrWhiteSpace(txtProveedor.Text) ? null : txtProveedor.Text.Trim(),
            Telefono = string.IsNullOrWhiteSpace(txtTelefono.Text) ? null : txtTelefono.Text.Trim(),
            Email = string.IsNullOrWhiteSpace(txtEmail.Text) ? null : txtEmail.Text.Trim(),
            Web = string.IsNullOrWhiteSpace(txtWeb.Text) ? null : txtWeb.Text.Trim(),
            NumeroContrato = string.IsNullOrWhiteSpace(txtContrato.Text) ? null : txtContrato.Text.Trim()
        };
    }

    // ==================== HELPERS ====================

    private Color ObtenerColorEstado(Garantia g)
    {
        // The checks run in order, so a record ending in 10 days is red even if it is also under
        // extended warranty, and one ending in 40 days is orange.
        if (!g.EstaEnGarantia) return ColorGrisTexto;
        // The 15-day test must come before the 60-day test, or red would never be reached.
        if (g.VenceEn(15)) return ColorRojoAlerta;
        if (g.VenceEn(60)) return ColorNaranjaAviso;
        // Blue marks records whose extended warranty is in force and not ending within 60 days.
        if (g.GarantiaExtendidaVigente) return Color.FromArgb(33, 150, 243);
        return ColorVerdePrincipal;
    }

    private string ObtenerTextoEstado(Garantia g)
    {
        // Follows the same order as ObtenerColorEstado so that text and colour match; both
        // soon-ending cases share one caption and differ only in the leading symbol.
        if (!g.EstaEnGarantia) return "✗ " + T("Gar_EstadoCaducada");
        if (g.VenceEn(15)) return "⚠ " + T("Gar_EstadoProxima");
        if (g.VenceEn(60)) return "⚡ " + T("Gar_EstadoProxima");
        if (g.GarantiaExtendidaVigente) return "★ " + T("Gar_EstadoExtendida");
        return "✓ " + T("Gar_EstadoVigente");
    }

    /// <summary>
    /// Types 1 to 9 each have their own icon, while 10 and any other value fall back to the box
    /// icon.
    /// </summary>
    private string ObtenerIconoTipo(int tipo) => tipo switch
    {
        1 => "🍳",
        2 => "📺",
        3 => "💻",
        4 => "📱",
        5 => "🚗",
        6 => "🔧",
        7 => "🪑",
        8 => "👕",
        9 => "🧸",
        _ => "📦"
    };

    // ==================== DISPOSE ====================

    protected override void Dispose(bool disposing)
    {
        // The container is disposed only on an explicit Dispose, not from a finalizer.
        if (disposing && components != null)
            components.Dispose();
        // The base form then disposes the child controls and their handles.
        base.Dispose(disposing);
    }

    // ==================== INITIALIZECOMPONENT ====================

    private void InitializeComponent()
    {
        pnlCabecera = new Panel();
        lblTitulo = new Label();
        btnNueva = new Button();
        cmbFiltro = new ComboBox();

        pnlContenido = new Panel();
        pnlIzquierdo = new Panel();
        pnlLista = new Panel();
        pnlDerecho = new Panel();

        pnlSinSeleccion = new Panel();
        lblSinSeleccion = new Label();

        pnlDetalle = new Panel();
        tabControl = new TabControl();

        // ===== TAB PRODUCTO =====
        tabProducto = new TabPage();
        lblNombreLabel = new Label();
        txtNombre = new TextBox();
        lblDescLabel = new Label();
        txtDescripcion = new TextBox();
        lblMarcaLabel = new Label();
        txtMarca = new TextBox();
        lblModeloLabel = new Label();
        txtModelo = new TextBox();
        lblSerieLabel = new Label();
        txtSerie = new TextBox();
        lblTipoLabel = new Label();
        cmbTipo = new ComboBox();
        lblPrecioLabel = new Label();
        txtPrecio = new TextBox();
        lblFechaCompraLabel = new Label();
        dtpFechaCompra = new DateTimePicker();

        // ===== TAB GARANTÍA =====
        tabGarantia = new TabPage();
        lblFinGarantiaLabel = new Label();
        dtpFinGarantia = new DateTimePicker();
        chkExtendida = new CheckBox();
        lblFinExtendidaLabel = new Label();
        dtpFinExtendida = new DateTimePicker();
        lblTiendaLabel = new Label();
        txtTienda = new TextBox();
        lblProveedorLabel = new Label();
        txtProveedor = new TextBox();
        lblTelefonoLabel = new Label();
        txtTelefono = new TextBox();
        lblEmailLabel = new Label();
        txtEmail = new TextBox();
        lblWebLabel = new Label();
        txtWeb = new TextBox();
        lblContratoLabel = new Label();
        txtContrato = new TextBox();

        // ===== BOTONES =====
        pnlBotones = new Panel();
        btnGuardar = new Button();
        btnCancelar = new Button();
        btnEliminar = new Button();

        SuspendLayout();

        // ===== FORM =====
        Text = "FormGarantias";
        Size = new Size(1100, 680);
        MinimumSize = new Size(900, 560);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;

        // ===== CABECERA =====
        pnlCabecera.BackColor = ColorVerdeOscuro;
        pnlCabecera.Dock = DockStyle.Top;
        pnlCabecera.Height = 56;

        lblTitulo.Text = "Garantías";
        lblTitulo.ForeColor = ColorBlanco;
        lblTitulo.Font = FuenteSubtitulo;
        lblTitulo.AutoSize = true;
        lblTitulo.Location = new Point(16, 16);

        btnNueva.Text = "+ Nueva garantía";
        btnNueva.Size = new Size(152, 32);
        btnNueva.Location = new Point(200, 12);
        btnNueva.FlatStyle = FlatStyle.Flat;
        btnNueva.FlatAppearance.BorderSize = 1;
        btnNueva.BackColor = ColorVerdePrincipal;
        btnNueva.ForeColor = ColorBlanco;
        btnNueva.Font = FuenteBoton;
        btnNueva.Cursor = Cursors.Hand;
        btnNueva.UseVisualStyleBackColor = false;

        cmbFiltro.Location = new Point(370, 16);
        cmbFiltro.Size = new Size(190, 24);
        cmbFiltro.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbFiltro.Font = FuentePequena;
        cmbFiltro.BackColor = ColorVerdeOscuro;
        cmbFiltro.ForeColor = ColorBlanco;

        pnlCabecera.Controls.AddRange(new Control[] { lblTitulo, btnNueva, cmbFiltro });

        // ===== CONTENIDO =====
        pnlContenido.Dock = DockStyle.Fill;
        pnlContenido.BackColor = ColorGrisClaro;
        pnlContenido.Padding = new Padding(8);

        // ===== PANEL IZQUIERDO =====
        pnlIzquierdo.Dock = DockStyle.Left;
        pnlIzquierdo.Width = 400;
        pnlIzquierdo.Padding = new Padding(0, 0, 8, 0);
        pnlIzquierdo.BackColor = ColorGrisClaro;

        pnlLista.Dock = DockStyle.Fill;
        pnlLista.AutoScroll = true;
        pnlLista.BackColor = ColorGrisClaro;
        pnlLista.Padding = new Padding(4);
        pnlIzquierdo.Controls.Add(pnlLista);

        // ===== PANEL DERECHO =====
        pnlDerecho.Dock = DockStyle.Fill;
        pnlDerecho.BackColor = ColorBlanco;
        pnlDerecho.Padding = new Padding(8, 0, 0, 0);

        // Sin selección
        pnlSinSeleccion.Dock = DockStyle.Fill;
        pnlSinSeleccion.BackColor = ColorBlanco;

        lblSinSeleccion.Text = "← Selecciona una garantía\no crea una nueva";
        lblSinSeleccion.Font = FuenteSubtitulo;
        lblSinSeleccion.ForeColor = Color.LightGray;
        lblSinSeleccion.TextAlign = ContentAlignment.MiddleCenter;
        lblSinSeleccion.Dock = DockStyle.Fill;
        pnlSinSeleccion.Controls.Add(lblSinSeleccion);

        // Detalle
        pnlDetalle.Dock = DockStyle.Fill;
        pnlDetalle.BackColor = ColorBlanco;
        pnlDetalle.Visible = false;

        // ===== BOTONES =====
        pnlBotones.Dock = DockStyle.Bottom;
        pnlBotones.Height = 52;
        pnlBotones.Padding = new Padding(12, 8, 12, 0);
        pnlBotones.BackColor = ColorBlanco;

        btnGuardar.Text = "Guardar";
        btnGuardar.Size = new Size(110, 34);
        btnGuardar.Location = new Point(12, 8);
        btnGuardar.FlatStyle = FlatStyle.Flat;
        btnGuardar.FlatAppearance.BorderSize = 0;
        btnGuardar.BackColor = ColorVerdePrincipal;
        btnGuardar.ForeColor = ColorBlanco;
        btnGuardar.Font = new Font(FuenteBase.FontFamily, 9.5F, FontStyle.Bold);
        btnGuardar.Cursor = Cursors.Hand;
        btnGuardar.UseVisualStyleBackColor = false;

        btnCancelar.Text = "Cancelar";
        btnCancelar.Size = new Size(100, 34);
        btnCancelar.Location = new Point(130, 8);
        btnCancelar.FlatStyle = FlatStyle.Flat;
        btnCancelar.FlatAppearance.BorderSize = 1;
        btnCancelar.BackColor = Color.FromArgb(240, 240, 240);
        btnCancelar.ForeColor = ColorGrisTexto;
        btnCancelar.Font = FuenteBase;
        btnCancelar.Cursor = Cursors.Hand;
        btnCancelar.UseVisualStyleBackColor = false;

        btnEliminar.Text = "Eliminar";
        btnEliminar.Size = new Size(100, 34);
        btnEliminar.Location = new Point(380, 8);
        btnEliminar.FlatStyle = FlatStyle.Flat;
        btnEliminar.FlatAppearance.BorderSize = 0;
        btnEliminar.BackColor = ColorRojoAlerta;
        btnEliminar.ForeColor = ColorBlanco;
        btnEliminar.Font = FuenteBase;
        btnEliminar.Cursor = Cursors.Hand;
        btnEliminar.Visible = false;
        btnEliminar.UseVisualStyleBackColor = false;

        pnlBotones.Controls.AddRange(new Control[] { btnGuardar, btnCancelar, btnEliminar });

        // ===== TABCONTROL =====
        tabControl.Dock = DockStyle.Fill;
        tabControl.Font = FuenteBase;
        tabControl.Padding = new Point(12, 6);

        // ===================================================
        // TAB PRODUCTO
        // ===================================================
        tabProducto.Text = "Producto";
        tabProducto.BackColor = ColorBlanco;
        tabProducto.Padding = new Padding(16, 12, 16, 12);

        int lblX = 16;
        int ctrX = 170;
        int ctrW = 260;
        int rowH = 44;
        int rowY = 12;

        // Nombre
        lblNombreLabel.Text = "Producto:";
        lblNombreLabel.Font = FuentePequena;
        lblNombreLabel.ForeColor = ColorGrisTexto;
        lblNombreLabel.Location = new Point(lblX, rowY + 4);
        lblNombreLabel.Size = new Size(ctrX - lblX - 8, 20);
        lblNombreLabel.TextAlign = ContentAlignment.MiddleRight;
        txtNombre.Location = new Point(ctrX, rowY);
        txtNombre.Size = new Size(ctrW, 24);
        txtNombre.Font = FuenteBase;
        rowY += rowH;

        // Descripción
        lblDescLabel.Text = "Descripción:";
        lblDescLabel.Font = FuentePequena;
        lblDescLabel.ForeColor = ColorGrisTexto;
        lblDescLabel.Location = new Point(lblX, rowY + 4);
        lblDescLabel.Size = new Size(ctrX - lblX - 8, 20);
        lblDescLabel.TextAlign = ContentAlignment.MiddleRight;
        txtDescripcion.Location = new Point(ctrX, rowY);
        txtDescripcion.Size = new Size(ctrW, 52);
        txtDescripcion.Font = FuenteBase;
        txtDescripcion.Multiline = true;
        rowY += rowH + 12;

        // Marca
        lblMarcaLabel.Text = "Marca:";
        lblMarcaLabel.Font = FuentePequena;
        lblMarcaLabel.ForeColor = ColorGrisTexto;
        lblMarcaLabel.Location = new Point(lblX, rowY + 4);
        lblMarcaLabel.Size = new Size(ctrX - lblX - 8, 20);
        lblMarcaLabel.TextAlign = ContentAlignment.MiddleRight;
        txtMarca.Location = new Point(ctrX, rowY);
        txtMarca.Size = new Size(160, 24);
        txtMarca.Font = FuenteBase;
        rowY += rowH;

        // Modelo
        lblModeloLabel.Text = "Modelo:";
        lblModeloLabel.Font = FuentePequena;
        lblModeloLabel.ForeColor = ColorGrisTexto;
        lblModeloLabel.Location = new Point(lblX, rowY + 4);
        lblModeloLabel.Size = new Size(ctrX - lblX - 8, 20);
        lblModeloLabel.TextAlign = ContentAlignment.MiddleRight;
        txtModelo.Location = new Point(ctrX, rowY);
        txtModelo.Size = new Size(200, 24);
        txtModelo.Font = FuenteBase;
        rowY += rowH;

        // Nº serie
        lblSerieLabel.Text = "Nº serie:";
        lblSerieLabel.Font = FuentePequena;
        lblSerieLabel.ForeColor = ColorGrisTexto;
        lblSerieLabel.Location = new Point(lblX, rowY + 4);
        lblSerieLabel.Size = new Size(ctrX - lblX - 8, 20);
        lblSerieLabel.TextAlign = ContentAlignment.MiddleRight;
        txtSerie.Location = new Point(ctrX, rowY);
        txtSerie.Size = new Size(200, 24);
        txtSerie.Font = FuenteBase;
        rowY += rowH;

        // Tipo
        lblTipoLabel.Text = "Tipo:";
        lblTipoLabel.Font = FuentePequena;
        lblTipoLabel.ForeColor = ColorGrisTexto;
        lblTipoLabel.Location = new Point(lblX, rowY + 4);
        lblTipoLabel.Size = new Size(ctrX - lblX - 8, 20);
        lblTipoLabel.TextAlign = ContentAlignment.MiddleRight;
        cmbTipo.Location = new Point(ctrX, rowY);
        cmbTipo.Size = new Size(220, 24);
        cmbTipo.Font = FuenteBase;
        cmbTipo.DropDownStyle = ComboBoxStyle.DropDownList;
        rowY += rowH;

        // Precio
        lblPrecioLabel.Text = "Precio compra:";
        lblPrecioLabel.Font = FuentePequena;
        lblPrecioLabel.ForeColor = ColorGrisTexto;
        lblPrecioLabel.Location = new Point(lblX, rowY + 4);
        lblPrecioLabel.Size = new Size(ctrX - lblX - 8, 20);
        lblPrecioLabel.TextAlign = ContentAlignment.MiddleRight;
        txtPrecio.Location = new Point(ctrX, rowY);
        txtPrecio.Size = new Size(120, 24);
        txtPrecio.Font = FuenteBase;
        txtPrecio.TextAlign = HorizontalAlignment.Right;
        rowY += rowH;

        // Fecha compra
        lblFechaCompraLabel.Text = "Fecha compra:";
        lblFechaCompraLabel.Font = FuentePequena;
        lblFechaCompraLabel.ForeColor = ColorGrisTexto;
        lblFechaCompraLabel.Location = new Point(lblX, rowY + 4);
        lblFechaCompraLabel.Size = new Size(ctrX - lblX - 8, 20);
        lblFechaCompraLabel.TextAlign = ContentAlignment.MiddleRight;
        dtpFechaCompra.Location = new Point(ctrX, rowY);
        dtpFechaCompra.Size = new Size(160, 24);
        dtpFechaCompra.Format = DateTimePickerFormat.Short;
        dtpFechaCompra.Font = FuenteBase;

        tabProducto.Controls.AddRange(new Control[]
        {
            lblNombreLabel, txtNombre,
            lblDescLabel, txtDescripcion,
            lblMarcaLabel, txtMarca,
            lblModeloLabel, txtModelo,
            lblSerieLabel, txtSerie,
            lblTipoLabel, cmbTipo,
            lblPrecioLabel, txtPrecio,
            lblFechaCompraLabel, dtpFechaCompra
        });

        // ===================================================
        // TAB GARANTÍA
        // ===================================================
        tabGarantia.Text = "Garantía y SAT";
        tabGarantia.BackColor = ColorBlanco;
        tabGarantia.Padding = new Padding(16, 12, 16, 12);

        rowY = 12;

        // Fin garantía
        lblFinGarantiaLabel.Text = "Fin garantía:";
        lblFinGarantiaLabel.Font = FuentePequena;
        lblFinGarantiaLabel.ForeColor = ColorGrisTexto;
        lblFinGarantiaLabel.Location = new Point(lblX, rowY + 4);
        lblFinGarantiaLabel.Size = new Size(ctrX - lblX - 8, 20);
        lblFinGarantiaLabel.TextAlign = ContentAlignment.MiddleRight;
        dtpFinGarantia.Location = new Point(ctrX, rowY);
        dtpFinGarantia.Size = new Size(160, 24);
        dtpFinGarantia.Format = DateTimePickerFormat.Short;
        dtpFinGarantia.Font = FuenteBase;
        rowY += rowH;

        // Checkbox extendida
        chkExtendida.Text = "Garantía extendida";
        chkExtendida.Font = FuentePequena;
        chkExtendida.Location = new Point(ctrX, rowY);
        chkExtendida.Size = new Size(180, 22);
        rowY += rowH - 10;

        // Fin extendida
        lblFinExtendidaLabel.Text = "Fin extendida:";
        lblFinExtendidaLabel.Font = FuentePequena;
        lblFinExtendidaLabel.ForeColor = ColorGrisTexto;
        lblFinExtendidaLabel.Enabled = false;
        lblFinExtendidaLabel.Location = new Point(lblX, rowY + 4);
        lblFinExtendidaLabel.Size = new Size(ctrX - lblX - 8, 20);
        lblFinExtendidaLabel.TextAlign = ContentAlignment.MiddleRight;
        dtpFinExtendida.Location = new Point(ctrX, rowY);
        dtpFinExtendida.Size = new Size(160, 24);
        dtpFinExtendida.Format = DateTimePickerFormat.Short;
        dtpFinExtendida.Font = FuenteBase;
        dtpFinExtendida.Enabled = false;
        rowY += rowH;

        // Separador
        Label lblSep = new()
        {
            Text = string.Empty,
            BorderStyle = BorderStyle.Fixed3D,
            Location = new Point(lblX, rowY),
            Size = new Size(ctrW + ctrX - lblX, 2)
        };
        rowY += 14;

        // Tienda
        lblTiendaLabel.Text = "Tienda:";
        lblTiendaLabel.Font = FuentePequena;
        lblTiendaLabel.ForeColor = ColorGrisTexto;
        lblTiendaLabel.Location = new Point(lblX, rowY + 4);
        lblTiendaLabel.Size = new Size(ctrX - lblX - 8, 20);
        lblTiendaLabel.TextAlign = ContentAlignment.MiddleRight;
        txtTienda.Location = new Point(ctrX, rowY);
        txtTienda.Size = new Size(ctrW, 24);
        txtTienda.Font = FuenteBase;
        rowY += rowH;

        // Proveedor
        lblProveedorLabel.Text = "Proveedor SAT:";
        lblProveedorLabel.Font = FuentePequena;
        lblProveedorLabel.ForeColor = ColorGrisTexto;
        lblProveedorLabel.Location = new Point(lblX, rowY + 4);
        lblProveedorLabel.Size = new Size(ctrX - lblX - 8, 20);
        lblProveedorLabel.TextAlign = ContentAlignment.MiddleRight;
        txtProveedor.Location = new Point(ctrX, rowY);
        txtProveedor.Size = new Size(ctrW, 24);
        txtProveedor.Font = FuenteBase;
        rowY += rowH;

        // Teléfono
        lblTelefonoLabel.Text = "Teléfono SAT:";
        lblTelefonoLabel.Font = FuentePequena;
        lblTelefonoLabel.ForeColor = ColorGrisTexto;
        lblTelefonoLabel.Location = new Point(lblX, rowY + 4);
        lblTelefonoLabel.Size = new Size(ctrX - lblX - 8, 20);
        lblTelefonoLabel.TextAlign = ContentAlignment.MiddleRight;
        txtTelefono.Location = new Point(ctrX, rowY);
        txtTelefono.Size = new Size(160, 24);
        txtTelefono.Font = FuenteBase;
        rowY += rowH;

        // Email
        lblEmailLabel.Text = "Email SAT:";
        lblEmailLabel.Font = FuentePequena;
        lblEmailLabel.ForeColor = ColorGrisTexto;
        lblEmailLabel.Location = new Point(lblX, rowY + 4);
        lblEmailLabel.Size = new Size(ctrX - lblX - 8, 20);
        lblEmailLabel.TextAlign = ContentAlignment.MiddleRight;
        txtEmail.Location = new Point(ctrX, rowY);
        txtEmail.Size = new Size(ctrW, 24);
        txtEmail.Font = FuenteBase;
        rowY += rowH;

        // Web
        lblWebLabel.Text = "Web:";
        lblWebLabel.Font = FuentePequena;
        lblWebLabel.ForeColor = ColorGrisTexto;
        lblWebLabel.Location = new Point(lblX, rowY + 4);
        lblWebLabel.Size = new Size(ctrX - lblX - 8, 20);
        lblWebLabel.TextAlign = ContentAlignment.MiddleRight;
        txtWeb.Location = new Point(ctrX, rowY);
        txtWeb.Size = new Size(ctrW, 24);
        txtWeb.Font = FuenteBase;
        rowY += rowH;

        // Contrato
        lblContratoLabel.Text = "Nº contrato:";
        lblContratoLabel.Font = FuentePequena;
        lblContratoLabel.ForeColor = ColorGrisTexto;
        lblContratoLabel.Location = new Point(lblX, rowY + 4);
        lblContratoLabel.Size = new Size(ctrX - lblX - 8, 20);
        lblContratoLabel.TextAlign = ContentAlignment.MiddleRight;
        txtContrato.Location = new Point(ctrX, rowY);
        txtContrato.Size = new Size(180, 24);
        txtContrato.Font = FuenteBase;

        tabGarantia.Controls.AddRange(new Control[]
        {
            lblFinGarantiaLabel, dtpFinGarantia,
            chkExtendida,
            lblFinExtendidaLabel, dtpFinExtendida,
            lblSep,
            lblTiendaLabel, txtTienda,
            lblProveedorLabel, txtProveedor,
            lblTelefonoLabel, txtTelefono,
            lblEmailLabel, txtEmail,
            lblWebLabel, txtWeb,
            lblContratoLabel, txtContrato
        });

        // ===== Añadir tabs al control =====
        tabControl.TabPages.AddRange(new TabPage[] { tabProducto, tabGarantia });

        // ===== Ensamblar detalle =====
        pnlDetalle.Controls.AddRange(new Control[] { tabControl, pnlBotones });

        pnlDerecho.Controls.AddRange(new Control[] { pnlDetalle, pnlSinSeleccion });
        pnlContenido.Controls.AddRange(new Control[] { pnlDerecho, pnlIzquierdo });

        // ===== FORM FINAL =====
        Controls.AddRange(new Control[] { pnlContenido, pnlCabecera });

        // ===== EVENTOS =====
        btnNueva.Click += btnNueva_Click;
        btnGuardar.Click += btnGuardar_Click;
        btnCancelar.Click += btnCancelar_Click;
        btnEliminar.Click += btnEliminar_Click;
        chkExtendida.CheckedChanged += chkExtendida_CheckedChanged;
        cmbFiltro.SelectedIndexChanged += cmbFiltro_SelectedIndexChanged;

        ResumeLayout(false);
    }
}
