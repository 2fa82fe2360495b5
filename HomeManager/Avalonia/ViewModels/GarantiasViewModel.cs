/*
 * Lists the warranties of the main view model's current scope and lets the user create, edit or
 * deactivate the selected one. Loading runs the service call on a background task, refills the
 * observable collection, and reports progress and failure through Cargando and MensajeError.
 * Create and edit open an editor through the Dialog property, and its close callback clears Dialog
 * and reloads the list.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels;

public partial class GarantiasViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HaySeleccion))]
    private Garantia? _garantiaSeleccionada;
    public bool HaySeleccion => GarantiaSeleccionada != null;
    [ObservableProperty] private ViewModelBase? _dialog;
    [ObservableProperty] private bool _cargando;
    [ObservableProperty] private string _mensajeError = string.Empty;

    public ObservableCollection<Garantia> Garantias { get; } = new();

    public GarantiasViewModel(MainWindowViewModel main)
    {
        _main = main;
        // The load starts without being awaited, and errors raised inside its try block show up in
        // MensajeError.
        _ = CargarAsync();
    }

    private async Task CargarAsync()
    {
        // With no scope selected, nothing loads and the list keeps its previous items.
        if (_main.Ambito == null) return;
        MensajeError = string.Empty;
        Cargando = true;
        try
        {
            // The id is read before the background call, so the lambda captures a plain int.
            int idAmbito = _main.Ambito.IdAmbito;
            var lista = await Task.Run(() => GarantiaService.ObtenerTodas(idAmbito));
            // The collection is cleared only after the service returns, so a failed load leaves
            // the old items on screen.
            Garantias.Clear();
            foreach (var g in lista) Garantias.Add(g);
        }
        catch (Exception ex) { MensajeError = ex.Message; }
        finally { Cargando = false; }
    }

    [RelayCommand] private void Nueva()
    {
        Dialog = new EditarGarantiaViewModel(_main, null, () => { Dialog = null; _ = CargarAsync(); });
    }

    [RelayCommand] private void Editar()
    {
        if (GarantiaSeleccionada == null) return;
        Dialog = new EditarGarantiaViewModel(_main, GarantiaSeleccionada,
            () => { Dialog = null; _ = CargarAsync(); });
    }

    [RelayCommand] private async Task Desactivar()
    {
        if (GarantiaSeleccionada == null) return;
        var r = await Task.Run(() => GarantiaService.Desactivar(GarantiaSeleccionada.IdGarantia));
        // On failure the list is not reloaded and the service's message is shown.
        if (r.Exitoso) await CargarAsync(); else MensajeError = r.Mensaje;
    }
}
