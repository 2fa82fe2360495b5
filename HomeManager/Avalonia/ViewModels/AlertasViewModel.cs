/*
 * Loads the current user's alerts into a bindable list after first asking AlertaService to
 * generate alerts for the user's tenant and selected scope, and publishes the pending count to the
 * main view model. Service calls run on the thread pool, and the collection and properties are
 * updated after each await. Each command (mark one read, mark all read, deactivate) reloads the
 * whole list on success or shows the service's message on failure. IrACierre opens a credit-card
 * closing dialog whose close callback clears the dialog and reloads.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels;

public partial class AlertasViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;

    public ObservableCollection<Alerta> Alertas { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HaySeleccion))]
    private Alerta? _alertaSeleccionada;

    public bool HaySeleccion => AlertaSeleccionada is not null;

    [ObservableProperty] private ViewModelBase? _dialog;
    [ObservableProperty] private bool _cargando;
    [ObservableProperty] private string _mensajeError = string.Empty;

    public AlertasViewModel(MainWindowViewModel main)
    {
        _main = main;
        // The load task is discarded; errors inside its try block end up in MensajeError.
        _ = CargarAsync();
    }

    private async Task CargarAsync()
    {
        // Without both a user and a scope nothing loads and Cargando stays false.
        if (_main.Usuario is null || _main.Ambito is null) return;
        MensajeError = string.Empty;
        Cargando     = true;

        try
        {
            // Copying the ids to locals lets the background lambdas capture plain ints instead of
            // reading _main off the calling thread.
            int idUsuario = _main.Usuario.IdUsuario;
            int idTenant  = _main.Usuario.IdTenant;
            int idAmbito  = _main.Ambito.IdAmbito;

            // Generar alertas antes de cargar
            await Task.Run(() => AlertaService.GenerarTodasLasAlertas(idTenant, idUsuario, idAmbito));

            // pendientes is written inside the lambda; awaiting the task ensures that write is
            // done before it is read below.
            int pendientes = 0;
            var lista = await Task.Run(() =>
            {
                pendientes = AlertaService.ContarPendientes(idUsuario);
                return AlertaService.ObtenerTodas(idUsuario);
            });

            // Clearing and refilling keeps the same collection instance bound to the view.
            Alertas.Clear();
            foreach (var a in lista) Alertas.Add(a);

            _main.NumAlertasPendientes = pendientes;
        }
        catch (Exception ex) { MensajeError = ex.Message; }
        finally { Cargando = false; }
    }

    [RelayCommand]
    private async Task MarcarLeida()
    {
        if (AlertaSeleccionada is null) return;
        var res = await Task.Run(() => AlertaService.MarcarLeida(AlertaSeleccionada.IdAlerta));
        if (res.Exitoso) await CargarAsync();
        else MensajeError = res.Mensaje;
    }

    [RelayCommand]
    private async Task MarcarTodasLeidas()
    {
        if (_main.Usuario is null) return;
        var res = await Task.Run(() => AlertaService.MarcarTodasLeidas(_main.Usuario.IdUsuario));
        if (res.Exitoso) await CargarAsync();
        else MensajeError = res.Mensaje;
    }

    [RelayCommand]
    private async Task Desactivar()
    {
        if (AlertaSeleccionada is null) return;
        var res = await Task.Run(() => AlertaService.Desactivar(AlertaSeleccionada.IdAlerta));
        if (res.Exitoso) await CargarAsync();
        else MensajeError = res.Mensaje;
    }

    [RelayCommand]
    private void IrACierre(Alerta alerta)
    {
        // Alerts without a reference id do nothing, and so do references that fail to load or are
        // not credit-card accounts.
        if (!alerta.IdReferenciaFK.HasValue) return;
        Cuenta? cuenta = null;
        try { cuenta = CuentaService.ObtenerPorId(alerta.IdReferenciaFK.Value); }
        catch { }
        if (cuenta is null || !cuenta.EsTarjetaCredito) return;

        // Closing the dialog removes it and reloads the alerts so the list reflects the result.
        Dialog = new CierreCreditoViewModel(_main, cuenta, onCerrado: () =>
        {
            Dialog = null;
            _ = CargarAsync();
        });
    }
}
