using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace HomeManager.Avalonia.ViewModels;

public partial class AnadirAportacionViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;
    private readonly HomeManager.Models.Meta _meta;
    private readonly Action _onCerrado;

    // ── Encabezado ──────────────────────────────────────────────
    public string Titulo => Helpers.IdiomaHelper.T("Meta_AnadirAportacion");
    public string NombreMeta => _meta.Nombre;
    public string ObjetivoFormateado => $"{_meta.ImporteActual:N2} € / {_meta.ImporteObjetivo:N2} €";

    // ── Estado ──────────────────────────────────────────────────
    [ObservableProperty] private string _importe = "0,00";
    [ObservableProperty] private bool   _guardando = false;
    [ObservableProperty] private string _mensajeError = string.Empty;

    public AnadirAportacionViewModel(MainWindowViewModel main, HomeManager.Models.Meta meta, Action onCerrado)
    {
        _main = main;
        _meta = meta;
        _onCerrado = onCerrado;
    }

    // ── Comandos ─────────────────────────────────────────────────
    [RelayCommand]
    private async Task Guardar()
    {
        MensajeError = string.Empty;

        // The comma is swapped for a point and parsed invariant first, so "12,50" gives 12.50;
        // with NumberStyles.Number a text like "1.234,56" fails here and falls to the current
        // culture below, as does a whole amount grouped with the culture's dots, like "1.000".
        if (EsEnteroAgrupadoConPunto(Importe) || !decimal.TryParse(
                Importe.Replace(',', '.'),
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture,
                out var importe) || importe <= 0)
        {
            // Intentar con la cultura actual por si el usuario introduce la coma decimal
            if (!decimal.TryParse(Importe,
                    System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.CurrentCulture,
                    out importe) || importe <= 0)
            {
                MensajeError = Helpers.IdiomaHelper.T("Meta_ErrorImporte");
                return;
            }
        }

        Guardando = true;
        try
        {
            // The service call runs off the UI thread; the window stays open with the error shown
            // when the result is not successful.
            var resultado = await Task.Run(() =>
                HomeManager.Services.MetaService.AnadirAportacion(_meta.IdMeta, importe));

            if (resultado.Exitoso)
                _onCerrado();
            else
                MensajeError = resultado.Mensaje;
        }
        finally
        {
            // Guardando is cleared in finally so an exception from the service never leaves the
            // view stuck in the saving state.
            Guardando = false;
        }
    }

    [RelayCommand]
    private void Cancelar() => _onCerrado();
}
