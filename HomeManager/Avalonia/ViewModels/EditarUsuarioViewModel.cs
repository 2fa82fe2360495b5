/*
 * Backs a dialog that creates a user or edits an existing one within the logged-in user's tenant.
 * The constructor builds the three role options. For an edit it copies name, email and role from
 * the passed user, and any unmatched role defaults to the second option. Guardar checks required
 * fields and password confirmation, then creates or updates the user through UsuarioService on a
 * background task. Success runs the close callback; a failed result or any thrown exception is
 * shown in MensajeError.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Helpers;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels;

public partial class EditarUsuarioViewModel : ViewModelBase
{
    // ── Campos ────────────────────────────────────────────────────────────

    private readonly MainWindowViewModel _main;
    private readonly Models.Usuario?     _usuarioOriginal;   // null = alta
    /// <summary>
    /// Run after a successful save and on cancel; closing the dialog is left to the caller.
    /// </summary>
    private readonly Action              _onCerrado;

    // ── Propiedades ObservableProperty ───────────────────────────────────

    [ObservableProperty] private string _nombre    = string.Empty;
    [ObservableProperty] private string _email     = string.Empty;
    /// <summary>
    /// On edit, a blank value means no new password is sent.
    /// </summary>
    [ObservableProperty] private string _password  = string.Empty;
    [ObservableProperty] private string _passwordConfirmar = string.Empty;
    [ObservableProperty] private FiltroItem? _rolSeleccionado;
    [ObservableProperty] private string _mensajeError = string.Empty;
    [ObservableProperty] private bool   _guardando;

    // ── Colecciones ──────────────────────────────────────────────────────

    public ObservableCollection<FiltroItem> Roles { get; } = [];

    // ── Propiedades calculadas ────────────────────────────────────────────

    public string Titulo => _usuarioOriginal == null
        ? IdiomaHelper.T("Usr_Nuevo")
        : IdiomaHelper.T("Usr_Editar");

    public bool EsNuevo => _usuarioOriginal == null;

    // ── Constructor ───────────────────────────────────────────────────────

    public EditarUsuarioViewModel(MainWindowViewModel main, Models.Usuario? usuario, Action onCerrado)
    {
        _main            = main;
        _usuarioOriginal = usuario;
        _onCerrado       = onCerrado;

        // Roles: 1=Admin, 2=Adulto, 3=Menor
        Roles.Add(new FiltroItem(1, IdiomaHelper.T("Usr_RolAdmin")));
        Roles.Add(new FiltroItem(2, IdiomaHelper.T("Usr_RolAdulto")));
        Roles.Add(new FiltroItem(3, IdiomaHelper.T("Usr_RolMenor")));

        if (usuario != null)
        {
            Nombre = usuario.Nombre;
            Email  = usuario.Email;
            // A stored role outside 1–3 matches nothing and leaves the selection to the default
            // set below.
            foreach (var r in Roles)
                if (r.Id == usuario.Rol) { RolSeleccionado = r; break; }
        }

        RolSeleccionado ??= Roles[1]; // default: Adulto
    }

    // ── Comandos ──────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task Guardar()
    {
        MensajeError = string.Empty;

        if (string.IsNullOrWhiteSpace(Nombre))
        { MensajeError = $"{IdiomaHelper.T("Usr_Nombre")} es obligatorio."; return; }

        if (string.IsNullOrWhiteSpace(Email))
        { MensajeError = $"{IdiomaHelper.T("Usr_Email")} es obligatorio."; return; }

        // A new user needs a password matching its confirmation; on edit the confirmation is
        // checked only when a new password was typed.
        if (EsNuevo)
        {
            if (string.IsNullOrWhiteSpace(Password))
            { MensajeError = $"{IdiomaHelper.T("Usr_Password")} es obligatorio."; return; }
            if (Password != PasswordConfirmar)
            { MensajeError = IdiomaHelper.T("Usr_PasswordConfirmar"); return; }
        }
        else if (!string.IsNullOrWhiteSpace(Password) && Password != PasswordConfirmar)
        {
            MensajeError = IdiomaHelper.T("Usr_PasswordConfirmar"); return;
        }

        Guardando = true;
        try
        {
            // Inside the try, so a missing logged-in user surfaces as an error message; a new user
            // takes that user's tenant.
            int idTenant = _main.Usuario!.IdTenant;
            ResultadoOperacion resultado;

            if (EsNuevo)
            {
                var nuevo = new Models.Usuario
                {
                    IdTenant = idTenant,
                    Nombre   = Nombre.Trim(),
                    Email    = Email.Trim(),
                    Rol      = RolSeleccionado?.Id ?? 2,
                    Activo   = true
                };
                resultado = await Task.Run(() => UsuarioService.Crear(nuevo, Password));
            }
            else
            {
                // The passed user is changed in place, so the caller's instance holds the trimmed
                // values even if Actualizar fails.
                var editado = _usuarioOriginal!;
                editado.Nombre = Nombre.Trim();
                editado.Email  = Email.Trim();
                editado.Rol    = RolSeleccionado?.Id ?? editado.Rol;
                // A blank field is passed as null rather than as whitespace text.
                var pwd        = string.IsNullOrWhiteSpace(Password) ? null : Password;
                resultado      = await Task.Run(() => UsuarioService.Actualizar(editado, pwd));
            }

            if (resultado.Exitoso) _onCerrado();
            else MensajeError = resultado.Mensaje;
        }
        catch (Exception ex)
        {
            // Exceptions from the service or from missing main-window data are shown to the user
            // instead of propagating out of the command.
            MensajeError = ex.Message;
        }
        finally
        {
            // Reset in every outcome so the form is usable again after an error.
            Guardando = false;
        }
    }

    [RelayCommand]
    private void Cancelar() => _onCerrado();
}
