/*
 * Lists the tenant's scopes and handles create, edit and deactivate through one dialog slot plus
 * error and success message strings. Cargar rebuilds the list synchronously and reselects the
 * previously selected scope by id, so editing keeps the selection. The editor dialogs receive a
 * close callback that clears the dialog, sets a localized success message and reloads.
 * Deactivation calls the service directly and, on success, clears the selection before reloading.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels;

public partial class AmbitosViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;

    public ObservableCollection<Ambito> Ambitos { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HaySeleccion))]
    [NotifyPropertyChangedFor(nameof(PuedeDesactivar))]
    private Ambito? _ambitoSeleccionado;

    public bool HaySeleccion    => AmbitoSeleccionado is not null;
    public bool PuedeDesactivar => AmbitoSeleccionado is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HayDialog))]
    private ViewModelBase? _dialog;

    public bool HayDialog => Dialog is not null;

    [ObservableProperty] private string _mensajeError = string.Empty;
    [ObservableProperty] private string _mensajeExito = string.Empty;

    public AmbitosViewModel(MainWindowViewModel main)
    {
        _main = main;
        Cargar();
    }

    private void Cargar()
    {
        // -1 means nothing was selected; the prevId > 0 check also skips ids of zero or below.
        int prevId = AmbitoSeleccionado?.IdAmbito ?? -1;
        Ambitos.Clear();
        try
        {
            // Without a user the tenant id 0 is sent, and any load failure is swallowed, leaving
            // the list empty.
            foreach (var a in AmbitoService.ObtenerTodos(_main.Usuario?.IdTenant ?? 0))
                Ambitos.Add(a);
        }
        catch { }
        if (prevId > 0)
            foreach (var a in Ambitos) { if (a.IdAmbito == prevId) { AmbitoSeleccionado = a; break; } }
    }

    [RelayCommand]
    private void Nuevo()
    {
        MensajeError = MensajeExito = string.Empty;
        // Passing null as the scope opens the editor for a new one.
        Dialog = new EditarAmbitoViewModel(_main, null, onCerrado: () =>
        {
            Dialog       = null;
            MensajeExito = HomeManager.Helpers.IdiomaHelper.T("Amb_ExitoGuardado");
            Cargar();
        });
    }

    [RelayCommand]
    private void Editar()
    {
        if (AmbitoSeleccionado is null) return;
        MensajeError = MensajeExito = string.Empty;
        Dialog = new EditarAmbitoViewModel(_main, AmbitoSeleccionado, onCerrado: () =>
        {
            Dialog       = null;
            MensajeExito = HomeManager.Helpers.IdiomaHelper.T("Amb_ExitoGuardado");
            Cargar();
        });
    }

    [RelayCommand]
    private void Desactivar()
    {
        if (AmbitoSeleccionado is null) return;
        MensajeError = MensajeExito = string.Empty;

        // A missing user sends 0 for both the tenant and user ids.
        var res = AmbitoService.Desactivar(
            AmbitoSeleccionado.IdAmbito,
            _main.Usuario?.IdTenant  ?? 0,
            _main.Usuario?.IdUsuario ?? 0);

        if (!res.Exitoso) { MensajeError = res.Mensaje; return; }

        MensajeExito      = HomeManager.Helpers.IdiomaHelper.T("Amb_ExitoDesactivado");
        // Clearing the selection first makes Cargar record -1, so the deactivated scope is not
        // reselected.
        AmbitoSeleccionado = null;
        Cargar();
    }

    [RelayCommand]
    private void CerrarDialog()
    {
        // Closes the dialog without reloading or setting a message.
        Dialog = null;
    }
}
