/*
 * Shows the goals (Meta) of the main view model's current Ambito, filtered by a chosen FiltroItem,
 * and opens edit, new and contribution dialogs for them. CargarAsync fetches the goals on a
 * background thread into the private _todas list and then raises a change for MetasFiltradas,
 * which rebuilds its collection from _todas on every read. Each dialog gets a callback that clears
 * Dialog and reloads, so closing a dialog refreshes the list. Load and deactivation failures go to
 * MensajeError instead of being thrown.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels;

public partial class MetasViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;

    public ObservableCollection<FiltroItem> Filtros { get; } = new();
    private readonly ObservableCollection<Meta> _todas = new();

    [ObservableProperty] private FiltroItem _filtroSeleccionado;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HaySeleccion))] private Meta _metaSeleccionada;
    [ObservableProperty] private ViewModelBase _dialog;
    [ObservableProperty] private bool _cargando;
    [ObservableProperty] private string _mensajeError = string.Empty;

    public ObservableCollection<Meta> MetasFiltradas
    {
        get
        {
            var lista = _todas.AsEnumerable();
            // Id 1 keeps goals in progress and Id 2 keeps achieved ones; Id 0 or a null filter
            // falls through and keeps all of them.
            if (FiltroSeleccionado?.Id == 1)
                lista = lista.Where(m => m.EstaEnProgreso);
            else if (FiltroSeleccionado?.Id == 2)
                lista = lista.Where(m => m.EstaConseguida);
            return new ObservableCollection<Meta>(lista);
        }
    }

    public bool HaySeleccion => MetaSeleccionada != null;

    public MetasViewModel(MainWindowViewModel main)
    {
        _main = main;
        Filtros.Add(new FiltroItem(0, HomeManager.Helpers.IdiomaHelper.T("Meta_FiltroTodas")));
        Filtros.Add(new FiltroItem(1, HomeManager.Helpers.IdiomaHelper.T("Meta_FiltroEnProgreso")));
        Filtros.Add(new FiltroItem(2, HomeManager.Helpers.IdiomaHelper.T("Meta_FiltroConseguidas")));
        FiltroSeleccionado = Filtros[0];
        CargarAsync();
    }

    private async Task CargarAsync()
    {
        // With no Ambito, the method returns before clearing _todas, so any earlier list and error
        // message stay as they were.
        if (_main.Ambito == null) return;
        MensajeError = string.Empty;
        Cargando = true;
        try
        {
            // The id is read on the calling thread so the background lambda only captures a plain
            // value.
            var idAmbito = _main.Ambito.IdAmbito;
            var metas = await Task.Run(() => MetaService.ObtenerTodas(idAmbito));
            _todas.Clear();
            foreach (var m in metas) _todas.Add(m);
            // MetasFiltradas is computed and has no backing field, so the view only re-reads it
            // when this change is raised.
            OnPropertyChanged(nameof(MetasFiltradas));
        }
        catch (Exception ex) { MensajeError = ex.Message; }
        finally { Cargando = false; }
    }

    partial void OnFiltroSeleccionadoChanged(FiltroItem value) => OnPropertyChanged(nameof(MetasFiltradas));

    [RelayCommand]
    private void Nueva()
    {
        // Passes null instead of a selected goal; the callback closes the dialog and reloads.
        Dialog = new EditarMetaViewModel(_main, null, () => { Dialog = null; CargarAsync(); });
    }

    [RelayCommand]
    private void Editar()
    {
        if (MetaSeleccionada == null) return;
        Dialog = new EditarMetaViewModel(_main, MetaSeleccionada, () => { Dialog = null; CargarAsync(); });
    }

    [RelayCommand]
    private void AnadirAportacion()
    {
        if (MetaSeleccionada == null) return;
        Dialog = new AnadirAportacionViewModel(_main, MetaSeleccionada, () => { Dialog = null; CargarAsync(); });
    }

    [RelayCommand]
    private async Task Desactivar()
    {
        if (MetaSeleccionada == null) return;
        var resultado = await Task.Run(() => MetaService.Desactivar(MetaSeleccionada.IdMeta));
        if (resultado.Exitoso)
            await CargarAsync();
        else
            MensajeError = resultado.Mensaje;
    }
}
