/*
 * Shows the billing cycles of a credit account, one at a time. On construction it makes sure the
 * current cycle exists and loads every cycle on a background thread. It then loads the selected
 * cycle's spent amount, available credit, charge account name and movements. Navigation moves an
 * index over the cycle list. Going past the oldest loaded cycle asks the service to create the one
 * before it. Closing the cycle and postponing a selected movement run the service off the UI
 * thread and then either invoke the close callback or reload the cycle. Cargando and Procesando
 * gate every navigation and action flag.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Services;


namespace HomeManager.Avalonia.ViewModels;

public partial class CierreCreditoViewModel : ViewModelBase
{
    /// <summary>
    /// Used only to read the current user's id when closing a cycle.
    /// </summary>
    private readonly MainWindowViewModel _main;
    private readonly Cuenta               _cuenta;
    /// <summary>
    /// Invoked after a successful close and on cancel, so the owner can dismiss this view.
    /// </summary>
    private readonly Action               _onCerrado;

    // ── Cierres y navegación ──────────────────────────────────
    private List<CierreCredito> _cierres     = new();
    private int                 _indiceCierre = 0;  // 0 = más reciente

    /// <summary>
    /// Null while no cycles are loaded, which makes CicloEstaAbierto false and disables both
    /// closing and postponing.
    /// </summary>
    private CierreCredito? CierreActual
        => _cierres.Count > 0 ? _cierres[_indiceCierre] : null;

    // ── Propiedades observables ───────────────────────────────
    [ObservableProperty] private string _titulo              = string.Empty;
    [ObservableProperty] private string _periodo             = string.Empty;
    [ObservableProperty] private string _gastado             = string.Empty;
    [ObservableProperty] private string _disponible          = string.Empty;
    [ObservableProperty] private bool   _disponiblePositivo  = true;
    [ObservableProperty] private string _cuentaCargo         = string.Empty;
    [ObservableProperty] private string _infoCargo           = string.Empty;

    public ObservableCollection<MovimientoCreditoItem> Movimientos { get; } = new();

    /// <summary>
    /// Selecting or clearing a movement re-evaluates PuedePosponer, which needs a selection.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuedePosponer))]
    private MovimientoCreditoItem? _movimientoSeleccionado;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuedeCerrar))]
    [NotifyPropertyChangedFor(nameof(PuedePosponer))]
    [NotifyPropertyChangedFor(nameof(TextoBotonCerrar))]
    private bool _hayGastos;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuedeCerrar))]
    [NotifyPropertyChangedFor(nameof(PuedePosponer))]
    [NotifyPropertyChangedFor(nameof(PuedeIrAnterior))]
    [NotifyPropertyChangedFor(nameof(PuedeIrSiguiente))]
    private bool _procesando;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuedeCerrar))]
    [NotifyPropertyChangedFor(nameof(PuedePosponer))]
    [NotifyPropertyChangedFor(nameof(PuedeIrAnterior))]
    [NotifyPropertyChangedFor(nameof(PuedeIrSiguiente))]
    [NotifyPropertyChangedFor(nameof(CicloEstaAbierto))]
    [NotifyPropertyChangedFor(nameof(TextoBotonCerrar))]
    private bool _cargando;

    [ObservableProperty] private string _mensajeError = string.Empty;
    [ObservableProperty] private string _mensajeExito = string.Empty;

    public bool   PuedeCerrar           => CicloEstaAbierto && !Procesando && !Cargando;
    public bool   PuedePosponer         => CicloEstaAbierto && !Procesando && !Cargando && MovimientoSeleccionado != null;
    public string TextoBotonCerrar      => HayGastos
        ? IdiomaHelper.T("Cre_CerrarYGenerar")
        : IdiomaHelper.T("Cre_CerrarSinCargo");
    public bool PuedeIrAnterior         => !Cargando && !Procesando;
    /// <summary>
    /// Index 0 is the newest cycle, so there is nothing later to move to. PuedeIrAnterior has no
    /// upper bound because older cycles can be generated.
    /// </summary>
    public bool PuedeIrSiguiente        => !Cargando && !Procesando && _indiceCierre > 0;

    public bool CicloEstaAbierto => CierreActual?.EstaAbierto ?? false;

    // ── Constructor ───────────────────────────────────────────
    public CierreCreditoViewModel(MainWindowViewModel main, Cuenta cuenta, Action onCerrado)
    {
        _main      = main;
        _cuenta    = cuenta;
        _onCerrado = onCerrado;
        Titulo     = IdiomaHelper.T("Cre_Titulo") + " — " + cuenta.NombreCorto;
        // Constructors cannot await, so the load runs unobserved. Its own catch blocks surface
        // failures through MensajeError.
        _ = CargarTodosLosCierresAsync();
    }

    // ── Carga inicial ─────────────────────────────────────────
    private async Task CargarTodosLosCierresAsync()
    {
        Cargando     = true;
        MensajeError = string.Empty;
        try
        {
            // Both calls run in one background task, so the current cycle is created before the
            // list is fetched and is therefore included in it.
            _cierres = await Task.Run(() =>
            {
                CreditoService.ObtenerOCrearCierreActual(_cuenta);
                return CreditoService.ObtenerTodosLosCierres(_cuenta.IdCuenta);
            });

            // _indiceCierre is a plain field, so the flags that depend on it must be notified by
            // hand.
            _indiceCierre = 0;
            OnPropertyChanged(nameof(PuedeIrAnterior));
            OnPropertyChanged(nameof(PuedeIrSiguiente));
            await CargarCicloAsync();
        }
        catch (Exception ex)
        {
            MensajeError = ex.Message;
            // The failure skips CargarCicloAsync and its finally block, so the loading flag is
            // cleared here.
            Cargando     = false;
        }
    }

    // ── Carga del ciclo actual ────────────────────────────────
    private async Task CargarCicloAsync()
    {
        if (CierreActual is null) return;

        Cargando        = true;
        MensajeError    = string.Empty;
        MensajeExito    = string.Empty;
        // Clears the selection so Posponer cannot act on a movement from the previously shown
        // cycle.
        MovimientoSeleccionado = null;

        try
        {
            // The cycle is captured once so the background work and the labels below all describe
            // the same cycle, even if the index changes meanwhile.
            var cierre = CierreActual;

            var (importe, disponible, nombreCuentaCargo, movs) = await Task.Run(() =>
            {
                decimal importe = CreditoService.CalcularImporteCierre(_cuenta.IdCuenta, cierre.FechaCierre);
                // Available credit is computed for the account as a whole, not for the shown
                // cycle.
                decimal libre   = CreditoService.CalcularCreditoDisponible(_cuenta);

                string nombreCargo;
                // Falls back to the "own account" label when there is no linked account or the
                // linked id no longer resolves.
                if (_cuenta.IdCuentaVinculada.HasValue)
                {
                    var c = CuentaService.ObtenerPorId(_cuenta.IdCuentaVinculada.Value);
                    nombreCargo = c?.NombreCorto ?? IdiomaHelper.T("Cre_CuentaPropia");
                }
                else
                    nombreCargo = IdiomaHelper.T("Cre_CuentaPropia");

                var movs = MovimientoService.ObtenerPorCiclo(
                    _cuenta.IdCuenta, cierre.FechaCierre);

                return (importe, libre, nombreCargo, movs);
            });

            // N2 gives two decimals in the current culture. For example, 1234.5 with currency EUR
            // reads as 1,234.50 EUR under an English culture.
            Periodo           = $"{cierre.FechaInicio:dd/MM/yyyy} → {cierre.FechaCierre:dd/MM/yyyy}";
            Gastado           = $"{importe:N2} {_cuenta.Moneda}";
            Disponible        = $"{disponible:N2} {_cuenta.Moneda}";
            DisponiblePositivo = disponible >= 0;
            CuentaCargo       = nombreCuentaCargo;
            // Only a strictly positive amount counts as spending. Zero switches the close button
            // to its no-charge text.
            HayGastos         = importe > 0;

            if (!cierre.EstaAbierto)
            {
                // For a closed cycle with a generated charge, the stored ImporteTotal is shown
                // rather than the recalculated amount.
                InfoCargo = cierre.EstaGenerado
                    ? string.Format(IdiomaHelper.T("Cre_CicloCargoInfo"),
                        $"{cierre.ImporteTotal:N2}", _cuenta.Moneda)
                    : IdiomaHelper.T("Cre_CicloCerrado");
            }
            else
            {
                if (!HayGastos)
                    InfoCargo = IdiomaHelper.T("Cre_SinGastos");
                else
                {
                    string info = string.Format(IdiomaHelper.T("Cre_InfoCargo"), nombreCuentaCargo);
                    if (cierre.FechaPago.HasValue)
                        info += $"  |  {IdiomaHelper.T("Cre_FechaPago")}: {cierre.FechaPago.Value:dd/MM/yyyy}";
                    InfoCargo = info;
                }
            }

            // The collection is rebuilt after the background task returns, so it is modified back
            // on the calling context.
            Movimientos.Clear();
            foreach (var m in movs)
                Movimientos.Add(new MovimientoCreditoItem(m, _cuenta.Moneda));

            // CierreActual changes without a property setter, so the flags derived from it are
            // raised explicitly.
            OnPropertyChanged(nameof(CicloEstaAbierto));
            OnPropertyChanged(nameof(PuedeCerrar));
            OnPropertyChanged(nameof(PuedePosponer));
            OnPropertyChanged(nameof(PuedeIrAnterior));
            OnPropertyChanged(nameof(PuedeIrSiguiente));
            OnPropertyChanged(nameof(TextoBotonCerrar));
        }
        catch (Exception ex)
        {
            MensajeError = ex.Message;
        }
        finally
        {
            // Runs on success and on failure, so the view never stays stuck in the loading state.
            Cargando = false;
        }
    }

    // ── Navegación entre ciclos ───────────────────────────────
    [RelayCommand]
    private async Task CicloAnterior()
    {
        if (!PuedeIrAnterior) return;

        // With three cycles loaded, indices 0 to 2 are in memory. From index 1 this step moves to
        // 2. From index 2 the else branch creates an older cycle.
        if (_indiceCierre < _cierres.Count - 1)
        {
            _indiceCierre++;
        }
        else
        {
            // Necesita generar el cierre anterior
            Cargando = true;
            try
            {
                var actual = CierreActual;
                if (actual is null)
                {
                    // No cycle is available to anchor the previous one, so the loading state is
                    // cleared and nothing changes.
                    Cargando = false;
                    return;
                }

                var nuevo = await Task.Run(() =>
                    CreditoService.ObtenerOCrearCierreAnterior(_cuenta, actual.FechaInicio));

                _cierres.Add(nuevo);
                // The new cycle becomes the oldest entry, and the view jumps to it.
                _indiceCierre = _cierres.Count - 1;
            }
            catch (Exception ex)
            {
                MensajeError = ex.Message;
                Cargando     = false;
                // Returns before reloading, so the last successfully shown cycle stays on screen.
                return;
            }
        }

        OnPropertyChanged(nameof(PuedeIrAnterior));
        OnPropertyChanged(nameof(PuedeIrSiguiente));
        await CargarCicloAsync();
    }

    [RelayCommand]
    private async Task CicloSiguiente()
    {
        if (!PuedeIrSiguiente) return;
        // Decrementing moves toward newer cycles; the guard above keeps the index from going below
        // 0.
        _indiceCierre--;
        OnPropertyChanged(nameof(PuedeIrAnterior));
        OnPropertyChanged(nameof(PuedeIrSiguiente));
        await CargarCicloAsync();
    }

    // ── Comandos ──────────────────────────────────────────────

    [RelayCommand]
    private async Task CerrarCiclo()
    {
        if (CierreActual is null) return;
        Procesando   = true;
        MensajeError = string.Empty;

        try
        {
            // Values are copied to locals before the background call, so it does not read
            // view-model state.
            int idCierre  = CierreActual.IdCierre;
            // Falls back to 0 when no user is set.
            int idUsuario = _main.Usuario?.IdUsuario ?? 0;
            var cuenta    = _cuenta;

            var resultado = await Task.Run(() =>
                CreditoService.CerrarCicloYGenerarCargo(
                    idCierre, cuenta, 0, idUsuario, false));

            // A result that is not successful is reported without invoking the callback, leaving
            // the view open.
            if (!resultado.Exitoso)
            {
                MensajeError = resultado.Mensaje;
                return;
            }

            MensajeExito = resultado.Mensaje;
            // Gives the success message time to be seen before the owner dismisses the view.
            await Task.Delay(1200);
            _onCerrado();
        }
        catch (Exception ex)
        {
            MensajeError = ex.Message;
        }
        finally
        {
            Procesando = false;
        }
    }

    [RelayCommand]
    private async Task Posponer()
    {
        // Both a cycle and a selected movement are required, matching PuedePosponer.
        if (CierreActual is null || MovimientoSeleccionado is null) return;
        Procesando   = true;
        MensajeError = string.Empty;

        try
        {
            int      idMovimiento = MovimientoSeleccionado.IdMovimiento;
            DateTime fechaCierre  = CierreActual.FechaCierre;

            var resultado = await Task.Run(() =>
                CreditoService.PosponerMovimiento(idMovimiento, fechaCierre));

            if (!resultado.Exitoso)
            {
                MensajeError = resultado.Mensaje;
                return;
            }

            MensajeExito = resultado.Mensaje;
            // The success message is shown briefly and cleared, then the cycle is reloaded so the
            // list reflects the service's change.
            await Task.Delay(800);
            MensajeExito = string.Empty;
            await CargarCicloAsync();
        }
        catch (Exception ex)
        {
            MensajeError = ex.Message;
        }
        finally
        {
            // Procesando stays true through the reload above, so actions remain disabled until it
            // ends.
            Procesando = false;
        }
    }

    [RelayCommand]
    private void Cancelar() => _onCerrado();
}
