/*
 * A Windows Forms dialog lists the accounts of one Ambito, shows the chosen account in an editable
 * detail panel, and creates, edits or deactivates accounts through CuentaService. The left list is
 * owner-drawn from _cuentas, so list index i refers to _cuentas[i]. Selecting an item sets
 * _cuentaSeleccionada, which then decides whether saving creates or edits, and which account the
 * linked-account combo leaves out. The account type code (1 to 7, one per cmbTipo entry) controls
 * which fields are visible and re-runs the layout. After a save, a deactivation or a closed cycle
 * dialog, the list is reloaded from the service and the previous selection is restored by id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager
{
    /// <summary>
    /// Formulario de gestión de cuentas: listado, alta, edición y desactivación.
    /// Incluye gestión específica de tarjetas de crédito (ciclo de cierre y pago).
    /// </summary>
    public class FormCuentas : FormBase
    {
        /// <summary>
        /// Supplies the tenant id and user id that are passed to every CuentaService write call and
        /// stamped on saved accounts.
        /// </summary>
        private readonly Usuario _usuario;
        /// <summary>
        /// Scopes the account listing and is written into IdAmbito of every saved account.
        /// </summary>
        private readonly Ambito _ambito;

        /// <summary>
        /// Container created in InitializeComponent and disposed in Dispose; no control is
        /// registered in it here.
        /// </summary>
        private System.ComponentModel.IContainer components;

        // ── Panel izquierdo: lista ────────────────────────────────────────
        private Panel     pnlIzquierdo  = new Panel();
        private Label     lblTitulo     = new Label();
        private Button    btnNueva      = new Button();
        private ListBox   lstCuentas    = new ListBox();

        // ── Panel derecho: detalle ────────────────────────────────────────
        private Panel       pnlDerecho      = new Panel();
        private Panel       pnlSinSeleccion = new Panel();
        private Label       lblSinSeleccion = new Label();

        private Panel       pnlDetalle      = new Panel();
        private Label       lblSeccion      = new Label();
        private Label       lblNombre       = new Label();
        private TextBox     txtNombre       = new TextBox();
        private Label       lblTipo         = new Label();
        private ComboBox    cmbTipo         = new ComboBox();
        private Label       lblEntidad      = new Label();
        private TextBox     txtEntidad      = new TextBox();
        private Label       lblIBAN         = new Label();
        private TextBox     txtIBAN         = new TextBox();
        private Label       lblUltimosDigitos = new Label();
        private TextBox     txtUltimosDigitos = new TextBox();
        private Label       lblMoneda       = new Label();
        private ComboBox    cmbMoneda       = new ComboBox();
        private Label       lblSaldoInicial = new Label();
        private TextBox     txtSaldoInicial = new TextBox();
        private Label       lblFechaSaldo   = new Label();
        private DateTimePicker dtpFechaSaldo = new DateTimePicker();

        // Panel de crédito (visible solo si tipo == TarjetaCredito)
        private Panel       pnlCredito      = new Panel();
        private Label       lblSeccionCredito = new Label();
        private Label       lblLimiteCredito = new Label();
        private TextBox     txtLimiteCredito = new TextBox();
        private Label       lblDiaCierre    = new Label();
        private NumericUpDown nudDiaCierre  = new NumericUpDown();
        private Label       lblDiaPago      = new Label();
        private NumericUpDown nudDiaPago    = new NumericUpDown();
        private Label       lblCuentaVinculada = new Label();
        private ComboBox    cmbCuentaVinculada = new ComboBox();

        // Saldo (solo lectura, informativo)
        private Label       lblSaldoActual  = new Label();
        private Label       lblSaldoValor   = new Label();

        private Button      btnGuardar      = new Button();
        private Button      btnCancelar     = new Button();
        private Button      btnDesactivar   = new Button();
        private Button      btnCierreCiclo  = new Button();

        // ── Datos ──────────────────────────────────────────────────────────
        private List<Cuenta> _cuentas = new List<Cuenta>();
        /// <summary>
        /// Null means the detail panel is in "new account" mode. Otherwise it is the object being
        /// edited, and saving goes to CuentaService.Editar.
        /// </summary>
        private Cuenta       _cuentaSeleccionada;

        /// <summary>
        /// The order matters. The container comes first, then ConstruirUI builds the controls and
        /// wires their events, then CargarCuentas fills the list. No item is selected yet, so the
        /// "no selection" panel is shown.
        /// </summary>
        public FormCuentas(Usuario usuario, Ambito ambito)
        {
            _usuario = usuario;
            _ambito  = ambito;

            InitializeComponent();
            ConstruirUI();
            CargarCuentas();
        }

        // ==================================================================
        //  CONSTRUCCIÓN DE UI
        // ==================================================================

        private void ConstruirUI()
        {
            this.Text          = T("Cue_Titulo");
            this.Size          = new Size(860, 600);
            this.StartPosition = FormStartPosition.CenterParent;
            this.MinimumSize   = new Size(760, 520);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;

            ConstruirPanelIzquierdo();
            ConstruirPanelDerecho();

            // The Fill panel is added before the Left panel, so docking lays out the left panel
            // first and the right panel takes only the remaining width.
            this.Controls.Add(pnlDerecho);
            this.Controls.Add(pnlIzquierdo);
        }

        private void ConstruirPanelIzquierdo()
        {
            pnlIzquierdo.Dock      = DockStyle.Left;
            pnlIzquierdo.Width     = 260;
            pnlIzquierdo.BackColor = ColorGrisClaro;

            lblTitulo.Text      = T("Cue_Titulo");
            lblTitulo.Font      = FuenteSubtitulo;
            lblTitulo.ForeColor = ColorVerdeHeader;
            lblTitulo.AutoSize  = false;
            lblTitulo.Size      = new Size(236, 28);
            lblTitulo.Location  = new Point(12, 12);

            btnNueva.Text     = T("Cue_Nuevo");
            btnNueva.Size     = new Size(236, 36);
            btnNueva.Location = new Point(12, 48);
            EstiloBotonPrincipal(btnNueva);
            btnNueva.UseVisualStyleBackColor = false;

            lstCuentas.Location    = new Point(12, 96);
            lstCuentas.Size        = new Size(236, 460);
            lstCuentas.BorderStyle = BorderStyle.None;
            lstCuentas.BackColor   = ColorGrisClaro;
            lstCuentas.Font        = FuenteBase;
            lstCuentas.ItemHeight  = 48;
            // Owner drawing with a fixed 48-pixel item height leaves room for two text lines plus
            // the right-aligned balance painted in lstCuentas_DrawItem. The stored item text (the
            // name) is not what is shown.
            lstCuentas.DrawMode    = DrawMode.OwnerDrawFixed;
            lstCuentas.SelectionMode = SelectionMode.One;

            pnlIzquierdo.Controls.AddRange(new Control[] { lblTitulo, btnNueva, lstCuentas });

            btnNueva.Click      += btnNueva_Click;
            lstCuentas.SelectedIndexChanged += lstCuentas_SelectedIndexChanged;
            lstCuentas.DrawItem += lstCuentas_DrawItem;
        }

        private void ConstruirPanelDerecho()
        {
            pnlDerecho.Dock      = DockStyle.Fill;
            pnlDerecho.BackColor = ColorBlanco;

            // Panel "sin selección"
            pnlSinSeleccion.Dock      = DockStyle.Fill;
            pnlSinSeleccion.BackColor = ColorBlanco;
            lblSinSeleccion.Text      = "Selecciona una cuenta de la lista\no crea una nueva.";
            lblSinSeleccion.Font      = FuenteBase;
            lblSinSeleccion.ForeColor = Color.LightGray;
            lblSinSeleccion.TextAlign = ContentAlignment.MiddleCenter;
            lblSinSeleccion.Dock      = DockStyle.Fill;
            pnlSinSeleccion.Controls.Add(lblSinSeleccion);

            // Panel de detalle
            pnlDetalle.Dock        = DockStyle.Fill;
            pnlDetalle.BackColor   = ColorBlanco;
            pnlDetalle.AutoScroll  = true;

            ConstruirCamposDetalle();

            pnlDerecho.Controls.Add(pnlDetalle);
            // Both children fill the whole right panel. MostrarDetalle keeps exactly one of them
            // visible at a time.
            pnlDerecho.Controls.Add(pnlSinSeleccion);

            pnlDetalle.Visible      = false;
            pnlSinSeleccion.Visible = true;
        }

        private void ConstruirCamposDetalle()
        {
            // These coordinates only give a starting layout with a running y.
            // ActualizarCamposPorTipo recomputes the positions whenever a type is applied, closing
            // the gaps left by hidden fields.
            int L = 24;   // left
            int y = 20;   // top actual
            int w = 300;  // ancho campos estándar
            int anchoIBAN = 140;
            int h = 28;   // alto campos

            // ── Cabecera ──────────────────────────────────────────────────
            lblSeccion.Font      = FuenteSubtitulo;
            lblSeccion.ForeColor = ColorVerdeHeader;
            lblSeccion.AutoSize  = false;
            lblSeccion.Size      = new Size(500, 28);
            lblSeccion.Location  = new Point(L, y);
            y += 40;

            // ── Nombre ────────────────────────────────────────────────────
            lblNombre.Text     = T("Cue_Nombre");
            lblNombre.AutoSize = true;
            lblNombre.Location = new Point(L, y);
            y += 22;
            txtNombre.Location = new Point(L, y);
            txtNombre.Size     = new Size(w, 28);
            y += 40;

            // ── Tipo ──────────────────────────────────────────────────────
            lblTipo.Text     = T("Cue_Tipo");
            lblTipo.AutoSize = true;
            lblTipo.Location = new Point(L, y);
            y += 22;
            cmbTipo.Location     = new Point(L, y);
            cmbTipo.Size         = new Size(w, 28);
            cmbTipo.DropDownStyle = ComboBoxStyle.DropDownList;
            // The order of these entries defines the stored type code: Tipo = SelectedIndex + 1.
            // So index 2 is debit (3), index 3 is credit (4) and index 5 is crypto (6), as assumed
            // in the save and layout code.
            cmbTipo.Items.AddRange(new object[]
            {
                T("Cue_TipoCorriente"),
                T("Cue_TipoAhorro"),
                T("Cue_TipoDebito"),
                T("Cue_TipoCredito"),
                T("Cue_TipoEfectivo"),
                T("Cue_TipoCripto"),
                T("Cue_TipoOtra")
            });
            y += 40;

            // ── Entidad ───────────────────────────────────────────────────
            lblEntidad.Text     = T("Cue_Entidad");
            lblEntidad.AutoSize = true;
            lblEntidad.Location = new Point(L, y);
            y += 22;
            txtEntidad.Location = new Point(L, y);
            txtEntidad.Size     = new Size(w, 28);
            y += 40;

            // ── IBAN / Últimos dígitos ────────────────────────────────────
            lblIBAN.Text     = T("Cue_IBAN");
            lblIBAN.AutoSize = true;
            lblIBAN.Location = new Point(L, y);

            lblUltimosDigitos.Text     = T("Cue_UltimosDigitos");
            lblUltimosDigitos.AutoSize = true;
            lblUltimosDigitos.Location = new Point(L + anchoIBAN + 20, y);
            y += 22;

            txtIBAN.Location = new Point(L, y);
            txtIBAN.Size     = new Size(anchoIBAN, h);
            txtIBAN.CharacterCasing = CharacterCasing.Upper;

            txtUltimosDigitos.Location = new Point(L + anchoIBAN + 20, y);
            txtUltimosDigitos.Size     = new Size(60, h);
            txtUltimosDigitos.MaxLength = 4;
            y += 40;

            // ── Moneda + Saldo inicial ────────────────────────────────────
            lblMoneda.Text     = T("Cue_Moneda");
            lblMoneda.AutoSize = true;
            lblMoneda.Location = new Point(L, y);

            lblSaldoInicial.Text     = T("Cue_SaldoInicial");
            lblSaldoInicial.AutoSize = true;
            lblSaldoInicial.Location = new Point(L + 100, y);
            y += 22;

            cmbMoneda.Location     = new Point(L, y);
            cmbMoneda.Size         = new Size(88, h);
            cmbMoneda.DropDownStyle = ComboBoxStyle.DropDownList;
            // CargarEnFormulario looks up the stored currency text in this list and falls back to
            // index 0 when it is not found.
            cmbMoneda.Items.AddRange(new object[] { "EUR", "USD", "GBP", "CHF", "JPY", "BTC", "ETH", "Otra" });
            cmbMoneda.SelectedIndex = 0;

            txtSaldoInicial.Location = new Point(L + 100, y);
            txtSaldoInicial.Size     = new Size(w - 100, h);
            txtSaldoInicial.Text     = "0,00";
            y += 40;

            // ── Fecha saldo inicial ───────────────────────────────────────
            lblFechaSaldo.Text     = T("Cue_FechaSaldo");
            lblFechaSaldo.AutoSize = true;
            lblFechaSaldo.Location = new Point(L, y);
            y += 22;
            dtpFechaSaldo.Location = new Point(L, y);
            dtpFechaSaldo.Size     = new Size(w, h);
            dtpFechaSaldo.Format   = DateTimePickerFormat.Short;
            dtpFechaSaldo.Value    = DateTime.Today;
            y += 40;

            // ── Panel crédito ─────────────────────────────────────────────
            pnlCredito.Location  = new Point(L - 8, y);
            pnlCredito.Size      = new Size(w + 16, 92);
            pnlCredito.BackColor = Color.FromArgb(255, 248, 248);
            pnlCredito.BorderStyle = BorderStyle.FixedSingle;
            pnlCredito.Visible   = false;

            lblSeccionCredito.Text      = T("Cue_SeccionCredito");
            lblSeccionCredito.Font      = FuentePequena;
            lblSeccionCredito.ForeColor = ColorRojoAlerta;
            lblSeccionCredito.AutoSize  = true;
            lblSeccionCredito.Location  = new Point(8, 8);

            lblLimiteCredito.Text     = T("Cue_LimiteCredito");
            lblLimiteCredito.AutoSize = true;
            lblLimiteCredito.Location = new Point(8, 28);
            txtLimiteCredito.Location = new Point(8, 48);
            txtLimiteCredito.Size     = new Size(120, h);
            txtLimiteCredito.Text     = "0,00";

            lblDiaCierre.Text     = T("Cue_DiaCierre");
            lblDiaCierre.AutoSize = true;
            lblDiaCierre.Location = new Point(140, 28);
            nudDiaCierre.Location = new Point(140, 48);
            nudDiaCierre.Size     = new Size(60, h);
            // Both days are limited to 1–31. Setting Value outside Minimum/Maximum throws
            // ArgumentOutOfRangeException in NumericUpDown, which matters when stored days are
            // loaded.
            nudDiaCierre.Minimum  = 1;
            nudDiaCierre.Maximum  = 31;
            nudDiaCierre.Value    = 1;

            lblDiaPago.Text     = T("Cue_DiaPago");
            lblDiaPago.AutoSize = true;
            lblDiaPago.Location = new Point(210, 28);
            nudDiaPago.Location = new Point(210, 48);
            nudDiaPago.Size     = new Size(60, h);
            nudDiaPago.Minimum  = 1;
            nudDiaPago.Maximum  = 31;
            nudDiaPago.Value    = 1;

            pnlCredito.Controls.AddRange(new Control[]
            {
                lblSeccionCredito,
                lblLimiteCredito, txtLimiteCredito,
                lblDiaCierre, nudDiaCierre,
                lblDiaPago,   nudDiaPago
            });

            y += 102;

            // ── Cuenta vinculada (tarjetas) ───────────────────────────────
            lblCuentaVinculada.Text     = T("Cue_CuentaVinculada");
            lblCuentaVinculada.AutoSize = true;
            lblCuentaVinculada.Location = new Point(L, y);
            lblCuentaVinculada.Visible  = false;
            cmbCuentaVinculada.Location = new Point(L, y + 22);
            cmbCuentaVinculada.Size     = new Size(w, h);
            cmbCuentaVinculada.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbCuentaVinculada.Visible  = false;
            y += 70;

            // ── Saldo actual (solo lectura) ───────────────────────────────
            lblSaldoActual.Text      = T("Cue_Saldo") + ":";
            lblSaldoActual.Font      = FuentePequena;
            lblSaldoActual.ForeColor = Color.Gray;
            lblSaldoActual.AutoSize  = true;
            // The caption and the value start at the same point. ActualizarCamposPorTipo later
            // moves the value to the right of the caption's preferred width.
            lblSaldoActual.Location  = new Point(L + 80, y);
            lblSaldoActual.Visible   = false;

            lblSaldoValor.Text      = string.Empty;
            lblSaldoValor.Font      = FuenteSubtitulo;
            lblSaldoValor.ForeColor = ColorVerdePrincipal;
            lblSaldoValor.AutoSize  = true;
            lblSaldoValor.Location  = new Point(L + 80, y);
            lblSaldoValor.Visible   = false;
            y += 36;

            // ── Botones ───────────────────────────────────────────────────
            btnGuardar.Text     = T("Cue_Guardar");
            btnGuardar.Size     = new Size(120, 36);
            btnGuardar.Location = new Point(L, y);
            EstiloBotonPrincipal(btnGuardar);
            btnGuardar.UseVisualStyleBackColor = false;

            btnCancelar.Text     = T("Cue_Cancelar");
            btnCancelar.Size     = new Size(100, 36);
            btnCancelar.Location = new Point(L + 128, y);
            EstiloBotonSecundario(btnCancelar);
            btnCancelar.UseVisualStyleBackColor = false;

            btnDesactivar.Text     = T("Cue_Desactivar");
            btnDesactivar.Size     = new Size(120, 36);
            btnDesactivar.Location = new Point(L + 236, y);
            EstiloBotonPeligro(btnDesactivar);
            btnDesactivar.UseVisualStyleBackColor = false;
            btnDesactivar.Visible  = false;

            btnCierreCiclo.Text     = "💎 " + T("Cue_CierreCiclo");
            btnCierreCiclo.Size     = new Size(200, 32);
            btnCierreCiclo.Location = new Point(L, y + 44);
            EstiloBotonSecundario(btnCierreCiclo);
            btnCierreCiclo.UseVisualStyleBackColor = false;
            btnCierreCiclo.Visible  = false;

            // ── Añadir al panel ───────────────────────────────────────────
            pnlDetalle.Controls.AddRange(new Control[]
            {
                lblSeccion,
                lblNombre,     txtNombre,
                lblTipo,       cmbTipo,
                lblEntidad,    txtEntidad,
                lblIBAN,       txtIBAN,
                lblUltimosDigitos, txtUltimosDigitos,
                lblMoneda,     cmbMoneda,
                lblSaldoInicial, txtSaldoInicial,
                lblFechaSaldo, dtpFechaSaldo,
                pnlCredito,
                lblCuentaVinculada, cmbCuentaVinculada,
                lblSaldoActual, lblSaldoValor,
                btnGuardar, btnCancelar, btnDesactivar, btnCierreCiclo
            });

            // ── Eventos ───────────────────────────────────────────────────
            cmbTipo.SelectedIndexChanged += cmbTipo_SelectedIndexChanged;
            btnGuardar.Click   += btnGuardar_Click;
            btnCancelar.Click  += btnCancelar_Click;
            btnDesactivar.Click += btnDesactivar_Click;
            btnCierreCiclo.Click += btnCierreCiclo_Click;
        }

        // ==================================================================
        //  CARGA Y REFRESCO
        // ==================================================================

        private void CargarCuentas()
        {
            // The value -1 marks "nothing selected". It is read before reloading because refilling
            // the list replaces the objects in _cuentas.
            int idSeleccionado = _cuentaSeleccionada?.IdCuenta ?? -1;

            // The list is replaced wholesale with fresh objects that carry the recomputed
            // balances.
            _cuentas = CuentaService.ObtenerTodasConSaldo(_ambito.IdAmbito);

            // Clearing the items may raise SelectedIndexChanged with -1, which the handler
            // ignores. The detail panel therefore keeps its current state until a selection is
            // restored.
            lstCuentas.Items.Clear();
            foreach (Cuenta c in _cuentas)
                lstCuentas.Items.Add(c.Nombre);

            // Restaurar selección si existía
            if (idSeleccionado > 0)
            {
                int idx = _cuentas.FindIndex(c => c.IdCuenta == idSeleccionado);
                // Setting SelectedIndex raises SelectedIndexChanged, which refills the form from
                // the reloaded object. If the id is no longer in the list, nothing is selected.
                if (idx >= 0) lstCuentas.SelectedIndex = idx;
            }
        }

        private void MostrarDetalle(bool mostrar)
        {
            pnlDetalle.Visible      = mostrar;
            pnlSinSeleccion.Visible = !mostrar;
        }

        private void CargarEnFormulario(Cuenta cuenta)
        {
            txtNombre.Text       = cuenta.Nombre;
            // The stored Tipo must be 1–7, or the index is out of range for cmbTipo. If the index
            // changes, this also raises cmbTipo_SelectedIndexChanged.
            cmbTipo.SelectedIndex = cuenta.Tipo - 1;
            // The explicit call is still needed when the index did not change, for example when
            // moving between two debit cards. Without it the layout would not be refreshed and the
            // linked combo would keep the previous account's exclusion.
            ActualizarCamposPorTipo(cuenta.Tipo);

            txtEntidad.Text       = cuenta.Entidad ?? string.Empty;
            txtIBAN.Text          = cuenta.IBAN    ?? string.Empty;
            txtUltimosDigitos.Text = cuenta.UltimosDigitos ?? string.Empty;

            // An unknown currency code selects index 0 instead of leaving the combo empty.
            int monIdx = cmbMoneda.Items.IndexOf(cuenta.Moneda);
            cmbMoneda.SelectedIndex = monIdx >= 0 ? monIdx : 0;

            // Crypto accounts show eight decimals and the rest show two, matching NumeroDecimales
            // as set on save.
            txtSaldoInicial.Text = cuenta.SaldoInicial.ToString(cuenta.EsCripto ? "F8" : "F2");
            dtpFechaSaldo.Value  = cuenta.FechaSaldoInicial;

            if (cuenta.EsTarjetaCredito)
            {
                // Missing limit and days show as 0 and day 1. A stored day outside 1–31 would make
                // the NumericUpDown assignment throw.
                txtLimiteCredito.Text   = (cuenta.LimiteCredito ?? 0m).ToString("F2");
                nudDiaCierre.Value      = cuenta.DiaCierreCredito ?? 1;
                nudDiaPago.Value        = cuenta.DiaPagoCredito   ?? 1;
            }

            // This must run after ActualizarCamposPorTipo, because PoblarComboVinculada clears the
            // combo and resets it to index 0. The loop starts at 1 to skip the "no linked account"
            // entry, and with no match the combo stays on that entry.
            if (cuenta.Tipo == 3 || cuenta.Tipo == 4)
            {
                if (cuenta.IdCuentaVinculada.HasValue)
                {
                    // Buscar en el combo la cuenta vinculada
                    for (int i = 1; i < cmbCuentaVinculada.Items.Count; i++)
                    {
                        if (cmbCuentaVinculada.Items[i] is ComboCuentaVinculadaItem item &&
                            item.Cuenta?.IdCuenta == cuenta.IdCuentaVinculada)
                        {
                            cmbCuentaVinculada.SelectedIndex = i;
                            break;
                        }
                    }
                }
            }

            // Saldo informativo
            lblSaldoActual.Visible = true;
            lblSaldoValor.Text     = cuenta.SaldoFormateado;
            lblSaldoValor.ForeColor = cuenta.SaldoActual >= 0 ? ColorVerdePrincipal : ColorRojoAlerta;
            lblSaldoValor.Visible  = true;

            btnDesactivar.Visible  = true;
            btnCierreCiclo.Visible = cuenta.EsTarjetaCredito;
        }

        private void LimpiarFormulario()
        {
            txtNombre.Text        = string.Empty;
            // Setting index 0 raises no event if it was already 0, so the layout for type 1 is
            // applied explicitly.
            cmbTipo.SelectedIndex = 0;
            ActualizarCamposPorTipo(1);
            txtEntidad.Text       = string.Empty;
            txtIBAN.Text          = string.Empty;
            txtUltimosDigitos.Text = string.Empty;
            cmbMoneda.SelectedIndex = 0;
            txtSaldoInicial.Text  = "0,00";
            dtpFechaSaldo.Value   = DateTime.Today;
            txtLimiteCredito.Text = "0,00";
            nudDiaCierre.Value    = 1;
            nudDiaPago.Value      = 1;
            // The combo is empty until a card type has been shown once, so setting index 0 there
            // would throw.
            if (cmbCuentaVinculada.Items.Count > 0) cmbCuentaVinculada.SelectedIndex = 0;
            pnlCredito.Visible    = false;
            lblSaldoActual.Visible = false;
            lblSaldoValor.Visible  = false;
            btnDesactivar.Visible  = false;
            btnCierreCiclo.Visible = false;
        }

        /// <summary>
        /// Rellena el combo de cuenta vinculada con las cuentas del ámbito, excepto la seleccionada.
        /// </summary>
        private void PoblarComboVinculada()
        {
            // With no selection the id to exclude is 0, so every loaded account is offered. For an
            // existing account it is left out so that it cannot be linked to itself.
            int idExclude = _cuentaSeleccionada?.IdCuenta ?? 0;
            cmbCuentaVinculada.Items.Clear();
            // The first entry carries a null Cuenta. Saving with it selected stores
            // IdCuentaVinculada as null.
            cmbCuentaVinculada.Items.Add(new ComboCuentaVinculadaItem(null, "— " + T("Cue_SinVinculada") + " —"));
            foreach (Cuenta c in _cuentas)
            {
                if (c.IdCuenta != idExclude)
                    cmbCuentaVinculada.Items.Add(new ComboCuentaVinculadaItem(c, c.NombreCorto));
            }
            cmbCuentaVinculada.SelectedIndex = 0;
        }

        // ==================================================================
        //  LISTBOX OWNER DRAW
        // ==================================================================

        private void lstCuentas_DrawItem(object sender, DrawItemEventArgs e)
        {
            // The index can be -1, for example when an empty list is painted. An index past
            // _cuentas guards against the list and _cuentas getting out of step.
            if (e.Index < 0 || e.Index >= _cuentas.Count) return;

            Cuenta c    = _cuentas[e.Index];
            bool   sel  = (e.State & DrawItemState.Selected) != 0;

            Color fondo = sel ? ColorVerdePrincipal : ColorGrisClaro;
            e.Graphics.FillRectangle(new SolidBrush(fondo), e.Bounds);

            // Icono por tipo
            string icono;
            // The icon cases follow the type codes set by cmbTipo: 1 current, 2 savings, 3 debit,
            // 4 credit, 5 cash, 6 crypto. Any other code gets the folder icon.
            switch (c.Tipo)
            {
                case 1: icono = "🏦"; break;
                case 2: icono = "💰"; break;
                case 3: icono = "💳"; break;
                case 4: icono = "💎"; break;
                case 5: icono = "💵"; break;
                case 6: icono = "₿";  break;
                default: icono = "📂"; break;
            }

            string linea1 = icono + "  " + c.Nombre;
            string linea2 = c.TipoDescripcion;

            // The first line is drawn 4 pixels below the item top. The type description sits at
            // +22, indented 32 pixels so that it lines up past the icon.
            e.Graphics.DrawString(linea1, FuenteBase, new SolidBrush(sel ? ColorBlanco : ColorGrisTexto),
                new RectangleF(e.Bounds.X + 8, e.Bounds.Y + 4, e.Bounds.Width - 16, 20));

            e.Graphics.DrawString(linea2, FuentePequena,
                new SolidBrush(sel ? Color.FromArgb(200, 255, 255, 255) : Color.Gray),
                new RectangleF(e.Bounds.X + 32, e.Bounds.Y + 22, e.Bounds.Width - 40, 14));

            // Saldo a la derecha
            Color colorSaldo = sel ? ColorBlanco
                : (c.SaldoActual >= 0 ? ColorVerdePrincipal : ColorRojoAlerta);
            string saldoStr = c.SaldoFormateado;
            SizeF  szSaldo  = e.Graphics.MeasureString(saldoStr, FuentePequena);
            // The balance is right-aligned by measuring it first. Example: bounds from 0 to 236
            // and a measured width of 60 give x = 236 − 60 − 8 = 168.
            e.Graphics.DrawString(saldoStr, FuentePequena,
                new SolidBrush(colorSaldo),
                new RectangleF(e.Bounds.Right - szSaldo.Width - 8, e.Bounds.Y + 22, szSaldo.Width, 14));
        }

        // ==================================================================
        //  EVENTOS
        // ==================================================================

        private void lstCuentas_SelectedIndexChanged(object sender, EventArgs e)
        {
            int idx = lstCuentas.SelectedIndex;
            // This ignores the -1 raised by clearing the list or by btnNueva_Click deselecting.
            // The detail panel then keeps whatever mode it is in.
            if (idx < 0 || idx >= _cuentas.Count) return;

            // The selection must be set before CargarEnFormulario, because PoblarComboVinculada
            // reads it to decide which account to leave out.
            _cuentaSeleccionada = _cuentas[idx];
            lblSeccion.Text     = _cuentaSeleccionada.Nombre;
            CargarEnFormulario(_cuentaSeleccionada);
            MostrarDetalle(true);
        }

        private void btnNueva_Click(object sender, EventArgs e)
        {
            // Deselecting raises the list handler, which returns early. The null selection then
            // puts saving into create mode.
            lstCuentas.SelectedIndex = -1;
            _cuentaSeleccionada      = null;
            lblSeccion.Text          = T("Cue_Nuevo");
            LimpiarFormulario();
            MostrarDetalle(true);
            txtNombre.Focus();
        }

        /// <summary>
        /// Muestra u oculta los campos específicos según el tipo de cuenta seleccionado
        /// y recalcula posiciones para que no queden huecos.
        /// </summary>
        private void ActualizarCamposPorTipo(int tipo)
        {
            // These flags are computed from the type code. Type 7 matches none of the groups, so
            // it shows only the entity field besides the common ones. Only debit (3) hides the
            // initial balance and date, which btnGuardar_Click also skips.
            bool esEfectivoOCripto = tipo == 5 || tipo == 6; // Efectivo, Cripto
            bool esBancaria      = tipo == 1 || tipo == 2; // Corriente, Ahorro
            bool esTarjeta       = tipo == 3 || tipo == 4; // Débito, Crédito
            bool esCredito       = tipo == 4;
            bool mostrarSaldo    = !(tipo == 3); // Débito no tiene saldo inicial visible
            bool mostrarVinculada = tipo == 3 || tipo == 4;

            lblEntidad.Visible = !esEfectivoOCripto;
            txtEntidad.Visible = !esEfectivoOCripto;

            lblIBAN.Visible           = esBancaria;
            txtIBAN.Visible           = esBancaria;
            lblUltimosDigitos.Visible = esTarjeta;
            txtUltimosDigitos.Visible = esTarjeta;

            lblSaldoInicial.Visible = mostrarSaldo;
            txtSaldoInicial.Visible = mostrarSaldo;
            lblFechaSaldo.Visible   = mostrarSaldo;
            dtpFechaSaldo.Visible   = mostrarSaldo;

            pnlCredito.Visible           = esCredito;
            lblCuentaVinculada.Visible   = mostrarVinculada;
            cmbCuentaVinculada.Visible   = mostrarVinculada;
            if (mostrarVinculada) PoblarComboVinculada();

            // ── Recalcular posiciones ─────────────────────────────────────
            int L = 24, gap = 40;
            // The layout restarts below the name box, which never moves, and advances y by 22
            // after each caption and by 40 after each field.
            int y = txtNombre.Bottom + gap;

            lblTipo.Location     = new Point(L, y); y += 22;
            cmbTipo.Location     = new Point(L, y); y += gap;

            if (!esEfectivoOCripto)
            {
                lblEntidad.Location = new Point(L, y); y += 22;
                txtEntidad.Location = new Point(L, y); y += gap;
            }

            if (esBancaria || esTarjeta)
            {
                if (esBancaria && esTarjeta)
                {
                    lblIBAN.Location           = new Point(L, y);
                    lblUltimosDigitos.Location = new Point(L + 160, y);
                    y += 22;
                    txtIBAN.Location           = new Point(L, y);
                    txtUltimosDigitos.Location = new Point(L + 160, y);
                }
                else if (esTarjeta)
                {
                    lblUltimosDigitos.Location = new Point(L, y);
                    y += 22;
                    txtUltimosDigitos.Location = new Point(L, y);
                }
                else
                {
                    lblIBAN.Location = new Point(L, y);
                    y += 22;
                    txtIBAN.Location = new Point(L, y);
                }
                y += gap;
            }

            // The currency and initial balance share a row. y has already moved past the caption,
            // so the balance caption goes back 22 pixels to stay level with the currency caption.
            lblMoneda.Location       = new Point(L, y); y += 22;
            cmbMoneda.Location       = new Point(L, y);
            if (mostrarSaldo)
            {
                lblSaldoInicial.Location = new Point(L + 100, y - 22);
                txtSaldoInicial.Location = new Point(L + 100, y);
            }
            y += gap;

            if (mostrarSaldo)
            {
                lblFechaSaldo.Location = new Point(L, y); y += 22;
                dtpFechaSaldo.Location = new Point(L, y); y += gap;
            }

            if (esCredito)
            {
                pnlCredito.Location = new Point(L - 8, y);
                // The same 10-pixel gap below the credit panel as in ConstruirCamposDetalle.
                y += pnlCredito.Height + 10;
            }

            if (mostrarVinculada)
            {
                lblCuentaVinculada.Location = new Point(L, y); y += 22;
                cmbCuentaVinculada.Location = new Point(L, y); y += gap;
            }

            // Saldo, botones
            lblSaldoActual.Location = new Point(L, y);
            // PreferredWidth gives the caption's text width, so the value starts 8 pixels after
            // the caption whatever the translated caption length.
            lblSaldoValor.Location  = new Point(L + lblSaldoActual.PreferredWidth + 8, y);
            y += 36;

            btnGuardar.Location   = new Point(L, y);
            btnCancelar.Location  = new Point(L + 128, y);
            btnDesactivar.Location = new Point(L + 236, y);
            btnCierreCiclo.Location = new Point(L, y + 44);
        }

        private void cmbTipo_SelectedIndexChanged(object sender, EventArgs e)
        {
            // This converts the combo index back to the type code; index 2 becomes type 3, debit.
            ActualizarCamposPorTipo(cmbTipo.SelectedIndex + 1);
        }

        private void btnGuardar_Click(object sender, EventArgs e)
        {
            // Validaciones mínimas
            if (string.IsNullOrWhiteSpace(txtNombre.Text))
            {
                MostrarAviso(T("Err_CampoObligatorio"), T("App_Aviso"));
                txtNombre.Focus();
                return;
            }
            if (cmbTipo.SelectedIndex < 0)
            {
                MostrarAviso(T("Err_CampoObligatorio"), T("App_Aviso"));
                cmbTipo.Focus();
                return;
            }

            decimal saldoInicial = 0m;
            // Index 2 is Tipo 3 (debit): its balance field is hidden, so it is not parsed and
            // stays 0. Dots are turned into the current culture's decimal separator before
            // parsing, so "12.5" is read as 12,5 in a comma-decimal culture and as 12.5 in en-US.
            if (cmbTipo.SelectedIndex != 2 &&
                !decimal.TryParse(txtSaldoInicial.Text.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.CurrentCulture,
                out saldoInicial))
            {
                MostrarAviso(T("Err_ImporteInvalido"), T("App_Aviso"));
                txtSaldoInicial.Focus();
                return;
            }

            decimal? limiteCredito = null;
            // Index 3 is type 4, credit. The limit must parse and be greater than zero, so the
            // default "0,00" is rejected.
            if (cmbTipo.SelectedIndex == 3) // TarjetaCredito
            {
                if (!decimal.TryParse(txtLimiteCredito.Text.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.CurrentCulture,
                    out decimal lim) || lim <= 0)
                {
                    MostrarAviso(T("Err_ImporteInvalido"), T("App_Aviso"));
                    txtLimiteCredito.Focus();
                    return;
                }
                limiteCredito = lim;
            }

            // For an existing account the selected object is filled in directly; otherwise a new
            // Cuenta is built. Every field is rewritten from the controls either way.
            Cuenta c     = _cuentaSeleccionada ?? new Cuenta();
            c.IdTenant            = _usuario.IdTenant;
            c.IdAmbito            = _ambito.IdAmbito;
            c.Nombre              = txtNombre.Text.Trim();
            c.Tipo                = cmbTipo.SelectedIndex + 1;
            c.Entidad             = string.IsNullOrWhiteSpace(txtEntidad.Text)  ? null : txtEntidad.Text.Trim();
            c.IBAN                = string.IsNullOrWhiteSpace(txtIBAN.Text)     ? null : txtIBAN.Text.Trim();
            c.UltimosDigitos      = string.IsNullOrWhiteSpace(txtUltimosDigitos.Text) ? null : txtUltimosDigitos.Text.Trim();
            c.Moneda              = cmbMoneda.SelectedItem?.ToString() ?? "EUR";
            c.SaldoInicial        = saldoInicial;
            // Debit accounts have no visible date field, so they always store today's date, just
            // as their balance stays 0.
            c.FechaSaldoInicial   = c.Tipo == 3 ? DateTime.Today : dtpFechaSaldo.Value.Date;
            c.LimiteCredito       = limiteCredito;
            // The limit is only set for credit cards, so the closing and payment days are stored
            // only for them. The NumericUpDown decimal is cast to int.
            c.DiaCierreCredito    = limiteCredito.HasValue ? (int?)nudDiaCierre.Value : null;
            c.DiaPagoCredito      = limiteCredito.HasValue ? (int?)nudDiaPago.Value   : null;
            // Only debit and credit cards store a linked account. For every other type it is
            // cleared, even if a link was loaded before.
            c.IdCuentaVinculada   = (c.Tipo == 3 || c.Tipo == 4)
                ? (cmbCuentaVinculada.SelectedItem is ComboCuentaVinculadaItem sel ? sel.Cuenta?.IdCuenta : null)
                : null;
            // Index 5 is type 6, crypto. It fixes eight decimals; every other type gets two.
            c.EsCripto            = (cmbTipo.SelectedIndex == 5);
            c.NumeroDecimales     = c.EsCripto ? 8 : 2;

            ResultadoOperacion res;
            // Whether the account is created or edited depends only on whether an account was
            // selected.
            if (_cuentaSeleccionada == null)
                res = CuentaService.Crear(c, _usuario.IdUsuario);
            else
                res = CuentaService.Editar(c, _usuario.IdUsuario);

            if (!res.Exitoso)
            {
                MostrarError(res.Mensaje, T("App_Error"));
                return;
            }

            MostrarExito(T("Cue_ExitoGuardado"), T("App_Nombre"));
            // A new account becomes the selection, so a second save edits it instead of creating
            // it again. Reloading restores the selection by id, and that refills the form with the
            // saved values and the recomputed balance.
            if (_cuentaSeleccionada == null) { c.IdCuenta = res.IdGenerado; _cuentaSeleccionada = c; }
            CargarCuentas();
        }

        private void btnCancelar_Click(object sender, EventArgs e)
        {
            // Cancelling an edit reloads the selected object into the form. Cancelling a new
            // account hides the detail panel and clears the list selection.
            if (_cuentaSeleccionada != null)
                CargarEnFormulario(_cuentaSeleccionada);
            else
            {
                MostrarDetalle(false);
                lstCuentas.SelectedIndex = -1;
            }
        }

        private void btnDesactivar_Click(object sender, EventArgs e)
        {
            // Nothing happens without a selection or if the user declines the confirmation. The
            // service receives the tenant as well as the account id.
            if (_cuentaSeleccionada == null) return;
            if (!PedirConfirmacion(T("Cue_ConfirmarDesactivar"), T("App_Aviso"))) return;

            ResultadoOperacion res = CuentaService.Desactivar(
                _cuentaSeleccionada.IdCuenta,
                _usuario.IdTenant,
                _usuario.IdUsuario);

            if (!res.Exitoso)
            {
                MostrarError(res.Mensaje, T("App_Error"));
                return;
            }

            MostrarExito(T("Cue_ExitoDesactivado"), T("App_Nombre"));
            // The selection is cleared before reloading, so CargarCuentas does not try to restore
            // it and the "no selection" panel stays visible.
            _cuentaSeleccionada = null;
            MostrarDetalle(false);
            CargarCuentas();
        }

        private void btnCierreCiclo_Click(object sender, EventArgs e)
        {
            // Only a selected credit card can open the cycle-closing dialog.
            if (_cuentaSeleccionada == null || !_cuentaSeleccionada.EsTarjetaCredito) return;
            var frm = new FormCierreCredito(_usuario, _cuentaSeleccionada);
            // ShowDialog is modal, so FormClosed fires before it returns. Reloading then keeps the
            // card selected and refreshes its balance.
            frm.FormClosed += (s, ev) => CargarCuentas();
            frm.ShowDialog(this);
        }

        protected override void Dispose(bool disposing)
        {
            // The components container is disposed only on explicit disposal; the base form
            // handles the rest.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }

    // ==================================================================
    //  ITEM DE COMBO PARA CUENTAS VINCULADAS
    // ==================================================================

    /// <summary>
    /// Wrapper para mostrar cuentas en ComboBox manteniendo referencia al objeto Cuenta.
    /// </summary>
    internal class ComboCuentaVinculadaItem
    {
        /// <summary>
        /// Null for the "no linked account" placeholder; otherwise the account that is stored as
        /// IdCuentaVinculada on save.
        /// </summary>
        public Cuenta  Cuenta  { get; }
        public string  Display { get; }

        public ComboCuentaVinculadaItem(Cuenta cuenta, string display)
        {
            Cuenta  = cuenta;
            Display = display;
        }

        /// <summary>
        /// The ComboBox shows items through ToString, so returning Display gives the visible text,
        /// while Cuenta carries the object used on save.
        /// </summary>
        public override string ToString() => Display;
    }
}
