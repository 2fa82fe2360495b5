/*
 * Lists the accounts of the current scope, filtered by account type, with a net-worth total, and
 * opens dialogs to create, edit or close accounts. All loaded accounts are kept in one private
 * collection. The filtered list and the totals are recomputed from it on each read, so they must
 * be re-notified whenever the data or the filter changes. Every dialog's close callback clears
 * Dialog and reloads the accounts, and account deactivation also reloads on success.
 */
namespace HomeManager.Avalonia.ViewModels;

using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Services;

/// <summary>Listado de cuentas del usuario con filtro por tipo y alta/edición/baja.</summary>
public partial class CuentasViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;
    /// <summary>
    /// Master list filled by CargarCuentasAsync. The view only binds to CuentasFiltradas, which is
    /// derived from this list.
    /// </summary>
    private readonly ObservableCollection<Cuenta> _todas = new();

    [ObservableProperty]
    private FiltroItem? _tipoSeleccionado;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HaySeleccion))]
    [NotifyPropertyChangedFor(nameof(EsTarjetaCreditoSeleccionada))]
    private Cuenta? _cuentaSeleccionada;

    [ObservableProperty]
    private ViewModelBase? _dialog;

    [ObservableProperty]
    private bool _cargando;

    [ObservableProperty]
    private string _mensajeError = string.Empty;

    public ObservableCollection<Cuenta> CuentasFiltradas
    {
        get
        {
            var tipo = TipoSeleccionado;
            // Id 0 is the "all" item and returns every account. Ids 1 to 7 are compared with
            // Cuenta.Tipo.
            if (tipo != null && tipo.Id > 0)
                return new ObservableCollection<Cuenta>(
                    _todas.Where(c => c.Tipo == TipoSeleccionado!.Id));
            return new ObservableCollection<Cuenta>(_todas);
        }
    }

    public ObservableCollection<FiltroItem> TiposFiltro { get; } = new();

    /// <summary>
    /// Changing the filter only re-raises the derived properties; it does not reload the data.
    /// </summary>
    partial void OnTipoSeleccionadoChanged(FiltroItem? value) => RefrescarResumen();

    public bool HaySeleccion => CuentaSeleccionada != null;

    public bool EsTarjetaCreditoSeleccionada => CuentaSeleccionada?.EsTarjetaCredito == true;

    public decimal PatrimonioNeto => CuentasFiltradas.Sum(c => c.SaldoActual);

    /// <summary>
    /// N2 already prints the minus sign, so only non-negative values get a plus. For example, 0
    /// gives "+0.00 €" and -50 gives "-50.00 €" in a culture that uses a dot as the decimal
    /// separator.
    /// </summary>
    public string TextoPatrimonio =>
        PatrimonioNeto >= 0 ? $"+{PatrimonioNeto:N2} €" : $"{PatrimonioNeto:N2} €";

    public CuentasViewModel(MainWindowViewModel main)
    {
        _main = main;
        // Setting TipoSeleccionado here triggers RefrescarResumen before any data exists. The load
        // then runs without being awaited.
        CargarFiltros();
        _ = CargarCuentasAsync();
    }

    private void CargarFiltros()
    {
        TiposFiltro.Add(new FiltroItem(0, IdiomaHelper.T("App_Todos")));
        TiposFiltro.Add(new FiltroItem(1, IdiomaHelper.T("Cue_TipoCorriente")));
        TiposFiltro.Add(new FiltroItem(2, IdiomaHelper.T("Cue_TipoAhorro")));
        TiposFiltro.Add(new FiltroItem(3, IdiomaHelper.T("Cue_TipoDebito")));
        TiposFiltro.Add(new FiltroItem(4, IdiomaHelper.T("Cue_TipoCredito")));
        TiposFiltro.Add(new FiltroItem(5, IdiomaHelper.T("Cue_TipoEfectivo")));
        TiposFiltro.Add(new FiltroItem(6, IdiomaHelper.T("Cue_TipoCripto")));
        TiposFiltro.Add(new FiltroItem(7, IdiomaHelper.T("Cue_TipoOtra")));
        TipoSeleccionado = TiposFiltro[0];
    }

    private async Task CargarCuentasAsync()
    {
        // With no scope, the method returns before clearing the list or touching the busy flag.
        if (_main.Ambito == null) return;

        MensajeError = string.Empty;
        Cargando = true;
        try
        {
            // The id is copied into a local so the background query does not read _main.
            int idAmbito = _main.Ambito.IdAmbito;
            var lista = await Task.Run(() => CuentaService.ObtenerTodasConSaldo(idAmbito));

            // The list is rebuilt in place, then RefrescarResumen makes the view re-read the
            // filtered list and the totals.
            _todas.Clear();
            foreach (var c in lista) _todas.Add(c);

            RefrescarResumen();
        }
        catch (Exception ex)
        {
            MensajeError = ex.Message;
        }
        finally
        {
            Cargando = false;
        }
    }

    private void RefrescarResumen()
    {
        OnPropertyChanged(nameof(CuentasFiltradas));
        OnPropertyChanged(nameof(PatrimonioNeto));
        OnPropertyChanged(nameof(TextoPatrimonio));
    }

    [RelayCommand]
    private void NuevaCuenta()
    {
        // Passing null as the account opens the dialog for a new account.
        Dialog = new EditarCuentaViewModel(_main, null, () =>
        {
            Dialog = null;
            _ = CargarCuentasAsync();
        });
    }

    [RelayCommand]
    private void Editar()
    {
        if (CuentaSeleccionada == null) return;
        Dialog = new EditarCuentaViewModel(_main, CuentaSeleccionada, () =>
        {
            Dialog = null;
            _ = CargarCuentasAsync();
        });
    }

    [RelayCommand]
    private async Task Desactivar()
    {
        // The ids are captured before the background call. On success, the reload also clears any
        // earlier error, provided a scope is set.
        if (CuentaSeleccionada == null || _main.Usuario == null) return;
        int idCuenta  = CuentaSeleccionada.IdCuenta;
        int idTenant  = _main.Usuario.IdTenant;
        int idUsuario = _main.Usuario.IdUsuario;

        var r = await Task.Run(() => CuentaService.Desactivar(idCuenta, idTenant, idUsuario));
        if (r.Exitoso)
            await CargarCuentasAsync();
        else
            MensajeError = r.Mensaje;
    }

    /// <summary>Abre el diálogo de liquidación del ciclo de la tarjeta de crédito seleccionada.</summary>
    [RelayCommand]
    private void AbrirCierreCredito()
    {
        // The dialog is only opened when a credit-card account is selected.
        if (CuentaSeleccionada == null || !CuentaSeleccionada.EsTarjetaCredito) return;
        Dialog = new CierreCreditoViewModel(_main, CuentaSeleccionada, () =>
        {
            Dialog = null;
            _ = CargarCuentasAsync();
        });
    }
}
