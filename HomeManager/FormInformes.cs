using HomeManager.Models;
using HomeManager.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace HomeManager
{
    public partial class FormInformes : FormBase
    {
        /// <summary>
        /// Stored so the form keeps it, but no shown member reads it.
        /// </summary>
        private readonly Usuario _usuario;
        /// <summary>
        /// The scope list is bound straight to cmbAmbito as its DataSource, so its order decides
        /// which scope is selected first.
        /// </summary>
        private readonly List<Ambito> _ambitos;
        /// <summary>
        /// Stays null when the scope list is empty; ActualizarInforme and the export button then do
        /// nothing.
        /// </summary>
        private Ambito? _ambitoActual;
        /// <summary>
        /// Holds the selected tab index, 0 to 4, in the order the designer adds the pages; both
        /// ActualizarInforme and btnExportar_Click switch on it.
        /// </summary>
        private int _tabActual = 0;

        // Switch para evitar eventos durante la carga inicial
        private bool _inicializando = true;

        /// <summary>
        /// The flag stays true while the three combo boxes are filled, because filling them fires
        /// their SelectedIndexChanged handlers; without it each handler would query the service
        /// before all filters are set. The order matters: CargarAmbitos must set _ambitoActual
        /// before CargarAnios reads it. The final ActualizarInforme call loads the first tab once.
        /// </summary>
        public FormInformes(Usuario usuario, List<Ambito> ambitos)
        {
            _usuario = usuario;
            _ambitos = ambitos;
            InitializeComponent();
            CargarTextos();
            _inicializando = true;
            CargarAmbitos();
            CargarAnios();
            CargarMeses();
            _inicializando = false;
            ActualizarInforme();
        }

        private void CargarTextos()
        {
            this.Text = T("Inf_Titulo");
            lblTitulo.Text = "📊 " + T("Inf_Titulo");
            lblAmbitoLabel.Text = T("Inf_Ambito") + ":";
            lblAnioLabel.Text = T("Inf_Anio") + ":";
            lblMesLabel.Text = T("Inf_Mes") + ":";
            btnExportar.Text = T("Inf_Exportar");
            tabResumen.Text = T("Inf_TabResumen");
            tabCategorias.Text = T("Inf_TabCategorias");
            tabCuentas.Text = T("Inf_TabCuentas");
            tabPresupuestos.Text = T("Inf_TabPresupuestos");
            tabDeudas.Text = T("Inf_TabDeudas");
        }

        private void CargarAmbitos()
        {
            // Setting DataSource to null first makes the control rebind even if the same list
            // instance is given again.
            cmbAmbito.DataSource = null;
            cmbAmbito.DataSource = _ambitos;
            cmbAmbito.DisplayMember = "Nombre";
            cmbAmbito.ValueMember = "IdAmbito";

            // With an empty list nothing is selected and _ambitoActual keeps its previous value.
            if (_ambitos.Count > 0)
            {
                cmbAmbito.SelectedIndex = 0;
                _ambitoActual = _ambitos[0];
            }
        }

        private void CargarAnios()
        {
            cmbAnio.Items.Clear();

            // With no scope, the only choice is the current year, so the year combo never stays
            // without a selection.
            if (_ambitoActual is null)
            {
                cmbAnio.Items.Add(DateTime.Today.Year);
                cmbAnio.SelectedIndex = 0;
                return;
            }

            // Years are added as boxed ints. ActualizarInforme and the export read them with an
            // int pattern, so they rely on that type.
            var anios = InformesService.ObtenerAniosDisponibles(_ambitoActual.IdAmbito);
            foreach (var a in anios) cmbAnio.Items.Add(a);

            // Seleccionar el año actual o el primero disponible
            int indice = cmbAnio.Items.IndexOf(DateTime.Today.Year);
            // If the current year is not among the available years, the first year returned is
            // selected; e.g. in 2025 with items 2022, 2023 the index is 0.
            cmbAnio.SelectedIndex = indice >= 0 ? indice : 0;
        }

        private void CargarMeses()
        {
            cmbMes.Items.Clear();
            // Index 0 is the "all months" entry with number 0, so indexes 1 to 12 line up with
            // month numbers.
            cmbMes.Items.Add(new MesItem(0, T("Inf_Todos")));
            cmbMes.Items.Add(new MesItem(1, "Enero"));
            cmbMes.Items.Add(new MesItem(2, "Febrero"));
            cmbMes.Items.Add(new MesItem(3, "Marzo"));
            cmbMes.Items.Add(new MesItem(4, "Abril"));
            cmbMes.Items.Add(new MesItem(5, "Mayo"));
            cmbMes.Items.Add(new MesItem(6, "Junio"));
            cmbMes.Items.Add(new MesItem(7, "Julio"));
            cmbMes.Items.Add(new MesItem(8, "Agosto"));
            cmbMes.Items.Add(new MesItem(9, "Septiembre"));
            cmbMes.Items.Add(new MesItem(10, "Octubre"));
            cmbMes.Items.Add(new MesItem(11, "Noviembre"));
            cmbMes.Items.Add(new MesItem(12, "Diciembre"));

            // Seleccionar mes actual
            cmbMes.SelectedIndex = DateTime.Today.Month;
        }

        /// <summary>
        /// Returns early while combos are being refilled. Month 0 goes to the services as the "all
        /// months" choice. Only the visible tab is rebuilt, so switching tabs triggers its own
        /// reload through tabControl_SelectedIndexChanged.
        /// </summary>
        private void ActualizarInforme()
        {
            if (_inicializando) return;
            if (_ambitoActual is null) return;

            // If the selected item is not a boxed int, the current year is used; if there is no
            // month selection, month 0 is used.
            int anio = cmbAnio.SelectedItem is int a ? a : DateTime.Today.Year;
            int mes = cmbMes.SelectedItem is MesItem m ? m.Numero : 0;

            switch (_tabActual)
            {
                case 0: CargarResumen(anio, mes); break;
                case 1: CargarCategorias(anio, mes); break;
                case 2: CargarCuentas(anio, mes); break;
                case 3: CargarPresupuestos(anio, mes); break;
                // Debts and guarantees do not depend on year or month, so this tab ignores both
                // filters.
                case 4: CargarDeudasYGarantias(); break;
            }
        }

        private void CargarResumen(int anio, int mes)
        {
            // The null-forgiving operator is sound here because ActualizarInforme has already
            // returned when _ambitoActual is null.
            var tabla = InformesService.ObtenerResumen(_ambitoActual!.IdAmbito, anio, mes);
            ConfigurarGrid(dgvResumen, tabla);

            // Column headers are renamed only when rows exist, because the "no data" panel hides
            // the grid anyway.
            if (tabla.Rows.Count > 0)
            {
                // Renombrar columnas
                if (dgvResumen.Columns.Contains("Mes"))
                    dgvResumen.Columns["Mes"]!.HeaderText = T("Inf_Mes");
                if (dgvResumen.Columns.Contains("Ingresos"))
                    dgvResumen.Columns["Ingresos"]!.HeaderText = T("Inf_TotalIngresos");
                if (dgvResumen.Columns.Contains("Gastos"))
                    dgvResumen.Columns["Gastos"]!.HeaderText = T("Inf_TotalGastos");
                if (dgvResumen.Columns.Contains("Balance"))
                    dgvResumen.Columns["Balance"]!.HeaderText = T("Inf_Balance");
            }

            // Calcular totales
            AplicarTotalesResumen(tabla);
            // The totals panel is not part of this toggle, so with an empty table it stays visible
            // and shows zeros.
            MostrarSinDatos(dgvResumen, pnlSinDatosResumen, tabla.Rows.Count == 0);
        }

        private void CargarCategorias(int anio, int mes)
        {
            var tabla = InformesService.ObtenerPorCategoria(
                _ambitoActual!.IdAmbito, anio, mes);
            ConfigurarGrid(dgvCategorias, tabla);

            if (tabla.Rows.Count > 0)
            {
                if (dgvCategorias.Columns.Contains("Categoria"))
                    dgvCategorias.Columns["Categoria"]!.HeaderText = T("Inf_Categoria");
                if (dgvCategorias.Columns.Contains("Gastos"))
                    dgvCategorias.Columns["Gastos"]!.HeaderText = T("Inf_TotalGastos");
                if (dgvCategorias.Columns.Contains("Ingresos"))
                    dgvCategorias.Columns["Ingresos"]!.HeaderText = T("Inf_TotalIngresos");
                // The grid is bound to the whole table, so helper columns such as this type field
                // have to be hidden after binding.
                if (dgvCategorias.Columns.Contains("TipoCategoria"))
                    dgvCategorias.Columns["TipoCategoria"]!.Visible = false;
            }

            MostrarSinDatos(dgvCategorias, pnlSinDatosCategorias, tabla.Rows.Count == 0);
        }

        private void CargarCuentas(int anio, int mes)
        {
            var tabla = InformesService.ObtenerPorCuenta(
                _ambitoActual!.IdAmbito, anio, mes);
            ConfigurarGrid(dgvCuentas, tabla);

            if (tabla.Rows.Count > 0)
            {
                if (dgvCuentas.Columns.Contains("Cuenta"))
                    dgvCuentas.Columns["Cuenta"]!.HeaderText = T("Inf_Cuenta");
                if (dgvCuentas.Columns.Contains("Ingresos"))
                    dgvCuentas.Columns["Ingresos"]!.HeaderText = T("Inf_TotalIngresos");
                if (dgvCuentas.Columns.Contains("Gastos"))
                    dgvCuentas.Columns["Gastos"]!.HeaderText = T("Inf_TotalGastos");
                if (dgvCuentas.Columns.Contains("TipoCuenta"))
                    dgvCuentas.Columns["TipoCuenta"]!.Visible = false;
            }

            MostrarSinDatos(dgvCuentas, pnlSinDatosCuentas, tabla.Rows.Count == 0);
        }

        private void CargarPresupuestos(int anio, int mes)
        {
            var tabla = InformesService.ObtenerPresupuestos(
                _ambitoActual!.IdAmbito, anio, mes);
            ConfigurarGrid(dgvPresupuestos, tabla);

            if (tabla.Rows.Count > 0)
            {
                if (dgvPresupuestos.Columns.Contains("Categoria"))
                    dgvPresupuestos.Columns["Categoria"]!.HeaderText = T("Inf_Categoria");
                if (dgvPresupuestos.Columns.Contains("Presupuestado"))
                    dgvPresupuestos.Columns["Presupuestado"]!.HeaderText = T("Inf_Presupuestado");
                if (dgvPresupuestos.Columns.Contains("Ejecutado"))
                    dgvPresupuestos.Columns["Ejecutado"]!.HeaderText = T("Inf_Ejecutado");
                if (dgvPresupuestos.Columns.Contains("Desviacion"))
                    dgvPresupuestos.Columns["Desviacion"]!.HeaderText = T("Inf_Desviacion");
                if (dgvPresupuestos.Columns.Contains("Mes"))
                    dgvPresupuestos.Columns["Mes"]!.Visible = false;
                if (dgvPresupuestos.Columns.Contains("Anio"))
                    dgvPresupuestos.Columns["Anio"]!.Visible = false;

                // Colorear desviación
                ColorearDesviacion();
            }

            MostrarSinDatos(dgvPresupuestos, pnlSinDatosPresupuestos, tabla.Rows.Count == 0);
        }

        private void CargarDeudasYGarantias()
        {
            var tabla = InformesService.ObtenerDeudasYGarantias(_ambitoActual!.IdAmbito);
            ConfigurarGrid(dgvDeudas, tabla);

            if (tabla.Rows.Count > 0)
            {
                // Hiding the paid amount leaves only the pending amount on show, and that column
                // is relabelled as the amount.
                if (dgvDeudas.Columns.Contains("ImportePagado"))
                    dgvDeudas.Columns["ImportePagado"]!.Visible = false;
                if (dgvDeudas.Columns.Contains("Vencimiento"))
                    dgvDeudas.Columns["Vencimiento"]!.HeaderText = T("Inf_Vencimiento");
                if (dgvDeudas.Columns.Contains("Estado"))
                    dgvDeudas.Columns["Estado"]!.HeaderText = T("Inf_Estado");
                if (dgvDeudas.Columns.Contains("Pendiente"))
                    dgvDeudas.Columns["Pendiente"]!.HeaderText = T("Inf_Importe");
            }

            MostrarSinDatos(dgvDeudas, pnlSinDatosDeudas, tabla.Rows.Count == 0);
        }

        /// <summary>
        /// Binding null first and then the table makes the grid rebuild its columns from the new
        /// table's schema. Styling is applied again on every load, and each call creates a new bold
        /// header font.
        /// </summary>
        private void ConfigurarGrid(DataGridView dgv, System.Data.DataTable tabla)
        {
            dgv.DataSource = null;
            dgv.DataSource = tabla;
            dgv.AutoSizeColumnsMode =
                DataGridViewAutoSizeColumnsMode.Fill;
            dgv.DefaultCellStyle.Font = FuentePequena;
            dgv.ColumnHeadersDefaultCellStyle.Font = new Font(FuentePequena, FontStyle.Bold);
            dgv.ColumnHeadersDefaultCellStyle.BackColor = ColorVerdeHeader;
            dgv.ColumnHeadersDefaultCellStyle.ForeColor = ColorBlanco;
            dgv.AlternatingRowsDefaultCellStyle.BackColor =
                Color.FromArgb(245, 250, 245);
            dgv.RowHeadersVisible = false;
            dgv.AllowUserToAddRows = false;
            dgv.ReadOnly = true;
            dgv.SelectionMode =
                DataGridViewSelectionMode.FullRowSelect;
        }

        /// <summary>
        /// The grid and its panel both dock Fill in the same tab, so exactly one of them is shown
        /// at a time.
        /// </summary>
        private void MostrarSinDatos(DataGridView dgv,
            Panel pnlSinDatos, bool sinDatos)
        {
            dgv.Visible = !sinDatos;
            pnlSinDatos.Visible = sinDatos;
        }

        /// <summary>
        /// Sums every row of the summary table, so the totals match whatever the year/month filter
        /// returned. Example: Ingresos 1500 and 200, Gastos 1800, gives 1,700.00 and 1,800.00, a
        /// balance of -100.00, shown in the alert colour. The N2 separators follow the current
        /// culture.
        /// </summary>
        private void AplicarTotalesResumen(System.Data.DataTable tabla)
        {
            decimal totalIngresos = 0;
            decimal totalGastos = 0;

            foreach (System.Data.DataRow fila in tabla.Rows)
            {
                totalIngresos += Convert.ToDecimal(fila["Ingresos"]);
                totalGastos += Convert.ToDecimal(fila["Gastos"]);
            }

            decimal balance = totalIngresos - totalGastos;

            lblTotalIngresos.Text = $"{T("Inf_TotalIngresos")}: {totalIngresos:N2} €";
            lblTotalGastos.Text = $"{T("Inf_TotalGastos")}: {totalGastos:N2} €";
            lblBalance.Text = $"{T("Inf_Balance")}: {balance:N2} €";
            lblBalance.ForeColor = balance >= 0
                ? ColorVerdePrincipal : ColorRojoAlerta;
        }

        /// <summary>
        /// Rows with a negative deviation are marked red. A non-negative deviation below 20% of the
        /// budget is marked orange: with Presupuestado 500 the limit is 100, so 80 is orange and
        /// 150 keeps the default colour.
        /// </summary>
        private void ColorearDesviacion()
        {
            foreach (DataGridViewRow fila in dgvPresupuestos.Rows)
            {
                var celda = fila.Cells["Desviacion"];
                // Cells with no value are left uncoloured.
                if (celda?.Value is null) continue;

                decimal desviacion = Convert.ToDecimal(celda.Value);

                if (desviacion < 0)
                    fila.DefaultCellStyle.ForeColor = ColorRojoAlerta;
                else if (desviacion < Convert.ToDecimal(fila.Cells["Presupuestado"].Value) * 0.2m)
                    fila.DefaultCellStyle.ForeColor = ColorNaranjaAviso;
            }
        }

        private void cmbAmbito_SelectedIndexChanged(object? sender, EventArgs e)
        {
            // While the constructor or another handler refills the combos, this handler ignores
            // the change that the DataSource binding fires.
            if (_inicializando) return;
            if (cmbAmbito.SelectedItem is Ambito ambito)
            {
                _ambitoActual = ambito;
                // Refilling the years clears and reselects cmbAnio, which fires its handler; the
                // flag stops that from loading the report with a half-built year list. The report
                // is then refreshed once with the new scope.
                _inicializando = true;
                CargarAnios();
                _inicializando = false;
                ActualizarInforme();
            }
        }

        private void cmbAnio_SelectedIndexChanged(object? sender, EventArgs e)
            => ActualizarInforme();

        private void cmbMes_SelectedIndexChanged(object? sender, EventArgs e)
            => ActualizarInforme();

        private void tabControl_SelectedIndexChanged(object? sender, EventArgs e)
        {
            // The selected index is stored before the refresh so ActualizarInforme loads the newly
            // shown tab.
            _tabActual = tabControl.SelectedIndex;
            ActualizarInforme();
        }

        /// <summary>
        /// Reads the same filters as ActualizarInforme and queries the service again, so the CSV
        /// holds the raw table: it includes columns hidden in the grid and keeps the service's
        /// column names, not the translated headers.
        /// </summary>
        private void btnExportar_Click(object? sender, EventArgs e)
        {
            if (_ambitoActual is null) return;

            int anio = cmbAnio.SelectedItem is int a ? a : DateTime.Today.Year;
            int mes = cmbMes.SelectedItem is MesItem m ? m.Numero : 0;

            System.Data.DataTable tabla;
            string tipo;

            switch (_tabActual)
            {
                case 0:
                    tabla = InformesService.ObtenerResumen(_ambitoActual.IdAmbito, anio, mes);
                    tipo = "Resumen";
                    break;
                case 1:
                    tabla = InformesService.ObtenerPorCategoria(_ambitoActual.IdAmbito, anio, mes);
                    tipo = "Categorias";
                    break;
                case 2:
                    tabla = InformesService.ObtenerPorCuenta(_ambitoActual.IdAmbito, anio, mes);
                    tipo = "Cuentas";
                    break;
                case 3:
                    tabla = InformesService.ObtenerPresupuestos(_ambitoActual.IdAmbito, anio, mes);
                    tipo = "Presupuestos";
                    break;
                // The default branch covers tab 4, so every index yields a table and a type name.
                default:
                    tabla = InformesService.ObtenerDeudasYGarantias(_ambitoActual.IdAmbito);
                    tipo = "DeudasGarantias";
                    break;
            }

            // An empty or null path is treated as a failed export.
            var ruta = InformesService.ExportarCsv(tabla, tipo);

            if (!string.IsNullOrEmpty(ruta))
            {
                MostrarExito($"{T("Inf_ExportarExito")}: {ruta}", "Operación completada");
                // Abrir el explorador en la carpeta; si no se puede (no hay Explorer), se anota en el log
                try
                {
                    // Opens Explorer with the new file selected. A failure here is only logged as
                    // a warning, and the export is still reported as successful.
                    System.Diagnostics.Process.Start("explorer.exe",
                        "/select,\"" + ruta + "\"");
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "No se pudo abrir la carpeta del informe {Ruta}", ruta);
                }
            }
            else
            {
                MostrarError(T("Inf_ExportarError"), "Error");
            }
        }
    }
}
