/*
 * Drives a dashboard that shows one month at a time, with an optional full-year table, for the
 * ambit and user held by the main window model. CargarAsync runs on construction and after each
 * month step. It reads every data section on a background thread and posts each result back to the
 * UI thread, so a section that fails keeps its previous values. CargarAnioAsync fills the header
 * and row collections for AnioVista, which moves independently of Anio and Mes. The navigation
 * commands pass the shown month, or a section key, to the main window model.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Avalonia.ViewModels;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels;

public partial class DashboardViewModel : ViewModelBase
{
    /// <summary>
    /// _main provides the current ambit and user for every load and handles all navigation out of
    /// the dashboard.
    /// </summary>
    private readonly MainWindowViewModel _main;    [ObservableProperty] private string _saludo = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TextoMes))]
    private int _anio;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TextoMes))]
    private int _mes;
    /// <summary>
    /// Re-raised whenever Anio or Mes changes. Mes must stay within 1–12 or the DateTime
    /// constructor throws, and the month step commands keep it in that range.
    /// </summary>
    public string TextoMes => new DateTime(Anio, Mes, 1).ToString("MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture);
    [ObservableProperty] private string _ingresosMes = string.Empty;
    [ObservableProperty] private string _gastosMes   = string.Empty;
    [ObservableProperty] private string _balanceMes  = string.Empty;
    [ObservableProperty] private bool   _balancePositivo = true;
    [ObservableProperty] private string _presupuestoMes = string.Empty;
    [ObservableProperty] private decimal _porcentajeEjecucion;
    [ObservableProperty] private bool _hayPresupuesto;
    [ObservableProperty] private string _saldoTotal = string.Empty;
    [ObservableProperty] private int    _numeroCuentas;    public ObservableCollection<CuentaBalanceItem> CuentasDetalle { get; } = new();

    [ObservableProperty] private int    _pendientesCantidad;
    [ObservableProperty] private string _pendientesImporte = string.Empty;
    [ObservableProperty] private int    _alertasPendientes;
    [ObservableProperty] private int    _periodicosPendientes;
    [ObservableProperty] private int    _deudasActivas;
    [ObservableProperty] private int    _metasActivas;
    [ObservableProperty] private bool   _cargando;

    [ObservableProperty] private bool   _enModoAnio;
    [ObservableProperty] private int    _anioVista;
    [ObservableProperty] private bool   _cargandoAnio;
    [ObservableProperty] private string _totalIngresosAnio = string.Empty;
    [ObservableProperty] private string _totalGastosAnio = string.Empty;
    [ObservableProperty] private string _totalBalanceAnio = string.Empty;
    [ObservableProperty] private bool   _balanceAnioPositivo = true;

    public ObservableCollection<MesHeaderItem>      CabecerasMeses    { get; } = new();
    public ObservableCollection<FilaConceptoAnualItem> FilasResumenAnual { get; } = new();

    public DashboardViewModel(MainWindowViewModel main)
    {
        _main  = main;
        Anio   = DateTime.Today.Year;
        Mes    = DateTime.Today.Month;
        // The year view starts on the same year as the month view, but afterwards only
        // AnioAnteriorAnual and AnioSiguienteAnual move it.
        AnioVista = DateTime.Today.Year;
        ActualizarSaludo();
        // The load is started but not awaited, because a constructor cannot await, so the
        // properties fill in after the view model already exists.
        _ = CargarAsync();
    }

    [RelayCommand]
    private async Task MesAnterior()
    {
        // Wraps across the year boundary: month 1 of year N becomes month 12 of year N-1, and the
        // whole month view is then reloaded.
        if (Mes == 1) { Mes = 12; Anio--; }
        else Mes--;
        await CargarAsync();
    }

    [RelayCommand]
    private async Task MesSiguiente()
    {
        // The mirror case: month 12 of year N becomes month 1 of year N+1.
        if (Mes == 12) { Mes = 1; Anio++; }
        else Mes++;
        await CargarAsync();
    }

    [RelayCommand] private void ModoMes()
    {
        EnModoAnio = false;
    }

    [RelayCommand]
    private async Task ModoAnio()
    {
        EnModoAnio = true;

        // The table is loaded only the first time the year view opens. Later toggles reuse it, and
        // only the year step commands reload it.
        if (FilasResumenAnual.Count == 0)
            await CargarAnioAsync();
    }

    [RelayCommand] private async Task AnioAnteriorAnual()
    {
        AnioVista--;
        await CargarAnioAsync();
    }

    [RelayCommand] private async Task AnioSiguienteAnual()
    {
        AnioVista++;
        await CargarAnioAsync();
    }

    [RelayCommand]
    private void IrAIngresos()
    {
        // Passes the dashboard's current Anio and Mes so the movements list opens on the same
        // month. These commands differ only in the filter codes they send.
        _main.NavegarAMovimientos(tipoFiltro: 2, anio: Anio, mes: Mes);
    }

    [RelayCommand]
    private void IrAGastos()
    {
        _main.NavegarAMovimientos(tipoFiltro: 1, anio: Anio, mes: Mes);
    }

    [RelayCommand]
    private void IrAMovimientos()
    {
        _main.NavegarAMovimientos(tipoFiltro: 0, anio: Anio, mes: Mes);
    }

    [RelayCommand]
    private void IrAPendientes()
    {
        // Also sends an estadoFiltro code on top of the unfiltered type.
        _main.NavegarAMovimientos(tipoFiltro: 0, anio: Anio, mes: Mes, estadoFiltro: 2);
    }

    /// <summary>
    /// Section names go as literal keys to NavegarASeccion.
    /// </summary>
    [RelayCommand] private void IrACuentas()     => _main.NavegarASeccion("Cuentas");
    [RelayCommand] private void IrAAlertas()     => _main.NavegarASeccion("Alertas");
    [RelayCommand] private void IrAPeriodicos()  => _main.NavegarASeccion("Periódicos");
    [RelayCommand] private void IrADeudas()      => _main.NavegarASeccion("Deudas");
    [RelayCommand] private void IrAMetas()       => _main.NavegarASeccion("Metas");

    private void ActualizarSaludo()
    {
        // Falls back to "Usuario" when there is no user or no name. The greeting is only computed
        // in the constructor, so it does not change as the hours pass.
        var nombre = _main.Usuario?.Nombre ?? "Usuario";
        var hora = DateTime.Now.Hour;
        // Hour buckets: 0–5 and 21–23 give "noches", 6–13 gives "días", 14–20 gives "tardes". For
        // example, 13h is still "días" and 14h becomes "tardes".
        Saludo = hora switch
        {
            < 6  => $"Buenas noches, {nombre}",
            < 14 => $"Buenos días, {nombre}",
            < 21 => $"Buenas tardes, {nombre}",
            _    => $"Buenas noches, {nombre}"
        };
    }

    private async Task CargarAsync()
    {
        Cargando = true;
        try
        {
            // Returning here still runs the finally block, so Cargando is reset.
            if (_main.Ambito is null)
                return;

            var idAmbito = _main.Ambito.IdAmbito;
            // Anio and Mes are copied before the background work starts, so a month change made
            // during the load does not change the parameters this run uses.
            var anio     = Anio;
            var mes      = Mes;

            await Task.Run(() =>
            {
                try
                {
                    var (ing, gas, bal) = MovimientoService.ResumenMes(idAmbito, anio, mes);
                    // Bound properties are set through UIThread.Post because this code runs on a
                    // thread-pool thread.
                    global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        IngresosMes = $"+{ing:N2} €";
                        GastosMes   = $"-{gas:N2} €";
                        // Only non-negative balances get an explicit "+". A negative value already
                        // carries the minus sign from N2.
                        BalanceMes  = $"{(bal >= 0 ? "+" : "")}{bal:N2} €";
                        BalancePositivo = bal >= 0;
                    });
                }
                catch { /* no rompe el dashboard entero, deja el valor por defecto */ }

                try
                {
                    var presupuestos = PresupuestoService.ObtenerConGasto(idAmbito, anio, mes);
                    if (presupuestos.Count > 0)
                    {
                        var totalPres  = presupuestos.Sum(p => p.Importe);
                        var totalGasto = presupuestos.Sum(p => p.ImporteGastado);
                        // Execution is capped at 100 and is 0 when the budgets total 0, which
                        // avoids dividing by zero. Example: 600 spent of 500 gives 120, which is
                        // shown as 100.
                        var pct = totalPres > 0 ? Math.Min(100, totalGasto / totalPres * 100) : 0;
                        global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        {
                            PresupuestoMes    = $"{totalGasto:N2} € / {totalPres:N2} €";
                            PorcentajeEjecucion = pct;
                            HayPresupuesto    = true;
                        });
                    }
                    else
                    {
                        // Hides the budget panel for a month without budgets. PresupuestoMes keeps
                        // its last text.
                        global::Avalonia.Threading.Dispatcher.UIThread.Post(() => HayPresupuesto = false);
                    }
                }
                catch { /* idem */ }

                try
                {
                    var cuentas = CuentaService.ObtenerTodas(idAmbito);

                    var items = new System.Collections.Generic.List<CuentaBalanceItem>();
                    // The total adds current balances, which do not depend on the month, while
                    // each account's pending amount is computed for the chosen anio and mes.
                    decimal total = 0;
                    foreach (var c in cuentas)
                    {
                        var saldoActual = CuentaService.CalcularSaldoActual(c.IdCuenta);
                        var pendienteCta = CuentaService.CalcularPendiente(c.IdCuenta, anio, mes);
                        total += saldoActual;
                        items.Add(new CuentaBalanceItem(c.NombreCorto, saldoActual, pendienteCta));
                    }

                    // The list is built off the UI thread and swapped into the bound collection in
                    // a single posted action, so the view never sees a half-filled list.
                    global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        SaldoTotal     = $"{total:N2} €";
                        NumeroCuentas  = cuentas.Count;

                        CuentasDetalle.Clear();
                        foreach (var it in items)
                            CuentasDetalle.Add(it);
                    });
                }
                catch { /* idem */ }

                try
                {
                    var (cant, imp) = MovimientoService.ResumenPendientesMes(idAmbito, anio, mes);
                    global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        PendientesCantidad = cant;
                        PendientesImporte  = $"{imp:N2} €";
                    });
                }
                catch { /* idem */ }

                try
                {
                    // Alerts are fetched by user id rather than by ambit.
                    var alertas = AlertaService.ObtenerPendientes(_main.Usuario.IdUsuario);
                    global::Avalonia.Threading.Dispatcher.UIThread.Post(() => AlertasPendientes = alertas.Count);
                }
                catch { /* idem */ }

                try
                {
                    var periodicos = PeriodicoService.ObtenerTodos(idAmbito);
                    // This and the next two counts are the sizes of the lists as returned, with no
                    // further filtering here.
                    global::Avalonia.Threading.Dispatcher.UIThread.Post(() => PeriodicosPendientes = periodicos.Count);
                }
                catch { /* idem */ }

                try
                {
                    var deudas = DeudaService.ObtenerTodas(idAmbito);
                    global::Avalonia.Threading.Dispatcher.UIThread.Post(() => DeudasActivas = deudas.Count);
                }
                catch { /* idem */ }

                try
                {
                    var metas = MetaService.ObtenerTodas(idAmbito);
                    global::Avalonia.Threading.Dispatcher.UIThread.Post(() => MetasActivas = metas.Count);
                }
                catch { /* idem */ }
            });
        }
        finally
        {
            Cargando = false;
        }
    }

    private async Task CargarAnioAsync()
    {
        // This check comes before CargandoAnio is set, so a missing ambit never shows the loading
        // state.
        if (_main.Ambito is null)
            return;

        CargandoAnio = true;
        try
        {
            var idAmbito = _main.Ambito.IdAmbito;
            var anio     = AnioVista;

            // Carga la tabla en segundo plano para no bloquear la UI
            var tabla = await Task.Run(() => ResumenAnualService.ObtenerTablaAnual(idAmbito, anio));

            // The clears happen after the await. If ObtenerTablaAnual throws, the old rows stay,
            // and with no catch the exception reaches the command once finally has run.
            CabecerasMeses.Clear();
            FilasResumenAnual.Clear();

            // --- Cabeceras de meses ---
            for (var i = 0; i < 12; i++)
            {
                var fecha  = new DateTime(anio, i + 1, 1);
                var nombre = fecha.ToString("MMM", System.Globalization.CultureInfo.CurrentCulture);
                // Assumes tabla.Meses has at least 12 entries, with index 0 for January.
                CabecerasMeses.Add(new MesHeaderItem(nombre, tabla.Meses[i].EsProyectado));
            }

            // --- Filas de conceptos ---
            foreach (var fila in tabla.Filas)
            {
                var esIngreso = fila.Tipo == (int)TipoMovimiento.Ingreso;
                // Every cell in a concept row is paired with that row's income flag, which the
                // item uses per cell.
                var celdas = fila.ImportesPorMes
                                 .Select(importe => (importe, esIngreso));
                FilasResumenAnual.Add(new FilaConceptoAnualItem(
                    fila.Nombre, false, celdas, fila.Total, esIngreso));
            }

            // --- Fila totales ---
            var ingMeses = tabla.Meses.Select(m => m.Ingresos).ToArray();
            var gasMeses = tabla.Meses.Select(m => m.Gastos).ToArray();
            var balMeses = tabla.Meses.Select(m => m.Balance).ToArray();

            var totalIng = ingMeses.Sum();
            var totalGas = gasMeses.Sum();
            // The yearly balance is income minus expenses rather than a sum of the Balance column.
            // Example: 1000 income and 1200 expenses give -200, shown as "-200.00 €".
            var totalBal = totalIng - totalGas;

            FilasResumenAnual.Add(new FilaConceptoAnualItem(
                IdiomaHelper.T("Inf_Ingresos"), true,
                ingMeses.Select(v => (v, true)),
                totalIng, true, $"+{totalIng:N2} €"));

            FilasResumenAnual.Add(new FilaConceptoAnualItem(
                IdiomaHelper.T("Inf_Gastos"), true,
                gasMeses.Select(v => (v, false)),
                totalGas, false, $"-{totalGas:N2} €"));

            FilasResumenAnual.Add(new FilaConceptoAnualItem(
                IdiomaHelper.T("Inf_Balance"), true,
                balMeses.Select(v => (v, v >= 0)),
                totalBal, totalBal >= 0,
                $"{(totalBal >= 0 ? "+" : "")}{totalBal:N2} €"));

            // The summary strings repeat the totals rows' formatting for the header display.
            TotalIngresosAnio = $"+{totalIng:N2} €";
            TotalGastosAnio   = $"-{totalGas:N2} €";
            TotalBalanceAnio  = $"{(totalBal >= 0 ? "+" : "")}{totalBal:N2} €";
            BalanceAnioPositivo = totalBal >= 0;
        }
        finally
        {
            CargandoAnio = false;
        }
    }
}
