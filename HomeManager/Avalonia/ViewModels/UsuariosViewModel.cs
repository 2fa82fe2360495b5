/*
 * Lists the users of the logged-in user's tenant and lets the view create or edit one through an
 * EditarUsuarioViewModel held in Dialog, or deactivate the selected user. Closing an editor and a
 * successful deactivation both end in CargarAsync, which reloads the list and the tenant's admin.
 * That admin, together with the logged-in user, is who PuedeDesactivar excludes.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels;

public partial class UsuariosViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;
    /// <summary>
    /// Null until the first load finishes; while null, PuedeDesactivar only excludes the logged-in
    /// user.
    /// </summary>
    private Usuario _primerAdmin;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HaySeleccion))]
    [NotifyPropertyChangedFor(nameof(PuedeDesactivar))]
    private Usuario _usuarioSeleccionado;

    [ObservableProperty] private ViewModelBase _dialog;
    [ObservableProperty] private bool _cargando;
    [ObservableProperty] private string _mensajeError = string.Empty;

    public bool HaySeleccion    => UsuarioSeleccionado != null;

    // No se puede desactivar al admin principal
    // ni al propio usuario logado.
    public bool PuedeDesactivar =>
        UsuarioSeleccionado != null &&
        UsuarioSeleccionado.IdUsuario != _main.Usuario?.IdUsuario &&
        (_primerAdmin == null || UsuarioSeleccionado.IdUsuario != _primerAdmin.IdUsuario);

    public ObservableCollection<Usuario> Usuarios { get; } = new();

    public UsuariosViewModel(MainWindowViewModel main)
    {
        _main = main;
        // Not awaited: errors are caught inside CargarAsync and shown through MensajeError.
        _ = CargarAsync();
    }

    private async Task CargarAsync()
    {
        if (_main.Usuario == null) return;

        MensajeError = string.Empty;
        Cargando     = true;

        try
        {
            int idTenant = _main.Usuario.IdTenant;

            // Usuarios is only replaced after both calls succeed, so a failure keeps the previous
            // list.
            var lista = await Task.Run(() => UsuarioService.ObtenerTodos(idTenant));
            _primerAdmin = await Task.Run(() => UsuarioService.ObtenerAdmin(idTenant));

            Usuarios.Clear();
            foreach (var u in lista) Usuarios.Add(u);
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

    /// <summary>
    /// Same flow as Editar but with null in place of a user; the callback clears Dialog and reloads
    /// the list.
    /// </summary>
    [RelayCommand]
    private void Nuevo() => Dialog = new EditarUsuarioViewModel(_main, null, () =>
    {
        Dialog = null;
        _ = CargarAsync();
    });

    [RelayCommand]
    private void Editar()
    {
        if (UsuarioSeleccionado == null) return;
        Dialog = new EditarUsuarioViewModel(_main, UsuarioSeleccionado, () =>
        {
            Dialog = null;
            _ = CargarAsync();
        });
    }

    [RelayCommand]
    private async Task Desactivar()
    {
        if (UsuarioSeleccionado == null) return;

        // The acting user's id goes along with the target's id and tenant; on success the whole
        // list is reloaded.
        var r = await Task.Run(() => UsuarioService.Desactivar(
            UsuarioSeleccionado.IdUsuario,
            _main.Usuario.IdTenant,
            _main.Usuario.IdUsuario));

        if (r.Exitoso)
            await CargarAsync();
        else
            MensajeError = r.Mensaje;
    }
}
