namespace HomeManager
{
    partial class FormDeudas
    {
        /// <summary>
        /// The designer container. It stays null here, so Dispose only passes through to the base
        /// class.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        // Paneles principales
        private Panel pnlCabecera;
        private Panel pnlContenido;
        private Panel pnlIzquierdo;
        private Panel pnlLista;
        private Panel pnlDerecho;
        private Panel pnlSinSeleccion;
        private Panel pnlDetalle;
        private Panel pnlFormulario;
        private Panel pnlCalculadora;
        private Panel pnlResumen;
        private Panel pnlBotones;
        private Panel pnlBarraResumenFondo;
        private Panel pnlBarraResumenRelleno;

        // Cabecera
        private Label lblTitulo;
        private Button btnNueva;
        private ComboBox cmbFiltro;

        // Panel vacío
        private Label lblSinSeleccion;

        // Formulario
        private Label lblNombreLabel, lblDescLabel, lblTipoLabel, lblDireccionLabel;
        private Label lblTotalLabel, lblPagadoLabel, lblInteresLabel, lblCuotasLabel;
        private Label lblCuotasPagadasLabel, lblCuotasPagadasValor;
        private Label lblImporteCuotaLabel, lblDiaPagoLabel, lblFechaInicioLabel;
        private Label lblFechaVencLabel, lblAcreedorLabel;
        private TextBox txtNombre, txtDescripcion, txtTotal, txtPagado;
        private TextBox txtInteres, txtCuotas, txtImporteCuota, txtDiaPago, txtAcreedor;
        private ComboBox cmbTipo, cmbDireccion;
        private DateTimePicker dtpFechaInicio, dtpFechaVenc;
        private CheckBox chkSinFecha;

        // Calculadora de préstamos
        private Label lblCalculadoraTitulo;
        private Label lblGastosLabel;
        private TextBox txtGastos;
        private Button btnCalcular;
        private CheckBox chkModoManual;
        private Label lblCalculadoraInfo;

        // Resumen
        private Label lblResumenProgreso, lblResumenPendiente;
        private Label lblResumenCuotas, lblResumenProximoPago;

        // Acciones
        private Button btnRegistrarPago, btnMarcarLiquidada, btnMarcarMora, btnReactivar;

        // Guardar / cancelar / eliminar
        private Button btnGuardar, btnCancelar, btnEliminar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout by hand. The content panel is added before the header so the Top
        /// header is docked first and the Fill panel takes the remaining space. The detail panel is
        /// added before the empty-state panel for the same reason. Both fill the right side, and
        /// only one is visible at a time. Rows move down by fixed steps, so inserting a field means
        /// adjusting every offset below it, including the summary and action buttons, which sit
        /// below the form rows.
        /// </summary>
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

            // Panel vacio
            pnlSinSeleccion = new Panel();
            lblSinSeleccion = new Label();

            // Panel detalle
            pnlDetalle = new Panel();

            // Bloque principal
            pnlFormulario = new Panel();
            lblNombreLabel = new Label();
            txtNombre = new TextBox();
            lblDescLabel = new Label();
            txtDescripcion = new TextBox();
            lblTipoLabel = new Label();
            cmbTipo = new ComboBox();
            lblDireccionLabel = new Label();
            cmbDireccion = new ComboBox();
            lblTotalLabel = new Label();
            txtTotal = new TextBox();
            lblPagadoLabel = new Label();
            txtPagado = new TextBox();
            lblInteresLabel = new Label();
            txtInteres = new TextBox();
            lblCuotasLabel = new Label();
            txtCuotas = new TextBox();
            lblCuotasPagadasLabel = new Label();
            lblCuotasPagadasValor = new Label();
            lblImporteCuotaLabel = new Label();
            txtImporteCuota = new TextBox();
            lblDiaPagoLabel = new Label();
            txtDiaPago = new TextBox();
            lblFechaInicioLabel = new Label();
            dtpFechaInicio = new DateTimePicker();
            lblFechaVencLabel = new Label();
            chkSinFecha = new CheckBox();
            dtpFechaVenc = new DateTimePicker();
            lblAcreedorLabel = new Label();
            txtAcreedor = new TextBox();

            // Calculadora de préstamos
            pnlCalculadora = new Panel();
            lblCalculadoraTitulo = new Label();
            lblGastosLabel = new Label();
            txtGastos = new TextBox();
            btnCalcular = new Button();
            chkModoManual = new CheckBox();
            lblCalculadoraInfo = new Label();

            pnlResumen = new Panel();
            pnlBarraResumenFondo = new Panel();
            pnlBarraResumenRelleno = new Panel();
            lblResumenProgreso = new Label();
            lblResumenPendiente = new Label();
            lblResumenCuotas = new Label();
            lblResumenProximoPago = new Label();

            btnRegistrarPago = new Button();
            btnMarcarLiquidada = new Button();
            btnMarcarMora = new Button();
            btnReactivar = new Button();

            pnlBotones = new Panel();
            btnGuardar = new Button();
            btnCancelar = new Button();
            btnEliminar = new Button();

            SuspendLayout();

            // Form principal
            Text = "FormDeudas";
            Size = new Size(1100, 720);
            MinimumSize = new Size(900, 620);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;

            // Banda superior
            pnlCabecera.BackColor = ColorVerdeOscuro;
            pnlCabecera.Dock = DockStyle.Top;
            pnlCabecera.Height = 56;

            lblTitulo.Text = "Deudas y préstamos";
            lblTitulo.ForeColor = ColorBlanco;
            lblTitulo.Font = FuenteSubtitulo;
            lblTitulo.AutoSize = true;
            lblTitulo.Location = new Point(16, 16);

            btnNueva.Text = "+ Nueva deuda";
            btnNueva.Size = new Size(148, 32);
            btnNueva.Location = new Point(200, 12);
            btnNueva.FlatStyle = FlatStyle.Flat;
            btnNueva.FlatAppearance.BorderSize = 1;
            btnNueva.BackColor = ColorVerdePrincipal;
            btnNueva.ForeColor = ColorBlanco;
            btnNueva.Font = FuenteBoton;
            btnNueva.Cursor = Cursors.Hand;
            btnNueva.UseVisualStyleBackColor = false;

            cmbFiltro.Location = new Point(370, 16);
            cmbFiltro.Size = new Size(160, 24);
            cmbFiltro.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbFiltro.Font = FuentePequena;
            cmbFiltro.BackColor = ColorVerdeOscuro;
            cmbFiltro.ForeColor = ColorBlanco;

            pnlCabecera.Controls.AddRange(new Control[] { lblTitulo, btnNueva, cmbFiltro });

            // Cuerpo principal
            pnlContenido.Dock = DockStyle.Fill;
            pnlContenido.BackColor = ColorGrisClaro;
            pnlContenido.Padding = new Padding(8);

            // Lista lateral
            pnlIzquierdo.Dock = DockStyle.Left;
            pnlIzquierdo.Width = 440;
            pnlIzquierdo.Padding = new Padding(0, 0, 8, 0);
            pnlIzquierdo.BackColor = ColorGrisClaro;

            pnlLista.Dock = DockStyle.Fill;
            pnlLista.AutoScroll = true;
            pnlLista.BackColor = ColorGrisClaro;
            pnlLista.Padding = new Padding(4);
            pnlIzquierdo.Controls.Add(pnlLista);

            // Lado de detalle
            pnlDerecho.Dock = DockStyle.Fill;
            pnlDerecho.BackColor = ColorBlanco;
            pnlDerecho.Padding = new Padding(8, 0, 0, 0);

            // Estado vacío
            pnlSinSeleccion.Dock = DockStyle.Fill;
            pnlSinSeleccion.BackColor = ColorBlanco;

            lblSinSeleccion.Text = "← Selecciona una deuda\no crea una nueva";
            lblSinSeleccion.Font = FuenteSubtitulo;
            lblSinSeleccion.ForeColor = Color.LightGray;
            lblSinSeleccion.TextAlign = ContentAlignment.MiddleCenter;
            lblSinSeleccion.Dock = DockStyle.Fill;
            pnlSinSeleccion.Controls.Add(lblSinSeleccion);

            // Detalle principal
            pnlDetalle.Dock = DockStyle.Fill;
            pnlDetalle.BackColor = ColorBlanco;
            pnlDetalle.Padding = new Padding(20, 16, 20, 12);
            pnlDetalle.AutoScroll = true;
            pnlDetalle.Visible = false;

            // Bloque de formulario principal
            pnlFormulario.Location = new Point(0, 0);
            pnlFormulario.Size = new Size(580, 800);
            pnlFormulario.BackColor = ColorBlanco;

            int yForm = 0;
            int fLabelX = 0, fInputX = 170, fInputW = 280, fFila = 44;

            // Nombre
            lblNombreLabel.Text = "Nombre:";
            lblNombreLabel.Font = FuentePequena;
            lblNombreLabel.ForeColor = ColorGrisTexto;
            lblNombreLabel.Location = new Point(fLabelX, yForm + 4);
            lblNombreLabel.Size = new Size(fInputX - 8, 20);
            lblNombreLabel.TextAlign = ContentAlignment.MiddleRight;

            txtNombre.Location = new Point(fInputX, yForm);
            txtNombre.Size = new Size(fInputW, 24);
            txtNombre.Font = FuenteBase;

            yForm += fFila;

            // Descripción
            lblDescLabel.Text = "Descripción:";
            lblDescLabel.Font = FuentePequena;
            lblDescLabel.ForeColor = ColorGrisTexto;
            lblDescLabel.Location = new Point(fLabelX, yForm + 4);
            lblDescLabel.Size = new Size(fInputX - 8, 20);
            lblDescLabel.TextAlign = ContentAlignment.MiddleRight;

            txtDescripcion.Location = new Point(fInputX, yForm);
            txtDescripcion.Size = new Size(fInputW, 52);
            txtDescripcion.Font = FuenteBase;
            txtDescripcion.Multiline = true;

            yForm += fFila + 14;

            // Tipo de deuda
            lblTipoLabel.Text = "Tipo:";
            lblTipoLabel.Font = FuentePequena;
            lblTipoLabel.ForeColor = ColorGrisTexto;
            lblTipoLabel.Location = new Point(fLabelX, yForm + 4);
            lblTipoLabel.Size = new Size(fInputX - 8, 20);
            lblTipoLabel.TextAlign = ContentAlignment.MiddleRight;

            cmbTipo.Location = new Point(fInputX, yForm);
            cmbTipo.Size = new Size(fInputW, 24);
            cmbTipo.Font = FuenteBase;
            cmbTipo.DropDownStyle = ComboBoxStyle.DropDownList;

            yForm += fFila;

            // Dirección de la deuda
            lblDireccionLabel.Text = "Dirección:";
            lblDireccionLabel.Font = FuentePequena;
            lblDireccionLabel.ForeColor = ColorGrisTexto;
            lblDireccionLabel.Location = new Point(fLabelX, yForm + 4);
            lblDireccionLabel.Size = new Size(fInputX - 8, 20);
            lblDireccionLabel.TextAlign = ContentAlignment.MiddleRight;

            cmbDireccion.Location = new Point(fInputX, yForm);
            cmbDireccion.Size = new Size(160, 24);
            cmbDireccion.Font = FuenteBase;
            cmbDireccion.DropDownStyle = ComboBoxStyle.DropDownList;

            yForm += fFila;

            // Opciones de cálculo del préstamo
            pnlCalculadora.Location = new Point(fLabelX, yForm);
            pnlCalculadora.Size = new Size(560, 230);
            pnlCalculadora.BackColor = Color.FromArgb(248, 252, 248);
            pnlCalculadora.BorderStyle = BorderStyle.FixedSingle;

            int calcLabelW = 170, calcInputX = 170;
            int calcY = 8;
            int calcFila = 38;

            // Título
            lblCalculadoraTitulo.Text = "🧮 Datos del préstamo";
            lblCalculadoraTitulo.Font = FuenteSubtitulo;
            lblCalculadoraTitulo.ForeColor = ColorVerdeHeader;
            lblCalculadoraTitulo.AutoSize = true;
            lblCalculadoraTitulo.Location = new Point(8, calcY);
            calcY += 30;

            lblTotalLabel.Text = "Capital solicitado (€):";
            lblTotalLabel.Font = FuentePequena;
            lblTotalLabel.ForeColor = ColorGrisTexto;
            lblTotalLabel.Location = new Point(8, calcY + 4);
            lblTotalLabel.Size = new Size(calcLabelW - 8, 20);
            lblTotalLabel.TextAlign = ContentAlignment.MiddleRight;

            txtTotal.Location = new Point(calcInputX, calcY);
            txtTotal.Size = new Size(110, 24);
            txtTotal.Font = FuenteBase;
            txtTotal.TextAlign = HorizontalAlignment.Right;

            calcY += calcFila;

            // TIN
            lblInteresLabel.Text = "TIN anual (%):";
            lblInteresLabel.Font = FuentePequena;
            lblInteresLabel.ForeColor = ColorGrisTexto;
            lblInteresLabel.Location = new Point(8, calcY + 4);
            lblInteresLabel.Size = new Size(calcLabelW - 8, 20);
            lblInteresLabel.TextAlign = ContentAlignment.MiddleRight;

            txtInteres.Location = new Point(calcInputX, calcY);
            txtInteres.Size = new Size(80, 24);
            txtInteres.Font = FuenteBase;
            txtInteres.TextAlign = HorizontalAlignment.Right;

            calcY += calcFila;

            // Number of fees
            lblCuotasLabel.Text = "Nº cuotas totales:";
            lblCuotasLabel.Font = FuentePequena;
            lblCuotasLabel.ForeColor = ColorGrisTexto;
            lblCuotasLabel.Location = new Point(8, calcY + 4);
            lblCuotasLabel.Size = new Size(calcLabelW - 8, 20);
            lblCuotasLabel.TextAlign = ContentAlignment.MiddleRight;

            txtCuotas.Location = new Point(calcInputX, calcY);
            txtCuotas.Size = new Size(60, 24);
            txtCuotas.Font = FuenteBase;
            txtCuotas.TextAlign = HorizontalAlignment.Right;

            lblCuotasPagadasLabel.Text = "Pagadas:";
            lblCuotasPagadasLabel.Font = FuentePequena;
            lblCuotasPagadasLabel.ForeColor = ColorGrisTexto;
            lblCuotasPagadasLabel.Location = new Point(calcInputX + 70, calcY + 4);
            lblCuotasPagadasLabel.Size = new Size(60, 20);
            lblCuotasPagadasLabel.TextAlign = ContentAlignment.MiddleRight;

            lblCuotasPagadasValor.Text = "—";
            lblCuotasPagadasValor.Font = new Font(FuenteBase.FontFamily, 9, FontStyle.Bold);
            lblCuotasPagadasValor.ForeColor = ColorVerdePrincipal;
            lblCuotasPagadasValor.Location = new Point(calcInputX + 134, calcY + 4);
            lblCuotasPagadasValor.AutoSize = true;

            calcY += calcFila;

            // Monthly fee
            lblImporteCuotaLabel.Text = "Cuota mensual (€):";
            lblImporteCuotaLabel.Font = FuentePequena;
            lblImporteCuotaLabel.ForeColor = ColorGrisTexto;
            lblImporteCuotaLabel.Location = new Point(8, calcY + 4);
            lblImporteCuotaLabel.Size = new Size(calcLabelW - 8, 20);
            lblImporteCuotaLabel.TextAlign = ContentAlignment.MiddleRight;

            txtImporteCuota.Location = new Point(calcInputX, calcY);
            txtImporteCuota.Size = new Size(110, 24);
            txtImporteCuota.Font = FuenteBase;
            txtImporteCuota.TextAlign = HorizontalAlignment.Right;
            txtImporteCuota.BackColor = Color.FromArgb(240, 248, 240);

            calcY += calcFila;

            // Opening expenses
            lblGastosLabel.Text = "Gastos apertura (€):";
            lblGastosLabel.Font = FuentePequena;
            lblGastosLabel.ForeColor = ColorGrisTexto;
            lblGastosLabel.Location = new Point(8, calcY + 4);
            lblGastosLabel.Size = new Size(calcLabelW - 8, 20);
            lblGastosLabel.TextAlign = ContentAlignment.MiddleRight;

            txtGastos.Location = new Point(calcInputX, calcY);
            txtGastos.Size = new Size(110, 24);
            txtGastos.Font = FuenteBase;
            txtGastos.Text = "0,00";
            txtGastos.TextAlign = HorizontalAlignment.Right;

            calcY += calcFila;

            // Calculation button (canto inferior esquerra)
            btnCalcular.Text = "🧮 Calcular";
            btnCalcular.Location = new Point(calcInputX, calcY);
            btnCalcular.Size = new Size(110, 28);
            btnCalcular.FlatStyle = FlatStyle.Flat;
            btnCalcular.FlatAppearance.BorderSize = 0;
            btnCalcular.BackColor = ColorVerdePrincipal;
            btnCalcular.ForeColor = ColorBlanco;
            btnCalcular.Font = FuentePequena;
            btnCalcular.Cursor = Cursors.Hand;
            btnCalcular.UseVisualStyleBackColor = false;

            // Manual mode checkbox (canto inferior dreta)
            chkModoManual.Text = "Introducir manualmente";
            chkModoManual.Font = FuentePequena;
            chkModoManual.ForeColor = ColorGrisTexto;
            chkModoManual.Location = new Point(calcInputX + 118, calcY + 4);
            chkModoManual.AutoSize = true;

            calcY += 32;

            // Info text (debaix dels botons, a dins del panel)
            lblCalculadoraInfo.Text = "ℹ Los gastos de apertura no se guardan — regístralos como movimiento separado";
            lblCalculadoraInfo.Font = FuentePequena;
            lblCalculadoraInfo.ForeColor = Color.Gray;
            lblCalculadoraInfo.Location = new Point(8, calcY);
            lblCalculadoraInfo.Size = new Size(544, 16);
            lblCalculadoraInfo.TextAlign = ContentAlignment.MiddleLeft;

            pnlCalculadora.Controls.AddRange(new Control[]
            {
                lblCalculadoraTitulo,
                lblTotalLabel, txtTotal,
                lblInteresLabel, txtInteres,
                lblCuotasLabel, txtCuotas, lblCuotasPagadasLabel, lblCuotasPagadasValor,
                lblImporteCuotaLabel, txtImporteCuota,
                lblGastosLabel, txtGastos,
                btnCalcular, chkModoManual,
                lblCalculadoraInfo
            });

            pnlCalculadora.Height = calcY + lblCalculadoraInfo.Height + 8;
            yForm += pnlCalculadora.Height + 10;

            // Importe pagado
            lblPagadoLabel.Text = "Importe pagado (€):";
            lblPagadoLabel.Font = FuentePequena;
            lblPagadoLabel.ForeColor = ColorGrisTexto;
            lblPagadoLabel.Location = new Point(fLabelX, yForm + 4);
            lblPagadoLabel.Size = new Size(fInputX - 8, 20);
            lblPagadoLabel.TextAlign = ContentAlignment.MiddleRight;

            txtPagado.Location = new Point(fInputX, yForm);
            txtPagado.Size = new Size(130, 24);
            txtPagado.Font = FuenteBase;
            txtPagado.TextAlign = HorizontalAlignment.Right;

            yForm += fFila;

            // Payment day
            lblDiaPagoLabel.Text = "Día de pago:";
            lblDiaPagoLabel.Font = FuentePequena;
            lblDiaPagoLabel.ForeColor = ColorGrisTexto;
            lblDiaPagoLabel.Location = new Point(fLabelX, yForm + 4);
            lblDiaPagoLabel.Size = new Size(fInputX - 8, 20);
            lblDiaPagoLabel.TextAlign = ContentAlignment.MiddleRight;

            txtDiaPago.Location = new Point(fInputX, yForm);
            txtDiaPago.Size = new Size(60, 24);
            txtDiaPago.Font = FuenteBase;
            txtDiaPago.TextAlign = HorizontalAlignment.Right;

            yForm += fFila;

            // Start date
            lblFechaInicioLabel.Text = "Fecha inicio:";
            lblFechaInicioLabel.Font = FuentePequena;
            lblFechaInicioLabel.ForeColor = ColorGrisTexto;
            lblFechaInicioLabel.Location = new Point(fLabelX, yForm + 4);
            lblFechaInicioLabel.Size = new Size(fInputX - 8, 20);
            lblFechaInicioLabel.TextAlign = ContentAlignment.MiddleRight;

            dtpFechaInicio.Location = new Point(fInputX, yForm);
            dtpFechaInicio.Size = new Size(160, 24);
            dtpFechaInicio.Format = DateTimePickerFormat.Short;
            dtpFechaInicio.Font = FuenteBase;

            yForm += fFila;

            // Due date
            lblFechaVencLabel.Text = "Fecha venc.:";
            lblFechaVencLabel.Font = FuentePequena;
            lblFechaVencLabel.ForeColor = ColorGrisTexto;
            lblFechaVencLabel.Location = new Point(fLabelX, yForm + 4);
            lblFechaVencLabel.Size = new Size(fInputX - 8, 20);
            lblFechaVencLabel.TextAlign = ContentAlignment.MiddleRight;

            chkSinFecha.Text = "Sin fecha";
            chkSinFecha.Font = FuentePequena;
            chkSinFecha.Location = new Point(fInputX, yForm + 2);
            chkSinFecha.Size = new Size(110, 20);

            dtpFechaVenc.Location = new Point(fInputX + 116, yForm);
            dtpFechaVenc.Size = new Size(140, 24);
            dtpFechaVenc.Format = DateTimePickerFormat.Short;
            dtpFechaVenc.Font = FuenteBase;

            yForm += fFila;

            // Creditor field
            lblAcreedorLabel.Text = "Acreedor:";
            lblAcreedorLabel.Font = FuentePequena;
            lblAcreedorLabel.ForeColor = ColorGrisTexto;
            lblAcreedorLabel.Location = new Point(fLabelX, yForm + 4);
            lblAcreedorLabel.Size = new Size(fInputX - 8, 20);
            lblAcreedorLabel.TextAlign = ContentAlignment.MiddleRight;

            txtAcreedor.Location = new Point(fInputX, yForm);
            txtAcreedor.Size = new Size(fInputW, 24);
            txtAcreedor.Font = FuenteBase;

            yForm += fFila;

            pnlFormulario.Controls.AddRange(new Control[]
            {
                lblNombreLabel, txtNombre,
                lblDescLabel, txtDescripcion,
                lblTipoLabel, cmbTipo,
                lblDireccionLabel, cmbDireccion,
                pnlCalculadora,
                lblPagadoLabel, txtPagado,
                lblDiaPagoLabel, txtDiaPago,
                lblFechaInicioLabel, dtpFechaInicio,
                lblFechaVencLabel, chkSinFecha, dtpFechaVenc,
                lblAcreedorLabel, txtAcreedor
            });

            // Bloque resumen
            pnlResumen.Location = new Point(0, yForm + 4);
            pnlResumen.Size = new Size(560, 110);
            pnlResumen.BackColor = Color.FromArgb(245, 250, 245);

            // Barra de progreso
            pnlBarraResumenFondo.Location = new Point(12, 12);
            pnlBarraResumenFondo.Size = new Size(536, 12);
            pnlBarraResumenFondo.BackColor = ColorGrisClaro;

            pnlBarraResumenRelleno.Location = new Point(0, 0);
            pnlBarraResumenRelleno.Size = new Size(0, 12);
            pnlBarraResumenRelleno.BackColor = ColorVerdePrincipal;

            pnlBarraResumenFondo.Controls.Add(pnlBarraResumenRelleno);

            lblResumenProgreso.Text = "0%";
            lblResumenProgreso.Font = new Font("Arial", 20, FontStyle.Bold);
            lblResumenProgreso.ForeColor = ColorVerdePrincipal;
            lblResumenProgreso.Location = new Point(12, 30);
            lblResumenProgreso.Size = new Size(110, 60);
            lblResumenProgreso.TextAlign = ContentAlignment.MiddleCenter;

            lblResumenPendiente.Text = "";
            lblResumenPendiente.Font = FuenteBase;
            lblResumenPendiente.ForeColor = ColorGrisTexto;
            lblResumenPendiente.Location = new Point(130, 30);
            lblResumenPendiente.Size = new Size(280, 24);
            lblResumenPendiente.TextAlign = ContentAlignment.MiddleLeft;
            lblResumenCuotas.Text = "";
            lblResumenCuotas.Font = FuentePequena;
            lblResumenCuotas.ForeColor = ColorGrisTexto;
            lblResumenCuotas.Location = new Point(130, 56);
            lblResumenCuotas.Size = new Size(280, 20);
            lblResumenCuotas.TextAlign = ContentAlignment.MiddleLeft;
            lblResumenProximoPago.Text = "";
            lblResumenProximoPago.Font = FuentePequena;
            lblResumenProximoPago.ForeColor = ColorNaranjaAviso;
            lblResumenProximoPago.Location = new Point(130, 78);
            lblResumenProximoPago.Size = new Size(280, 20);
            lblResumenProximoPago.TextAlign = ContentAlignment.MiddleLeft;

            pnlResumen.Controls.AddRange(new Control[]
            {
                pnlBarraResumenFondo,
                lblResumenProgreso, lblResumenPendiente,
                lblResumenCuotas, lblResumenProximoPago
            });

            int yBotones = yForm + 120;
            // Room for the action row and, below it, the Guardar row docked at the bottom (52).
            pnlFormulario.Height = yBotones + 30 + 52;

            // Acciones
            btnRegistrarPago.Text = "Registrar pago";
            btnRegistrarPago.Location = new Point(0, yBotones);
            btnRegistrarPago.Size = new Size(140, 30);
            btnRegistrarPago.FlatStyle = FlatStyle.Flat;
            btnRegistrarPago.FlatAppearance.BorderSize = 0;
            btnRegistrarPago.BackColor = ColorVerdePrincipal;
            btnRegistrarPago.ForeColor = ColorBlanco;
            btnRegistrarPago.Font = FuenteBase;
            btnRegistrarPago.Cursor = Cursors.Hand;
            btnRegistrarPago.UseVisualStyleBackColor = false;

            btnMarcarLiquidada.Text = "✓ Liquidada";
            btnMarcarLiquidada.Location = new Point(148, yBotones);
            btnMarcarLiquidada.Size = new Size(120, 30);
            btnMarcarLiquidada.FlatStyle = FlatStyle.Flat;
            btnMarcarLiquidada.FlatAppearance.BorderSize = 0;
            btnMarcarLiquidada.BackColor = Color.FromArgb(117, 117, 117);
            btnMarcarLiquidada.ForeColor = ColorBlanco;
            btnMarcarLiquidada.Font = FuenteBase;
            btnMarcarLiquidada.Cursor = Cursors.Hand;
            btnMarcarLiquidada.UseVisualStyleBackColor = false;

            btnMarcarMora.Text = "⚠ En mora";
            btnMarcarMora.Location = new Point(276, yBotones);
            btnMarcarMora.Size = new Size(110, 30);
            btnMarcarMora.FlatStyle = FlatStyle.Flat;
            btnMarcarMora.FlatAppearance.BorderSize = 0;
            btnMarcarMora.BackColor = ColorRojoAlerta;
            btnMarcarMora.ForeColor = ColorBlanco;
            btnMarcarMora.Font = FuenteBase;
            btnMarcarMora.Cursor = Cursors.Hand;
            btnMarcarMora.UseVisualStyleBackColor = false;

            btnReactivar.Text = "↺ Reactivar";
            btnReactivar.Location = new Point(0, yBotones);
            btnReactivar.Size = new Size(120, 30);
            btnReactivar.FlatStyle = FlatStyle.Flat;
            btnReactivar.FlatAppearance.BorderSize = 0;
            btnReactivar.BackColor = ColorNaranjaAviso;
            btnReactivar.ForeColor = ColorBlanco;
            btnReactivar.Font = FuenteBase;
            btnReactivar.Cursor = Cursors.Hand;
            btnReactivar.Visible = false;
            btnReactivar.UseVisualStyleBackColor = false;

            // Save / cancel / delete bar
            pnlBotones.Dock = DockStyle.Bottom;
            pnlBotones.Height = 52;
            pnlBotones.Padding = new Padding(0, 8, 0, 0);
            pnlBotones.BackColor = ColorBlanco;

            btnGuardar.Text = "Guardar";
            btnGuardar.Size = new Size(110, 34);
            btnGuardar.Location = new Point(0, 8);
            btnGuardar.FlatStyle = FlatStyle.Flat;
            btnGuardar.FlatAppearance.BorderSize = 0;
            btnGuardar.BackColor = ColorVerdePrincipal;
            btnGuardar.ForeColor = ColorBlanco;
            btnGuardar.Font = new Font(FuenteBase.FontFamily, 9.5f, FontStyle.Bold);
            btnGuardar.Cursor = Cursors.Hand;
            btnGuardar.UseVisualStyleBackColor = false;

            btnCancelar.Text = "Cancelar";
            btnCancelar.Size = new Size(100, 34);
            btnCancelar.Location = new Point(118, 8);
            btnCancelar.FlatStyle = FlatStyle.Flat;
            btnCancelar.FlatAppearance.BorderSize = 1;
            btnCancelar.BackColor = Color.FromArgb(240, 240, 240);
            btnCancelar.ForeColor = ColorGrisTexto;
            btnCancelar.Font = FuenteBase;
            btnCancelar.Cursor = Cursors.Hand;
            btnCancelar.UseVisualStyleBackColor = false;

            btnEliminar.Text = "Eliminar";
            btnEliminar.Size = new Size(100, 34);
            btnEliminar.Location = new Point(400, 8);
            btnEliminar.FlatStyle = FlatStyle.Flat;
            btnEliminar.FlatAppearance.BorderSize = 0;
            btnEliminar.BackColor = ColorRojoAlerta;
            btnEliminar.ForeColor = ColorBlanco;
            btnEliminar.Font = FuenteBase;
            btnEliminar.Cursor = Cursors.Hand;
            btnEliminar.Visible = false;
            btnEliminar.UseVisualStyleBackColor = false;

            pnlBotones.Controls.AddRange(new Control[] { btnGuardar, btnCancelar, btnEliminar });

            // Montar la página de detalle
            pnlFormulario.Controls.AddRange(new Control[]
            {
                pnlResumen,
                btnRegistrarPago, btnMarcarLiquidada, btnMarcarMora, btnReactivar
            });

            pnlDetalle.Controls.AddRange(new Control[] { pnlBotones, pnlFormulario });
            pnlDerecho.Controls.AddRange(new Control[] { pnlDetalle, pnlSinSeleccion });
            pnlContenido.Controls.AddRange(new Control[] { pnlDerecho, pnlIzquierdo });
            Controls.AddRange(new Control[] { pnlContenido, pnlCabecera });

            // Conectar botones
            btnNueva.Click += btnNueva_Click;
            btnGuardar.Click += btnGuardar_Click;
            btnCancelar.Click += btnCancelar_Click;
            btnEliminar.Click += btnEliminar_Click;
            btnRegistrarPago.Click += btnRegistrarPago_Click;
            btnMarcarLiquidada.Click += btnMarcarLiquidada_Click;
            btnMarcarMora.Click += btnMarcarMora_Click;
            btnReactivar.Click += btnReactivar_Click;
            chkSinFecha.CheckedChanged += chkSinFecha_CheckedChanged;
            cmbFiltro.SelectedIndexChanged += cmbFiltro_SelectedIndexChanged;

            // Conectar eventos de la calculadora
            btnCalcular.Click += btnCalcular_Click;
            chkModoManual.CheckedChanged += chkModoManual_CheckedChanged;
            txtTotal.Leave += txtCampoCalculadora_Leave;
            txtInteres.Leave += txtCampoCalculadora_Leave;
            txtCuotas.Leave += txtCampoCalculadora_Leave;
            txtImporteCuota.Leave += txtCampoCalculadora_Leave;

            ResumeLayout(false);
        }
    }
}
