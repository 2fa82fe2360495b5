/*
 * Dialog for closing the billing cycle of a credit card account. The constructor builds the
 * controls and then loads every cycle of the account into _cierres. The navigation buttons move
 * _indiceCierre, and each move calls CargarCiclo, which reloads totals and movements from the
 * services and ends in ActualizarBotones. Only an open cycle can be closed or have a movement
 * postponed. Closing ends the dialog with OK, while postponing reloads the same cycle. Service
 * failures are shown in a message and leave the dialog open.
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
    /// Cierre de ciclo de una tarjeta de crédito: recorre los ciclos de la tarjeta, muestra los
    /// movimientos y el total del ciclo, cierra el ciclo generando el cargo y pospone movimientos
    /// al ciclo siguiente.
    /// </summary>
    public class FormCierreCredito : FormBase
    {
        /// <summary>
        /// Only the user's id is read from it, when the cycle is closed.
        /// </summary>
        private readonly Usuario _usuario;
        /// <summary>
        /// The credit account shown. Its id, currency, short name and linked account drive every
        /// load.
        /// </summary>
        private readonly Cuenta  _cuenta;

        /// <summary>
        /// Created in InitializeComponent. It owns the tooltip and is disposed in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;

        // ── Cabecera ──────────────────────────────────────────────────────
        private Panel    pnlCabecera    = new Panel();
        private Label    lblTitulo      = new Label();
        private Button   btnAnterior    = new Button();
        private Button   btnSiguiente   = new Button();
        private Label    lblConsulta    = new Label();

        // ── Resumen del ciclo ─────────────────────────────────────────────
        private Label    lblPeriodo         = new Label();
        private Label    lblPeriodoValor    = new Label();
        private Label    lblGastado         = new Label();
        private Label    lblGastadoValor    = new Label();
        private Label    lblDisponible      = new Label();
        private Label    lblDisponibleValor = new Label();
        private Label    lblCuentaCargo     = new Label();
        private Label    lblCuentaCargoValor = new Label();
        private Label    lblInfoCargo       = new Label();

        // ── Movimientos ───────────────────────────────────────────────────
        private Label    lblMovimientos     = new Label();
        private Label    lblSeleccionaMov   = new Label();
        private ListView lstMovimientos     = new ListView();

        // ── Botones ───────────────────────────────────────────────────────
        private Panel    pnlBotones     = new Panel();
        private Button   btnCancelar    = new Button();
        private Button   btnPosponer    = new Button();
        private Button   btnCerrarCiclo = new Button();

        // ── Datos ─────────────────────────────────────────────────────────
        private List<CierreCredito> _cierres = new List<CierreCredito>();
        // 0 = el ciclo más reciente; los índices mayores van hacia atrás.
        private int _indiceCierre = 0;

        /// <summary>
        /// Null only while nothing is loaded, for example after a failed first load. Every handler
        /// checks it before acting.
        /// </summary>
        private CierreCredito? CierreActual
            => _cierres.Count > 0 ? _cierres[_indiceCierre] : null;

        /// <summary>
        /// Order matters: InitializeComponent creates the container that the tooltip in ConstruirUI
        /// needs, and the controls must exist before loading fills them.
        /// </summary>
        public FormCierreCredito(Usuario usuario, Cuenta cuenta)
        {
            _usuario = usuario;
            _cuenta  = cuenta;

            InitializeComponent();
            ConstruirUI();
            CargarTodosLosCierres();
        }

        // ==================================================================
        //  CONSTRUCCIÓN DE UI
        // ==================================================================

        private void ConstruirUI()
        {
            this.Text            = T("Cre_Titulo") + " — " + _cuenta.NombreCorto;
            this.Size            = new Size(720, 580);
            this.StartPosition   = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox     = false;
            this.MinimizeBox     = false;

            // ── Cabecera con navegación entre ciclos ──────────────────────
            EstiloPanelCabecera(pnlCabecera);
            // La cuenta va en el título de la ventana: la cabecera deja sitio a la navegación
            lblTitulo.Text = T("Cre_Titulo");
            EstiloLabelTitulo(lblTitulo);

            btnAnterior.Text     = T("Cre_NavAnterior");
            btnAnterior.Size     = new Size(140, 30);
            btnAnterior.Location = new Point(400, 20);
            EstiloBotonSecundario(btnAnterior);
            // Height is set after EstiloBotonSecundario so that 30 is the last value applied to
            // the header buttons.
            btnAnterior.Height   = 30;

            btnSiguiente.Text     = T("Cre_NavSiguiente");
            btnSiguiente.Size     = new Size(140, 30);
            btnSiguiente.Location = new Point(548, 20);
            EstiloBotonSecundario(btnSiguiente);
            btnSiguiente.Height   = 30;

            pnlCabecera.Controls.AddRange(new Control[] { lblTitulo, btnAnterior, btnSiguiente });

            // Aviso de ciclo cerrado (solo consulta)
            lblConsulta.Text      = T("Cre_CicloCerradoConsulta");
            // A full-width band under the header. It stays hidden until ActualizarBotones finds a
            // closed cycle selected.
            lblConsulta.BackColor = Color.FromArgb(85, 85, 85);
            lblConsulta.ForeColor = ColorBlanco;
            lblConsulta.TextAlign = ContentAlignment.MiddleCenter;
            lblConsulta.AutoSize  = false;
            lblConsulta.Size      = new Size(704, 24);
            lblConsulta.Location  = new Point(0, 70);
            lblConsulta.Visible   = false;

            // ── Resumen ───────────────────────────────────────────────────
            int L = 24, V = 200, y = 104;
            ColocarFila(lblPeriodo,     T("Cre_Periodo"),     lblPeriodoValor,     L, V, y); y += 28;
            ColocarFila(lblGastado,     T("Cre_Gastado"),     lblGastadoValor,     L, V, y); y += 28;
            ColocarFila(lblDisponible,  T("Cre_Disponible"),  lblDisponibleValor,  L, V, y); y += 28;
            ColocarFila(lblCuentaCargo, T("Cre_CuentaCargo"), lblCuentaCargoValor, L, V, y); y += 32;

            lblInfoCargo.AutoSize  = false;
            lblInfoCargo.Size      = new Size(656, 22);
            lblInfoCargo.Location  = new Point(L, y);
            y += 30;

            // ── Movimientos del ciclo ─────────────────────────────────────
            lblMovimientos.Text     = T("Cre_Movimientos");
            lblMovimientos.AutoSize = true;
            lblMovimientos.Location = new Point(L, y);
            y += 24;

            lblSeleccionaMov.Text     = T("Cre_SeleccionaMov");
            lblSeleccionaMov.AutoSize = true;
            lblSeleccionaMov.Location = new Point(L, y);
            y += 22;

            // By here y has reached 296 (220 + 30 + 24 + 22), so the list spans 296 to 456.
            lstMovimientos.Location      = new Point(L, y);
            lstMovimientos.Size          = new Size(656, 160);
            lstMovimientos.View          = View.Details;
            lstMovimientos.FullRowSelect = true;
            lstMovimientos.MultiSelect   = false;
            lstMovimientos.HideSelection = false;
            lstMovimientos.Font          = FuenteBase;
            lstMovimientos.HeaderStyle   = ColumnHeaderStyle.Nonclickable;
            lstMovimientos.Columns.Add(T("Mov_Fecha"), 90);
            lstMovimientos.Columns.Add(T("Mov_Descripcion"), 310);
            lstMovimientos.Columns.Add(T("Mov_Importe"), 120, HorizontalAlignment.Right);
            lstMovimientos.Columns.Add(T("Mov_Estado"), 100);

            // ── Botones ───────────────────────────────────────────────────
            pnlBotones.Dock      = DockStyle.Bottom;
            pnlBotones.Height    = 60;
            pnlBotones.BackColor = ColorGrisClaro;

            btnCancelar.Name     = "btnCancelar";
            btnCancelar.Text     = T("Btn_Cancelar");
            btnCancelar.Size     = new Size(120, 38);
            btnCancelar.Location = new Point(16, 11);
            EstiloBotonSecundario(btnCancelar);

            btnPosponer.Text     = T("Cre_PosponerSeleccionado");
            btnPosponer.Size     = new Size(200, 38);
            btnPosponer.Location = new Point(276, 11);
            EstiloBotonSecundario(btnPosponer);

            // No text yet. CargarCiclo sets it according to whether the cycle has a charge.
            btnCerrarCiclo.Size     = new Size(200, 38);
            btnCerrarCiclo.Location = new Point(484, 11);
            EstiloBotonPrincipal(btnCerrarCiclo);

            // Creating it with components lets Dispose release the tooltip together with the form.
            var tip = new ToolTip(components);
            tip.SetToolTip(btnPosponer, T("Cre_PosponerTooltip"));

            pnlBotones.Controls.AddRange(new Control[] { btnCancelar, btnPosponer, btnCerrarCiclo });

            this.Controls.AddRange(new Control[]
            {
                pnlCabecera, lblConsulta,
                lblPeriodo, lblPeriodoValor, lblGastado, lblGastadoValor,
                lblDisponible, lblDisponibleValor, lblCuentaCargo, lblCuentaCargoValor,
                lblInfoCargo, lblMovimientos, lblSeleccionaMov, lstMovimientos,
                pnlBotones
            });

            // FormBase da a las etiquetas añadidas el estilo base; las destacadas se marcan después.
            EstiloLabelSeccion(lblMovimientos);
            lblGastadoValor.Font      = FuenteSubtitulo;
            lblGastadoValor.ForeColor = ColorRojoAlerta;
            lblDisponibleValor.Font   = FuenteSubtitulo;

            btnAnterior.Click    += btnAnterior_Click;
            btnSiguiente.Click   += btnSiguiente_Click;
            btnCancelar.Click    += (s, e) => Close();
            btnPosponer.Click    += btnPosponer_Click;
            btnCerrarCiclo.Click += btnCerrarCiclo_Click;
            // A selection change only re-evaluates the postpone button and reloads nothing.
            lstMovimientos.SelectedIndexChanged += (s, e) => ActualizarBotones();
        }

        /// <summary>
        /// Puts the caption at column l and its value label at column v on the same row y. Both
        /// size themselves to their text.
        /// </summary>
        private static void ColocarFila(Label etiqueta, string texto, Label valor, int l, int v, int y)
        {
            etiqueta.Text     = texto;
            etiqueta.AutoSize = true;
            etiqueta.Location = new Point(l, y);

            valor.AutoSize = true;
            valor.Location = new Point(v, y);
        }

        // ==================================================================
        //  CARGA
        // ==================================================================

        private void CargarTodosLosCierres()
        {
            try
            {
                // El ciclo actual se asegura antes de listar, así el índice 0 siempre existe.
                CreditoService.ObtenerOCrearCierreActual(_cuenta);
                // _indiceCierre walks this list in the order returned: btnAnterior moves toward
                // its end and btnSiguiente back toward 0.
                _cierres      = CreditoService.ObtenerTodosLosCierres(_cuenta.IdCuenta);
                _indiceCierre = 0;
                CargarCiclo();
            }
            catch (Exception ex)
            {
                MostrarError(ex.Message, T("App_Error"));
                // _cierres is still empty here, so ActualizarBotones turns off every action except
                // Cancelar.
                ActualizarBotones();
            }
        }

        /// <summary>
        /// Fetches every value from the services before writing any label, so a failure keeps the
        /// previous texts. ActualizarBotones runs either way, except when no cycle is loaded.
        /// </summary>
        private void CargarCiclo()
        {
            var cierre = CierreActual;
            if (cierre == null) return;

            try
            {
                // The spent amount depends on the selected cycle's closing date. Available credit
                // is computed for the whole account, so it stays the same while moving between
                // cycles.
                decimal importe    = CreditoService.CalcularImporteCierre(_cuenta.IdCuenta, cierre.FechaCierre);
                decimal disponible = CreditoService.CalcularCreditoDisponible(_cuenta);

                // The charge goes to the linked account when there is one. With no link, or when
                // the lookup returns null, the own-account text is shown.
                string nombreCargo = T("Cre_CuentaPropia");
                if (_cuenta.IdCuentaVinculada.HasValue)
                    nombreCargo = CuentaService.ObtenerPorId(_cuenta.IdCuentaVinculada.Value)?.NombreCorto
                                  ?? T("Cre_CuentaPropia");

                var movs = MovimientoService.ObtenerPorCiclo(_cuenta.IdCuenta, cierre.FechaCierre);

                lblPeriodoValor.Text        = $"{cierre.FechaInicio:dd/MM/yyyy} → {cierre.FechaCierre:dd/MM/yyyy}";
                lblGastadoValor.Text        = $"{importe:N2} {_cuenta.Moneda}";
                lblDisponibleValor.Text     = $"{disponible:N2} {_cuenta.Moneda}";
                // Green while available credit is zero or more, red once it is negative.
                lblDisponibleValor.ForeColor = disponible >= 0 ? ColorVerdePrincipal : ColorRojoAlerta;
                lblCuentaCargoValor.Text    = nombreCargo;

                // Solo un total positivo es un cargo.
                bool hayGastos = importe > 0;

                if (!cierre.EstaAbierto)
                {
                    // Un ciclo cerrado muestra el total guardado al generarlo.
                    lblInfoCargo.Text = cierre.EstaGenerado
                        ? string.Format(T("Cre_CicloCargoInfo"), $"{cierre.ImporteTotal:N2}", _cuenta.Moneda)
                        : T("Cre_CicloCerrado");
                }
                else if (!hayGastos)
                {
                    lblInfoCargo.Text = T("Cre_SinGastos");
                }
                else
                {
                    // The charge account name fills the first placeholder. The payment date is
                    // appended only when the cycle has one.
                    string info = string.Format(T("Cre_InfoCargo"), nombreCargo);
                    if (cierre.FechaPago.HasValue)
                        info += $"  |  {T("Cre_FechaPago")}: {cierre.FechaPago.Value:dd/MM/yyyy}";
                    lblInfoCargo.Text = info;
                }

                // Example: an importe of 125.50 gives Cre_CerrarYGenerar, while 0 or a negative
                // total gives Cre_CerrarSinCargo. The label changes even on a closed cycle, where
                // the button is disabled anyway.
                btnCerrarCiclo.Text = hayGastos ? T("Cre_CerrarYGenerar") : T("Cre_CerrarSinCargo");

                // Cleared on every load, so switching cycles or postponing never leaves rows from
                // the previous view.
                lstMovimientos.Items.Clear();
                foreach (var m in movs)
                {
                    // Tipo 2 es una devolución: se marca y se muestra en negativo.
                    bool esDevolucion = m.Tipo == 2;
                    string desc = m.Descripcion;
                    // Card instalments get a suffix such as (3/12) only when both numbers are
                    // present.
                    if (m.EsCuotaTarjeta && m.NumeroCuotaTarjeta.HasValue && m.TotalCuotasTarjeta.HasValue)
                        desc += $" ({m.NumeroCuotaTarjeta}/{m.TotalCuotasTarjeta})";
                    if (esDevolucion)
                        desc = "↩ " + desc;

                    // Tag keeps the Movimiento so that btnPosponer_Click can read its id from the
                    // selected row.
                    var item = new ListViewItem(m.FechaPrevista.ToString("dd/MM/yyyy")) { Tag = m };
                    item.SubItems.Add(desc);
                    // For a refund the stored amount gets a leading minus sign, so an Importe of
                    // 20 is shown as -20.00 followed by the currency.
                    item.SubItems.Add(esDevolucion ? $"-{m.Importe:N2} {_cuenta.Moneda}" : $"{m.Importe:N2} {_cuenta.Moneda}");
                    item.SubItems.Add(m.EstadoDescripcion);
                    item.ForeColor = esDevolucion ? ColorVerdePrincipal : ColorGrisTexto;
                    lstMovimientos.Items.Add(item);
                }
            }
            catch (Exception ex)
            {
                MostrarError(ex.Message, T("App_Error"));
            }

            // Runs even after an error, so the buttons match the cycle now selected.
            ActualizarBotones();
        }

        /// <summary>
        /// Derives every button state from CierreActual, its EstaAbierto flag, the list selection
        /// and _indiceCierre.
        /// </summary>
        private void ActualizarBotones()
        {
            bool abierto = CierreActual?.EstaAbierto ?? false;

            // The read-only band appears only for a loaded cycle that is closed.
            lblConsulta.Visible      = CierreActual != null && !abierto;
            lblSeleccionaMov.Visible = abierto;
            btnCerrarCiclo.Enabled   = abierto;
            btnPosponer.Enabled      = abierto && lstMovimientos.SelectedItems.Count > 0;
            // Hacia atrás no hay límite: el ciclo anterior se crea al pedirlo.
            btnAnterior.Enabled      = CierreActual != null;
            // Index 0 is the newest cycle, so Siguiente is off there.
            btnSiguiente.Enabled     = _indiceCierre > 0;
        }

        // ==================================================================
        //  EVENTOS
        // ==================================================================

        private void btnAnterior_Click(object sender, EventArgs e)
        {
            // Moves to an older cycle already in the list. At the end of the list, it asks the
            // service for the cycle before the current start date and appends it.
            var actual = CierreActual;
            if (actual == null) return;

            if (_indiceCierre < _cierres.Count - 1)
            {
                _indiceCierre++;
            }
            else
            {
                try
                {
                    // The new cycle is appended and selected. On failure the index is unchanged
                    // and nothing is reloaded.
                    _cierres.Add(CreditoService.ObtenerOCrearCierreAnterior(_cuenta, actual.FechaInicio));
                    _indiceCierre = _cierres.Count - 1;
                }
                catch (Exception ex)
                {
                    MostrarError(ex.Message, T("App_Error"));
                    return;
                }
            }

            CargarCiclo();
        }

        private void btnSiguiente_Click(object sender, EventArgs e)
        {
            // Guards against going past the newest cycle at index 0.
            if (_indiceCierre <= 0) return;
            _indiceCierre--;
            CargarCiclo();
        }

        private void btnCerrarCiclo_Click(object sender, EventArgs e)
        {
            var cierre = CierreActual;
            // Repeats the rule that makes the button disabled: only an open cycle can be closed.
            if (cierre == null || !cierre.EstaAbierto) return;

            // From this form, only the cycle id, the account and the user's id are passed. The
            // totals on screen are not sent.
            var res = CreditoService.CerrarCicloYGenerarCargo(
                cierre.IdCierre, _cuenta, 0, _usuario.IdUsuario, false);

            // Si falla, el ciclo queda como se ve y el formulario sigue abierto.
            if (!res.Exitoso)
            {
                MostrarError(res.Mensaje, T("App_Error"));
                return;
            }

            MostrarExito(res.Mensaje, T("App_Nombre"));
            // OK tells the caller that a cycle was closed. Cancelar closes without setting it.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void btnPosponer_Click(object sender, EventArgs e)
        {
            var cierre = CierreActual;
            // Needs an open cycle and one selected row. MultiSelect is off, so item 0 is the
            // selection.
            if (cierre == null || !cierre.EstaAbierto || lstMovimientos.SelectedItems.Count == 0) return;
            // Rows get their Movimiento in Tag from CargarCiclo. If a row has none, the handler
            // returns quietly.
            if (!(lstMovimientos.SelectedItems[0].Tag is Movimiento mov)) return;

            // Postpones the movement relative to the closing date of the cycle being viewed.
            var res = CreditoService.PosponerMovimiento(mov.IdMovimiento, cierre.FechaCierre);
            if (!res.Exitoso)
            {
                MostrarError(res.Mensaje, T("App_Error"));
                return;
            }

            MostrarExito(res.Mensaje, T("App_Nombre"));
            // Recargar: el movimiento pospuesto sale de la lista y los totales se recalculan.
            CargarCiclo();
        }

        /// <summary>
        /// Releases the container, and the tooltip with it, before the base form disposes its
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Only creates the container. All controls are built and placed in ConstruirUI.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
