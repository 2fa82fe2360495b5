/*
 * Main window shown after login for one user. The constructor builds the header, the side
 * navigation and the content panel in code, then loads the user's scopes from AmbitoService into
 * the header combo box. The selected scope, held in _ambitoActual, drives the dashboard, which
 * queries several services and draws summary cards and one row per account into the content panel.
 * Navigation buttons open modal dialogs and then redraw the dashboard or reload the scopes.
 * Drawing waits until the window handle exists, so the first dashboard appears in the Shown
 * handler, which also writes a local session file that FormClosed deletes.
 */
using HomeManager.Models;
using HomeManager.Helpers;
using HomeManager.Forms;
using System.ComponentModel;
using System.Security;
using HomeManager.Services;

namespace HomeManager
{
    public partial class FormPrincipal : FormBase
    {
        // ── Estado ────────────────────────────────────────────────────────────
        private readonly Usuario _usuario;
        /// <summary>
        /// Scopes belonging to the current user, filled by CargarAmbitos. The list is also the
        /// combo box data source, so the index fallback in cmbAmbito_SelectedIndexChanged relies on
        /// both having the same order. Informes and backup receive the whole list.
        /// </summary>
        private List<Ambito> _ambitos = [];
        /// <summary>
        /// Null when the user has no scopes. Every Abrir* method that needs a scope checks it
        /// first, and MostrarDashboard returns early while it is null.
        /// </summary>
        private Ambito? _ambitoActual;

        // ── Controles: Cabecera ───────────────────────────────────────────────
        private Panel pnlCabecera = new Panel();
        private Label lblAppNombre = new Label();
        private Label lblUsuarioNombre = new Label();
        /// <summary>
        /// Starts as a bare bell; ActualizarBadgeAlertas appends the pending alert count whenever
        /// it is above zero.
        /// </summary>
        private Label lblAlertas = new Label();
        /// <summary>
        /// Hidden until ComprobarActualizacionesAsync reports an available update.
        /// </summary>
        private Label lblUpdate = new Label();
        private ComboBox cmbAmbito = new ComboBox();
        private Label lblAmbitoLabel = new Label();

        // ── Controles: Navegación lateral ────────────────────────────────────
        private Panel pnlNav = new Panel();
        private Button btnDashboard = new Button();
        private Button btnCuentas = new Button();
        private Button btnMovimientos = new Button();
        private Button btnPresupuestos = new Button();
        private Button btnMetas = new Button();
        private Button btnDeudas = new Button();
        private Button btnGarantias = new Button();
        private Button btnAlertas = new Button();
        private Button btnAmbitos = new Button();
        private Button btnConfiguracion = new Button();
        private Button btnCategorias = new Button();
        private Button btnUsuarios = new Button();
        private Button btnInicializacion = new Button();
        private Button btnInformes = new Button();
        private Button btnBackup = new Button();

        // ── Controles: Panel de contenido ────────────────────────────────────
        private Panel pnlContenido = new Panel();

        // ── Controles: Dashboard ──────────────────────────────────────────────
        private Panel pnlDashboard = new Panel();
        private Panel pnlSaldo = new Panel();
        private Panel pnlIngresos = new Panel();
        private Panel pnlGastos = new Panel();
        private Panel pnlBalance = new Panel();
        private Panel pnlAlertasRes = new Panel();
        private Panel pnlPresupuestos = new Panel();
        private Panel pnlMetasRes = new Panel();
        private Panel pnlDeudasRes = new Panel();
        private System.ComponentModel.IContainer? components;

        // ══════════════════════════════════════════════════════════════════════
        //  CONSTRUCTOR
        // ══════════════════════════════════════════════════════════════════════
        public FormPrincipal(Usuario usuario)
        {
            // Assigned first because ConstruirCabecera reads _usuario.Nombre and CargarAmbitos
            // reads _usuario.IdUsuario.
            _usuario = usuario;
            InitializeComponent();
            // The controls must be configured before CargarAmbitos binds cmbAmbito and writes into
            // pnlContenido.
            ConstruirUI();
            // Runs before the handle exists, so its MostrarDashboard call returns without drawing;
            // it only settles which scope is current.
            CargarAmbitos();
            // Shown is the first point where the handle exists, so the first dashboard is drawn
            // there.
            Shown += FormPrincipal_Shown;
            FormClosed += FormPrincipal_FormClosed;
        }

        // ══════════════════════════════════════════════════════════════════════
        //  CONSTRUCCIÓN DE LA UI
        // ══════════════════════════════════════════════════════════════════════

        private void ConstruirUI()
        {
            Text = T("App_Nombre");
            // Initial size 1250x780; the minimum below keeps at least 1050x700, which the card
            // width formula in MostrarDashboard depends on.
            Size = new Size(1250, 780);
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(1050, 700);
            FormBorderStyle = FormBorderStyle.Sizable;

            ConstruirCabecera();
            ConstruirNavegacion();
            ConstruirPanelContenido();

            // WinForms docks controls from the back of the collection forward, so the header
            // (added last) takes the full top width first, the navigation then fills the left edge
            // below it, and the content panel fills what remains. Changing this order changes that
            // layout.
            Controls.AddRange(new Control[]{ pnlContenido, pnlNav, pnlCabecera });
        }

        private void ConstruirCabecera()
        {
            pnlCabecera.BackColor = ColorVerdeHeader;
            pnlCabecera.Dock = DockStyle.Top;
            // Header height 56; the labels and the combo box below are placed at fixed pixel
            // positions inside it.
            pnlCabecera.Height = 56;

            lblAppNombre.Text = T("App_Nombre");
            lblAppNombre.ForeColor = ColorBlanco;
            lblAppNombre.Font = FuenteSubtitulo;
            lblAppNombre.AutoSize = true;
            lblAppNombre.Location = new Point(16, 16);

            // Usuario activo
            lblUsuarioNombre.Text = $"👤 {_usuario.Nombre}";
            lblUsuarioNombre.ForeColor = ColorVerdeClaro;
            lblUsuarioNombre.Font = FuenteBase;
            lblUsuarioNombre.AutoSize = true;
            lblUsuarioNombre.Location = new Point(160, 19);

            // Selector de ámbito
            lblAmbitoLabel.Text = T("Ppal_Ambito");
            lblAmbitoLabel.ForeColor = ColorVerdeClaro;
            lblAmbitoLabel.Font = FuentePequena;
            lblAmbitoLabel.AutoSize = true;
            lblAmbitoLabel.Location = new Point(340, 19);

            cmbAmbito.Location = new Point(430, 14);
            cmbAmbito.Size = new Size(200, 25);
            // DropDownList stops free typing, so only scopes from the bound list can be chosen.
            cmbAmbito.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbAmbito.Font = FuentePequena;
            // Display and value members are set here and set again in CargarAmbitos after the
            // DataSource is cleared.
            cmbAmbito.DisplayMember = "Nombre";
            cmbAmbito.ValueMember = "IdAmbito";

            // Badge alertas
            lblAlertas.Text = "🔔";
            lblAlertas.ForeColor = ColorBlanco;
            lblAlertas.Font = new Font("Arial", 16f);
            lblAlertas.AutoSize = true;
            lblAlertas.Cursor = Cursors.Hand;
            lblAlertas.Location = new Point(660, 12);

            pnlCabecera.Controls.AddRange(new Control[]
            {
                lblAppNombre, lblUsuarioNombre,
                lblAmbitoLabel, cmbAmbito, lblAlertas
            });

            // CargarAmbitos detaches and reattaches this same handler around each rebinding.
            cmbAmbito.SelectedIndexChanged += cmbAmbito_SelectedIndexChanged;
            lblAlertas.Click += lblAlertas_Click;

            // Badge actualización
            lblUpdate.Text = $"🔄 {T("Upd_Disponible")}";
            lblUpdate.ForeColor = ColorNaranjaAviso;
            lblUpdate.Font = new Font("Arial", 8.5f, FontStyle.Bold);
            lblUpdate.AutoSize = true;
            lblUpdate.Cursor = Cursors.Hand;
            lblUpdate.Location = new Point(700, 19);
            // Stays hidden unless the update check finds a newer version.
            lblUpdate.Visible = false;
            pnlCabecera.Controls.Add(lblUpdate);
            // Leads to AbrirConfiguracion, so users with Rol above 2 see the permission warning
            // instead.
            lblUpdate.Click += lblUpdate_Click;
        }

        private void ConstruirNavegacion()
        {
            pnlNav.BackColor = ColorVerdeOscuro;
            pnlNav.Dock = DockStyle.Left;
            pnlNav.Width = 190;

            // Configurar cada botón de navegación
            var botones = new[]
            {
                (btnDashboard,    T("Nav_Dashboard")),
                (btnUsuarios,     T("Nav_Usuarios")),
                (btnAmbitos,      T("Nav_Ambitos")),
                (btnCuentas,      T("Nav_Cuentas")),
                (btnCategorias,   T("Nav_Categorias")),
                (btnMovimientos,  T("Nav_Movimientos")),
                (btnPresupuestos, T("Nav_Presupuestos")),
                (btnMetas,        T("Nav_Metas")),
                (btnDeudas,       T("Nav_Deudas")),
                (btnGarantias,    T("Nav_Garantias")),
                (btnAlertas,      T("Nav_Alertas")),
                (btnInformes,     T("Nav_Informes")),
                (btnBackup,       T("Nav_Backup")),
                (btnInicializacion, T("Nav_Inicializacion"))
            };

            // Each button is 40 tall and the step is 43, which leaves a 3 px gap. With the 14
            // buttons listed, the last one starts at 10 + 13 × 43 = 569 and ends at 609.
            int top = 10;
            foreach (var (boton, texto) in botones)
            {
                boton.Text = texto;
                boton.Size = new Size(180, 40);
                boton.Location = new Point(5, top);
                boton.FlatStyle = FlatStyle.Flat;
                boton.FlatAppearance.BorderSize = 0;
                boton.FlatAppearance.MouseOverBackColor = ColorVerdePrincipal;
                boton.BackColor = ColorVerdeOscuro;
                boton.ForeColor = ColorBlanco;
                boton.Font = FuenteBase;
                boton.TextAlign = ContentAlignment.MiddleLeft;
                boton.Cursor = Cursors.Hand;
                boton.UseVisualStyleBackColor = false;
                // Tag keeps the translated label text for the button.
                boton.Tag = texto;
                pnlNav.Controls.Add(boton);
                // Moves the next button down by one button height plus the gap.
                top += 43;
            }

            // Botón de configuración al final
            btnConfiguracion.Text = T("Nav_Configuracion");
            btnConfiguracion.Size = new Size(180, 36);
            btnConfiguracion.FlatStyle = FlatStyle.Flat;
            btnConfiguracion.FlatAppearance.BorderSize = 0;
            btnConfiguracion.BackColor = ColorVerdeOscuro;
            btnConfiguracion.ForeColor = ColorVerdeClaro;
            btnConfiguracion.Font = FuentePequena;
            btnConfiguracion.TextAlign = ContentAlignment.MiddleLeft;
            btnConfiguracion.Cursor = Cursors.Hand;
            btnConfiguracion.UseVisualStyleBackColor = false;
            // Docked to the bottom, so this button stays at the foot of the panel at any window
            // height, unlike the buttons placed by coordinates above.
            btnConfiguracion.Dock = DockStyle.Bottom;
            pnlNav.Controls.Add(btnConfiguracion);

            // Eventos de navegación
            btnDashboard.Click += (s, e) => MostrarDashboard();
            // Each navigation button routes to its Abrir* method, where role and scope checks are
            // made before any dialog opens.
            btnMovimientos.Click += (s, e) => AbrirMovimientos();
            btnPresupuestos.Click += (s, e) => AbrirPresupuestos();
            btnMetas.Click += (s, e) => AbrirMetas();
            btnDeudas.Click += (s, e) => AbrirDeudas();
            btnGarantias.Click += (s, e) => AbrirGarantias();
            btnAlertas.Click += (s, e) => AbrirAlertas();
            btnAmbitos.Click += (s, e) => AbrirAmbitos();
            btnCuentas.Click += (s, e) => AbrirCuentas();
            btnCategorias.Click += (s, e) => AbrirCategorias();
            btnUsuarios.Click += (s, e) => AbrirUsuarios();
            btnConfiguracion.Click += (s, e) => AbrirConfiguracion();
            btnInformes.Click += (s, e) => AbrirInformes();
            btnBackup.Click += (s, e) => AbrirBackup();
            btnInicializacion.Click += (s, e) => AbrirInicializacionBD();
        }

        private void ConstruirPanelContenido()
        {
            pnlContenido.Dock = DockStyle.Fill;
            pnlContenido.BackColor = ColorGrisClaro;
            // The 16 px padding on each side is why MostrarDashboard subtracts 32 from the client
            // width.
            pnlContenido.Padding = new Padding(16);
        }

        // ══════════════════════════════════════════════════════════════════════
        //  DATOS Y DASHBOARD
        // ══════════════════════════════════════════════════════════════════════

        private void CargarAmbitos()
        {
            // Called at construction and again after the scopes and users dialogs, so the list
            // always reflects the data after those edits.
            _ambitos = AmbitoService.ObtenerPorUsuario(_usuario.IdUsuario);
            // Detached so that resetting and rebinding the DataSource does not run the selection
            // handler against a half-bound list.
            cmbAmbito.SelectedIndexChanged -= cmbAmbito_SelectedIndexChanged;
            cmbAmbito.DataSource = null;
            // Reapplied after clearing the source so the new binding displays Nombre and keys on
            // IdAmbito.
            cmbAmbito.DisplayMember = "Nombre";
            cmbAmbito.ValueMember = "IdAmbito";
            // An empty list is bound as null, which leaves the combo box blank.
            cmbAmbito.DataSource = _ambitos.Count > 0 ? _ambitos : null;
            cmbAmbito.SelectedIndexChanged += cmbAmbito_SelectedIndexChanged;

            if (_ambitos.Count == 0)
            {
                // With no scopes the dashboard cannot be built, so a message takes the content
                // panel instead.
                _ambitoActual = null;
                MostrarSinAmbito();
                return;
            }

            // Setting the index here does not redraw the dashboard by itself, so it is redrawn
            // explicitly. Before the handle exists that call is skipped and Shown draws it.
            cmbAmbito.SelectedIndex = 0;
            // Set directly rather than through the handler, because it may not run when the index
            // was already 0 after binding.
            _ambitoActual = _ambitos[0];
            // Draws only once the handle exists; after a dialog it redraws for the first scope.
            MostrarDashboard();
        }

        private void MostrarDashboard()
        {
            // No scope means no data to query.
            if (_ambitoActual == null)
                return;

            // Guards calls made from the constructor through CargarAmbitos; Shown repeats the draw
            // once the handle is ready.
            if (!IsHandleCreated)
                return;

            // Every dialog that redraws the dashboard afterwards also moves the highlight back to
            // this button.
            MarcarBotonActivo(btnDashboard);
            // Removes whatever the content panel showed before, such as the previous dashboard or
            // the no-scope message.
            pnlContenido.Controls.Clear();

            var hoy = DateTime.Today;
            var cuentas = CuentaService.ObtenerTodasConSaldo(_ambitoActual.IdAmbito);
            // Totals for the current calendar month of the selected scope; the alert count below
            // is per user, not per scope.
            var (ingresos, gastos, balance) = MovimientoService.ResumenMes(_ambitoActual.IdAmbito, hoy.Year, hoy.Month);
            int alertasPendientes = AlertaService.ContarPendientes(_usuario.IdUsuario);
            // Only the third element, the count of budgets over their limit, is used here.
            var (_, _, exceden) = PresupuestoService.ResumenEstado(_ambitoActual.IdAmbito, hoy.Year, hoy.Month);
            var metasEnProgreso = MetaService.ObtenerEnProgreso(_ambitoActual.IdAmbito);
            var deudasRes = DeudaService.ResumenDeudas(_ambitoActual.IdAmbito);

            // Calcular saldo total
            decimal saldoTotal = 0;
            // Sum of the current balances of all accounts in the scope; a negative total colours
            // the first card red.
            foreach (var c in cuentas) saldoTotal += c.SaldoActual;

            // Panel scrollable contenedor de todas las secciones
            var pnlContenedorDash = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = ColorGrisClaro
            };
            pnlContenedorDash.AutoScroll = true;
            // The 16 px right padding leaves room for the vertical scroll bar.
            pnlContenedorDash.Padding = new Padding(0, 0, 16, 0);
            // This local has the same name as the pnlDashboard field and shadows it; the field
            // itself is not touched here.
            var pnlDashboard = pnlContenedorDash;
            // Ocultar barra de scroll horizontal
            pnlDashboard.HorizontalScroll.Maximum = 0;
            pnlDashboard.HorizontalScroll.Enabled = false;
            pnlDashboard.HorizontalScroll.Visible = false;

            // ── Título ─────────────────────────────────────────────────────
            var lblTitulo = new Label
            {
                Text = string.Format(T("Ppal_Dashboard"), hoy.ToString("MMMM yyyy")),
                Font = FuenteTitulo,
                ForeColor = ColorVerdeHeader,
                AutoSize = true,
                Location = new Point(0, 0)
            };
            // The title is formatted with the month name and year of today in the current culture,
            // inserted into the translated pattern.
            pnlDashboard.Controls.Add(lblTitulo);

            // ── Tarjetas de resumen (4 tarjetas por fila) ──────────────────
            int gap = 16;
            // Client width minus 32 px of padding, minus one extra gap and the three gaps between
            // cards, divided among four cards with integer division. For a width of 1060: (1060 −
            // 32 − 16 − 48) / 4 = 241, so the cards start at x = 0, 257, 514 and 771. The width is
            // measured once per draw, so resizing the window leaves the cards as they are until
            // the next redraw.
            int cardW = (pnlContenido.ClientSize.Width - 32 - gap - gap * 3) / 4;
            int cardH = 90;
            // Leaves 40 px under the title for the first row of cards.
            int yTarjetas = 40;

            // Saldo total
            pnlDashboard.Controls.Add(CrearTarjeta(
                T("Ppal_SaldoTotal"),
                $"{saldoTotal:N2} €",
                saldoTotal >= 0 ? ColorVerdePrincipal : ColorRojoAlerta,
                new Point(0, yTarjetas), new Size(cardW, cardH)));

            // Ingresos
            pnlDashboard.Controls.Add(CrearTarjeta(
                T("Ppal_Ingresos"),
                $"{ingresos:N2} €", ColorVerdePrincipal,
                new Point(cardW + gap, yTarjetas), new Size(cardW, cardH)));

            // Gastos
            pnlDashboard.Controls.Add(CrearTarjeta(
                T("Ppal_Gastos"),
                $"{gastos:N2} €", ColorRojoAlerta,
                new Point((cardW + gap) * 2, yTarjetas), new Size(cardW, cardH)));

            // Balance
            pnlDashboard.Controls.Add(CrearTarjeta(
                T("Ppal_Balance"),
                $"{balance:N2} €",
                balance >= 0 ? ColorVerdePrincipal : ColorRojoAlerta,
                new Point((cardW + gap) * 3, yTarjetas), new Size(cardW, cardH)));

            // ── Tarjetas segunda fila ──────────────────────────────────────
            int yFila2 = yTarjetas + cardH + gap * 2;

            // Second row: yFila2 = 40 + 90 + 32 = 162. The card turns orange when any alert is
            // pending.
            pnlDashboard.Controls.Add(CrearTarjeta(
                T("Ppal_Alertas"),
                $"{alertasPendientes}",
                alertasPendientes > 0 ? ColorNaranjaAviso : ColorVerdePrincipal,
                new Point(0, yFila2), new Size(cardW, cardH)));

            // Shows how many budgets exceed their limit this month, red when there is at least
            // one.
            pnlDashboard.Controls.Add(CrearTarjeta(
                T("Ppal_Presupuestos"),
                $"{exceden}",
                exceden > 0 ? ColorRojoAlerta : ColorVerdePrincipal,
                new Point(cardW + gap, yFila2), new Size(cardW, cardH)));

            // Count of goals in progress, always shown in the main green.
            pnlDashboard.Controls.Add(CrearTarjeta(
                T("Ppal_Metas"),
                $"{metasEnProgreso.Count}",
                ColorVerdePrincipal,
                new Point((cardW + gap) * 2, yFila2), new Size(cardW, cardH)));

            // Amount still owed; orange when above zero.
            pnlDashboard.Controls.Add(CrearTarjeta(
                T("Ppal_DeudaPendiente"),
                $"{deudasRes.TotalDebo:N2} €",
                deudasRes.TotalDebo > 0 ? ColorNaranjaAviso : ColorVerdePrincipal,
                new Point((cardW + gap) * 3, yFila2), new Size(cardW, cardH)));

            // ── Lista de cuentas ───────────────────────────────────────────
            int yCuentas = yFila2 + cardH + gap * 2;
            // The accounts heading sits two gaps below the second row, at 162 + 90 + 32 = 284.
            var lblCuentas = new Label
            {
                Text = T("Ppal_SeccionCuentas"),
                Font = FuenteSubtitulo,
                ForeColor = ColorVerdeHeader,
                AutoSize = true,
                Location = new Point(0, yCuentas)
            };
            pnlDashboard.Controls.Add(lblCuentas);

            // Rows are 34 tall and the step is 38, so each row is followed by a 4 px gap. The
            // first row starts at 312.
            int yLista = yCuentas + 28;
            foreach (var cuenta in cuentas)
            {
                var fila = CrearFilaCuenta(cuenta, yLista);
                pnlDashboard.Controls.Add(fila);
                yLista += 38;
            }

            // Added after all its children are built, so the panel shows up fully populated.
            pnlContenido.Controls.Add(pnlDashboard);

            // Queries the pending count again so the header bell matches the alerts card.
            ActualizarBadgeAlertas();
        }

        /// <summary>
        /// Builds one white card: a 6 px accent strip docked on the left, a grey title and a large
        /// bold value in the accent colour, both placed at fixed offsets 14 px from the left.
        /// </summary>
        private Panel CrearTarjeta(string titulo, string valor, Color colorAccento, Point ubicacion, Size tamaño)
        {
            var tarjeta = new Panel
            {
                Location = ubicacion,
                Size = tamaño,
                BackColor = ColorBlanco
            };

            // Docking keeps the strip the full height of the card whatever size is passed.
            var franja = new Panel
            {
                Dock = DockStyle.Left,
                Width = 6,
                BackColor = colorAccento
            };

            // The 20 px cut from the width keeps the text clear of the strip and the right edge.
            var lblTitulo = new Label
            {
                Text = titulo,
                Font = FuentePequena,
                ForeColor = Color.Gray,
                AutoSize = false,
                Size = new Size(tamaño.Width - 20, 20),
                Location = new Point(14, 12),
                TextAlign = ContentAlignment.MiddleLeft
            };

            // The accent colour is reused for the value text, so a red card also shows a red
            // number.
            var lblValor = new Label
            {
                Text = valor,
                Font = new Font("Arial", 18, FontStyle.Bold),
                ForeColor = colorAccento,
                AutoSize = false,
                Size = new Size(tamaño.Width - 20, 36),
                Location = new Point(14, 36),
                TextAlign = ContentAlignment.MiddleLeft
            };

            tarjeta.Controls.AddRange(new Control[] { franja, lblTitulo, lblValor });
            return tarjeta;
        }

        /// <summary>
        /// One row per account: short name at x = 12, type at x = 280 and the balance
        /// right-aligned. The width is the content client width minus 48, which is the 16 px
        /// padding on each side plus the 16 px scroll bar padding.
        /// </summary>
        private Panel CrearFilaCuenta(Models.Cuenta cuenta, int posY)
        {
            int anchoLista = pnlContenido.ClientSize.Width - 48;
            var fila = new Panel
            {
                Location = new Point(0, posY),
                Size = new Size(anchoLista, 34),
                BackColor = ColorBlanco
            };

            var lblNombre = new Label
            {
                Text = cuenta.NombreCorto,
                Font = FuenteBase,
                ForeColor = ColorGrisTexto,
                AutoSize = false,
                Size = new Size(260, 34),
                Location = new Point(12, 0),
                TextAlign = ContentAlignment.MiddleLeft
            };

            var lblTipo = new Label
            {
                Text = cuenta.TipoDescripcion,
                Font = FuentePequena,
                ForeColor = Color.Gray,
                AutoSize = false,
                Size = new Size(140, 34),
                Location = new Point(280, 0),
                TextAlign = ContentAlignment.MiddleLeft
            };

            // Negative balances are shown in red.
            var lblSaldo = new Label
            {
                Text = cuenta.SaldoFormateado,
                Font = FuenteBase,
                ForeColor = cuenta.SaldoActual >= 0 ? ColorVerdePrincipal : ColorRojoAlerta,
                AutoSize = false,
                Size = new Size(180, 34),
                Location = new Point(anchoLista - 192, 0),
                TextAlign = ContentAlignment.MiddleRight
            };

            fila.Controls.AddRange(new Control[] { lblNombre, lblTipo, lblSaldo });
            return fila;
        }

        // ══════════════════════════════════════════════════════════════════════
        //  NAVEGACIÓN
        // ══════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Marca visualmente el botón de navegación activo.
    /// </summary>
    private void MarcarBotonActivo(Button botonActivo)
    {
      // Resets all 15 navigation buttons, including configuration, to the dark background before
      // highlighting the chosen one. A highlight set before a dialog stays after it closes unless
      // the caller then redraws the dashboard.
      foreach (var btn in new[] { btnDashboard, btnCuentas, btnCategorias,
                      btnMovimientos, btnPresupuestos,
                      btnMetas, btnDeudas,
                      btnGarantias, btnAlertas,
                      btnUsuarios, btnInformes, btnBackup,
                      btnAmbitos, btnConfiguracion, btnInicializacion })
        {
            btn.BackColor = ColorVerdeOscuro;
        }
        botonActivo.BackColor = ColorVerdePrincipal;
    }

        /// <summary>
        /// Señala en el panel de contenido que el módulo está pendiente de implementar.
        /// </summary>
        private void MostrarModuloEnConstruccion(string nombreModulo)
        {
            // Replaces the content with one centered label showing the module name and the
            // translated under-construction text.
            pnlContenido.Controls.Clear();
            var lbl = new Label
            {
                Text = $"{nombreModulo}\n\n{T("App_EnConstruccion")}",
                Font = FuenteTitulo,
                ForeColor = Color.LightGray,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill
            };
            pnlContenido.Controls.Add(lbl);
        }

        private void MostrarSinAmbito()
        {
            // Shown when the user has no scopes; the content panel holds only this translated
            // message.
            pnlContenido.Controls.Clear();
            var lbl = new Label
            {
                Text = T("Ppal_SinAmbito"),
                Font = FuenteSubtitulo,
                ForeColor = Color.Gray,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill
            };
            pnlContenido.Controls.Add(lbl);
        }

        private void ActualizarBadgeAlertas()
        {
            int pendientes = AlertaService.ContarPendientes(_usuario.IdUsuario);
            // Only the bell is shown at zero pending alerts; otherwise the count is appended, for
            // example "🔔 3".
            lblAlertas.Text = pendientes > 0 ? $"🔔 {pendientes}" : "🔔";
        }

        private async Task ComprobarActualizacionesAsync()
        {
            // A null result leaves the update label hidden.
            var resultado = await UpdateService.ComprobarAsync();
            if (resultado == null) return;
            // Checked after the await because the window may have closed while the check was
            // running.
            if (!IsHandleCreated) return;
            // Invoke runs the label change on the thread that owns the form's handle.
            Invoke(() =>
            {
                if (resultado.HayActualizacion)
                {
                    // Mandatory updates use the warning prefix and text; both variants append the
                    // available version.
                    lblUpdate.Text = resultado.Obligatoria
                        ? $"⚠ {T("Upd_Obligatoria")} {resultado.VersionDisponible}"
                        : $"🔄 {T("Upd_Disponible")} {resultado.VersionDisponible}";
                    lblUpdate.Visible = true;
                }
            });
        }

        // ══════════════════════════════════════════════════════════════════════
        //  EVENTOS DE CABECERA
        // ══════════════════════════════════════════════════════════════════════

        private void cmbAmbito_SelectedIndexChanged(object? sender, EventArgs e)
        {
            // The combo box is bound to List<Ambito>, so SelectedItem is normally the scope
            // itself; the index lookup into _ambitos is a fallback for when it is not.
            if (cmbAmbito.SelectedItem is Ambito ambitoSeleccionado)
            {
                _ambitoActual = ambitoSeleccionado;
            }
            else if (cmbAmbito.SelectedIndex >= 0 && cmbAmbito.SelectedIndex < _ambitos.Count)
            {
                _ambitoActual = _ambitos[cmbAmbito.SelectedIndex];
            }
            else
            {
                _ambitoActual = null;
            }

            // With no scope resolved the current content is left as it is.
            if (_ambitoActual == null)
                return;

            MostrarDashboard();
        }

        private void lblAlertas_Click(object? sender, EventArgs e) => AbrirAlertas();

        /// <summary>
        /// Clicking the update notice leads to configuration, subject to the same role check.
        /// </summary>
        private void lblUpdate_Click(object? sender, EventArgs e) => AbrirConfiguracion();

        // ══════════════════════════════════════════════════════════════════════
        //  FORM EVENTS
        // ══════════════════════════════════════════════════════════════════════

        private void FormPrincipal_Shown(object? sender, EventArgs e)
        {
            // The handle exists from here on, so this is where the dashboard built during
            // construction first appears.
            if (_ambitoActual != null)
                MostrarDashboard();
            // Saved after the scope has been settled, so the session records the first scope's id,
            // or 0 when there are none.
            GuardarSesionLocal();
            // Only Rol 1 runs the update check; it is started without waiting so that showing the
            // window is not delayed.
            if (_usuario.Rol == 1) _ = ComprobarActualizacionesAsync();
        }

        private void FormPrincipal_FormClosed(object? sender, FormClosedEventArgs e)
        {
            // Borrar el fichero de sesión al cerrar el programa
            try
            {
                // The session file exists only while this window is open. Any error while deleting
                // it is ignored so that closing never fails.
                string ruta = HomeManager.Helpers.ConfiguracionHelper.RutaSesionLocal;
                if (File.Exists(ruta))
                    File.Delete(ruta);
            }
            catch { }
        }

        /// <summary>
        /// Writes the Windows user name, tenant, user id, current scope id, email and login time as
        /// JSON to RutaSesionLocal. Any failure is swallowed, as the comment below says.
        /// </summary>
        private void GuardarSesionLocal()
        {
            try
            {
                var sesion = new Models.SesionLocal
                {
                    UsuarioWindows = Environment.UserName,
                    IdTenant       = _usuario.IdTenant,
                    IdUsuario      = _usuario.IdUsuario,
                    IdAmbito       = _ambitoActual?.IdAmbito ?? 0,
                    Email          = _usuario.Email,
                    UltimoLogin    = DateTime.Now
                };
                HomeManager.Helpers.ConfiguracionHelper.GuardarJson(
                    HomeManager.Helpers.ConfiguracionHelper.RutaSesionLocal, sesion);
            }
            catch { /* No es crítico si falla */ }
        }

        // ══════════════════════════════════════════════════════════════════════
        //  MÉTODOS "Abrir*" — abren cada pantalla como diálogo modal
        // ══════════════════════════════════════════════════════════════════════

        private void AbrirConexion()
        {
            new FormConexion().ShowDialog();
        }

        /// <summary>
        /// Pattern shared by the scope-bound screens: warn and stop without a scope, highlight the
        /// button, open the dialog modally owned by this form, then redraw the dashboard so changes
        /// show and the highlight returns to the dashboard button.
        /// </summary>
        private void AbrirCuentas()
        {
            if (_ambitoActual == null) { MostrarAviso(T("Ppal_AvisoAmbito_Cuentas"), T("App_Aviso")); return; }
            MarcarBotonActivo(btnCuentas);
            new FormCuentas(_usuario, _ambitoActual).ShowDialog(this);
            MostrarDashboard();
        }

        /// <summary>
        /// Scopes are reloaded after the dialog because scopes may have been added or removed. This
        /// resets the selection to the first scope and redraws the dashboard for it.
        /// </summary>
        private void AbrirAmbitos()
        {
            // There is no scope check here, so this is how a user with no scopes can reach the
            // screen where scopes are created.
            MarcarBotonActivo(btnAmbitos);
            new FormAmbitos(_usuario).ShowDialog(this);
            CargarAmbitos();
        }

        private void AbrirCategorias()
        {
            if (_ambitoActual == null) { MostrarAviso(T("Ppal_AvisoAmbito_Categorias"), T("App_Aviso")); return; }
            MarcarBotonActivo(btnCategorias);
            // No redraw follows, so the categories button stays highlighted after the dialog
            // closes.
            new FormCategorias(_usuario, _ambitoActual).ShowDialog(this);
        }

        private void AbrirMovimientos()
        {
            if (_ambitoActual == null) { MostrarAviso(T("Ppal_AvisoAmbito_Movimientos"), T("App_Aviso")); return; }
            MarcarBotonActivo(btnMovimientos);
            new FormMovimientos(_usuario, _ambitoActual).ShowDialog(this);
            MostrarDashboard();
        }

        private void AbrirPresupuestos()
        {
            if (_ambitoActual == null) { MostrarAviso(T("Ppal_AvisoAmbito_Presupuestos"), T("App_Aviso")); return; }
            MarcarBotonActivo(btnPresupuestos);
            new FormPresupuestos(_usuario, _ambitoActual).ShowDialog(this);
            MostrarDashboard();
        }

        private void AbrirMetas()
        {
            if (_ambitoActual == null) { MostrarAviso(T("Ppal_AvisoAmbito_Metas"), T("App_Aviso")); return; }
            MarcarBotonActivo(btnMetas);
            new FormMetas(_usuario, _ambitoActual).ShowDialog(this);
            MostrarDashboard();
        }

        private void AbrirDeudas()
        {
            if (_ambitoActual == null) { MostrarAviso(T("Ppal_AvisoAmbito_Deudas"), T("App_Aviso")); return; }
            MarcarBotonActivo(btnDeudas);
            new FormDeudas(_usuario, _ambitoActual).ShowDialog(this);
            MostrarDashboard();
        }

        private void AbrirGarantias()
        {
            if (_ambitoActual == null) { MostrarAviso(T("Ppal_AvisoAmbito_Garantias"), T("App_Aviso")); return; }
            MarcarBotonActivo(btnGarantias);
            new FormGarantias(_usuario, _ambitoActual).ShowDialog(this);
            MostrarDashboard();
        }

        private void AbrirAlertas()
        {
            MarcarBotonActivo(btnAlertas);
            // The dialog receives _ambitoActual even when it is null; afterwards only the bell
            // badge is refreshed, not the dashboard.
            new FormAlertas(_usuario, _ambitoActual).ShowDialog(this);
            ActualizarBadgeAlertas();
        }

        private void AbrirUsuarios()
        {
            // Solo Administradores (Rol=1) y Editores (Rol=2) pueden gestionar usuarios
            if (_usuario.Rol > 2)
            { MostrarAviso(T("Ppal_AvisoSinPermiso_Usuarios"), T("App_Aviso")); return; }

            // Reached only by Rol 1 and 2; the scopes are reloaded afterwards, which also returns
            // the selection to the first scope.
            MarcarBotonActivo(btnUsuarios);
            new FormUsuarios(_usuario).ShowDialog(this);
            // Recargamos ámbitos por si el usuario cambió sus propios ámbitos
            CargarAmbitos();
        }

        private void AbrirConfiguracion()
        {
            // Solo Administradores y Editores pueden acceder a la configuración del tenant
            if (_usuario.Rol > 2)
            { MostrarAviso(T("Ppal_AvisoSinPermiso_Config"), T("App_Aviso")); return; }

            // The same Rol 1 or 2 rule applies whether this comes from the navigation button or
            // from the update notice.
            MarcarBotonActivo(btnConfiguracion);
            new FormConfiguracion(_usuario).ShowDialog(this);
        }

        private void AbrirInformes()
        {
            // A current scope is required, yet the dialog receives the whole _ambitos list rather
            // than the selected scope.
            if (_ambitoActual == null) { MostrarAviso(T("Ppal_AvisoAmbito_Informes"), T("App_Aviso")); return; }
            MarcarBotonActivo(btnInformes);
            new FormInformes(_usuario, _ambitos).ShowDialog(this);
        }

        private void AbrirBackup()
        {
            // Same Rol 1 or 2 rule as users and configuration; no scope is required, and the whole
            // list is passed to the dialog.
            if (_usuario.Rol > 2)
            { MostrarAviso(T("Ppal_AvisoSinPermiso_Backup"), T("App_Aviso")); return; }
            MarcarBotonActivo(btnBackup);
            new FormBackup(_usuario, _ambitos).ShowDialog(this);
        }

        private void AbrirInicializacionBD()
        {
            // Stricter than the other checks: only Rol 1 may continue, and a current scope is
            // still required after that.
            if (_usuario.Rol != 1)
            { MostrarAviso(T("Ini_SoloAdmin"), T("App_Aviso")); return; }
            if (_ambitoActual == null) { MostrarAviso(T("Ppal_AvisoAmbito_Categorias"), T("App_Aviso")); return; }
            MarcarBotonActivo(btnInicializacion);
            new FormInicializacionBD(_usuario, _ambitoActual).ShowDialog(this);
            // The dashboard is redrawn afterwards so any data created by the dialog appears.
            MostrarDashboard();
        }
    }
}
