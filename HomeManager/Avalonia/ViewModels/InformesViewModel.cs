/*
 * Builds the report tabs (summary, categories, accounts, budgets, debts) for the current scope,
 * year and month. Filter lists are filled first. Any change of tab, year or month starts a refresh
 * that queries InformesService on a background thread for the active tab only. The result is
 * posted back to the UI thread, where it is stored as that tab's cached DataTable and copied into
 * that tab's observable rows. A generation counter drops results from refreshes that a newer one
 * has overtaken. Export writes the cached table for the active tab, or a fresh query, to CSV and
 * reports the path or an error.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels
{
    // ================================================================
    //  INFORMES VIEW MODEL
    // ================================================================
    public partial class InformesViewModel : ViewModelBase
    {
        /// <summary>
        /// Source of the scope id. It is read again on every refresh and export, and a null Ambito
        /// gives id 0.
        /// </summary>
        private readonly MainWindowViewModel _main;

        // ----------------------------------------------------------------
        //  FILTROS
        // ----------------------------------------------------------------
        public ObservableCollection<int>     Anios  { get; } = new();
        public ObservableCollection<MesInforme> Meses { get; } = new();

        /// <summary>
        /// A change notifies PonerFiltroAnioMes and, through OnTabActivoChanged, starts a refresh
        /// for the new tab.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(PonerFiltroAnioMes))]
        private int _tabActivo;                // 0=Resumen,1=Categorías,2=Cuentas,3=Presupuestos,4=Deudas
        /// <summary>
        /// The year/month filters apply only to tabs 0–3; the debts query on tab 4 takes only the
        /// scope id.
        /// </summary>
        public bool PonerFiltroAnioMes => TabActivo < 4;

        /// <summary>
        /// Setting this, including from CargarFiltros, starts a refresh through
        /// OnAnioSeleccionadoChanged.
        /// </summary>
        [ObservableProperty] private int? _anioSeleccionado;
        /// <summary>
        /// Setting this starts a refresh through OnMesSeleccionadoChanged. Numero 0 is the "all
        /// months" entry.
        /// </summary>
        [ObservableProperty] private MesInforme? _mesSeleccionado;

        // ----------------------------------------------------------------
        //  DATOS
        // ----------------------------------------------------------------
        private DataTable? _tablaResumen, _tablaCategorias, _tablaCuentas, _tablaPresupuestos, _tablaDeudas;
        /// <summary>
        /// Each refresh increments this and captures the new value, and each posted callback
        /// returns early if the counter has moved on. Example: refresh 3 is still querying when the
        /// user switches tab, so refresh 4 starts; callback 3 sees 3 != 4 and leaves the rows
        /// untouched.
        /// </summary>
        private int _generacion;

        // Colecciones observables para cada pestaña
        public ObservableCollection<ResumenRow>     FilasResumen     { get; } = new();
        public ObservableCollection<CategoriaRow>   FilasCategorias  { get; } = new();
        public ObservableCollection<CuentaRow>      FilasCuentas     { get; } = new();
        public ObservableCollection<PresupuestoRow> FilasPresupuestos{ get; } = new();
        public ObservableCollection<DeudaRow>       FilasDeudas      { get; } = new();

        // ----------------------------------------------------------------
        //  ESTADO
        // ----------------------------------------------------------------
        [ObservableProperty] private bool _cargando;
        [ObservableProperty] private string _mensajeError = string.Empty;
        [ObservableProperty] private string _mensajeExito = string.Empty;

        // Totales (para pestaña Resumen)
        [ObservableProperty] private string _totalIngresos  = string.Empty;
        [ObservableProperty] private string _totalGastos    = string.Empty;
        [ObservableProperty] private string _balance        = string.Empty;
        [ObservableProperty] private bool   _balancePositivo = true;

        /// <summary>
        /// CargarFiltros sets the year and month, and each of those already fires a refresh, so
        /// this explicit call is a third one. None of them is awaited; the generation check keeps
        /// only the last result.
        /// </summary>
        public InformesViewModel(MainWindowViewModel main)
        {
            _main = main;
            CargarFiltros();
            ActualizarInforme();
        }

        // ----------------------------------------------------------------
        //  INICIALIZACIÓN DE FILTROS
        // ----------------------------------------------------------------
        private void CargarFiltros()
        {
            // Años
            Anios.Clear();
            // Falls back to the current year when the service returns no years, so Anios always
            // has at least one entry.
            var años = InformesService.ObtenerAniosDisponibles(_main.Ambito?.IdAmbito ?? 0);
            if (años.Count == 0) años.Add(DateTime.Today.Year);
            foreach (var a in años) Anios.Add(a);
            // Prefers the current year if it is available; otherwise takes the first year in the
            // order the service returned.
            AnioSeleccionado = Anios.Contains(DateTime.Today.Year)
                ? DateTime.Today.Year
                : Anios.FirstOrDefault();

            // Meses
            Meses.Clear();
            // The "all" entry sits at index 0 with number 0, so Meses[n] holds month n.
            Meses.Add(new MesInforme(0, IdiomaHelper.T("Inf_Todos")));
            Meses.Add(new MesInforme(1,  IdiomaHelper.T("Mes_Enero")));     Meses.Add(new MesInforme(2,  IdiomaHelper.T("Mes_Febrero")));
            Meses.Add(new MesInforme(3,  IdiomaHelper.T("Mes_Marzo")));     Meses.Add(new MesInforme(4,  IdiomaHelper.T("Mes_Abril")));
            Meses.Add(new MesInforme(5,  IdiomaHelper.T("Mes_Mayo")));      Meses.Add(new MesInforme(6,  IdiomaHelper.T("Mes_Junio")));
            Meses.Add(new MesInforme(7,  IdiomaHelper.T("Mes_Julio")));     Meses.Add(new MesInforme(8,  IdiomaHelper.T("Mes_Agosto")));
            Meses.Add(new MesInforme(9,  IdiomaHelper.T("Mes_Septiembre"))); Meses.Add(new MesInforme(10, IdiomaHelper.T("Mes_Octubre")));
            Meses.Add(new MesInforme(11, IdiomaHelper.T("Mes_Noviembre"))); Meses.Add(new MesInforme(12, IdiomaHelper.T("Mes_Diciembre")));
            // Relies on that index layout: in March, DateTime.Today.Month is 3, so Meses[3] is
            // selected.
            MesSeleccionado = Meses[DateTime.Today.Month];
        }

        // ----------------------------------------------------------------
        //  ACTUALIZAR INFORME
        // ----------------------------------------------------------------
        [RelayCommand]
        private async Task ActualizarInforme()
        {
            MensajeError = string.Empty;
            MensajeExito = string.Empty;
            Cargando     = true;
            // Taken after the messages are cleared and before any await, so a later call always
            // gets a higher number than this one.
            int generacion = ++_generacion;

            // The filters are captured on the calling thread before the work moves to the
            // background.
            int    idAmbito = _main.Ambito?.IdAmbito    ?? 0;
            int    anio     = AnioSeleccionado           ?? DateTime.Today.Year;
            int    mes      = MesSeleccionado?.Numero    ?? 0;

            try
            {
                // Toda la consulta a BD va en hilo de fondo
                await Task.Run(() =>
                {
                    // TabActivo is read when the background task runs, not when the command was
                    // invoked.
                    switch (TabActivo)
                    {
                        case 0: // RESUMEN MENSUAL
                            var res = InformesService.ObtenerResumen(idAmbito, anio, mes);
                            // Rows are built on the UI thread because the collections are bound to
                            // the view. Post only queues the callback, so the await below can
                            // finish, and Cargando can turn false, before the rows are filled.
                            // Exceptions raised while converting rows happen inside the callback,
                            // outside this method's try.
                            global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                            {
                                // A superseded refresh leaves both the cache and the rows as they
                                // are.
                                if (generacion != _generacion) return;
                                _tablaResumen = res;
                                FilasResumen.Clear();
                                if (res != null)
                                {
                                    foreach (DataRow r in res.Rows)
                                        FilasResumen.Add(new ResumenRow(
                                            Convert.ToInt32(r["Mes"]),
                                            Convert.ToDecimal(r["Ingresos"]),
                                            Convert.ToDecimal(r["Gastos"]),
                                            Convert.ToDecimal(r["Balance"])));
                                    // Totals are recomputed only when a table came back; on null,
                                    // the previous total strings stay on screen.
                                    CalcularTotalesResumen(res);
                                }
                            });
                            break;

                        case 1: // POR CATEGORÍA
                            var cat = InformesService.ObtenerPorCategoria(idAmbito, anio, mes);
                            global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                            {
                                if (generacion != _generacion) return;
                                _tablaCategorias = cat;
                                FilasCategorias.Clear();
                                if (cat != null)
                                    foreach (DataRow r in cat.Rows)
                                        FilasCategorias.Add(new CategoriaRow(
                                            r["Categoria"]?.ToString() ?? string.Empty,
                                            Convert.ToDecimal(r["Gastos"]),
                                            Convert.ToDecimal(r["Ingresos"]),
                                            Convert.ToInt32(r["NumMovimientos"])));
                            });
                            break;

                        case 2: // POR CUENTA
                            var cue = InformesService.ObtenerPorCuenta(idAmbito, anio, mes);
                            global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                            {
                                if (generacion != _generacion) return;
                                _tablaCuentas = cue;
                                FilasCuentas.Clear();
                                if (cue != null)
                                    foreach (DataRow r in cue.Rows)
                                        FilasCuentas.Add(new CuentaRow(
                                            r["Cuenta"]?.ToString() ?? string.Empty,
                                            Convert.ToDecimal(r["SaldoActual"]),
                                            Convert.ToDecimal(r["Ingresos"]),
                                            Convert.ToDecimal(r["Gastos"]),
                                            Convert.ToInt32(r["NumMovimientos"])));
                            });
                            break;

                        case 3: // PRESUPUESTO vs GASTO
                            var pre = InformesService.ObtenerPresupuestos(idAmbito, anio, mes);
                            global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                            {
                                if (generacion != _generacion) return;
                                _tablaPresupuestos = pre;
                                FilasPresupuestos.Clear();
                                if (pre != null)
                                    foreach (DataRow r in pre.Rows)
                                        FilasPresupuestos.Add(new PresupuestoRow(
                                            r["Categoria"]?.ToString() ?? string.Empty,
                                            Convert.ToDecimal(r["Presupuestado"]),
                                            Convert.ToDecimal(r["Ejecutado"]),
                                            Convert.ToDecimal(r["Desviacion"])));
                            });
                            break;

                        case 4: // DEUDAS Y GARANTÍAS
                            // Debts and guarantees are queried by scope alone; year and month are
                            // not passed.
                            var deu = InformesService.ObtenerDeudasYGarantias(idAmbito);
                            global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                            {
                                if (generacion != _generacion) return;
                                _tablaDeudas = deu;
                                FilasDeudas.Clear();
                                if (deu != null)
                                    foreach (DataRow r in deu.Rows)
                                        FilasDeudas.Add(new DeudaRow(
                                            r["Tipo"]?.ToString() ?? string.Empty,
                                            r["Nombre"]?.ToString() ?? string.Empty,
                                            Convert.ToDecimal(r["ImporteTotal"]),
                                            Convert.ToDecimal(r["Pendiente"]),
                                            r["Vencimiento"]?.ToString() ?? string.Empty,
                                            r["Estado"]?.ToString() ?? string.Empty));
                            });
                            break;
                    }
                });
            }
            catch (Exception ex)
            {
                // Catches errors thrown by the service query in the background task, which the
                // await rethrows here.
                MensajeError = ex.Message;
            }
            finally
            {
                // Runs once the background query returns, not once the posted callback has filled
                // the rows.
                Cargando = false;
            }
        }

        // ----------------------------------------------------------------
        //  EXPORTAR CSV
        // ----------------------------------------------------------------
        [RelayCommand]
        private async Task ExportarCsv()
        {
            MensajeError = string.Empty;
            MensajeExito = string.Empty;

            // Uses the same filter fallbacks as ActualizarInforme.
            int idAmbito = _main.Ambito?.IdAmbito ?? 0;
            int anio     = AnioSeleccionado ?? DateTime.Today.Year;
            int mes      = MesSeleccionado?.Numero ?? 0;

            try
            {
                // Each cache holds the last table loaded for its tab, under whatever filters were
                // active at that time. A new query is made only when the cache is still null, and
                // that query runs synchronously on the calling thread.
                DataTable? tabla;
                string nombre;

                switch (TabActivo)
                {
                    case 0: tabla = _tablaResumen     ?? InformesService.ObtenerResumen(idAmbito, anio, mes);         nombre = "Resumen";       break;
                    case 1: tabla = _tablaCategorias  ?? InformesService.ObtenerPorCategoria(idAmbito, anio, mes);    nombre = "Categorias";    break;
                    case 2: tabla = _tablaCuentas     ?? InformesService.ObtenerPorCuenta(idAmbito, anio, mes);       nombre = "Cuentas";       break;
                    case 3: tabla = _tablaPresupuestos?? InformesService.ObtenerPresupuestos(idAmbito, anio, mes);    nombre = "Presupuestos";  break;
                    // The default branch covers tab 4 and any other value of TabActivo.
                    default:tabla = _tablaDeudas      ?? InformesService.ObtenerDeudasYGarantias(idAmbito);           nombre = "DeudasGarantias"; break;
                }

                // Only the file writing runs in the background. A null or empty returned path is
                // treated as a failed export.
                var ruta = await Task.Run(() => InformesService.ExportarCsv(tabla, nombre));

                if (!string.IsNullOrEmpty(ruta))
                    MensajeExito = IdiomaHelper.T("Inf_ExportarExito") + ": " + ruta;
                else
                    MensajeError = IdiomaHelper.T("Inf_ExportarError");
            }
            catch (Exception ex)
            {
                MensajeError = ex.Message;
            }
        }

        // ----------------------------------------------------------------
        //  HELPERS
        // ----------------------------------------------------------------
        private void CalcularTotalesResumen(DataTable tabla)
        {
            // Sums the monthly rows and skips a column if the table does not have it. Example:
            // Ingresos 1000 and 500 with Gastos 1800 gives a balance of -300, so BalancePositivo
            // becomes false.
            decimal ingresos = 0, gastos = 0;
            foreach (DataRow r in tabla.Rows)
            {
                if (r.Table.Columns.Contains("Ingresos")) ingresos += Convert.ToDecimal(r["Ingresos"]);
                if (r.Table.Columns.Contains("Gastos"))   gastos   += Convert.ToDecimal(r["Gastos"]);
            }
            var bal = ingresos - gastos;
            // The N2 format uses the current culture's separators, with the euro sign appended as
            // a fixed suffix.
            TotalIngresos   = $"{IdiomaHelper.T("Inf_TotalIngresos")}: {ingresos:N2} €";
            TotalGastos     = $"{IdiomaHelper.T("Inf_TotalGastos")}: {gastos:N2} €";
            Balance         = $"{IdiomaHelper.T("Inf_Balance")}: {bal:N2} €";
            BalancePositivo = bal >= 0;
        }

        /// <summary>
        /// The returned Task is discarded, so the refresh runs fire-and-forget and its errors
        /// appear only through MensajeError.
        /// </summary>
        partial void OnTabActivoChanged(int value)
        {
            ActualizarInforme();
        }

        /// <summary>
        /// Runs on every change of year, including the one made while CargarFiltros fills the
        /// filters.
        /// </summary>
        partial void OnAnioSeleccionadoChanged(int? value)
        {
            ActualizarInforme();
        }

        /// <summary>
        /// Runs on every change of month, including the initial selection of the current month.
        /// </summary>
        partial void OnMesSeleccionadoChanged(MesInforme? value)
        {
            ActualizarInforme();
        }
    }
}
