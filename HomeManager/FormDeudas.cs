/*
 * Shows a scope's debts and loans as a list of cards beside an edit panel, and stores them through
 * DeudaService. Clicking a card loads that debt into the panel; "new" clears the panel; saving
 * builds a Deuda from the controls and then reloads both the list and the selection. A built-in
 * calculator works out either the monthly payment or the annual rate from the other loan fields
 * when a field loses focus or Calcular is pressed. Three fields hold the shared state: the
 * selected debt, whether the panel is creating a new debt, and whether the calculator is in manual
 * mode.
 */
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager
{
    public partial class FormDeudas : FormBase
    {
        /// <summary>
        /// Supplies the user id written into each saved debt and movement.
        /// </summary>
        private readonly Usuario _usuario;
        /// <summary>
        /// Supplies the scope and tenant ids used for every query and every saved record.
        /// </summary>
        private readonly Ambito _ambito;
        /// <summary>
        /// Null while nothing is selected and while a new debt is being entered. The action buttons
        /// return early when it is null.
        /// </summary>
        private Deuda? _deudaSeleccionada;
        /// <summary>
        /// Decides whether saving calls Crear or Editar, and whether the built Deuda gets id 0 and
        /// state 1 or keeps the selected debt's id and state.
        /// </summary>
        private bool _modoNuevo = false;
        /// <summary>
        /// When true, RecalcularSiPosible does nothing and the payment field stays editable, so the
        /// user's figures are never overwritten.
        /// </summary>
        private bool _modoManual = false;

        public FormDeudas(Usuario usuario, Ambito ambito)
        {
            _usuario = usuario;
            _ambito = ambito;
            InitializeComponent();
            // Texts and combo items are filled at Load rather than in the constructor. The
            // designer's Spanish literals are only defaults and are replaced here with T()
            // translations.
            Load += FormDeudas_Load;
        }

        private void FormDeudas_Load(object? sender, EventArgs e)
        {
            Text = T("Deu_Titulo");
            lblTitulo.Text = T("Deu_Titulo");
            btnNueva.Text = T("Deu_Nueva");
            lblNombreLabel.Text = T("Deu_Nombre") + ":";
            lblDescLabel.Text = T("Deu_Descripcion") + ":";
            lblTipoLabel.Text = T("Deu_Tipo") + ":";
            lblDireccionLabel.Text = T("Deu_Direccion") + ":";
            lblTotalLabel.Text = T("Deu_Capital") + " (€):";
            lblPagadoLabel.Text = T("Deu_ImportePagado") + " (€):";
            lblInteresLabel.Text = T("Deu_TIN") + " (%):";
            lblCuotasLabel.Text = T("Deu_NumeroCuotas") + ":";
            lblCuotasPagadasLabel.Text = T("Deu_CuotasPagadas") + ":";
            lblImporteCuotaLabel.Text = T("Deu_CuotaMensual") + " (€):";
            lblGastosLabel.Text = T("Deu_GastosApertura") + " (€):";
            lblDiaPagoLabel.Text = T("Deu_DiaPago") + ":";
            lblFechaInicioLabel.Text = T("Deu_FechaInicio") + ":";
            lblFechaVencLabel.Text = T("Deu_FechaVencimiento") + ":";
            chkSinFecha.Text = T("Deu_SinFechaVencimiento");
            lblAcreedorLabel.Text = T("Deu_Acreedor") + ":";
            lblCalculadoraTitulo.Text = "🧮 " + T("Deu_Calculadora");
            lblCalculadoraInfo.Text = "ℹ " + T("Deu_InfoGastos");
            chkModoManual.Text = T("Deu_ModoManual");
            btnCalcular.Text = "🧮 " + T("Deu_Calcular");
            btnRegistrarPago.Text = T("Deu_RegistrarPago");
            btnMarcarLiquidada.Text = T("Deu_MarcarLiquidada");
            btnMarcarMora.Text = T("Deu_MarcarMora");
            btnReactivar.Text = T("Deu_Reactivar");
            btnGuardar.Text = T("App_Guardar");
            btnCancelar.Text = T("App_Cancelar");
            btnEliminar.Text = T("App_Eliminar");

            // The order of these items matters: CargarDeudas maps index 1 and 2 to the direction
            // codes 1 and 2. Setting SelectedIndex to 0 also raises SelectedIndexChanged, which
            // runs the filter handler.
            cmbFiltro.Items.Clear();
            cmbFiltro.Items.Add(T("Deu_FiltroTodas"));
            cmbFiltro.Items.Add(T("Deu_FiltroDebo"));
            cmbFiltro.Items.Add(T("Deu_FiltroMeDeben"));
            cmbFiltro.SelectedIndex = 0;

            // Item order encodes the stored type code as index + 1, so position 0 is type 1.
            // MostrarDetalle subtracts 1 and ConstruirDeuda adds it back.
            cmbTipo.Items.Clear();
            cmbTipo.Items.Add(T("Deu_TipoPrestamo"));
            cmbTipo.Items.Add(T("Deu_TipoHipoteca"));
            cmbTipo.Items.Add(T("Deu_TipoTarjeta"));
            cmbTipo.Items.Add(T("Deu_TipoInformal"));
            cmbTipo.Items.Add(T("Deu_TipoOtro"));

            cmbDireccion.Items.Clear();
            cmbDireccion.Items.Add(T("Deu_DeboYo"));
            cmbDireccion.Items.Add(T("Deu_MeDeben"));

            // Sets the payment field's read-only state and the info text before any debt is shown.
            // The detail panel then stays hidden behind the empty-state panel until a card is
            // clicked or "new" is pressed.
            ActualizarModoCalculadora();
            CargarDeudas();
            MostrarPanelVacio();
        }

        // -- ¿ Qué hace? Calcula la cuota mensual de un préstamo usando el sistema francés.
        // -- Tiene el capital pendiente, el TIN anual y el número de cuotas pendientes.
        // -- Si el TIN es cero, divide directamente el capital entre las cuotas.
        private static decimal CalcularCuotaMensual(decimal capital, decimal tinAnual, int cuotas)
        {
            // A zero or negative capital or number of payments yields 0 rather than dividing by
            // zero.
            if (capital <= 0 || cuotas <= 0)
                return 0;

            // With no interest the payments are equal slices, for example 1200 over 12 gives
            // 100.00.
            if (tinAnual <= 0)
                return Math.Round(capital / cuotas, 2);

            // The annual percentage becomes a monthly fraction, and the annuity formula
            // C·r·(1+r)^n / ((1+r)^n − 1) is applied. Example: 10000 at 6% over 12 gives r =
            // 0.005, (1.005)^12 ≈ 1.0617, and a payment of about 860.66.
            double tasaMensual = (double)tinAnual / 100 / 12;
            double cuotasDouble = (double)cuotas;
            double cuota = (double)capital
                         * (tasaMensual * Math.Pow(1 + tasaMensual, cuotasDouble))
                         / (Math.Pow(1 + tasaMensual, cuotasDouble) - 1);

            // The double result is converted back to decimal and rounded to cents, which matches
            // the "N2" text it is written into.
            return Math.Round((decimal)cuota, 2);
        }

        // -- ¿ Qué hace? Calcula el TIN aproximado a partir del capital, cuota y número de cuotas.
        // -- Tiene el capital pendiente, la cuota mensual y el número de cuotas.
        // -- Usa búsqueda binaria para encontrar el TIN que produce la cuota indicada.
        // -- Detecta préstamos al 0% comparando lo que se paga en total con el capital.
        // -- Busca el TIN entre 0% y 100%.
        // -- Si no se puede calcular, devuelve 0 y el usuario lo introduce manualmente.
        private static decimal CalcularTIN(decimal capital, decimal cuota, int cuotas)
        {
            // Any non-positive input gives 0, which RecalcularSiPosible writes into the rate field
            // as 0,000.
            if (capital <= 0 || cuota <= 0 || cuotas <= 0)
                return 0;

            // Comprobar si el préstamo es al 0% (lo que se paga es igual al capital)
            decimal totalPagar = Math.Round(cuota * cuotas, 2);
            // If the payments add up exactly to the capital (1200 = 100 × 12, for example), the
            // loan is interest-free and the search is skipped.
            if (totalPagar == Math.Round(capital, 2))
                return 0;

            double capitalDouble = (double)capital;
            double cuotaDouble = (double)cuota;
            int cuotasInt = cuotas;

            // The bisection bounds are on the monthly rate, so 0.0 to 1.0 covers annual results
            // from 0 up to 1200 after the conversion at the return.
            double tinMin = 0.0;
            double tinMax = 1.0;

            // Each pass halves the interval around the rate whose annuity payment matches the
            // given payment. The payment rises with the rate, so a computed payment that is too
            // low means the real rate lies above the midpoint.
            for (int i = 0; i < 100; i++)
            {
                double tinMed = (tinMin + tinMax) / 2;
                double cuotaCalc = tinMed == 0
                    ? capitalDouble / cuotasInt
                    : capitalDouble * (tinMed * Math.Pow(1 + tinMed, cuotasInt))
                      / (Math.Pow(1 + tinMed, cuotasInt) - 1);

                // If the payments add up to less than the capital, every computed payment is above
                // the target, so tinMax shrinks toward 0 and the result comes out near 0.
                if (cuotaCalc < cuotaDouble) tinMin = tinMed;
                else tinMax = tinMed;

                // Stops early once the computed payment is within a tenth of a cent of the target.
                // Otherwise the 100 halvings narrow the interval far below that.
                if (Math.Abs(cuotaCalc - cuotaDouble) < 0.001) break;
            }

            // The monthly midpoint × 12 × 100 gives an annual percentage. For example, 10000
            // repaid at 860.66 over 12 converges near 0.005 monthly, which returns about 6.000.
            return Math.Round((decimal)((tinMin + tinMax) / 2 * 12 * 100), 3);
        }

        // Recalcula cuota y TIN automáticamente según los datos del préstamo.
        private void RecalcularSiPosible()
        {
            // Manual mode leaves all calculator fields exactly as the user typed them.
            if (_modoManual) return;

            decimal capital = NormalizarImporte(txtTotal.Text);
            decimal tinAnual = NormalizarImporte(txtInteres.Text);
            // An unparsable count leaves cuotas at 0, which fails both conditions below, so
            // nothing is recalculated.
            int.TryParse(txtCuotas.Text, out int cuotas);
            decimal cuotaActual = NormalizarImporte(txtImporteCuota.Text);

            // Caso 1: tenemos capital, TIN y cuotas --> calcular cuota
            if (capital > 0 && tinAnual > 0 && cuotas > 0)
            {
                // Case 1 takes priority. A positive rate always overwrites whatever payment is in
                // the field.
                decimal cuotaCalculada = CalcularCuotaMensual(capital, tinAnual, cuotas);
                txtImporteCuota.Text = cuotaCalculada.ToString("N2");

                decimal gastos = NormalizarImporte(txtGastos.Text);
                ActualizarInfoCalculadora(capital, tinAnual, cuotas, cuotaCalculada, gastos);
                return;
            }

            // Caso 2: tenemos capital, cuota y cuotas pero NO el TIN --> calcular TIN
            if (capital > 0 && cuotaActual > 0 && cuotas > 0 && tinAnual == 0)
            {
                // Case 2 runs only when the rate field is empty or zero, so the user can type a
                // payment to get an estimated rate. With neither rate nor payment filled in,
                // nothing changes.
                decimal tinEstimado = CalcularTIN(capital, cuotaActual, cuotas);
                txtInteres.Text = tinEstimado.ToString("N3");

                decimal gastos = NormalizarImporte(txtGastos.Text);
                ActualizarInfoCalculadora(capital, tinEstimado, cuotas, cuotaActual, gastos);
            }
        }

        // Actualiza el texto informativo de la calculadora con los datos del préstamo.
        private void ActualizarInfoCalculadora(
            decimal capital, decimal tin, int cuotas, decimal cuota, decimal gastos)
        {
            // The totals use the given payment times the count. For example, 860.66 × 12 =
            // 10327.92, which gives 327.92 in interest on 10000.
            decimal totalPagar = cuota * cuotas;
            decimal intereses = totalPagar - capital;
            decimal totalConGastos = totalPagar + gastos;

            // TAE aproximada: ((1 + TIN/12)^12 - 1)
            double tasaMensual = (double)tin / 100 / 12;
            // The annual equivalent compounds the monthly rate twelve times: 6% TIN gives
            // (1.005^12 − 1) × 100 ≈ 6.17%. A zero rate shows 0.
            double tae = tasaMensual > 0
                ? (Math.Pow(1 + tasaMensual, 12) - 1) * 100
                : 0;

            // The opening-expenses part is appended only when expenses are positive. The expenses
            // are shown here but never reach ConstruirDeuda.
            lblCalculadoraInfo.Text =
                $"ℹ Total a pagar: {totalPagar:N2}€  " +
                $"| Intereses: {intereses:N2}€  " +
                $"| TAE: {tae:N2}%  " +
                (gastos > 0 ? $"| Coste total con gastos: {totalConGastos:N2}€" : string.Empty);
        }

        // Gestiona si la cuota se calcula automáticamente o se introduce manualmente.
        private void ActualizarModoCalculadora()
        {
            bool esManual = _modoManual;
            decimal tin = NormalizarImporte(txtInteres.Text);
            // In automatic mode with a positive rate the payment comes from the formula, so its
            // field is locked and shaded. With no rate it stays editable so the user can enter a
            // payment and get a rate estimate.
            bool soloLectura = !esManual && tin > 0;

            txtImporteCuota.ReadOnly = soloLectura;
            txtImporteCuota.BackColor = soloLectura
                ? Color.FromArgb(240, 248, 240) : Color.White;

            // Calcular is hidden in manual mode because RecalcularSiPosible would return
            // immediately anyway.
            btnCalcular.Visible = !esManual;

            // Restores the default expenses note, which replaces any totals line left by an
            // earlier calculation.
            if (!esManual)
                lblCalculadoraInfo.Text = "ℹ " + T("Deu_InfoGastos");
        }

        // Actualiza las cuotas pagadas según el importe pagado y la cuota mensual.
        private void ActualizarCuotasPagadas()
        {
            decimal pagado = NormalizarImporte(txtPagado.Text);
            decimal cuota = NormalizarImporte(txtImporteCuota.Text);
            int.TryParse(txtCuotas.Text, out int cuotasTotal);

            // The count of paid installments needs a positive payment. Without one the label falls
            // back to a dash.
            if (cuota > 0 && pagado >= 0)
            {
                // Whole installments covered by the amount paid, rounded down: 2500 paid at 860.66
                // gives floor(2.90) = 2, shown as "2 / 12".
                int pagadas = (int)Math.Floor(pagado / cuota);
                lblCuotasPagadasValor.Text = cuotasTotal > 0
                    ? $"{pagadas} / {cuotasTotal}"
                    : $"{pagadas}";
                // Green only once the paid count reaches a known positive total. With an unknown
                // total the label stays grey.
                lblCuotasPagadasValor.ForeColor = pagadas >= cuotasTotal && cuotasTotal > 0
                    ? ColorVerdePrincipal : ColorGrisTexto;
            }
            else
            {
                lblCuotasPagadasValor.Text = "—";
                lblCuotasPagadasValor.ForeColor = ColorGrisTexto;
            }
        }

        private void btnCalcular_Click(object? sender, EventArgs e)
        {
            // The paid-installments count is refreshed after recalculating because it depends on
            // the payment field, which the recalculation may have just rewritten.
            RecalcularSiPosible();
            ActualizarCuotasPagadas();
        }

        private void chkModoManual_CheckedChanged(object? sender, EventArgs e)
        {
            // The flag is copied from the checkbox first because ActualizarModoCalculadora reads
            // the field, not the control.
            _modoManual = chkModoManual.Checked;
            ActualizarModoCalculadora();
        }

        private void txtCampoCalculadora_Leave(object? sender, EventArgs e)
        {
            // Runs after any of the four calculator fields loses focus. The mode is refreshed last
            // because case 2 may have just filled in a rate, which now makes the payment field
            // read-only.
            if (!_modoManual)
            {
                RecalcularSiPosible();
                ActualizarCuotasPagadas();
                ActualizarModoCalculadora();
            }
        }

        // Carga deudas según filtro.
        private void CargarDeudas()
        {
            // Maps the filter position to the direction code passed to the service: index 0, or no
            // selection, means no filter (null).
            int? filtroDir = cmbFiltro.SelectedIndex switch
            {
                1 => 1, // Debo
                2 => 2, // Me deben
                _ => null  // Todas
            };

            var deudas = DeudaService.ObtenerTodas(_ambito.IdAmbito, filtroDir);
            // Old cards are removed before the new ones are added, so the list shows only the
            // current query result.
            pnlLista.Controls.Clear();

            // An empty result shows a single centred message instead of cards and leaves the
            // detail panel untouched.
            if (deudas.Count == 0)
            {
                var lblVacio = new Label
                {
                    Text = T("Deu_SinDeudas"),
                    Font = FuentePequena, ForeColor = ColorGrisTexto,
                    AutoSize = false, Size = new Size(pnlLista.Width - 16, 60),
                    Location = new Point(8, 16), TextAlign = ContentAlignment.MiddleCenter
                };
                pnlLista.Controls.Add(lblVacio);
                return;
            }

            // Cards are stacked by hand with a 6 px gap: 100 px cards land at y = 4, 110, 216 and
            // so on. pnlLista's AutoScroll lets the list scroll once it is taller than the panel.
            int y = 4;
            foreach (var deuda in deudas)
            {
                var tarjeta = CrearTarjeta(deuda);
                tarjeta.Location = new Point(4, y);
                pnlLista.Controls.Add(tarjeta);
                y += tarjeta.Height + 6;
            }
        }

        private Panel CrearTarjeta(Deuda deuda)
        {
            // One state colour is used for the card's left stripe, progress fill, percentage and
            // state text, so they always agree.
            Color colorEstado = ObtenerColorEstado(deuda);

            // The debt is stored in Tag so ResaltarTarjeta can find the card for a given id later.
            var pnl = new Panel
            {
                Size = new Size(pnlLista.Width - 20, 100),
                BackColor = ColorBlanco,
                Cursor = Cursors.Hand,
                Tag = deuda
            };

            var pnlBorde = new Panel
            {
                Dock = DockStyle.Left, Width = 6,
                BackColor = colorEstado
            };

            // Icona dirección (al costat de la barra esquerra)
            var lblIcono = new Label
            {
                Text = deuda.DeboDinero ? "📉" : "📈",
                Font = new Font("Segoe UI Emoji", 20f),
                Size = new Size(40, 40),
                Location = new Point(14, 12),
                TextAlign = ContentAlignment.MiddleCenter
            };

            // Nom de la deuda
            var lblNombre = new Label
            {
                Text = deuda.Nombre,
                Font = FuenteSubtitulo, ForeColor = ColorVerdeOscuro,
                AutoSize = false, Size = new Size(pnl.Width - 160, 20),
                Location = new Point(60, 10), TextAlign = ContentAlignment.MiddleLeft
            };

            // Acreedor / Deudor
            var lblPersona = new Label
            {
                Text = deuda.Acreedor ?? string.Empty,
                Font = FuentePequena, ForeColor = ColorGrisTexto,
                AutoSize = false, Size = new Size(pnl.Width - 160, 16),
                Location = new Point(60, 30), TextAlign = ContentAlignment.MiddleLeft
            };

            // Progrés text: "X€ de Y€"
            var lblProgreso = new Label
            {
                Text = $"{deuda.ImportePagado:N2}€ de {deuda.ImporteTotal:N2}€",
                Font = FuentePequena, ForeColor = ColorGrisTexto,
                AutoSize = false, Size = new Size(pnl.Width - 160, 16),
                Location = new Point(60, 48), TextAlign = ContentAlignment.MiddleLeft
            };

            // Barra de progreso
            var pnlBarra = new Panel
            {
                Location = new Point(60, 68),
                Size = new Size(pnl.Width - 170, 8),
                BackColor = ColorGrisClaro
            };
            // The fill width is the bar width times PorcentajePagado / 100: a 250 px bar at 40%
            // gives 100 px. A debt with a zero total gets an empty bar.
            int anchoBarra = deuda.ImporteTotal > 0
                ? (int)(pnlBarra.Width * deuda.PorcentajePagado / 100) : 0;
            var pnlRelleno = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(anchoBarra, 8),
                BackColor = colorEstado
            };
            pnlBarra.Controls.Add(pnlRelleno);

            // % numèric a la dreta de la barra
            var lblPorcentaje = new Label
            {
                Text = $"{deuda.PorcentajePagado}%",
                Font = new Font(FuentePequena.FontFamily, FuentePequena.Size, FontStyle.Bold),
                ForeColor = colorEstado,
                AutoSize = false, Size = new Size(60, 20),
                Location = new Point(pnl.Width - 70, 8),
                TextAlign = ContentAlignment.MiddleRight
            };

            // Estado text
            var lblEstado = new Label
            {
                Text = ObtenerTextoEstado(deuda),
                Font = FuentePequena, ForeColor = colorEstado,
                AutoSize = false, Size = new Size(90, 16),
                Location = new Point(pnl.Width - 100, 28),
                TextAlign = ContentAlignment.MiddleRight
            };

            // Cuotas pagadas número
            var lblCuotas = new Label
            {
                Text = ObtenerTextoCuotas(deuda),
                Font = FuentePequena, ForeColor = ColorGrisTexto,
                AutoSize = false, Size = new Size(90, 16),
                Location = new Point(pnl.Width - 100, 48),
                TextAlign = ContentAlignment.MiddleRight
            };

            // The texts on the left start at x = 60 and are pnl.Width − 160 wide, which leaves
            // room for the percentage, state and installment labels placed from the right edge.
            pnl.Controls.AddRange(new Control[]
                { pnlBorde, lblIcono, lblNombre, lblPersona, lblProgreso,
                  pnlBarra, lblPorcentaje, lblEstado, lblCuotas });

            // WinForms does not pass a child control's click up to its parent, so the same handler
            // is attached to the card and to each of its direct children.
            EventHandler clickHandler = (s, e) => SeleccionarDeuda(deuda);
            pnl.Click += clickHandler;
            foreach (Control c in pnl.Controls)
                c.Click += clickHandler;

            return pnl;
        }

        private void SeleccionarDeuda(Deuda deuda)
        {
            // Selecting an existing debt always leaves new-debt mode, so a later save edits the
            // debt instead of creating one.
            _deudaSeleccionada = deuda;
            _modoNuevo = false;
            MostrarDetalle(deuda);
            ResaltarTarjeta(deuda.IdDeuda);
        }

        private void MostrarDetalle(Deuda deuda)
        {
            pnlSinSeleccion.Visible = false;
            pnlDetalle.Visible = true;

            // Datos básicos
            txtNombre.Text = deuda.Nombre;
            txtDescripcion.Text = deuda.Descripcion ?? string.Empty;
            // Stored type and direction codes are 1-based and the combo positions are 0-based.
            cmbTipo.SelectedIndex = deuda.Tipo - 1;
            cmbDireccion.SelectedIndex = deuda.Direccion - 1;

            txtTotal.Text = deuda.ImporteTotal.ToString("N2");
            txtInteres.Text = deuda.TipoInteres.ToString("N3");
            txtCuotas.Text = deuda.NumeroCuotas?.ToString() ?? string.Empty;
            txtImporteCuota.Text = deuda.ImporteCuota?.ToString("N2") ?? string.Empty;
            // Opening expenses are not stored, so they reset to zero whenever a debt is shown.
            txtGastos.Text = "0,00";
            txtPagado.Text = deuda.ImportePagado.ToString("N2");
            txtDiaPago.Text = deuda.DiaPago?.ToString() ?? string.Empty;

            // Assigning these fields in code does not raise Leave, so showing a debt does not
            // start a recalculation.
            dtpFechaInicio.Value = deuda.FechaInicio;

            txtAcreedor.Text = deuda.Acreedor ?? string.Empty;

            // Fecha de vencimiento
            bool sinFecha = deuda.FechaVencimiento == null;
            chkSinFecha.Checked = sinFecha;
            dtpFechaVenc.Enabled = !sinFecha;
            // A debt with no due date still needs a picker value, so a date one year ahead is
            // shown with the picker disabled.
            dtpFechaVenc.Value = sinFecha ? DateTime.Today.AddYears(1) : deuda.FechaVencimiento!.Value;

            ActualizarResumen(deuda);
            ActualizarCuotasPagadas();

            // The totals line is rebuilt only when all four loan figures are stored. Expenses are
            // passed as 0 because they are never saved.
            if (deuda.ImporteTotal > 0 && deuda.TipoInteres > 0
                && deuda.NumeroCuotas != null
                && deuda.ImporteCuota != null)
            {
                ActualizarInfoCalculadora(
                    deuda.ImporteTotal,
                    deuda.TipoInteres,
                    deuda.NumeroCuotas.Value,
                    deuda.ImporteCuota.Value,
                    0);
            }

            // Modo lectura si está liquidada
            bool soloLectura = deuda.EstaLiquidada;
            txtNombre.ReadOnly = soloLectura;
            txtTotal.ReadOnly = soloLectura;
            txtPagado.ReadOnly = soloLectura;
            txtInteres.ReadOnly = soloLectura;
            txtCuotas.ReadOnly = soloLectura;
            // The payment field is editable only in manual mode, whatever the rate. This differs
            // from ActualizarModoCalculadora, which also unlocks it when the rate is zero.
            txtImporteCuota.ReadOnly = soloLectura || !_modoManual;
            txtDiaPago.ReadOnly = soloLectura;
            cmbTipo.Enabled = !soloLectura;
            cmbDireccion.Enabled = !soloLectura;
            dtpFechaInicio.Enabled = !soloLectura;
            chkSinFecha.Enabled = !soloLectura;
            btnCalcular.Enabled = !soloLectura;
            chkModoManual.Enabled = !soloLectura;

            btnRegistrarPago.Visible = !soloLectura;
            btnMarcarLiquidada.Visible = !soloLectura;
            // State codes as used in this form: 1 is active, 2 is settled, 3 is in arrears, 4 is
            // shown as refinanced. Marking arrears is offered only for active debts.
            btnMarcarMora.Visible = deuda.Estado == 1;
            // Reactivating sets the state back to 1, so it is offered for arrears (3) and
            // refinanced (4).
            btnReactivar.Visible = deuda.Estado == 3 || deuda.Estado == 4;
            btnEliminar.Visible = true;
            btnGuardar.Visible = !soloLectura;
        }

        private void MostrarPanelVacio()
        {
            pnlSinSeleccion.Visible = true;
            pnlDetalle.Visible = false;
            // Clearing the selection makes the action handlers return early until another card is
            // chosen.
            _deudaSeleccionada = null;
        }

        private void ActualizarResumen(Deuda deuda)
        {
            lblResumenProgreso.Text = $"{deuda.PorcentajePagado}%";
            lblResumenProgreso.ForeColor = ObtenerColorEstado(deuda);
            lblResumenPendiente.Text = $"{deuda.ImportePendiente:N2} € pendientes";

            // For example "Cuota 3 de 12". The line is left empty when the debt does not track
            // paid installments.
            lblResumenCuotas.Text = deuda.CuotasPagadas != null
                ? $"Cuota {deuda.CuotasPagadas} de {deuda.NumeroCuotas}"
                : string.Empty;

            // The next-payment hint shows only the day of the month and is hidden for settled
            // debts.
            lblResumenProximoPago.Text = deuda.DiaPago != null && !deuda.EstaLiquidada
                ? $"Próximo pago: día {deuda.DiaPago}"
                : string.Empty;

            // Ancho de la barra proporcional al progreso
            int anchoFondo = pnlBarraResumenFondo.Width;
            // The background is 536 px wide, so 25% paid fills 134 px. A zero total leaves the
            // fill empty.
            int anchoRelleno = deuda.ImporteTotal > 0
                ? (int)(anchoFondo * deuda.PorcentajePagado / 100) : 0;
            pnlBarraResumenRelleno.Width = anchoRelleno;
            pnlBarraResumenRelleno.BackColor = ObtenerColorEstado(deuda);
        }

        private void ResaltarTarjeta(int idDeuda)
        {
            foreach (Control c in pnlLista.Controls)
            {
                // Only panels carrying a Deuda in Tag are recoloured, which skips the empty-list
                // label. The matching card gets the pale green and all others go back to white.
                if (c is Panel pnl && pnl.Tag is Deuda d)
                    pnl.BackColor = d.IdDeuda == idDeuda
                        ? Color.FromArgb(240, 248, 240)
                        : ColorBlanco;
            }
        }

        private void btnNueva_Click(object? sender, EventArgs e)
        {
            _modoNuevo = true;
            _deudaSeleccionada = null;
            // The field and the checkbox are both reset. Unchecking the box also raises
            // CheckedChanged when its state changes.
            _modoManual = false;
            chkModoManual.Checked = false;

            txtNombre.Text = string.Empty;
            txtDescripcion.Text = string.Empty;
            cmbTipo.SelectedIndex = 0;
            cmbDireccion.SelectedIndex = 0;
            txtTotal.Text = string.Empty;
            txtInteres.Text = string.Empty;
            txtCuotas.Text = string.Empty;
            txtImporteCuota.Text = string.Empty;
            // The expenses and amount-paid fields use a comma decimal, which NormalizarImporte
            // reads as 0.
            txtGastos.Text = "0,00";
            txtPagado.Text = "0,00";
            txtDiaPago.Text = string.Empty;
            txtAcreedor.Text = string.Empty;
            dtpFechaInicio.Value = DateTime.Today;
            chkSinFecha.Checked = false;
            dtpFechaVenc.Value = DateTime.Today.AddYears(1);
            dtpFechaVenc.Enabled = true;
            lblCuotasPagadasValor.Text = "—";
            lblCalculadoraInfo.Text = "ℹ " + T("Deu_InfoGastos");

            txtNombre.ReadOnly = false;
            txtTotal.ReadOnly = false;
            txtPagado.ReadOnly = false;
            txtInteres.ReadOnly = false;
            txtCuotas.ReadOnly = false;
            cmbTipo.Enabled = true;
            cmbDireccion.Enabled = true;
            dtpFechaInicio.Enabled = true;
            chkSinFecha.Enabled = true;
            btnCalcular.Enabled = true;
            chkModoManual.Enabled = true;
            // Called after the rate field is cleared, so the TIN reads as 0 and the payment field
            // is left editable.
            ActualizarModoCalculadora();

            // Payment and state actions need a stored id, so they are hidden until the new debt
            // has been saved.
            btnRegistrarPago.Visible = false;
            btnMarcarLiquidada.Visible = false;
            btnMarcarMora.Visible = false;
            btnReactivar.Visible = false;
            btnEliminar.Visible = false;
            btnGuardar.Visible = true;

            lblResumenProgreso.Text = "0%";
            lblResumenPendiente.Text = string.Empty;
            lblResumenCuotas.Text = string.Empty;
            lblResumenProximoPago.Text = string.Empty;
            pnlBarraResumenRelleno.Width = 0;

            pnlSinSeleccion.Visible = false;
            pnlDetalle.Visible = true;
            txtNombre.Focus();
        }

        private void chkSinFecha_CheckedChanged(object? sender, EventArgs e)
        {
            dtpFechaVenc.Enabled = !chkSinFecha.Checked;
        }

        private void cmbFiltro_SelectedIndexChanged(object? sender, EventArgs e)
        {
            CargarDeudas();
            MostrarPanelVacio();
        }

        private void btnGuardar_Click(object? sender, EventArgs e)
        {
            // Validation shows its own error and stops the save. Nothing is sent to the service.
            if (!ValidarFormulario()) return;

            var deuda = ConstruirDeuda();
            ResultadoOperacion resultado;

            if (_modoNuevo)
                resultado = DeudaService.Crear(deuda);
            else
                resultado = DeudaService.Editar(deuda);

            if (!resultado.Exitoso)
            {
                MostrarError(resultado.Mensaje, T("App_Error"));
                return;
            }

            MostrarExito(T("Deu_ExitoGuardada"), T("App_Exito"));

            // _modoNuevo is read here and on the next line before SeleccionarDeuda clears it. For
            // a new debt the id comes from the service result, for an edit from the built object.
            var deudaGuardada = DeudaService.ObtenerPorId(_modoNuevo ? resultado.IdGenerado : deuda.IdDeuda);

            // The initial-movement prompt appears only after a create that the service can read
            // back, never after an edit.
            if (_modoNuevo && deudaGuardada != null)
                PreguntarMovimientoInicial(deudaGuardada);

            CargarDeudas();
            // The list is reloaded first so the saved debt's card exists when ResaltarTarjeta
            // looks for it by id.
            if (deudaGuardada != null) SeleccionarDeuda(deudaGuardada);
        }

        private void btnCancelar_Click(object? sender, EventArgs e)
        {
            // Cancelling a new debt discards the form and returns to the empty state.
            if (_modoNuevo) { MostrarPanelVacio(); return; }
            // Edits are discarded by reloading the fields from the debt object held since
            // selection. The service is not queried again.
            if (_deudaSeleccionada != null) MostrarDetalle(_deudaSeleccionada);
        }

        private void btnEliminar_Click(object? sender, EventArgs e)
        {
            if (_deudaSeleccionada == null) return;
            if (!PedirConfirmacion(T("Deu_ConfirmarEliminar"), T("App_Eliminar"))) return;

            // The result message is shown on failure. On success the list is reloaded and the
            // detail panel closes.
            var resultado = DeudaService.Desactivar(_deudaSeleccionada.IdDeuda);

            if (!resultado.Exitoso)
            { MostrarError(resultado.Mensaje, T("App_Error")); return; }

            MostrarExito(T("Deu_ExitoEliminada"), T("App_Exito"));
            CargarDeudas();
            MostrarPanelVacio();
        }

        // Diálogo para registrar un pago — solo pide el importe directamente.
        private void btnRegistrarPago_Click(object? sender, EventArgs e)
        {
            if (_deudaSeleccionada == null) return;

            // A small modal window is built in code. The using declaration disposes it when the
            // handler ends.
            using var formPago = new Form
            {
                Text = T("Deu_RegistrarPago"),
                Size = new Size(320, 140),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false
            };

            var lblImporte = new Label
            { Text = T("Deu_ImportePago"), Location = new Point(12, 12), AutoSize = true };
            // The payment amount is pre-filled with the stored monthly payment, or left blank when
            // there is none.
            var txtImporte = new TextBox { Location = new Point(12, 34), Size = new Size(280, 24), 
                Text = _deudaSeleccionada.ImporteCuota?.ToString("N2") ?? string.Empty };

            var btnAceptar = new Button { Text = T("App_Aceptar"), DialogResult = DialogResult.OK, Location = new Point(130, 68), Size = new Size(80, 28) };
            var btnCancel  = new Button { Text = T("App_Cancelar"), DialogResult = DialogResult.Cancel, Location = new Point(216, 68), Size = new Size(80, 28) };

            formPago.Controls.AddRange(new Control[] { lblImporte, txtImporte, btnAceptar, btnCancel });
            formPago.AcceptButton = btnAceptar;
            formPago.CancelButton = btnCancel;

            // Closing the window or pressing Cancel ends the handler without any change.
            if (formPago.ShowDialog(this) != DialogResult.OK) return;

            decimal importe = NormalizarImporte(txtImporte.Text);
            if (importe <= 0) { MostrarError(T("Err_ImporteInvalido"), T("App_Error")); return; }

            // The amount is inserted into the translated confirmation text through string.Format
            // placeholder {0}.
            if (!PedirConfirmacion(
                string.Format(T("Deu_ConfirmarPago"), importe),
                T("Deu_RegistrarPago"))) return;

            // On success the service's own message is shown. The debt is then read back so the
            // panel reflects the updated totals and state.
            var res = DeudaService.RegistrarPago(_deudaSeleccionada.IdDeuda, importe);
            if (!res.Exitoso) { MostrarError(res.Mensaje, T("App_Error")); return; }

            MostrarExito(res.Mensaje, T("App_Exito"));
            CargarDeudas();
            var actualizada = DeudaService.ObtenerPorId(_deudaSeleccionada.IdDeuda);
            if (actualizada != null) SeleccionarDeuda(actualizada);
        }

        private void btnMarcarLiquidada_Click(object? sender, EventArgs e)
        {
            if (_deudaSeleccionada == null) return;
            if (!PedirConfirmacion(T("Deu_ConfirmarLiquidar"), T("Deu_MarcarLiquidada"))) return;

            // State 2 marks the debt as settled. Reselecting it afterwards reopens the panel
            // read-only.
            var res = DeudaService.CambiarEstado(_deudaSeleccionada.IdDeuda, 2);
            if (!res.Exitoso) { MostrarError(res.Mensaje, T("App_Error")); return; }

            MostrarExito(T("Deu_ExitoLiquidada"), T("App_Exito"));
            CargarDeudas();
            var actualizada = DeudaService.ObtenerPorId(_deudaSeleccionada.IdDeuda);
            if (actualizada != null) SeleccionarDeuda(actualizada);
        }

        private void btnMarcarMora_Click(object? sender, EventArgs e)
        {
            if (_deudaSeleccionada == null) return;
            // State 3 is arrears. There is no confirmation step, unlike settling.
            var res = DeudaService.CambiarEstado(_deudaSeleccionada.IdDeuda, 3);
            if (!res.Exitoso) { MostrarError(res.Mensaje, T("App_Error")); return; }
            CargarDeudas();
            var actualizada = DeudaService.ObtenerPorId(_deudaSeleccionada.IdDeuda);
            if (actualizada != null) SeleccionarDeuda(actualizada);
        }

        private void btnReactivar_Click(object? sender, EventArgs e)
        {
            if (_deudaSeleccionada == null) return;
            // State 1 returns the debt to active, after which MostrarDetalle offers the arrears
            // button again.
            var res = DeudaService.CambiarEstado(_deudaSeleccionada.IdDeuda, 1);
            if (!res.Exitoso) { MostrarError(res.Mensaje, T("App_Error")); return; }
            CargarDeudas();
            var actualizada = DeudaService.ObtenerPorId(_deudaSeleccionada.IdDeuda);
            if (actualizada != null) SeleccionarDeuda(actualizada);
        }

        private static decimal NormalizarImporte(string texto)
        {
            // Dots are dropped as thousands separators and the comma becomes the decimal point
            // before an invariant parse, so "1.234,56" becomes "1234.56", which is 1234.56. Text
            // that still fails to parse, including an empty field, yields 0.
            string normalizado = texto
                .Replace(".", "")
                .Replace(',', '.');

            // Si no se puede parsear devuelve 0
            return decimal.TryParse(
                normalizado,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out decimal valor) ? valor : 0;
        }

        private bool ValidarFormulario()
        {
            // Checks stop at the first failure, show its message and, for the text fields, move
            // focus to them.
            if (string.IsNullOrWhiteSpace(txtNombre.Text))
            { MostrarError(T("Err_CampoObligatorio") + ": " + T("Deu_Nombre"), T("App_Error")); txtNombre.Focus(); return false; }
            // The capital must be positive. Text that does not parse counts as 0 and is rejected.
            if (NormalizarImporte(txtTotal.Text) <= 0)
            { MostrarError(T("Err_ImporteInvalido") + ": " + T("Deu_Capital"), T("App_Error")); txtTotal.Focus(); return false; }
            // Unless "no due date" is ticked, the due date must be strictly after the start date.
            if (!chkSinFecha.Checked && dtpFechaVenc.Value <= dtpFechaInicio.Value)
            { MostrarError(T("Deu_ErrorFechaVenc"), T("App_Error")); return false; }
            return true;
        }

        private Deuda ConstruirDeuda()
        {
            decimal total = NormalizarImporte(txtTotal.Text);
            decimal pagado = NormalizarImporte(txtPagado.Text);
            decimal tin = NormalizarImporte(txtInteres.Text);

            // Fields that do not parse become null instead of 0, so a blank installment count or
            // payment day is stored as absent.
            int? cuotas = int.TryParse(txtCuotas.Text, out int c) ? c : null;
            // A blank or non-positive payment is stored as null. The pattern test always matches
            // because NormalizarImporte returns a decimal, so only the cv > 0 check matters.
            decimal? cuota = !string.IsNullOrWhiteSpace(txtImporteCuota.Text)
                ? (NormalizarImporte(txtImporteCuota.Text) is decimal cv && cv > 0 ? cv : null)
                : null;
            int? diaPago = int.TryParse(txtDiaPago.Text, out int dp) ? dp : null;

            // New debts get id 0 and state 1. Edits keep the selected debt's id and current state,
            // so saving never changes the state.
            return new Deuda
            {
                IdDeuda = _modoNuevo ? 0 : _deudaSeleccionada!.IdDeuda,
                IdTenant = _ambito.IdTenant,
                IdAmbito = _ambito.IdAmbito,
                IdUsuario = _usuario.IdUsuario,
                Nombre = txtNombre.Text.Trim(),
                Descripcion = string.IsNullOrWhiteSpace(txtDescripcion.Text) ? null : txtDescripcion.Text.Trim(),
                Tipo = cmbTipo.SelectedIndex + 1,
                Direccion = cmbDireccion.SelectedIndex + 1,
                ImporteTotal = total,
                ImportePagado = pagado,
                TipoInteres = tin,
                NumeroCuotas = cuotas,
                ImporteCuota = cuota,
                DiaPago = diaPago,
                FechaInicio = dtpFechaInicio.Value.Date,
                FechaVencimiento = chkSinFecha.Checked ? null : dtpFechaVenc.Value.Date,
                Estado = _modoNuevo ? 1 : _deudaSeleccionada!.Estado,
                Acreedor = string.IsNullOrWhiteSpace(txtAcreedor.Text) ? null : txtAcreedor.Text.Trim()
            };
        }

        // ¿ Qué hace? Pregunta al usuario si quiere registrar el movimiento inicial del préstamo.
        // ¿ Con qué parámetros trabaja? La deuda recién creada.
        private void PreguntarMovimientoInicial(Deuda deuda)
        {
            // Declining the confirmation leaves the debt saved with no movement. Money owed by the
            // user is recorded as income and money lent as an expense.
            if (!PedirConfirmacion(
                $"¿Deseas registrar el movimiento inicial de este préstamo?\n\n" +
                $"Se creará un movimiento de {(deuda.DeboDinero ? "INGRESO" : "GASTO")} " +
                $"por {deuda.ImporteTotal:N2}€ con estado Pendiente.",
                "Movimiento inicial")) return;

            var cuentas = Services.CuentaService.ObtenerTodas(_ambito.IdAmbito);
            var categorias = Services.CategoriaService.ObtenerTodas(_ambito.IdAmbito);

            // The account and category combos preselect index 0, so both lists must have at least
            // one entry.
            if (cuentas.Count == 0) { MostrarAviso("No hay cuentas disponibles en este ámbito.", T("App_Aviso")); return; }
            if (categorias.Count == 0) { MostrarAviso("No hay categorías disponibles en este ámbito.", T("App_Aviso")); return; }

            using var formMov = new Form
            {
                Text = $"Movimiento inicial — {deuda.Nombre}",
                Size = new Size(420, 310),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false
            };

            int x = 16, y = 16;

            formMov.Controls.Add(new Label
            {
                Text = "Tipo:",
                Location = new Point(x, y + 3),
                AutoSize = true
            });

            formMov.Controls.Add(new Label
            {
                Text = deuda.DeboDinero
                    ? "Ingreso (recibiste el dinero)"
                    : "Gasto (prestaste el dinero)",
                Location = new Point(x + 120, y + 3),
                AutoSize = true,
                Font = new Font(formMov.Font, FontStyle.Bold)
            });
            y += 32;

            formMov.Controls.Add(new Label
            {
                Text = "Cuenta:",
                Location = new Point(x, y + 3),
                AutoSize = true
            });

            var cmbCuenta = new ComboBox
            {
                Location = new Point(x + 120, y),
                Size = new Size(260, 26),
                DropDownStyle = ComboBoxStyle.DropDownList
            };

            // Items are added in list order, so the selected index maps straight back to the
            // account at the same index when the movement is built.
            foreach (var c in cuentas) cmbCuenta.Items.Add(c.NombreCorto);
            cmbCuenta.SelectedIndex = 0;

            formMov.Controls.Add(cmbCuenta);
            y += 36;

            formMov.Controls.Add(new Label
            {
                Text = "Categoría:",
                Location = new Point(x, y + 3),
                AutoSize = true
            });

            var cmbCategoria = new ComboBox
            {
                Location = new Point(x + 120, y),
                Size = new Size(260, 26),
                DropDownStyle = ComboBoxStyle.DropDownList
            };

            foreach (var c in categorias) cmbCategoria.Items.Add(c.Nombre);
            cmbCategoria.SelectedIndex = 0;

            formMov.Controls.Add(cmbCategoria);
            y += 36;

            formMov.Controls.Add(new Label
            {
                Text = "Fecha:",
                Location = new Point(x, y + 3),
                AutoSize = true
            });

            // The movement date defaults to the debt's start date and can be changed before
            // confirming.
            var dtpFecha = new DateTimePicker
            {
                Location = new Point(x + 120, y),
                Size = new Size(180, 26),
                Value = deuda.FechaInicio,
                Format = DateTimePickerFormat.Short
            };

            formMov.Controls.Add(dtpFecha);
            y += 36;

            formMov.Controls.Add(new Label
            {
                Text = "Importe (€):",
                Location = new Point(x, y + 3),
                AutoSize = true
            });

            // The amount defaults to the debt's total but stays editable. It is validated with the
            // same parsing after the window closes.
            var txtImporte = new TextBox
            {
                Location = new Point(x + 120, y),
                Size = new Size(140, 26),
                Text = deuda.ImporteTotal.ToString("N2"),
                ReadOnly = false
            };

            formMov.Controls.Add(txtImporte);
            y += 44;

            var btnAceptar = new Button
            {
                Text = T("App_Aceptar"),
                DialogResult = DialogResult.OK,
                Location = new Point(x + 120, y),
                Size = new Size(90, 30)
            };

            var btnCancel = new Button
            {
                Text = T("App_Cancelar"),
                DialogResult = DialogResult.Cancel,
                Location = new Point(x + 220, y),
                Size = new Size(90, 30)
            };

            formMov.Controls.Add(btnAceptar);
            formMov.Controls.Add(btnCancel);
            formMov.AcceptButton = btnAceptar;
            formMov.CancelButton = btnCancel;

            if (formMov.ShowDialog(this) != DialogResult.OK) return;

            decimal importe = NormalizarImporte(txtImporte.Text);
            if (importe <= 0) { MostrarError(T("Err_ImporteInvalido"), T("App_Error")); return; }

            // Reads the chosen account and category back from the source lists by their combo
            // positions.
            var cuenta = cuentas[cmbCuenta.SelectedIndex];
            var categoria = categorias[cmbCategoria.SelectedIndex];

            // The movement is created as pending and one-off, with the debt's name as its
            // description.
            var res = Services.MovimientoService.Crear(new Movimiento
            {
                IdTenant = _ambito.IdTenant,
                IdAmbito = _ambito.IdAmbito,
                IdUsuario = _usuario.IdUsuario,
                IdCuenta = cuenta.IdCuenta,
                IdCategoria = categoria.IdCategoria,
                Tipo = (int)(deuda.DeboDinero ? TipoMovimiento.Ingreso : TipoMovimiento.Gasto),
                Importe = importe,
                Descripcion = deuda.Nombre,
                Notas = "Movimiento inicial — " + deuda.DireccionDescripcion,
                Estado = (int)EstadoMovimiento.Pendiente,
                FechaPrevista = dtpFecha.Value.Date,
                Periodicidad = (int)Periodicidad.Unico,
                EsPlantilla = false
            });

            // The debt is already stored at this point, so a failure here reports only the missing
            // movement.
            if (!res.Exitoso)
                MostrarError($"La deuda se guardó correctamente pero no se pudo crear el movimiento: {res.Mensaje}",
                    T("App_Error"));
            else
                MostrarExito("Movimiento inicial registrado como Pendiente.", T("App_Nombre"));
        }

        private Color ObtenerColorEstado(Deuda deuda)
        {
            // Checks run in priority order: settled (grey), then arrears or overdue (red), then
            // due within 30 days (orange), and otherwise green.
            if (deuda.EstaLiquidada) return Color.FromArgb(117, 117, 117);
            if (deuda.Estado == 3 || deuda.EstaVencida) return ColorRojoAlerta;
            if (deuda.VenceEn(30)) return ColorNaranjaAviso;
            return ColorVerdePrincipal;
        }

        private string ObtenerTextoEstado(Deuda deuda)
        {
            // Same priority as the colour, with refinanced (4) added before the overdue check.
            if (deuda.EstaLiquidada) return "✓ Liquidada";
            if (deuda.Estado == 3)   return "⚠ En mora";
            if (deuda.Estado == 4)   return "↺ Refinanciada";
            if (deuda.EstaVencida)   return "⚠ Vencida";
            // Shows the days left until the due date, for example "⚡ 12d" when it falls 12 days
            // from today.
            if (deuda.VenceEn(30))   return $"⚡ {(deuda.FechaVencimiento!.Value - DateTime.Today).Days}d";
            if (!deuda.DeboDinero)   return "📈 Me deben";
            return "📉 Debo";
        }

        private string ObtenerTextoCuotas(Deuda deuda)
        {
            // Debts that track installments show "3/12 cuotas". Otherwise the pending amount is
            // shown, for example "500,00€ pdte.".
            if (deuda.CuotasPagadas != null)
                return $"{deuda.CuotasPagadas}/{deuda.NumeroCuotas} cuotas";
            return $"{deuda.ImportePendiente:N2}€ pdte.";
        }
    }
}
