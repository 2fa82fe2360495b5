/*
 * Builds a transfer between two accounts of the main window's current ambito. The constructor
 * fills Cuentas and preselects origin and destination. Guardar checks the selection, the amount
 * text and the category, then creates two Movimiento records with the same amount, category,
 * concept and date: a Tipo 1 on the origin and a Tipo 2 on the destination. Both go to
 * MovimientoService.CrearTransferencia on a background thread. Validation failures and service
 * errors land in MensajeError, while success and Cancelar both end by calling the onCerrado
 * callback.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels;

public partial class TraspasoViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;
    /// <summary>
    /// Called on a successful save and on Cancelar, never on a failed save, so the owner decides
    /// how the view closes.
    /// </summary>
    private readonly Action              _onCerrado;

    public string Titulo => IdiomaHelper.T("Mov_TraspasoTitulo");

    // Cuentas disponibles para el nuevo traspaso
    public ObservableCollection<FiltroItem> Cuentas { get; } = new();

    [ObservableProperty] private FiltroItem _cuentaOrigen;
    [ObservableProperty] private FiltroItem _cuentaDestino;
    /// <summary>
    /// The default "0,00" parses to zero and is rejected, so an amount must be typed.
    /// </summary>
    [ObservableProperty] private string     _importe     = "0,00";
    [ObservableProperty] private string     _descripcion = string.Empty;
    [ObservableProperty] private DateTime?  _fecha       = DateTime.Today;
    [ObservableProperty] private bool       _guardando;
    [ObservableProperty] private string     _mensajeError = string.Empty;

    public TraspasoViewModel(MainWindowViewModel main, Action onCerrado)
    {
        _main     = main;
        _onCerrado = onCerrado;
        CargarCuentas();
    }

    private void CargarCuentas()
    {
        // Without an ambito the list stays empty and both accounts null, so Guardar stops at the
        // minimum-accounts check before touching _main.Ambito.
        if (_main.Ambito is null) return;

        Cuentas.Clear();
        foreach (var c in CuentaService.ObtenerTodas(_main.Ambito.IdAmbito))
            Cuentas.Add(new FiltroItem(c.IdCuenta, c.NombreCorto));

        // Preseleccionar las dos primeras cuentas para agilizar
        if (Cuentas.Count >= 1) CuentaOrigen  = Cuentas[0];
        // With a single account the destination stays null and Guardar reports
        // Mov_TraspasoMinCuentas.
        if (Cuentas.Count >= 2) CuentaDestino = Cuentas[1];
    }

    [RelayCommand]
    private async Task Guardar()
    {
        MensajeError = string.Empty;

        if (CuentaOrigen is null || CuentaDestino is null)
        {
            MensajeError = IdiomaHelper.T("Mov_TraspasoMinCuentas");
            return;
        }

        // The same Id on both sides is rejected, whether or not the two FiltroItem instances are
        // the same object.
        if (CuentaOrigen.Id == CuentaDestino.Id)
        {
            MensajeError = IdiomaHelper.T("Mov_TraspasoMismaCuenta");
            return;
        }

        // Commas become dots before the invariant parse, so "12,50" reads as 12.50; a whole
        // amount grouped with the culture's dots, like "1.000", goes to the current culture. Zero
        // or negative amounts are rejected by both parses.
        if (EsEnteroAgrupadoConPunto(Importe) || !decimal.TryParse(Importe.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var importe) || importe <= 0)
        {
            // Fallback en cultura local
            if (!decimal.TryParse(Importe, NumberStyles.Number, CultureInfo.CurrentCulture, out importe) || importe <= 0)
            {
                // Reached when both parses fail or give zero or less, e.g. "abc", "-5" or the
                // default "0,00".
                MensajeError = IdiomaHelper.T("Mov_ErrorImporte");
                return;
            }
        }

        // Se busca una categoría de tipo 3 y, si no existe, una de tipo 1
        var categorias = CategoriaService.ObtenerTodas(_main.Ambito!.IdAmbito);
        // Find returns the first match in the order the service lists the categories.
        var catTransferencia = categorias.Find(c => c.Tipo == 3)
                            ?? categorias.Find(c => c.Tipo == 1);
        if (catTransferencia is null)
        {
            MensajeError = IdiomaHelper.T("Mov_TraspasoSinCategoria");
            return;
        }

        // A cleared date (null) falls back to today.
        var fecha = Fecha ?? DateTime.Today;
        var concepto = string.IsNullOrWhiteSpace(Descripcion) ? IdiomaHelper.T("Mov_TraspasoConcepto") : Descripcion.Trim();

        // Both movements share every field except IdCuenta and Tipo, so they always carry the same
        // amount, category, concept and date.
        var movSalida = new Movimiento
        {
            IdTenant    = _main.Usuario!.IdTenant,
            IdAmbito    = _main.Ambito!.IdAmbito,
            IdUsuario   = _main.Usuario!.IdUsuario,
            IdCuenta    = CuentaOrigen.Id,
            IdCategoria = catTransferencia.IdCategoria,
            Tipo        = 1, // Gasto en cuenta origen
            Importe     = importe,
            Descripcion = concepto,
            Estado      = 3,
            FechaPrevista = fecha,
            Periodicidad  = 0,
            EsPlantilla   = false
        };

        var movEntrada = new Movimiento
        {
            IdTenant    = _main.Usuario!.IdTenant,
            IdAmbito    = _main.Ambito!.IdAmbito,
            IdUsuario   = _main.Usuario!.IdUsuario,
            IdCuenta    = CuentaDestino.Id,
            IdCategoria = catTransferencia.IdCategoria,
            Tipo        = 2, // Ingreso en cuenta destino
            Importe     = importe,
            Descripcion = concepto,
            Estado      = 3,
            FechaPrevista = fecha,
            Periodicidad  = 0,
            EsPlantilla   = false
        };

        // Raised before the await and lowered in finally, so it resets even if CrearTransferencia
        // throws; such an exception still propagates to the command.
        Guardando = true;
        try
        {
            var resultado = await Task.Run(() => MovimientoService.CrearTransferencia(movSalida, movEntrada));
            if (resultado.Exitoso)
            {
                _onCerrado();
            }
            else
            {
                // On failure the view model stays open with the service's message, so the user can
                // correct the input and retry.
                MensajeError = resultado.Mensaje;
            }
        }
        finally
        {
            Guardando = false;
        }
    }

    [RelayCommand]
    private void Cancelar() => _onCerrado();
}
