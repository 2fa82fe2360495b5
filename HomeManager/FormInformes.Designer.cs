namespace HomeManager
{
    partial class FormInformes
    {
        private System.ComponentModel.IContainer? components = null;
        private System.Windows.Forms.Panel pnlCabecera = null!;
        private System.Windows.Forms.Label lblTitulo = null!;
        private System.Windows.Forms.Panel pnlFiltros = null!;
        private System.Windows.Forms.Label lblAmbitoLabel = null!;
        private System.Windows.Forms.ComboBox cmbAmbito = null!;
        private System.Windows.Forms.Label lblAnioLabel = null!;
        private System.Windows.Forms.ComboBox cmbAnio = null!;
        private System.Windows.Forms.Label lblMesLabel = null!;
        private System.Windows.Forms.ComboBox cmbMes = null!;
        private System.Windows.Forms.Button btnExportar = null!;
        private System.Windows.Forms.TabControl tabControl = null!;
        private System.Windows.Forms.TabPage tabResumen = null!;
        private System.Windows.Forms.TabPage tabCategorias = null!;
        private System.Windows.Forms.TabPage tabCuentas = null!;
        private System.Windows.Forms.TabPage tabPresupuestos = null!;
        private System.Windows.Forms.TabPage tabDeudas = null!;
        private System.Windows.Forms.DataGridView dgvResumen = null!;
        private System.Windows.Forms.DataGridView dgvCategorias = null!;
        private System.Windows.Forms.DataGridView dgvCuentas = null!;
        private System.Windows.Forms.DataGridView dgvPresupuestos = null!;
        private System.Windows.Forms.DataGridView dgvDeudas = null!;
        private System.Windows.Forms.Panel pnlSinDatosResumen = null!;
        private System.Windows.Forms.Panel pnlSinDatosCategorias = null!;
        private System.Windows.Forms.Panel pnlSinDatosCuentas = null!;
        private System.Windows.Forms.Panel pnlSinDatosPresupuestos = null!;
        private System.Windows.Forms.Panel pnlSinDatosDeudas = null!;
        private System.Windows.Forms.Panel pnlTotales = null!;
        private System.Windows.Forms.Label lblTotalIngresos = null!;
        private System.Windows.Forms.Label lblTotalGastos = null!;
        private System.Windows.Forms.Label lblBalance = null!;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components is not null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.pnlCabecera = new System.Windows.Forms.Panel();
            this.lblTitulo = new System.Windows.Forms.Label();
            this.pnlFiltros = new System.Windows.Forms.Panel();
            this.lblAmbitoLabel = new System.Windows.Forms.Label();
            this.cmbAmbito = new System.Windows.Forms.ComboBox();
            this.lblAnioLabel = new System.Windows.Forms.Label();
            this.cmbAnio = new System.Windows.Forms.ComboBox();
            this.lblMesLabel = new System.Windows.Forms.Label();
            this.cmbMes = new System.Windows.Forms.ComboBox();
            this.btnExportar = new System.Windows.Forms.Button();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.tabResumen = new System.Windows.Forms.TabPage();
            this.tabCategorias = new System.Windows.Forms.TabPage();
            this.tabCuentas = new System.Windows.Forms.TabPage();
            this.tabPresupuestos = new System.Windows.Forms.TabPage();
            this.tabDeudas = new System.Windows.Forms.TabPage();
            this.dgvResumen = new System.Windows.Forms.DataGridView();
            this.dgvCategorias = new System.Windows.Forms.DataGridView();
            this.dgvCuentas = new System.Windows.Forms.DataGridView();
            this.dgvPresupuestos = new System.Windows.Forms.DataGridView();
            this.dgvDeudas = new System.Windows.Forms.DataGridView();
            this.pnlSinDatosResumen = new System.Windows.Forms.Panel();
            this.pnlSinDatosCategorias = new System.Windows.Forms.Panel();
            this.pnlSinDatosCuentas = new System.Windows.Forms.Panel();
            this.pnlSinDatosPresupuestos = new System.Windows.Forms.Panel();
            this.pnlSinDatosDeudas = new System.Windows.Forms.Panel();
            this.pnlTotales = new System.Windows.Forms.Panel();
            this.lblTotalIngresos = new System.Windows.Forms.Label();
            this.lblTotalGastos = new System.Windows.Forms.Label();
            this.lblBalance = new System.Windows.Forms.Label();

            this.SuspendLayout();

            this.Text             = "Informes";
            this.Size             = new System.Drawing.Size(1000, 680);
            this.MinimumSize      = new System.Drawing.Size(800, 500);
            this.StartPosition    = System.Windows.Forms.FormStartPosition.CenterParent;
            this.BackColor        = ColorGrisClaro;

            // Cabecera
            this.pnlCabecera.Dock      = System.Windows.Forms.DockStyle.Top;
            this.pnlCabecera.Height    = 52;
            this.pnlCabecera.BackColor = ColorVerdePrincipal;
            this.pnlCabecera.Padding   = new System.Windows.Forms.Padding(16, 0, 0, 0);

            this.lblTitulo.Dock      = System.Windows.Forms.DockStyle.Fill;
            this.lblTitulo.Font      = FuenteSubtitulo;
            this.lblTitulo.ForeColor = ColorBlanco;
            this.lblTitulo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblTitulo.Text      = "📊 Informes";
            this.pnlCabecera.Controls.Add(this.lblTitulo);

            // Panel filtros
            this.pnlFiltros.Dock      = System.Windows.Forms.DockStyle.Top;
            this.pnlFiltros.Height    = 52;
            this.pnlFiltros.BackColor = ColorBlanco;
            this.pnlFiltros.Padding   = new System.Windows.Forms.Padding(12, 8, 12, 8);

            this.lblAmbitoLabel.Text      = "Ámbito:";
            this.lblAmbitoLabel.Location  = new System.Drawing.Point(12, 16);
            this.lblAmbitoLabel.AutoSize  = true;
            this.lblAmbitoLabel.Font      = FuentePequena;
            this.lblAmbitoLabel.ForeColor = ColorGrisTexto;

            this.cmbAmbito.Location      = new System.Drawing.Point(65, 12);
            this.cmbAmbito.Size          = new System.Drawing.Size(180, 24);
            this.cmbAmbito.Font          = FuentePequena;
            this.cmbAmbito.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbAmbito.SelectedIndexChanged +=
                new System.EventHandler(this.cmbAmbito_SelectedIndexChanged);

            this.lblAnioLabel.Text      = "Año:";
            this.lblAnioLabel.Location  = new System.Drawing.Point(260, 16);
            this.lblAnioLabel.AutoSize  = true;
            this.lblAnioLabel.Font      = FuentePequena;
            this.lblAnioLabel.ForeColor = ColorGrisTexto;

            this.cmbAnio.Location      = new System.Drawing.Point(295, 12);
            this.cmbAnio.Size          = new System.Drawing.Size(80, 24);
            this.cmbAnio.Font          = FuentePequena;
            this.cmbAnio.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbAnio.SelectedIndexChanged +=
                new System.EventHandler(this.cmbAnio_SelectedIndexChanged);

            this.lblMesLabel.Text      = "Mes:";
            this.lblMesLabel.Location  = new System.Drawing.Point(390, 16);
            this.lblMesLabel.AutoSize  = true;
            this.lblMesLabel.Font      = FuentePequena;
            this.lblMesLabel.ForeColor = ColorGrisTexto;

            this.cmbMes.Location      = new System.Drawing.Point(425, 12);
            this.cmbMes.Size          = new System.Drawing.Size(130, 24);
            this.cmbMes.Font          = FuentePequena;
            this.cmbMes.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbMes.SelectedIndexChanged +=
                new System.EventHandler(this.cmbMes_SelectedIndexChanged);

            this.btnExportar.Text     = "🖨 Exportar CSV";
            this.btnExportar.Size     = new System.Drawing.Size(130, 30);
            this.btnExportar.Location = new System.Drawing.Point(570, 10);
            this.btnExportar.Font     = FuentePequena;
            EstiloBotonPrincipal(this.btnExportar);
            this.btnExportar.Click +=
                new System.EventHandler(this.btnExportar_Click);

            this.pnlFiltros.Controls.AddRange(new System.Windows.Forms.Control[] {
                this.lblAmbitoLabel, this.cmbAmbito,
                this.lblAnioLabel, this.cmbAnio,
                this.lblMesLabel, this.cmbMes,
                this.btnExportar
            });

            // TabControl
            this.tabControl.Dock      = System.Windows.Forms.DockStyle.Fill;
            this.tabControl.Font      = FuentePequena;
            this.tabControl.SelectedIndexChanged +=
                new System.EventHandler(this.tabControl_SelectedIndexChanged);

            // Tab Resumen
            this.tabResumen.Text      = "Resumen";
            this.tabResumen.BackColor = ColorGrisClaro;
            this.tabResumen.Padding   = new System.Windows.Forms.Padding(8);

            this.pnlTotales.Dock      = System.Windows.Forms.DockStyle.Bottom;
            this.pnlTotales.Height    = 40;
            this.pnlTotales.BackColor = ColorBlanco;
            this.pnlTotales.Padding   = new System.Windows.Forms.Padding(8, 4, 8, 4);

            this.lblTotalIngresos.AutoSize  = true;
            this.lblTotalIngresos.Location  = new System.Drawing.Point(8, 10);
            this.lblTotalIngresos.Font      = FuentePequena;
            this.lblTotalIngresos.ForeColor = ColorVerdePrincipal;

            this.lblTotalGastos.AutoSize    = true;
            this.lblTotalGastos.Location    = new System.Drawing.Point(240, 10);
            this.lblTotalGastos.Font        = FuentePequena;
            this.lblTotalGastos.ForeColor   = ColorRojoAlerta;

            this.lblBalance.AutoSize        = true;
            this.lblBalance.Location        = new System.Drawing.Point(470, 10);
            this.lblBalance.Font            = new System.Drawing.Font(
                FuentePequena, System.Drawing.FontStyle.Bold);

            this.pnlTotales.Controls.AddRange(new System.Windows.Forms.Control[] {
                this.lblTotalIngresos,
                this.lblTotalGastos,
                this.lblBalance
            });

            CrearPanelSinDatos(this.pnlSinDatosResumen);

            this.dgvResumen.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabResumen.Controls.Add(this.dgvResumen);
            this.tabResumen.Controls.Add(this.pnlSinDatosResumen);
            this.tabResumen.Controls.Add(this.pnlTotales);

            // Tab Categorias
            this.tabCategorias.Text      = "Por categoría";
            this.tabCategorias.BackColor = ColorGrisClaro;
            this.tabCategorias.Padding   = new System.Windows.Forms.Padding(8);

            CrearPanelSinDatos(this.pnlSinDatosCategorias);

            this.dgvCategorias.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabCategorias.Controls.Add(this.dgvCategorias);
            this.tabCategorias.Controls.Add(this.pnlSinDatosCategorias);

            // Tab Cuentas
            this.tabCuentas.Text      = "Por cuenta";
            this.tabCuentas.BackColor = ColorGrisClaro;
            this.tabCuentas.Padding   = new System.Windows.Forms.Padding(8);

            CrearPanelSinDatos(this.pnlSinDatosCuentas);

            this.dgvCuentas.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabCuentas.Controls.Add(this.dgvCuentas);
            this.tabCuentas.Controls.Add(this.pnlSinDatosCuentas);

            // Tab Presupuestos
            this.tabPresupuestos.Text      = "Presupuestos";
            this.tabPresupuestos.BackColor = ColorGrisClaro;
            this.tabPresupuestos.Padding   = new System.Windows.Forms.Padding(8);

            CrearPanelSinDatos(this.pnlSinDatosPresupuestos);

            this.dgvPresupuestos.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabPresupuestos.Controls.Add(this.dgvPresupuestos);
            this.tabPresupuestos.Controls.Add(this.pnlSinDatosPresupuestos);

            // Tab Deudas
            this.tabDeudas.Text      = "Deudas y garantías";
            this.tabDeudas.BackColor = ColorGrisClaro;
            this.tabDeudas.Padding   = new System.Windows.Forms.Padding(8);

            CrearPanelSinDatos(this.pnlSinDatosDeudas);

            this.dgvDeudas.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabDeudas.Controls.Add(this.dgvDeudas);
            this.tabDeudas.Controls.Add(this.pnlSinDatosDeudas);

            this.tabControl.TabPages.AddRange(new System.Windows.Forms.TabPage[] {
                this.tabResumen,
                this.tabCategorias,
                this.tabCuentas,
                this.tabPresupuestos,
                this.tabDeudas
            });

            this.Controls.Add(this.tabControl);
            this.Controls.Add(this.pnlFiltros);
            this.Controls.Add(this.pnlCabecera);

            this.ResumeLayout(false);
        }

        private void CrearPanelSinDatos(System.Windows.Forms.Panel panel)
        {
            panel.Dock      = System.Windows.Forms.DockStyle.Fill;
            panel.BackColor = ColorGrisClaro;
            panel.Visible   = false;

            var lbl = new System.Windows.Forms.Label
            {
                Text      = "No hay datos para el período seleccionado",
                Dock      = System.Windows.Forms.DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Font      = FuenteSubtitulo,
                ForeColor = System.Drawing.Color.LightGray
            };
            panel.Controls.Add(lbl);
        }
    }
}
