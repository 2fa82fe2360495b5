/*
 * Lists the movements of one month for the current scope, filters them in memory and shows income,
 * expense and balance totals for what is visible. The constructor picks the year and month, builds
 * the filter lists and starts a load; loading fetches the month through MovimientoService on a
 * worker thread, refills _todos and calls RefrescarResumen. Changing any of the four filters also
 * calls RefrescarResumen, which only raises change notifications, so the bindings read the
 * computed properties again. Month navigation, Duplicar, Confirmar and Anular reload after they
 * finish, and dialogs placed in Dialog clear themselves and reload when closed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Linq;
using HomeManager.Services;
using HomeManager.Models;
using HomeManager.Helpers;

namespace HomeManager.Avalonia.ViewModels;

public partial class MovimientosViewModel : ViewModelBase
{
    /// <summary>
    /// Supplies the current scope (Ambito) and user (Usuario) that loading, filters and duplication
    /// read.
    /// </summary>
    private readonly MainWindowViewModel _main;

    // ── Colecciones de filtros ──────────────────────────────────────────────
    public ObservableCollection<FiltroItem> Cuentas { get; } = new();
    public ObservableCollection<FiltroItem> Origenes { get; } = new();
    public ObservableCollection<FiltroItem> Tipos { get; } = new();
    public ObservableCollection<FiltroItem> Estados { get; } = new();

    // ── Filtros seleccionados ───────────────────────────────────────────────
    [ObservableProperty][NotifyPropertyChangedFor(nameof(TextoMes))]
    private int _anio;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(TextoMes))]
    private int _mes;

    [ObservableProperty] private FiltroItem _cuentaSeleccionada;
    [ObservableProperty] private FiltroItem _origenSeleccionado;
    [ObservableProperty] private FiltroItem _tipoSeleccionado;
    [ObservableProperty] private FiltroItem _estadoSeleccionado;

    /// <summary>
    /// Filtering is computed when read, so a new selection only needs notifications, not a reload
    /// from the service.
    /// </summary>
    partial void OnCuentaSeleccionadaChanged(FiltroItem value) => RefrescarResumen();
    partial void OnOrigenSeleccionadoChanged(FiltroItem value) => RefrescarResumen();
    partial void OnTipoSeleccionadoChanged(FiltroItem value) => RefrescarResumen();
    partial void OnEstadoSeleccionadoChanged(FiltroItem value) => RefrescarResumen();

    // ── Datos ───────────────────────────────────────────────────────────────
    private readonly ObservableCollection<Movimiento> _todos = new();

    /// <summary>
    /// Every change notifies the three derived flags that bindings use to enable the selection
    /// actions.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HaySeleccion))]
    [NotifyPropertyChangedFor(nameof(PuedeConfirmar))]
    [NotifyPropertyChangedFor(nameof(PuedeAnular))]
    private Movimiento? _movimientoSeleccionado;

    // ── Estado UI ────────────────────────────────────────────────────────────
    [ObservableProperty] private ViewModelBase? _dialog;
    [ObservableProperty] private bool _cargando;
    [ObservableProperty] private string _mensajeError = string.Empty;

    /// <summary>
    /// A zero argument means "use the default": year and month fall back to today, and filter ids
    /// of zero select the "all" entry.
    /// </summary>
    public MovimientosViewModel(MainWindowViewModel main, int tipoFiltroInicial = 0, int anioInicial = 0, int mesInicial = 0, int estadoFiltroInicial = 0)
    {
        _main = main;
        // The backing fields are set directly, so no change notifications fire while the object is
        // still being built.
        _anio = anioInicial > 0 ? anioInicial : DateTime.Today.Year;
        _mes = mesInicial > 0 ? mesInicial : DateTime.Today.Month;

        CargarFiltros(tipoFiltroInicial, estadoFiltroInicial);
        // Started without awaiting; errors inside the load are caught there and shown through
        // MensajeError.
        _ = CargarMovimientosAsync();
    }

    private void CargarFiltros(int tipoFiltroInicial = 0, int estadoFiltroInicial = 0)
    {
        // Without a scope every list stays empty and every selection stays null; the filter getter
        // treats a null selection as "no filter".
        if (_main.Ambito == null) return;

        Tipos.Clear();
        Tipos.Add(new FiltroItem(0, IdiomaHelper.T("App_Todos")));
        Tipos.Add(new FiltroItem(1, IdiomaHelper.T("Mov_TipoGasto")));
        Tipos.Add(new FiltroItem(2, IdiomaHelper.T("Mov_TipoIngreso")));
        // An id outside 0–2 matches nothing and falls back to the "all" entry, so passing 5
        // behaves like 0.
        TipoSeleccionado = Tipos.FirstOrDefault(t => t.Id == tipoFiltroInicial) ?? Tipos[0];

        Cuentas.Clear();
        Cuentas.Add(new FiltroItem(0, IdiomaHelper.T("Mov_FiltroTodas")));
        foreach (var cuenta in CuentaService.ObtenerTodas(_main.Ambito.IdAmbito))
        {
            Cuentas.Add(new FiltroItem(cuenta.IdCuenta, cuenta.Nombre));
        }

        Origenes.Clear();
        Origenes.Add(new FiltroItem(0, IdiomaHelper.T("Mov_FiltroOrigenTodos")));
        Origenes.Add(new FiltroItem(1, IdiomaHelper.T("Mov_FiltroOrigenManuales")));
        Origenes.Add(new FiltroItem(2, IdiomaHelper.T("Mov_FiltroOrigenPeriodicos")));

        Estados.Clear();
        Estados.Add(new FiltroItem(0, IdiomaHelper.T("App_Todos")));
        Estados.Add(new FiltroItem(1, IdiomaHelper.T("Mov_EstadoPrevisto")));
        Estados.Add(new FiltroItem(2, IdiomaHelper.T("Mov_EstadoPendiente")));
        Estados.Add(new FiltroItem(3, IdiomaHelper.T("Mov_EstadoConfirmado")));
        
        // These assignments run the change hooks, so RefrescarResumen fires here too, while _todos
        // may still be empty.
        CuentaSeleccionada = Cuentas[0];
        OrigenSeleccionado = Origenes[0];
        EstadoSeleccionado = Estados.FirstOrDefault(e => e.Id == estadoFiltroInicial) ?? Estados[0];
    }

    /// <summary>
    /// Anio and Mes are copied into locals before Task.Run, so the query uses the month that was
    /// current when the load started.
    /// </summary>
    private async Task CargarMovimientosAsync()
    {
        if (_main.Ambito == null) return;

        MensajeError = string.Empty;
        Cargando = true;
        try
        {
            var idAmbito = _main.Ambito.IdAmbito;
            var anio = Anio;
            var mes = Mes;
            var lista = await Task.Run(() => MovimientoService.ObtenerPorMes(idAmbito, anio, mes));

            // The old contents are cleared only after the new list arrives, so on failure the
            // previous month's rows stay visible.
            _todos.Clear();
            foreach (var m in lista) _todos.Add(m);

            RefrescarResumen();
        }
        catch (Exception ex)
        {
            MensajeError = ex.Message ?? "";
        }
        finally
        {
            // Runs on success and on error, so the busy flag never stays set after an exception.
            Cargando = false;
        }
    }

    /// <summary>
    /// All five properties are recomputed from _todos on each read; raising their names is enough
    /// to refresh the view.
    /// </summary>
    private void RefrescarResumen()
    {
        OnPropertyChanged(nameof(MovimientosFiltrados));
        OnPropertyChanged(nameof(TotalIngresos));
        OnPropertyChanged(nameof(TotalGastos));
        OnPropertyChanged(nameof(Balance));
        OnPropertyChanged(nameof(TextoBalance));
    }

    // ── Propiedades calculadas ──────────────────────────────────────────────
    public string TextoMes => new DateTime(Anio, Mes, 1)
        .ToString("MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture)
        .ToUpperInvariant();

    /// <summary>
    /// Each filter narrows the sequence and an id of zero skips that filter. For example, Tipo 1
    /// with Cuenta 7 keeps only expenses of account 7. Estado ids 1–3 are compared directly with
    /// Movimiento.Estado.
    /// </summary>
    public ObservableCollection<Movimiento> MovimientosFiltrados
    {
        get
        {
            var lista = _todos.AsEnumerable();

            // Filtro por tipo
            if (TipoSeleccionado?.Id == 1)
                lista = lista.Where(m => m.EsGasto);
            else if (TipoSeleccionado?.Id == 2)
                lista = lista.Where(m => m.EsIngreso);

            // Filtro por cuenta
            if (CuentaSeleccionada is { Id: > 0 })
                lista = lista.Where(m => m.IdCuenta == CuentaSeleccionada.Id);

            // Filtro por origen
            if      (OrigenSeleccionado?.Id == 1) lista = lista.Where(m => m.IdMovimientoPeriodico == null);
            else if (OrigenSeleccionado?.Id == 2) lista = lista.Where(m => m.IdMovimientoPeriodico != null);

            // Filtro por estado
            if (EstadoSeleccionado is { Id: > 0 })
                lista = lista.Where(m => m.Estado == EstadoSeleccionado!.Id);

            // A new collection is built on each read, so changes made to it are never kept between
            // reads.
            return new ObservableCollection<Movimiento>(lista);
        }
    }

    public bool HaySeleccion => MovimientoSeleccionado != null;
    /// <summary>
    /// False when nothing is selected; otherwise true only for a movement that is neither confirmed
    /// nor cancelled.
    /// </summary>
    public bool PuedeConfirmar => MovimientoSeleccionado is { EstaConfirmado: false, EstaAnulado: false };
    public bool PuedeAnular   => MovimientoSeleccionado is { EstaAnulado: false };

    /// <summary>
    /// Cancelled and system movements are left out of the sums even when the current filters show
    /// them.
    /// </summary>
    public decimal TotalIngresos => MovimientosFiltrados
        .Where(m => m.EsIngreso && !m.EstaAnulado && !m.EsSistema)
        .Sum(m => m.Importe);

    public decimal TotalGastos => MovimientosFiltrados
        .Where(m => m.EsGasto && !m.EstaAnulado && !m.EsSistema)
        .Sum(m => m.Importe);

    public decimal Balance      => TotalIngresos - TotalGastos;
    /// <summary>
    /// Zero or positive values get a leading plus. For example, 12.5 gives "+12.50 €" and −3 gives
    /// "-3.00 €", with separators from the current culture.
    /// </summary>
    public string  TextoBalance => Balance >= 0 ? $"+{Balance:N2} €" : $"{Balance:N2} €";

    // ── Navegación ──────────────────────────────────────────────────────────
    [RelayCommand]
    private async Task MesAnterior()
    {
        // January wraps to December of the previous year; the reload then fetches that month.
        if (Mes == 1) { Mes = 12; Anio--; }
        else Mes--;
        await CargarMovimientosAsync();
    }

    /// <summary>
    /// December wraps to January of the next year before reloading.
    /// </summary>
    [RelayCommand]
    private async Task MesSiguiente()
    {
        if (Mes == 12) { Mes = 1; Anio++; }
        else Mes++;
        await CargarMovimientosAsync();
    }

    // ── CRUD: Nuevo / Editar / Traspaso ─────────────────────────────────────
    [RelayCommand]
    private void Nuevo()
    {
        // A null movement opens the editor for a new entry; the callback closes the dialog and
        // reloads the month.
        Dialog = new EditarMovimientoViewModel(_main, null, () =>
        {
            Dialog = null;
            _ = CargarMovimientosAsync();
        });
    }

    [RelayCommand]
    private void Editar()
    {
        if (MovimientoSeleccionado is null) return;
        // Passes the selected movement to the same editor, and the same close-and-reload callback
        // runs when it finishes.
        Dialog = new EditarMovimientoViewModel(_main, MovimientoSeleccionado, () =>
        {
            Dialog = null;
            _ = CargarMovimientosAsync();
        });
    }

    [RelayCommand]
    private void Traspaso()
    {
        Dialog = new TraspasoViewModel(_main, () =>
        {
            Dialog = null;
            _ = CargarMovimientosAsync();
        });
    }

    [RelayCommand]
    private async Task Duplicar()
    {
        if (MovimientoSeleccionado is null) return;

        // The copy keeps the amount, account, category, text and goal, is recorded for the current
        // user if one exists, and gets Estado 2, today's planned date, Periodicidad 0 and
        // EsPlantilla false.
        var original = MovimientoSeleccionado;
        var copia = new Movimiento
        {
            IdTenant          = original.IdTenant,
            IdAmbito          = original.IdAmbito,
            IdCuenta          = original.IdCuenta,
            IdCategoria       = original.IdCategoria,
            IdUsuario         = _main.Usuario?.IdUsuario ?? original.IdUsuario,
            Tipo              = original.Tipo,
            Importe           = original.Importe,
            Descripcion       = original.Descripcion,
            Notas             = original.Notas,
            MetodoPago        = original.MetodoPago,
            Estado            = 2,
            FechaPrevista     = DateTime.Today,
            Periodicidad      = 0,
            EsPlantilla       = false,
            IdMeta            = original.IdMeta,
        };

        // On failure only the service message is shown; the list is not reloaded.
        var result = await Task.Run(() => MovimientoService.Crear(copia));
        if (result.Exitoso)
            await CargarMovimientosAsync();
        else
            MensajeError = result.Mensaje;
    }

    [RelayCommand]
    private async Task Confirmar()
    {
        if (MovimientoSeleccionado is null) return;
        // The lambda reads MovimientoSeleccionado when it runs on the worker thread, unlike
        // Duplicar, which copies it into a local first.
        var result = await Task.Run(() =>
            MovimientoService.Confirmar(MovimientoSeleccionado.IdMovimiento));
        if (result.Exitoso)
            await CargarMovimientosAsync();
        else
            MensajeError = result.Mensaje;
    }

    [RelayCommand]
    private async Task Anular()
    {
        if (MovimientoSeleccionado is null) return;
        // A successful cancellation reloads the month, so the totals drop the now-cancelled
        // movement.
        var result = await Task.Run(() =>
            MovimientoService.Anular(MovimientoSeleccionado.IdMovimiento));
        if (result.Exitoso)
            await CargarMovimientosAsync();
        else
            MensajeError = result.Mensaje;
    }
}
