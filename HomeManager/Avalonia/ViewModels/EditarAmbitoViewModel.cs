/*
 * A view model for a form that creates a new Ambito or edits an existing one. The constructor
 * fills the type list and, when given an existing Ambito, copies its fields into the bound
 * properties. Guardar checks the name, then either builds a new Ambito from the current user's ids
 * and calls AmbitoService.Crear, or writes the edits onto the original and calls
 * AmbitoService.Actualizar. On success, and in Cancelar, the close callback runs; on failure the
 * service message is shown.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels;

public partial class EditarAmbitoViewModel : ViewModelBase
{
    private readonly MainWindowViewModel? _main;
    private readonly Ambito?             _original;
    private readonly Action              _onCerrado;

    /// <summary>
    /// Edit mode depends only on whether an original was passed, so it cannot change after
    /// construction.
    /// </summary>
    public bool EsEdicion => _original != null;

    [ObservableProperty] private string _nombre      = string.Empty;
    [ObservableProperty] private string _descripcion = string.Empty;
    [ObservableProperty] private int    _tipoIndice;
    [ObservableProperty] private string _fechaCreacion = string.Empty;
    [ObservableProperty] private string _mensajeError  = string.Empty;

    public ObservableCollection<FiltroItem> Tipos { get; } = new();

    public EditarAmbitoViewModel(
        MainWindowViewModel? main,
        Ambito? original,
        Action onCerrado)
    {
        _main     = main;
        _original = original;
        _onCerrado = onCerrado;

        // The list position is 0-based while Tipo starts at 1, so this order must match Tipo:
        // position = Tipo - 1.
        Tipos.Add(new FiltroItem(1, IdiomaHelper.T("Amb_TipoFamiliar")));
        Tipos.Add(new FiltroItem(2, IdiomaHelper.T("Amb_TipoPersonal")));
        Tipos.Add(new FiltroItem(3, IdiomaHelper.T("Amb_TipoInfantil")));

        if (original != null)
        {
            Nombre       = original.Nombre;
            Descripcion  = original.Descripcion ?? string.Empty;
            // For example, Tipo 2 selects position 1, the personal entry.
            TipoIndice   = original.Tipo - 1;
            FechaCreacion = original.FechaCreacion.ToString("dd/MM/yyyy");
        }
    }

    [RelayCommand]
    private void Guardar()
    {
        // Clears the previous error so a retry does not show a stale message.
        MensajeError = string.Empty;

        if (string.IsNullOrWhiteSpace(Nombre))
        {
            MensajeError = IdiomaHelper.T("Err_CampoObligatorio");
            return;
        }

        ResultadoOperacion resultado;
        if (_original == null)
        {
            // Create mode needs a non-null _main; with no Usuario the tenant and user ids fall
            // back to 0.
            var nuevo = new Ambito
            {
                IdTenant      = _main!.Usuario?.IdTenant ?? 0,
                Nombre        = Nombre.Trim(),
                Descripcion   = string.IsNullOrWhiteSpace(Descripcion) ? null : Descripcion.Trim(),
                Tipo          = TipoIndice + 1,
                IdCreadoPor   = _main.Usuario?.IdUsuario ?? 0,
                IdPropietario = _main.Usuario?.IdUsuario ?? 0
            };
            resultado = AmbitoService.Crear(nuevo);
        }
        else
        {
            // The original is changed before the service call, so after a failure it still holds
            // the edited values.
            _original.Nombre       = Nombre.Trim();
            _original.Descripcion  = string.IsNullOrWhiteSpace(Descripcion) ? null : Descripcion.Trim();
            _original.Tipo         = TipoIndice + 1;
            resultado              = AmbitoService.Actualizar(_original, _main!.Usuario?.IdUsuario ?? 0);
        }

        // On failure the form stays open and the callback is not run.
        if (!resultado.Exitoso)
        {
            MensajeError = resultado.Mensaje;
            return;
        }

        _onCerrado();
    }

    [RelayCommand]
    private void Cancelar() => _onCerrado();
}
