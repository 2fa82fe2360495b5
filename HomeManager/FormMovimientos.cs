/*
 * Shows one month of an Ambito's movements in a left-hand list and edits the selected one, or a
 * new one, in a right-hand detail form. The constructor builds all controls and fills the combos
 * with accounts, categories, in-progress goals and pending debts, then loads the month. Each month
 * step, filter change and successful write reloads the list through CargarMovimientos.
 * _movimientoSeleccionado is the shared state that decides whether saving creates or edits, and
 * whether the instalment option is offered. Saving may also apply the amount to a debt, report
 * goal progress or split a purchase into instalments. Cancelling a movement also reverts its debt
 * payment and cancels its linked movement.
 */
using System.Globalization;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager;

/// <summary>
/// Formulario de gestión de movimientos con panel lateral y formulario.
/// Incluye soporte para metas financieras, deudas y cuotas de crédito.
/// </summary>
public class FormMovimientos : FormBase
{
    /// <summary>
    /// User whose IdTenant and IdUsuario are written onto every movement built here, both on save
    /// and in the two halves of a transfer.
    /// </summary>
    private readonly Usuario _usuario;
    /// <summary>
    /// Ambito whose IdAmbito scopes every service query in this form and is written onto each new
    /// or edited movement.
    /// </summary>
    private readonly Ambito _ambito;
    /// <summary>
    /// Year and month of the list being shown. They start at today's month and change only through
    /// the arrow buttons, which rebuild them from day 1 of the month.
    /// </summary>
    private int _anioActual;
    private int _mesActual;
    /// <summary>
    /// Movement loaded in the detail form, or null while a new movement is being entered. Saving
    /// edits this instance when it is set and creates a new one when it is null. The instalment
    /// panel is offered only while it is null.
    /// </summary>
    private Movimiento? _movimientoSeleccionado;
    /// <summary>
    /// Container created in InitializeComponent and released in Dispose when disposing is true.
    /// </summary>
    private System.ComponentModel.IContainer? components;

    /// <summary>
    /// Movements of the shown month after the account filter is applied; rebuilt on every
    /// CargarMovimientos call.
    /// </summary>
    private List<Movimiento> _movimientos = new();
    /// <summary>
    /// Accounts of the Ambito, loaded once. They feed both account combos and the transfer dialog,
    /// and the credit-limit check looks the selected account up here.
    /// </summary>
    private List<Cuenta> _cuentas = new();
    private List<Categoria> _categorias = new();
    /// <summary>
    /// Goals returned by MetaService.ObtenerEnProgreso; the goal panel is shown only when this list
    /// is not empty.
    /// </summary>
    private List<Meta> _metasProgreso = new();
    /// <summary>
    /// Pending debts of both directions. RepoblarComboDeuda filters them by the direction that
    /// matches the chosen type, and saving without a debt consults this list before reverting an
    /// old link.
    /// </summary>
    private List<Deuda> _deudasPendientes = new();

    // ─── Wrappers para combos ────────────────────────────────────────────────
    private class ComboCuentaItem
    {
        /// <summary>
        /// Wraps an account so the combo shows NombreCorto, while the selected item still carries
        /// the whole Cuenta for ids and Tipo checks.
        /// </summary>
        public Cuenta Cuenta { get; }
        public ComboCuentaItem(Cuenta cuenta) => Cuenta = cuenta;
        public override string ToString() => Cuenta.NombreCorto;
    }

    private class ComboCategItem
    {
        public Categoria Categoria { get; }
        public ComboCategItem(Categoria cat) => Categoria = cat;
        /// <summary>
        /// Builds the shown text as indent, then icon, then name. A category with a parent gets two
        /// leading spaces so it reads as nested under the one above. An empty icon adds nothing,
        /// not even a space.
        /// </summary>
        public override string ToString()
        {
            var icono = string.IsNullOrEmpty(Categoria.Icono) ? "" : Categoria.Icono + " ";
            var indent = Categoria.IdCategoriaPadre.HasValue ? "  " : "";
            return indent + icono + Categoria.Nombre;
        }
    }

    private class ComboMetaItem
    {
        /// <summary>
        /// Meta is null only for the placeholder row. That row must pass its text to the
        /// constructor, because BuildTexto runs whenever texto is null and would dereference the
        /// null goal.
        /// </summary>
        public Meta? Meta { get; }
        private readonly string _texto;
        public ComboMetaItem(Meta? meta, string? texto = null)
        {
            Meta = meta;
            _texto = texto ?? BuildTexto(meta!);
        }
        /// <summary>
        /// Shows name, achieved percentage and the remaining amount with no decimals, so a goal at
        /// 40% with 600 left reads "🎯 Name (40% — 600€ restantes)".
        /// </summary>
        private static string BuildTexto(Meta meta) =>
            $"🎯 {meta.Nombre} " +
            $"({meta.PorcentajeConseguido}% — {meta.ImporteRestante:N0}€ restantes)";
        public override string ToString() => _texto;
    }

    private class ComboDeudaItem
    {
        /// <summary>
        /// A null Deuda marks the placeholder row, which always supplies its own text; real debts
        /// show their name and pending amount with two decimals.
        /// </summary>
        public Deuda? Deuda { get; }
        private readonly string _texto;
        public ComboDeudaItem(Deuda? deuda, string? texto = null)
        {
            Deuda = deuda;
            _texto = texto ?? BuildTexto(deuda!);
        }
        private static string BuildTexto(Deuda deuda) =>
            $"💳 {deuda.Nombre} " +
            $"({deuda.ImportePendiente:N2}€ pendiente)";
        public override string ToString() => _texto;
    }

    // ─── Filtros ──────────────────────────────────────────────────────────────
    private Panel pnlFiltros = new Panel();
    private Button btnMesAnterior = new Button();
    private Label lblMesActual = new Label();
    private Button btnMesSiguiente = new Button();
    private Label lblFiltroCuenta = new Label();
    private ComboBox cmbFiltroCuenta = new ComboBox();
    private Button btnNuevo = new Button();
    private Button btnTraspaso = new Button();
    private Button btnDuplicar = new Button();

    // ─── Panel lateral ────────────────────────────────────────────────────────
    private Panel pnlIzquierdo = new Panel();
    private ListView lstMovimientos = new ListView();

    // ─── Panel detalle ────────────────────────────────────────────────────────
    private Panel pnlDerecho = new Panel();
    /// <summary>
    /// The right-hand area holds two Fill panels stacked on each other. MostrarDetalle switches
    /// which one is visible instead of adding or removing them.
    /// </summary>
    private Panel pnlSinSeleccion = new Panel();
    private Label lblSinSeleccion = new Label();
    private Panel pnlDetalle = new Panel();
    private Label lblSeccion = new Label();
    private Label lblTipo = new Label();
    private ComboBox cmbTipo = new ComboBox();
    private Label lblDescripcion = new Label();
    private TextBox txtDescripcion = new TextBox();
    private Label lblImporte = new Label();
    private TextBox txtImporte = new TextBox();
    private Label lblFecha = new Label();
    private DateTimePicker dtpFecha = new DateTimePicker();
    private Label lblCuenta = new Label();
    private ComboBox cmbCuenta = new ComboBox();
    private Label lblCategoria = new Label();
    private ComboBox cmbCategoria = new ComboBox();
    private Label lblEstado = new Label();
    private ComboBox cmbEstado = new ComboBox();
    private Label lblMetodoPago = new Label();
    private ComboBox cmbMetodoPago = new ComboBox();
    private Label lblNotas = new Label();
    private TextBox txtNotas = new TextBox();
    /// <summary>
    /// Optional panels for linking to a goal, linking to a debt and splitting into instalments.
    /// Each starts hidden and is shown only by its own visibility rule.
    /// </summary>
    private Panel pnlMeta = new Panel();
    private Label lblMetaLabel = new Label();
    private ComboBox cmbMeta = new ComboBox();
    private Panel pnlDeuda = new Panel();
    private Label lblDeudaLabel = new Label();
    private ComboBox cmbDeuda = new ComboBox();
    private Panel pnlCuotas = new Panel();
    private Label lblCuotasLabel = new Label();
    private CheckBox chkDividirCuotas = new CheckBox();
    private NumericUpDown nudNumCuotas = new NumericUpDown();
    private Button btnGuardar = new Button();
    private Button btnCancelar = new Button();
    private Button btnConfirmar = new Button();
    private Button btnAnular = new Button();

    /// <summary>
    /// The build steps run in an order that matters: controls must exist before the combos are
    /// filled. Filling cmbFiltroCuenta already raises its SelectedIndexChanged handler, so the list
    /// is first loaded there and then loaded again by the last call.
    /// </summary>
    public FormMovimientos(Usuario usuario, Ambito ambito)
    {
        _usuario = usuario;
        _ambito = ambito;
        _anioActual = DateTime.Today.Year;
        _mesActual = DateTime.Today.Month;

        InitializeComponent();
        ConstruirUI();
        CargarDatosAuxiliares();
        CargarMovimientos();
    }

    private void ConstruirUI()
    {
        Text = T("Mov_Titulo");
        Size = new Size(1000, 680);
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(860, 580);
        FormBorderStyle = FormBorderStyle.Sizable;

        ConstruirFiltros();
        ConstruirPanelIzquierdo();
        ConstruirPanelDerecho();

        // The Fill panel goes in first and the Top bar last. WinForms docks controls in reverse
        // order of addition, so the filter bar takes the full width, the list takes the left edge
        // below it and the detail area gets what is left.
        Controls.Add(pnlDerecho);
        Controls.Add(pnlIzquierdo);
        Controls.Add(pnlFiltros);
    }

    private void ConstruirFiltros()
    {
        pnlFiltros.Dock = DockStyle.Top;
        pnlFiltros.Height = 52;
        pnlFiltros.BackColor = ColorGrisClaro;
        pnlFiltros.Padding = new Padding(8, 8, 8, 8);

        btnMesAnterior.Text = "◀";
        btnMesAnterior.Size = new Size(32, 32);
        btnMesAnterior.Location = new Point(8, 10);
        btnMesAnterior.FlatStyle = FlatStyle.Flat;
        btnMesAnterior.FlatAppearance.BorderSize = 0;
        btnMesAnterior.BackColor = ColorVerdePrincipal;
        btnMesAnterior.ForeColor = ColorBlanco;
        btnMesAnterior.Font = FuenteBase;
        btnMesAnterior.UseVisualStyleBackColor = false;

        // Set here, and refreshed on every CargarMovimientos call from _anioActual and _mesActual.
        lblMesActual.Text = ObtenerTextoMes();
        lblMesActual.Font = FuenteSubtitulo;
        lblMesActual.ForeColor = ColorVerdeHeader;
        lblMesActual.AutoSize = false;
        lblMesActual.Size = new Size(180, 32);
        lblMesActual.Location = new Point(48, 10);
        lblMesActual.TextAlign = ContentAlignment.MiddleCenter;

        btnMesSiguiente.Text = "▶";
        btnMesSiguiente.Size = new Size(32, 32);
        btnMesSiguiente.Location = new Point(236, 10);
        btnMesSiguiente.FlatStyle = FlatStyle.Flat;
        btnMesSiguiente.FlatAppearance.BorderSize = 0;
        btnMesSiguiente.BackColor = ColorVerdePrincipal;
        btnMesSiguiente.ForeColor = ColorBlanco;
        btnMesSiguiente.Font = FuenteBase;
        btnMesSiguiente.UseVisualStyleBackColor = false;

        lblFiltroCuenta.Text = T("Mov_FiltroCuenta") + ":";
        lblFiltroCuenta.AutoSize = true;
        lblFiltroCuenta.Location = new Point(290, 18);
        lblFiltroCuenta.ForeColor = ColorGrisTexto;
        lblFiltroCuenta.Font = FuentePequena;

        cmbFiltroCuenta.Location = new Point(360, 12);
        cmbFiltroCuenta.Size = new Size(200, 28);
        cmbFiltroCuenta.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbFiltroCuenta.Font = FuentePequena;

        btnNuevo.Text = T("Mov_Nuevo");
        btnNuevo.Size = new Size(150, 32);
        btnNuevo.Location = new Point(575, 10);
        EstiloBotonPrincipal(btnNuevo);
        btnNuevo.UseVisualStyleBackColor = false;

        btnTraspaso.Text = T("Mov_Traspaso");
        btnTraspaso.Size = new Size(110, 32);
        btnTraspaso.Location = new Point(733, 10);
        EstiloBotonSecundario(btnTraspaso);
        btnTraspaso.UseVisualStyleBackColor = false;

        btnDuplicar.Text = "⧉ " + T("Mov_Duplicar");
        btnDuplicar.Size = new Size(110, 32);
        btnDuplicar.Location = new Point(851, 10);
        EstiloBotonSecundario(btnDuplicar);
        btnDuplicar.UseVisualStyleBackColor = false;
        // Duplicate stays disabled until a list row is selected; the selection handler and the New
        // and Duplicate handlers switch it on and off.
        btnDuplicar.Enabled = false;

        pnlFiltros.Controls.AddRange(new Control[]
        {
            btnMesAnterior, lblMesActual, btnMesSiguiente,
            lblFiltroCuenta, cmbFiltroCuenta,
            btnNuevo, btnTraspaso, btnDuplicar
        });

        // Handlers are wired after the controls are set up, so none fires while this bar is built.
        // The first change of cmbFiltroCuenta comes later, when CargarDatosAuxiliares selects
        // index 0.
        btnMesAnterior.Click += btnMesAnterior_Click;
        btnMesSiguiente.Click += btnMesSiguiente_Click;
        cmbFiltroCuenta.SelectedIndexChanged += cmbFiltroCuenta_SelectedIndexChanged;
        btnNuevo.Click += btnNuevo_Click;
        btnTraspaso.Click += btnTraspaso_Click;
        btnDuplicar.Click += btnDuplicar_Click;
    }

    private void ConstruirPanelIzquierdo()
    {
        pnlIzquierdo.Dock = DockStyle.Left;
        pnlIzquierdo.Width = 420;
        pnlIzquierdo.BackColor = ColorGrisClaro;

        lstMovimientos.Dock = DockStyle.Fill;
        lstMovimientos.View = View.Details;
        lstMovimientos.FullRowSelect = true;
        lstMovimientos.GridLines = false;
        lstMovimientos.BorderStyle = BorderStyle.None;
        lstMovimientos.BackColor = ColorGrisClaro;
        lstMovimientos.Font = FuenteBase;
        lstMovimientos.MultiSelect = false;
        lstMovimientos.HeaderStyle = ColumnHeaderStyle.Nonclickable;

        // The narrow first column holds only the ▲/▼ marker that CargarMovimientos puts in each
        // row's main text. The other four columns match, in order, the SubItems added there.
        lstMovimientos.Columns.Add("", 6);
        lstMovimientos.Columns.Add("Fecha", 80);
        lstMovimientos.Columns.Add("Descripción", 180);
        lstMovimientos.Columns.Add("Importe", 90, HorizontalAlignment.Right);
        lstMovimientos.Columns.Add("Estado", 60);

        pnlIzquierdo.Controls.Add(lstMovimientos);

        lstMovimientos.SelectedIndexChanged += lstMovimientos_SelectedIndexChanged;
    }

    private void ConstruirPanelDerecho()
    {
        pnlDerecho.Dock = DockStyle.Fill;
        pnlDerecho.BackColor = ColorBlanco;

        pnlSinSeleccion.Dock = DockStyle.Fill;
        pnlSinSeleccion.BackColor = ColorBlanco;
        lblSinSeleccion.Text = T("Mov_SinSeleccion");
        lblSinSeleccion.Font = FuenteBase;
        lblSinSeleccion.ForeColor = Color.LightGray;
        lblSinSeleccion.TextAlign = ContentAlignment.MiddleCenter;
        lblSinSeleccion.Dock = DockStyle.Fill;
        pnlSinSeleccion.Controls.Add(lblSinSeleccion);

        // AutoScroll lets the stacked fields scroll when the window is shorter than their total
        // height.
        pnlDetalle.Dock = DockStyle.Fill;
        pnlDetalle.BackColor = ColorBlanco;
        pnlDetalle.AutoScroll = true;
        ConstruirCamposDetalle();
        pnlDerecho.Controls.Add(pnlDetalle);
        pnlDerecho.Controls.Add(pnlSinSeleccion);

        // Starts with the placeholder showing, since nothing is selected yet.
        pnlDetalle.Visible = false;
        pnlSinSeleccion.Visible = true;
    }

    private void ConstruirCamposDetalle()
    {
        // MX is the left margin, MW the width of the wide fields and y a running top offset. Each
        // label and field pair advances y by 22 and then 38 pixels, and each optional panel by 76,
        // so a panel keeps its slot even while hidden.
        const int MX = 20;
        int y = 16;
        const int MW = 280;

        // Título
        lblSeccion.Font = FuenteSubtitulo;
        lblSeccion.ForeColor = ColorVerdeHeader;
        lblSeccion.AutoSize = false;
        lblSeccion.Size = new Size(400, 28);
        lblSeccion.Location = new Point(MX, y);
        y += 38;

        // Tipo
        lblTipo.Text = T("Mov_Tipo");
        lblTipo.AutoSize = true;
        lblTipo.Location = new Point(MX, y);
        y += 22;
        cmbTipo.Location = new Point(MX, y);
        cmbTipo.Size = new Size(160, 28);
        cmbTipo.DropDownStyle = ComboBoxStyle.DropDownList;
        // Item order matters: index 0 is stored as Tipo 1 and index 1 as Tipo 2 (SelectedIndex + 1
        // on save, Tipo - 1 on load). Several rules below test SelectedIndex == 0 for the first
        // type.
        cmbTipo.Items.AddRange(new object[] { T("Mov_TipoGasto"), T("Mov_TipoIngreso") });
        cmbTipo.SelectedIndex = 0;
        // Attached after the initial SelectedIndex = 0, so it does not fire here. Later type
        // changes refresh the debt list for the other direction and may show or hide the
        // instalment panel.
        cmbTipo.SelectedIndexChanged += (s, e) =>
        {
            ActualizarVisibilidadDeuda();
            ActualizarVisibilidadCuotas();
        };
        y += 38;

        // Descripción
        lblDescripcion.Text = T("Mov_Descripcion");
        lblDescripcion.AutoSize = true;
        lblDescripcion.Location = new Point(MX, y);
        y += 22;
        txtDescripcion.Location = new Point(MX, y);
        txtDescripcion.Size = new Size(MW, 28);
        y += 38;

        // Importe + Fecha
        lblImporte.Text = T("Mov_Importe");
        lblImporte.AutoSize = true;
        lblImporte.Location = new Point(MX, y);
        lblFecha.Text = T("Mov_Fecha");
        lblFecha.AutoSize = true;
        lblFecha.Location = new Point(MX + 140, y);
        y += 22;
        txtImporte.Location = new Point(MX, y);
        txtImporte.Size = new Size(120, 28);
        // The default text uses a comma decimal, which is the form NormalizarImporte expects.
        txtImporte.Text = "0,00";
        dtpFecha.Location = new Point(MX + 140, y);
        dtpFecha.Size = new Size(140, 28);
        dtpFecha.Format = DateTimePickerFormat.Short;
        dtpFecha.Value = DateTime.Today;
        y += 38;

        // Cuenta
        lblCuenta.Text = T("Mov_Cuenta");
        lblCuenta.AutoSize = true;
        lblCuenta.Location = new Point(MX, y);
        y += 22;
        cmbCuenta.Location = new Point(MX, y);
        cmbCuenta.Size = new Size(MW, 28);
        cmbCuenta.DropDownStyle = ComboBoxStyle.DropDownList;
        // Changing the account can turn the instalment panel on or off, because that panel depends
        // on the account's Tipo.
        cmbCuenta.SelectedIndexChanged += (s, e) => ActualizarVisibilidadCuotas();
        y += 38;

        // Categoría
        lblCategoria.Text = T("Mov_Categoria");
        lblCategoria.AutoSize = true;
        lblCategoria.Location = new Point(MX, y);
        y += 22;
        cmbCategoria.Location = new Point(MX, y);
        cmbCategoria.Size = new Size(MW, 28);
        cmbCategoria.DropDownStyle = ComboBoxStyle.DropDownList;
        y += 38;

        // Estado
        lblEstado.Text = T("Mov_Estado");
        lblEstado.AutoSize = true;
        lblEstado.Location = new Point(MX, y);
        y += 22;
        cmbEstado.Location = new Point(MX, y);
        cmbEstado.Size = new Size(160, 28);
        cmbEstado.DropDownStyle = ComboBoxStyle.DropDownList;
        // Item order maps to Estado 1 to 4 through SelectedIndex + 1, and the default index 1
        // gives Estado 2 for new movements. CargarMovimientos and CargarEnFormulario treat Estado
        // 3 and 4 specially.
        cmbEstado.Items.AddRange(new object[]
        {
            T("Mov_EstadoPrevisto"), T("Mov_EstadoPendiente"),
            T("Mov_EstadoConfirmado"), T("Mov_EstadoAnulado")
        });
        cmbEstado.SelectedIndex = 1;
        y += 38;

        // Método de pago
        lblMetodoPago.Text = T("Mov_MetodoPago");
        lblMetodoPago.AutoSize = true;
        lblMetodoPago.Location = new Point(MX, y);
        y += 22;
        cmbMetodoPago.Location = new Point(MX, y);
        cmbMetodoPago.Size = new Size(MW, 28);
        cmbMetodoPago.DropDownStyle = ComboBoxStyle.DropDownList;
        // Index 0 is the "—" entry, saved as a null MetodoPago. Any other index is stored as the
        // method number itself, so the order of the items that follow must stay fixed.
        cmbMetodoPago.Items.Add("—");
        cmbMetodoPago.Items.AddRange(new object[]
        {
            T("Mov_MetDomiciliacion"), T("Mov_MetDebito"), T("Mov_MetCredito"),
            T("Mov_MetTransferencia"), T("Mov_MetEfectivo"), T("Mov_MetBizum"),
            T("Mov_MetCheque"), T("Mov_MetOtro")
        });
        cmbMetodoPago.SelectedIndex = 0;
        y += 38;

        // ── Panel vincular a Meta ─────────────────────────────────────────────
        pnlMeta.Location = new Point(MX - 4, y);
        pnlMeta.Size = new Size(MW + 8, 66);
        pnlMeta.BackColor = Color.FromArgb(245, 252, 245);
        pnlMeta.BorderStyle = BorderStyle.FixedSingle;
        pnlMeta.Visible = false;

        lblMetaLabel.Text = "🎯 " + T("Mov_AsignarMeta");
        lblMetaLabel.AutoSize = true;
        lblMetaLabel.Location = new Point(6, 6);
        lblMetaLabel.Font = FuentePequena;
        lblMetaLabel.ForeColor = ColorVerdeHeader;

        cmbMeta.Location = new Point(6, 26);
        cmbMeta.Size = new Size(MW - 4, 28);
        cmbMeta.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbMeta.Font = FuentePequena;

        pnlMeta.Controls.Add(lblMetaLabel);
        pnlMeta.Controls.Add(cmbMeta);
        y += 76;

        // ── Panel vincular a Deuda ────────────────────────────────────────────
        pnlDeuda.Location = new Point(MX - 4, y);
        pnlDeuda.Size = new Size(MW + 8, 66);
        pnlDeuda.BackColor = Color.FromArgb(255, 248, 245);
        pnlDeuda.BorderStyle = BorderStyle.FixedSingle;
        pnlDeuda.Visible = false;

        lblDeudaLabel.Text = "💳 " + T("Mov_AsignarDeuda");
        lblDeudaLabel.AutoSize = true;
        lblDeudaLabel.Location = new Point(6, 6);
        lblDeudaLabel.Font = FuentePequena;
        lblDeudaLabel.ForeColor = ColorRojoAlerta;

        cmbDeuda.Location = new Point(6, 26);
        cmbDeuda.Size = new Size(MW - 4, 28);
        cmbDeuda.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbDeuda.Font = FuentePequena;

        pnlDeuda.Controls.Add(lblDeudaLabel);
        pnlDeuda.Controls.Add(cmbDeuda);
        y += 76;

        // ── Panel dividir en cuotas ───────────────────────────────────────────
        pnlCuotas.Location = new Point(MX - 4, y);
        pnlCuotas.Size = new Size(MW + 8, 66);
        pnlCuotas.BackColor = Color.FromArgb(248, 248, 255);
        pnlCuotas.BorderStyle = BorderStyle.FixedSingle;
        pnlCuotas.Visible = false;

        lblCuotasLabel.Text = "✂ " + T("Mov_DividirCuotas");
        lblCuotasLabel.AutoSize = true;
        lblCuotasLabel.Location = new Point(6, 8);
        lblCuotasLabel.Font = FuentePequena;
        lblCuotasLabel.ForeColor = Color.DarkSlateBlue;

        chkDividirCuotas.Text = T("Mov_ChkDividir");
        chkDividirCuotas.AutoSize = true;
        chkDividirCuotas.Location = new Point(6, 26);
        chkDividirCuotas.Font = FuentePequena;
        chkDividirCuotas.ForeColor = Color.DarkSlateBlue;

        nudNumCuotas.Location = new Point(170, 24);
        nudNumCuotas.Size = new Size(54, 24);
        // The instalment count is limited to 2–60, and it is read only when the checkbox is ticked
        // at save time.
        nudNumCuotas.Minimum = 2;
        nudNumCuotas.Maximum = 60;
        nudNumCuotas.Value = 2;
        nudNumCuotas.Visible = false;
        nudNumCuotas.Font = FuentePequena;

        // The count spinner shows only while the box is ticked; ActualizarVisibilidadCuotas also
        // hides it when the whole panel is hidden.
        chkDividirCuotas.CheckedChanged += (s, e) =>
        {
            nudNumCuotas.Visible = chkDividirCuotas.Checked;
        };

        pnlCuotas.Controls.Add(lblCuotasLabel);
        pnlCuotas.Controls.Add(chkDividirCuotas);
        pnlCuotas.Controls.Add(nudNumCuotas);
        y += 76;

        // Notas
        lblNotas.Text = T("Mov_Notas");
        lblNotas.AutoSize = true;
        lblNotas.Location = new Point(MX, y);
        y += 22;
        txtNotas.Location = new Point(MX, y);
        txtNotas.Size = new Size(MW, 56);
        txtNotas.Multiline = true;
        txtNotas.ScrollBars = ScrollBars.Vertical;
        y += 72;

        // Botones de acción
        btnGuardar.Text = T("Mov_Guardar");
        btnGuardar.Size = new Size(110, 34);
        btnGuardar.Location = new Point(MX, y);
        EstiloBotonPrincipal(btnGuardar);
        btnGuardar.UseVisualStyleBackColor = false;

        btnCancelar.Text = T("Mov_Cancelar");
        btnCancelar.Size = new Size(90, 34);
        btnCancelar.Location = new Point(MX + 118, y);
        EstiloBotonSecundario(btnCancelar);
        btnCancelar.UseVisualStyleBackColor = false;

        // The confirm and cancel-movement buttons sit on a second row. They stay hidden until
        // CargarEnFormulario shows them according to the loaded movement's Estado.
        btnConfirmar.Text = T("Mov_Confirmar");
        btnConfirmar.Size = new Size(110, 34);
        btnConfirmar.Location = new Point(MX, y + 42);
        EstiloBotonPrincipal(btnConfirmar);
        btnConfirmar.BackColor = ColorVerdePrincipal;
        btnConfirmar.UseVisualStyleBackColor = false;
        btnConfirmar.Visible = false;

        btnAnular.Text = T("Mov_Anular");
        btnAnular.Size = new Size(110, 34);
        btnAnular.Location = new Point(MX + 118, y + 42);
        EstiloBotonPeligro(btnAnular);
        btnAnular.UseVisualStyleBackColor = false;
        btnAnular.Visible = false;

        pnlDetalle.Controls.AddRange(new Control[]
        {
            lblSeccion,
            lblTipo, cmbTipo,
            lblDescripcion, txtDescripcion,
            lblImporte, txtImporte, lblFecha, dtpFecha,
            lblCuenta, cmbCuenta,
            lblCategoria, cmbCategoria,
            lblEstado, cmbEstado,
            lblMetodoPago, cmbMetodoPago,
            pnlMeta,
            pnlDeuda,
            pnlCuotas,
            lblNotas, txtNotas,
            btnGuardar, btnCancelar, btnConfirmar, btnAnular
        });

        btnGuardar.Click += btnGuardar_Click;
        btnCancelar.Click += btnCancelar_Click;
        btnConfirmar.Click += btnConfirmar_Click;
        btnAnular.Click += btnAnular_Click;
    }

    // ─── Carga de datos ───────────────────────────────────────────────────────

    private void CargarDatosAuxiliares()
    {
        // The filter combo gets a plain text entry at index 0 that means all accounts, so
        // CargarMovimientos filters only when SelectedIndex > 0. Selecting index 0 here raises the
        // filter handler, which loads the list.
        _cuentas = CuentaService.ObtenerTodas(_ambito.IdAmbito);
        cmbFiltroCuenta.Items.Clear();
        cmbFiltroCuenta.Items.Add(T("Mov_FiltroTodas"));
        foreach (var c in _cuentas)
            cmbFiltroCuenta.Items.Add(new ComboCuentaItem(c));
        cmbFiltroCuenta.SelectedIndex = 0;

        // The edit combo holds only real accounts. With no accounts nothing is selected, and
        // saving stops at the account check.
        cmbCuenta.Items.Clear();
        foreach (var c in _cuentas)
            cmbCuenta.Items.Add(new ComboCuentaItem(c));
        if (cmbCuenta.Items.Count > 0) cmbCuenta.SelectedIndex = 0;

        _categorias = CategoriaService.ObtenerTodas(_ambito.IdAmbito);
        cmbCategoria.Items.Clear();
        foreach (var cat in _categorias)
            cmbCategoria.Items.Add(new ComboCategItem(cat));
        if (cmbCategoria.Items.Count > 0) cmbCategoria.SelectedIndex = 0;

        CargarMetasEnCombo();
        CargarDeudasEnCombo();
    }

    private void CargarMetasEnCombo()
    {
        // Reloaded after a save linked to a goal, so the percentages and the in-progress set stay
        // current. Index 0 is a placeholder whose null Meta means no goal.
        _metasProgreso = MetaService.ObtenerEnProgreso(_ambito.IdAmbito);
        cmbMeta.Items.Clear();
        cmbMeta.Items.Add(new ComboMetaItem(null, "— " + T("Mov_SinMeta") + " —"));
        foreach (var m in _metasProgreso)
            cmbMeta.Items.Add(new ComboMetaItem(m));
        cmbMeta.SelectedIndex = 0;
        // With no goals in progress the panel is hidden, and saving then ignores cmbMeta and
        // stores IdMeta as null.
        pnlMeta.Visible = _metasProgreso.Count > 0;
    }

    private void CargarDeudasEnCombo()
    {
        // Fetches all pending debts and then rebuilds the combo for the current type. Callers
        // reload after any payment or reversal, so the pending amounts shown are fresh.
        _deudasPendientes = DeudaService.ObtenerPendientes(_ambito.IdAmbito);
        RepoblarComboDeuda();
    }

    private void RepoblarComboDeuda()
    {
        // Gasto → deudas a pagar (Direccion = 1); Ingreso → deudas a cobrar (Direccion = 2)
        int direccionEsperada = cmbTipo.SelectedIndex == 0 ? 1 : 2;
        // Clears and rebuilds the combo, so any previous debt choice is lost; the placeholder at
        // index 0 is always selected afterwards.
        cmbDeuda.Items.Clear();
        cmbDeuda.Items.Add(new ComboDeudaItem(null, "— " + T("Mov_SinDeuda") + " —"));
        foreach (var d in _deudasPendientes.Where(d => d.Direccion == direccionEsperada))
            cmbDeuda.Items.Add(new ComboDeudaItem(d));
        cmbDeuda.SelectedIndex = 0;
    }

    private void ActualizarVisibilidadDeuda()
    {
        // Uses the same direction rule as RepoblarComboDeuda. The panel appears only if at least
        // one pending debt matches, so an income with only Direccion 1 debts hides it.
        int direccionEsperada = cmbTipo.SelectedIndex == 0 ? 1 : 2;
        RepoblarComboDeuda();
        pnlDeuda.Visible = _deudasPendientes.Any(d => d.Direccion == direccionEsperada);
        if (!pnlDeuda.Visible)
            cmbDeuda.SelectedIndex = 0;
    }

    private void ActualizarVisibilidadCuotas()
    {
        // Offered only for a new movement of the first type on an account whose Tipo is 4. Any
        // other combination hides the panel and unticks the box, so a stale tick cannot split a
        // later save.
        bool esGasto = cmbTipo.SelectedIndex == 0;
        bool esNuevo = _movimientoSeleccionado == null;
        bool cuentaEsCredito = cmbCuenta.SelectedItem is ComboCuentaItem cuCuotas
                               && cuCuotas.Cuenta.Tipo == 4;
        pnlCuotas.Visible = esGasto && esNuevo && cuentaEsCredito;
        if (!pnlCuotas.Visible)
        {
            chkDividirCuotas.Checked = false;
            nudNumCuotas.Visible = false;
        }
    }

    // ─── Lista y detalle ──────────────────────────────────────────────────────

    private void CargarMovimientos()
    {
        // Keeps the id of the current selection before the rebuild, so the same movement can be
        // reselected after a save or confirmation.
        int? idParaSeleccionar = _movimientoSeleccionado?.IdMovimiento;

        var todosDelMes = MovimientoService.ObtenerPorMes(_ambito.IdAmbito, _anioActual, _mesActual);

        // Index 0 is the all-accounts entry; any other index narrows the month's movements to that
        // account's IdCuenta.
        if (cmbFiltroCuenta.SelectedIndex > 0 &&
            cmbFiltroCuenta.SelectedItem is ComboCuentaItem itemCuenta)
        {
            _movimientos = todosDelMes.Where(m => m.IdCuenta == itemCuenta.Cuenta.IdCuenta).ToList();
        }
        else
        {
            _movimientos = todosDelMes;
        }

        lblMesActual.Text = ObtenerTextoMes();
        lstMovimientos.Items.Clear();

        // An empty month shows one grey row with no Tag. The selection handler then finds no
        // movement and returns, and the early return skips reselection.
        if (_movimientos.Count == 0)
        {
            var item = new ListViewItem("")
            {
                ForeColor = Color.LightGray,
            };
            item.SubItems.Add("");
            item.SubItems.Add(T("Mov_SinMovimientos"));
            item.SubItems.Add("");
            item.SubItems.Add("");
            lstMovimientos.Items.Add(item);
            return;
        }

        foreach (var mov in _movimientos)
        {
            // The first column marks direction: ▲ in green when EsIngreso is true, ▼ in red
            // otherwise. The movement itself is kept in Tag so it can be read back when the row is
            // selected.
            var item = new ListViewItem(mov.EsIngreso ? "▲" : "▼")
            {
                ForeColor = mov.EsIngreso ? ColorVerdePrincipal : ColorRojoAlerta,
                Tag = mov
            };
            item.SubItems.Add(mov.FechaPrevista.ToString("dd/MM"));
            item.SubItems.Add(mov.Descripcion + (mov.TieneMeta ? " 🎯" : ""));
            item.SubItems.Add($"{mov.Importe:N2} €");
            item.SubItems.Add(mov.EstadoDescripcion);

            // Estado 3 rows get a light green background and Estado 4 rows a light red one,
            // matching the third and fourth entries of cmbEstado.
            item.BackColor = mov.Estado switch
            {
                3 => Color.FromArgb(240, 255, 240),
                4 => Color.FromArgb(250, 240, 240),
                _ => ColorBlanco
            };

            lstMovimientos.Items.Add(item);
        }

        // A null id compares as false, so nothing is reselected after a new or cleared selection.
        // Selecting the row raises the list's SelectedIndexChanged, which reloads the detail form
        // from the freshly loaded instance.
        if (idParaSeleccionar > 0)
        {
            foreach (ListViewItem item in lstMovimientos.Items)
            {
                if (item.Tag is Movimiento m && m.IdMovimiento == idParaSeleccionar.Value)
                {
                    item.Selected = true;
                    break;
                }
            }
        }
    }

    private void MostrarDetalle(bool mostrar)
    {
        pnlDetalle.Visible = mostrar;
        pnlSinSeleccion.Visible = !mostrar;
    }

    /// <summary>
    /// Month name and year in the current culture, built from day 1 of the shown month.
    /// </summary>
    private string ObtenerTextoMes() =>
        new DateTime(_anioActual, _mesActual, 1).ToString("MMMM yyyy");

    private void CargarEnFormulario(Movimiento mov)
    {
        // Tipo and Estado are stored 1-based and the combos are 0-based, so both subtract one.
        // Setting cmbTipo raises its handler, which repopulates the debt combo for that direction.
        cmbTipo.SelectedIndex = mov.Tipo - 1;
        txtDescripcion.Text = mov.Descripcion;
        txtImporte.Text = mov.Importe.ToString("N2");
        dtpFecha.Value = mov.FechaPrevista;
        cmbEstado.SelectedIndex = mov.Estado - 1;

        // If the movement's account or category is no longer in the combos, the loop finds no
        // match and the previous selection stays.
        for (int i = 0; i < cmbCuenta.Items.Count; i++)
        {
            if (cmbCuenta.Items[i] is ComboCuentaItem ci && ci.Cuenta.IdCuenta == mov.IdCuenta)
            { cmbCuenta.SelectedIndex = i; break; }
        }

        for (int i = 0; i < cmbCategoria.Items.Count; i++)
        {
            if (cmbCategoria.Items[i] is ComboCategItem ci && ci.Categoria.IdCategoria == mov.IdCategoria)
            { cmbCategoria.SelectedIndex = i; break; }
        }

        // A null MetodoPago selects the "—" entry at index 0.
        cmbMetodoPago.SelectedIndex = mov.MetodoPago ?? 0;
        txtNotas.Text = mov.Notas ?? string.Empty;

        // Goal selection is restored only while the panel is visible. A goal that is no longer in
        // progress has no row, so the placeholder remains.
        if (pnlMeta.Visible)
        {
            cmbMeta.SelectedIndex = 0;
            if (mov.IdMeta.HasValue)
            {
                for (int i = 1; i < cmbMeta.Items.Count; i++)
                {
                    if (cmbMeta.Items[i] is ComboMetaItem ci && ci.Meta?.IdMeta == mov.IdMeta.Value)
                    { cmbMeta.SelectedIndex = i; break; }
                }
            }
        }

        // Instalments are only for new movements, so the panel is forced off when an existing one
        // is shown.
        pnlCuotas.Visible = false;
        chkDividirCuotas.Checked = false;
        nudNumCuotas.Visible = false;

        // Repopulating resets the debt combo to its placeholder. The link stored for this movement
        // is then looked up and selected, but only if its debt is still pending for the current
        // direction.
        ActualizarVisibilidadDeuda();
        cmbDeuda.SelectedIndex = 0;
        if (pnlDeuda.Visible && mov.IdMovimiento > 0)
        {
            // IdDeuda of the link is the debt id, and ImporteAplicado is the amount this movement
            // paid towards it (as used in btnGuardar_Click).
            var vinculo = MovimientoDeudaService.ObtenerPorMovimiento(mov.IdMovimiento);
            if (vinculo.HasValue)
            {
                for (int i = 1; i < cmbDeuda.Items.Count; i++)
                {
                    if (cmbDeuda.Items[i] is ComboDeudaItem cdi && cdi.Deuda?.IdDeuda == vinculo.Value.IdDeuda)
                    { cmbDeuda.SelectedIndex = i; break; }
                }
            }
        }

        // Confirm is offered while Estado is neither 3 nor 4, and cancelling the movement while
        // Estado is not 4.
        btnConfirmar.Visible = mov.Estado != 3 && mov.Estado != 4;
        btnAnular.Visible = mov.Estado != 4;
    }

    private void LimpiarFormulario()
    {
        // Resets every field to the defaults for a new movement: first type, Estado index 1, no
        // payment method, today's date and the first account and category.
        cmbTipo.SelectedIndex = 0;
        txtDescripcion.Text = string.Empty;
        txtImporte.Text = "0,00";
        dtpFecha.Value = DateTime.Today;
        cmbEstado.SelectedIndex = 1;
        cmbMetodoPago.SelectedIndex = 0;
        txtNotas.Text = string.Empty;

        if (cmbCuenta.Items.Count > 0) cmbCuenta.SelectedIndex = 0;
        if (cmbCategoria.Items.Count > 0) cmbCategoria.SelectedIndex = 0;
        if (pnlMeta.Visible) cmbMeta.SelectedIndex = 0;

        // ActualizarVisibilidadDeuda also rebuilds the debt combo for the first type, which leaves
        // the placeholder selected whether or not the panel ends up visible.
        cmbDeuda.SelectedIndex = 0;
        ActualizarVisibilidadDeuda();

        chkDividirCuotas.Checked = false;
        nudNumCuotas.Value = 2;
        nudNumCuotas.Visible = false;

        // Both state buttons stay hidden for an unsaved movement.
        btnConfirmar.Visible = false;
        btnAnular.Visible = false;
    }

    // ─── Eventos ──────────────────────────────────────────────────────────────

    private void btnMesAnterior_Click(object? sender, EventArgs e)
    {
        // Stepping through a DateTime on day 1 handles the year change, so month 1 goes back to
        // month 12 of the year before. The selection is dropped so the detail of a movement from
        // another month does not stay open.
        var fecha = new DateTime(_anioActual, _mesActual, 1).AddMonths(-1);
        _anioActual = fecha.Year;
        _mesActual = fecha.Month;
        _movimientoSeleccionado = null;
        MostrarDetalle(false);
        CargarMovimientos();
    }

    private void btnMesSiguiente_Click(object? sender, EventArgs e)
    {
        var fecha = new DateTime(_anioActual, _mesActual, 1).AddMonths(1);
        _anioActual = fecha.Year;
        _mesActual = fecha.Month;
        _movimientoSeleccionado = null;
        MostrarDetalle(false);
        CargarMovimientos();
    }

    /// <summary>
    /// Any filter change reloads the current month. It also runs during CargarDatosAuxiliares, when
    /// index 0 is first selected.
    /// </summary>
    private void cmbFiltroCuenta_SelectedIndexChanged(object? sender, EventArgs e) =>
        CargarMovimientos();

    private void lstMovimientos_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // Clearing the selection only disables Duplicate; the detail form keeps its contents and
        // _movimientoSeleccionado keeps its value.
        if (lstMovimientos.SelectedItems.Count == 0)
        {
            btnDuplicar.Enabled = false;
            return;
        }
        btnDuplicar.Enabled = true;

        // Rows without a Tag, such as the empty-month placeholder, end the handler here.
        var mov = lstMovimientos.SelectedItems[0].Tag as Movimiento;
        if (mov == null) return;

        // Must be stored before CargarEnFormulario, because the cmbTipo and cmbCuenta handlers it
        // triggers read it to keep the instalment panel hidden.
        _movimientoSeleccionado = mov;
        lblSeccion.Text = mov.Descripcion;
        CargarEnFormulario(mov);
        MostrarDetalle(true);
    }

    private void btnNuevo_Click(object? sender, EventArgs e)
    {
        // Clearing the list selection may raise the selection handler, which then only disables
        // Duplicate. Clearing _movimientoSeleccionado afterwards makes the next save create a new
        // movement.
        lstMovimientos.SelectedItems.Clear();
        _movimientoSeleccionado = null;
        btnDuplicar.Enabled = false;
        lblSeccion.Text = T("Mov_Nuevo");
        LimpiarFormulario();
        MostrarDetalle(true);
        txtDescripcion.Focus();
    }

    private void btnDuplicar_Click(object? sender, EventArgs e)
    {
        if (_movimientoSeleccionado == null) return;

        // Guardamos referencia a la plantilla antes de limpiar
        var plantilla = _movimientoSeleccionado;

        // State is cleared first, so the template's fields are copied into a form in new mode and
        // saving creates a separate movement.
        lstMovimientos.SelectedItems.Clear();
        _movimientoSeleccionado = null;
        btnDuplicar.Enabled = false;
        lblSeccion.Text = T("Mov_Nuevo");
        LimpiarFormulario();

        // Precargamos los datos de la plantilla pero con la fecha de hoy
        cmbTipo.SelectedIndex = plantilla.Tipo - 1;
        // Only type, description, amount, account and category are copied; state, method, notes,
        // goal and debt keep the defaults from LimpiarFormulario. Setting the type raises its
        // handler, which filters the debts again for that type.
        txtDescripcion.Text = plantilla.Descripcion;
        txtImporte.Text = plantilla.Importe.ToString("N2");

        // Seleccionamos la cuenta y categoría si siguen existiendo
        for (int i = 0; i < cmbCuenta.Items.Count; i++)
        {
            if (cmbCuenta.Items[i] is ComboCuentaItem ci && ci.Cuenta.IdCuenta == plantilla.IdCuenta)
            { cmbCuenta.SelectedIndex = i; break; }
        }

        for (int i = 0; i < cmbCategoria.Items.Count; i++)
        {
            if (cmbCategoria.Items[i] is ComboCategItem ci && ci.Categoria.IdCategoria == plantilla.IdCategoria)
            { cmbCategoria.SelectedIndex = i; break; }
        }

        // La fecha siempre es hoy — es una operación nueva
        dtpFecha.Value = DateTime.Today;

        MostrarDetalle(true);
        dtpFecha.Focus();
    }

    private void btnTraspaso_Click(object? sender, EventArgs e)
    {
        // At least two accounts are needed because the origin and destination must differ.
        if (_cuentas.Count < 2)
        {
            MostrarAviso(T("Mov_TraspasoMinCuentas"), T("App_Aviso"));
            return;
        }

        // Construir formulario modal en caliente
        using var frm = new Form
        {
            Text = T("Mov_Traspaso"),
            Size = new Size(380, 300),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };

        // M is the margin, W the width of the long fields and y the top offset every control is
        // placed from. The using declaration disposes the dialog, along with the controls added to
        // it, when the method ends.
        const int M = 12;
        int y = M;
        const int W = 340;

        var lblOrigen = new Label { Text = T("Mov_TraspasoOrigen") + ":", Location = new Point(M, y), AutoSize = true };
        var cmbOrigen = new ComboBox { Location = new Point(M, y + 20), Size = new Size(W, 28), DropDownStyle = ComboBoxStyle.DropDownList };

        var lblDestino = new Label { Text = T("Mov_TraspasoDestino") + ":", Location = new Point(M, y + 58), AutoSize = true };
        var cmbDestino = new ComboBox { Location = new Point(M, y + 78), Size = new Size(W, 28), DropDownStyle = ComboBoxStyle.DropDownList };

        var lblImporte = new Label { Text = T("Mov_Importe") + ":", Location = new Point(M, y + 116), AutoSize = true };
        var txtImporte = new TextBox { Location = new Point(M, y + 136), Size = new Size(160, 28), Text = "0,00" };

        var lblFecha = new Label { Text = T("Mov_Fecha") + ":", Location = new Point(M + 180, y + 116), AutoSize = true };
        var dtpFechaT = new DateTimePicker { Location = new Point(M + 180, y + 136), Size = new Size(160, 28), Format = DateTimePickerFormat.Short, Value = DateTime.Today };

        var lblDesc = new Label { Text = T("Mov_Descripcion") + ":", Location = new Point(M, y + 174), AutoSize = true };
        var txtDesc = new TextBox { Location = new Point(M, y + 194), Size = new Size(W, 28), Text = T("Mov_TraspasoConcepto") };

        var btnAceptar = new Button { Text = T("App_Aceptar"), DialogResult = DialogResult.OK, Location = new Point(M + 130, y + 232), Size = new Size(100, 30) };
        var btnCancelar = new Button { Text = T("App_Cancelar"), DialogResult = DialogResult.Cancel, Location = new Point(M + 240, y + 232), Size = new Size(100, 30) };

        // Both combos list the same accounts, and the destination defaults to the second one so
        // the initial pair differs.
        foreach (var c in _cuentas)
        {
            cmbOrigen.Items.Add(new ComboCuentaItem(c));
            cmbDestino.Items.Add(new ComboCuentaItem(c));
        }

        cmbOrigen.SelectedIndex  = 0;
        cmbDestino.SelectedIndex = _cuentas.Count > 1 ? 1 : 0;

        frm.Controls.AddRange(new Control[]
        {
            lblOrigen, cmbOrigen, lblDestino, cmbDestino,
            lblImporte, txtImporte, lblFecha, dtpFechaT,
            lblDesc, txtDesc, btnAceptar, btnCancelar
        });
        frm.AcceptButton = btnAceptar;
        frm.CancelButton = btnCancelar;

        // Only an OK result continues. The controls keep their values after the dialog closes, so
        // they can still be read below.
        if (frm.ShowDialog(this) != DialogResult.OK) return;

        var origenItem = cmbOrigen.SelectedItem as ComboCuentaItem;
        var destinoItem = cmbDestino.SelectedItem as ComboCuentaItem;
        if (origenItem == null || destinoItem == null)
        {
            MostrarAviso(T("Err_CampoObligatorio"), T("App_Aviso"));
            return;
        }
        // Origin and destination are compared by IdCuenta.
        if (origenItem.Cuenta.IdCuenta == destinoItem.Cuenta.IdCuenta)
        {
            MostrarAviso(T("Mov_TraspasoMismaCuenta"), T("App_Aviso"));
            return;
        }

        // Parsed with the same rules as the main form. Text that does not parse gives 0, which is
        // rejected here along with negative amounts.
        decimal importe = NormalizarImporte(txtImporte.Text);
        if (importe <= 0m)
        {
            MostrarAviso(T("Err_ImporteInvalido"), T("App_Aviso"));
            return;
        }

        string concepto = string.IsNullOrWhiteSpace(txtDesc.Text)
            ? T("Mov_TraspasoConcepto")
            : txtDesc.Text.Trim();

        // Picks the first category whose name contains "Transferencia" in any case, and otherwise
        // the first category in the list. Only an empty category list stops the transfer.
        var categoriaPdt = _categorias.FirstOrDefault(c =>
            c.Nombre.Contains("Transferencia", StringComparison.OrdinalIgnoreCase)) ?? _categorias.FirstOrDefault();
        if (categoriaPdt == null)
        {
            MostrarError(T("Mov_TraspasoSinCategoria"), T("App_Error"));
            return;
        }

        // Outgoing half: Tipo 1 on the origin account, already at Estado 3, with a description
        // naming the destination. The incoming half below mirrors it with Tipo 2 on the
        // destination account.
        var salida = new Movimiento
        {
            IdTenant      = _usuario.IdTenant,
            IdAmbito      = _ambito.IdAmbito,
            IdUsuario     = _usuario.IdUsuario,
            IdCuenta      = origenItem.Cuenta.IdCuenta,
            IdCategoria   = categoriaPdt.IdCategoria,
            Tipo          = 1,
            Importe       = importe,
            Descripcion   = $"⇄ {concepto} → {destinoItem.Cuenta.NombreCorto}",
            Estado        = 3,
            FechaPrevista = dtpFechaT.Value.Date,
            Periodicidad  = 0,
            EsPlantilla   = false
        };

        var entrada = new Movimiento
        {
            IdTenant      = _usuario.IdTenant,
            IdAmbito      = _ambito.IdAmbito,
            IdUsuario     = _usuario.IdUsuario,
            IdCuenta      = destinoItem.Cuenta.IdCuenta,
            IdCategoria   = categoriaPdt.IdCategoria,
            Tipo          = 2,
            Importe       = importe,
            Descripcion   = $"⇄ {concepto} ← {origenItem.Cuenta.NombreCorto}",
            Estado        = 3,
            FechaPrevista = dtpFechaT.Value.Date,
            Periodicidad  = 0,
            EsPlantilla   = false
        };

        // Both halves and the concept go to the service in one call, and the list is reloaded only
        // when it reports success.
        var res = MovimientoService.CrearTransferencia(salida, entrada, concepto);
        if (!res.Exitoso)
        {
            MostrarError(res.Mensaje, T("App_Error"));
            return;
        }
        MostrarExito(T("Mov_TraspasoExito"), T("App_Nombre"));
        CargarMovimientos();
    }

    private void btnGuardar_Click(object? sender, EventArgs e)
    {
        // Checks run in the order description, amount, account, category. Each failure focuses the
        // failing field and stops the save.
        if (string.IsNullOrWhiteSpace(txtDescripcion.Text))
        {
            MostrarAviso(T("Err_CampoObligatorio"), T("App_Aviso"));
            txtDescripcion.Focus();
            return;
        }

        // An empty, unparsable or non-positive amount is rejected. For example, "0,00" normalises
        // to 0 and stops here, while "1.234,56" becomes 1234.56 and passes.
        decimal importe = NormalizarImporte(txtImporte.Text);
        if (importe <= 0)
        {
            MostrarAviso(T("Err_ImporteInvalido"), T("App_Aviso"));
            txtImporte.Focus();
            return;
        }

        if (cmbCuenta.SelectedItem is not ComboCuentaItem cuentaItem)
        {
            MostrarAviso(T("Err_CampoObligatorio"), T("App_Aviso"));
            cmbCuenta.Focus();
            return;
        }

        var categItem = cmbCategoria.SelectedItem as ComboCategItem;
        if (categItem == null)
        {
            MostrarAviso(T("Err_CampoObligatorio"), T("App_Aviso"));
            cmbCategoria.Focus();
            return;
        }
        // Editing reuses the selected instance so its IdMovimiento reaches Editar; otherwise a new
        // instance is used. Each field below is overwritten from the form, and Periodicidad 0 and
        // EsPlantilla false are always written.
        var mov = _movimientoSeleccionado ?? new Movimiento();
        mov.IdTenant = _usuario.IdTenant;
        mov.IdAmbito = _ambito.IdAmbito;
        mov.IdUsuario = _usuario.IdUsuario;
        mov.IdCuenta = cuentaItem.Cuenta.IdCuenta;
        mov.IdCategoria = categItem.Categoria.IdCategoria;
        mov.Tipo = cmbTipo.SelectedIndex + 1;
        mov.Descripcion = txtDescripcion.Text.Trim();
        mov.Importe = importe;
        mov.FechaPrevista = dtpFecha.Value.Date;
        mov.Estado = cmbEstado.SelectedIndex + 1;
        // Index 0 ("—") is saved as null, and any other index as the method number.
        mov.MetodoPago = cmbMetodoPago.SelectedIndex == 0 ? null : cmbMetodoPago.SelectedIndex;
        mov.Notas = string.IsNullOrWhiteSpace(txtNotas.Text) ? null : txtNotas.Text.Trim();
        mov.Periodicidad = 0;
        mov.EsPlantilla = false;
        // A goal is linked only while the goal panel is visible and a real goal, not the
        // placeholder, is chosen.
        mov.IdMeta = pnlMeta.Visible && cmbMeta.SelectedItem is ComboMetaItem metaItem
                        && metaItem.Meta != null ? metaItem.Meta.IdMeta : (int?)null;

        // ── Aviso si el gasto dejaría la cuenta en descubierto ──────────────
        // Sólo aplica a gastos desde cuenta corriente
        if (mov.Tipo == 1 && cuentaItem.Cuenta.Tipo == 3 &&
            CreditoService.SaldoSeraDescubierto(mov.IdCuenta, mov.Importe))
        {
            // For the first type on an account of Tipo 3, CreditoService.SaldoSeraDescubierto is
            // consulted. When it returns true the user is asked to confirm, and declining cancels
            // the save.
            if (!PedirConfirmacion(T("Mov_Aviso_Descubierto"), T("App_Aviso")))
                return;
        }

        // ── Validar límite de crédito si es un gasto desde tarjeta ──────────────
        if (mov.Tipo == 1 && cuentaItem.Cuenta.Tipo == 4)
        {
            // For the first type on an account of Tipo 4, the full account from _cuentas goes to
            // ValidarGastoCredito. A failure blocks the save and shows the service's message.
            var cuentaCompleta = _cuentas.Find(c => c.IdCuenta == mov.IdCuenta);
            if (cuentaCompleta != null)
            {
                var validacionCredito = CreditoService.ValidarGastoCredito(cuentaCompleta, mov.Importe);
                if (!validacionCredito.Exitoso)
                {
                    MostrarError(validacionCredito.Mensaje, T("App_Error"));
                    return;
                }
            }
        }

        // ── Avisar si el importe supera lo pendiente de la deuda ─────────────
        if (pnlDeuda.Visible &&
            cmbDeuda.SelectedItem is ComboDeudaItem deudaItemPrevio &&
            deudaItemPrevio.Deuda != null)
        {
            // When editing, the amount this movement already applied to its linked debt is added
            // back, because saving reverts that payment before applying the new one. For example,
            // 300 pending plus 100 applied earlier gives 400, so a new amount of 450 asks for
            // confirmation and 400 does not.
            decimal aportacionPrevia = 0m;
            if (_movimientoSeleccionado != null)
            {
                var existente = MovimientoDeudaService.ObtenerPorMovimiento(_movimientoSeleccionado.IdMovimiento);
                if (existente != null) aportacionPrevia = existente.Value.ImporteAplicado;
            }

            decimal pendienteDisponible = deudaItemPrevio.Deuda.ImportePendiente + aportacionPrevia;

            if (importe > pendienteDisponible &&
                !PedirConfirmacion(
                    string.Format(T("Mov_DeudaImporteSuperaPendiente"), importe.ToString("N2"), pendienteDisponible.ToString("N2"), deudaItemPrevio.Deuda.Nombre),
                    T("App_Aviso")))
                return;
        }

        // Create or edit depends on whether a movement was selected. Any failure stops the save
        // before debts, goals or instalments are touched.
        ResultadoOperacion resultado;
        if (_movimientoSeleccionado == null)
        {
            resultado = MovimientoService.Crear(mov);
        }
        else
        {
            resultado = MovimientoService.Editar(mov);
        }

        if (!resultado.Exitoso)
        {
            MostrarError(resultado.Mensaje, T("App_Error"));
            return;
        }

        // ── Vincular e ingresar a la deuda seleccionada ──────────────────────
        if (pnlDeuda.Visible &&
            cmbDeuda.SelectedItem is ComboDeudaItem deudaItem &&
            deudaItem.Deuda != null)
        {
            // For a new movement the id comes from resultado.IdGenerado. When editing, the old
            // payment is reverted first so the debt is not paid twice, and then the full amount is
            // registered against the chosen debt.
            int idMovReal = _movimientoSeleccionado?.IdMovimiento ?? resultado.IdGenerado;

            // Si estábamos editando, primero revertimos el pago anterior
            if (_movimientoSeleccionado != null)
                MovimientoDeudaService.RevertirPagoSiVinculado(idMovReal);

            var pagoDeudaRes = DeudaService.RegistrarPago(deudaItem.Deuda.IdDeuda, importe, idMovReal);

            // A failed debt payment only warns, since the movement is already saved. A success
            // message containing "liquidada" is taken as the debt being settled. This branch
            // returns after reloading, so the goal message and instalment split below are not
            // reached when a debt is linked.
            if (!pagoDeudaRes.Exitoso)
                MostrarAviso(pagoDeudaRes.Mensaje, T("App_Aviso"));
            else if (pagoDeudaRes.Mensaje.Contains("liquidada", StringComparison.OrdinalIgnoreCase))
                MostrarExito("🎉 " + T("Mov_DeudaLiquidada") + ": " + deudaItem.Deuda.Nombre, T("App_Nombre"));
            else
                MostrarExito(T("Mov_ExitoGuardado"), T("App_Nombre"));

            CargarDeudasEnCombo();
            ActualizarVisibilidadDeuda();
            CargarMovimientos();
            return;
        }

        // Si estábamos editando y se eligió "sin deuda", revertimos el pago anterior
        if (_movimientoSeleccionado != null)
        {
            // If the placeholder was chosen while editing, an earlier link is reverted only when
            // its debt is still in the pending list loaded earlier.
            var vinculoPrevio = MovimientoDeudaService.ObtenerPorMovimiento(_movimientoSeleccionado.IdMovimiento);
            if (vinculoPrevio.HasValue && _deudasPendientes.Any(d => d.IdDeuda == vinculoPrevio.Value.IdDeuda))
            {
                MovimientoDeudaService.RevertirPagoSiVinculado(_movimientoSeleccionado.IdMovimiento);
                CargarDeudasEnCombo();
            }
        }

        // ── Actualizar progreso meta si se vinculó ───────────────────────────
        if (mov.IdMeta.HasValue)
        {
            // Reads the goal back after the save to report its progress. When the goal is found
            // the method returns here, so the instalment split below is not reached for a movement
            // linked to a goal.
            var metaActualizada = MetaService.ObtenerPorId(mov.IdMeta.Value);
            if (metaActualizada != null)
            {
                if (metaActualizada.EstaConseguida)
                    MostrarExito("🎉 " + T("Mov_MetaConseguida") + ": " + metaActualizada.Nombre, T("App_Nombre"));
                else
                    MostrarExito(
                        T("Mov_ExitoGuardado") + " — " +
                        $"🎯 {metaActualizada.Nombre}: {metaActualizada.PorcentajeConseguido}%",
                        T("App_Nombre"));
                CargarMetasEnCombo();
                CargarMovimientos();
                return;
            }
        }

        // ── Dividir en cuotas si procede ─────────────────────────────────────
        if (pnlCuotas.Visible && chkDividirCuotas.Checked && _movimientoSeleccionado == null)
        {
            // Runs only for a new movement with the panel visible and the box ticked. The saved
            // movement is read back by its generated id and split into the chosen number of
            // instalments, 2 to 60. If it cannot be read back, the general success message below
            // is shown instead.
            var movCreado = MovimientoService.ObtenerPorId(resultado.IdGenerado);
            if (movCreado != null)
            {
                var resCuotas = CreditoService.DividirEnCuotas(movCreado, (int)nudNumCuotas.Value);
                if (!resCuotas.Exitoso)
                    MostrarAviso(resCuotas.Mensaje, T("App_Aviso"));
                else
                    MostrarExito(resCuotas.Mensaje, T("App_Nombre"));
                CargarMovimientos();
                return;
            }
        }

        MostrarExito(T("Mov_ExitoGuardado"), T("App_Nombre"));
        CargarMovimientos();
    }

    private void btnCancelar_Click(object? sender, EventArgs e)
    {
        // When editing, Cancel reloads the stored movement into the fields, discarding unsaved
        // edits but keeping the form open; for a new movement it hides the form instead.
        if (_movimientoSeleccionado != null)
        {
            CargarEnFormulario(_movimientoSeleccionado);
            return;
        }
        MostrarDetalle(false);
        lstMovimientos.SelectedItems.Clear();
    }

    private void btnConfirmar_Click(object? sender, EventArgs e)
    {
        // Asks first, then has the service confirm the movement by id. A failure leaves the list
        // untouched.
        if (_movimientoSeleccionado == null) return;
        if (!PedirConfirmacion(T("Mov_ConfirmarConfirmar"), T("App_Aviso"))) return;

        var resultado = MovimientoService.Confirmar(_movimientoSeleccionado.IdMovimiento);
        if (!resultado.Exitoso)
        {
            MostrarError(resultado.Mensaje, T("App_Error"));
            return;
        }
        MostrarExito(T("Mov_ExitoConfirmado"), T("App_Nombre"));
        CargarMovimientos();
    }

    private void btnAnular_Click(object? sender, EventArgs e)
    {
        if (_movimientoSeleccionado == null) return;

        // The linked movement's id is fetched before cancelling, and its presence switches the
        // prompt to the transfer text key.
        int? idVinculado = MovimientoService.ObtenerMovimientoVinculado(_movimientoSeleccionado.IdMovimiento);

        string mensajeConfirmacion = idVinculado.HasValue
            ? T("Mov_ConfirmarAnularTraspaso")
            : T("Mov_ConfirmarAnular");

        if (!PedirConfirmacion(mensajeConfirmacion, T("App_Aviso"))) return;

        var resultado = MovimientoService.Anular(_movimientoSeleccionado.IdMovimiento);
        if (!resultado.Exitoso)
        {
            MostrarError(resultado.Mensaje, T("App_Error"));
            return;
        }

        // Revertir el pago de deuda si este movimiento estaba vinculado a una
        MovimientoDeudaService.RevertirPagoSiVinculado(_movimientoSeleccionado.IdMovimiento);

        // Once the main movement is cancelled, any debt payment tied to it is reverted. The linked
        // movement is then cancelled too, and a failure there only warns because the first
        // cancellation has already happened.
        if (idVinculado.HasValue)
        {
            var linked = MovimientoService.Anular(idVinculado.Value);
            if (!linked.Exitoso)
                MostrarAviso(T("Mov_AnularVinculadoError"), T("App_Aviso"));
        }

        // Debts are reloaded because a reversal changes pending amounts. The selection is dropped,
        // so the list reload reselects nothing.
        CargarDeudasEnCombo();
        MostrarExito(T("Mov_ExitoAnulado"), T("App_Nombre"));
        _movimientoSeleccionado = null;
        MostrarDetalle(false);
        CargarMovimientos();
    }

    /// <summary>
    /// Treats dots as grouping and the comma as the decimal separator, then parses with the
    /// invariant culture, so "1.234,56" becomes "1234.56" and then 1234.56. Text that does not
    /// parse returns 0, which every caller rejects.
    /// </summary>
    private static decimal NormalizarImporte(string texto) =>
        decimal.TryParse(texto.Replace(".", "").Replace(',', '.'),
            NumberStyles.Any, CultureInfo.InvariantCulture, out var r) ? r : 0;

    /// <summary>
    /// Disposes the components container only when disposing is true, then lets the base form
    /// dispose its controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Only creates the components container that Dispose releases; every visible control is built
    /// in ConstruirUI.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
    }
}
