/*
 * Loads the signed-in user's profile into editable fields and saves it back, together with the
 * language and theme preferences and a separate password change. The constructor fills the
 * language and theme lists, then copies values from the main view model's user object. Guardar
 * writes those values into that same user object on a background task and saves it through
 * UsuarioService. After a successful save it applies the language and theme on the UI side.
 * CambiarPassword checks the three fields locally before calling the service, and it reports
 * results through its own message pair.
 */
using HomeManager.Avalonia.Services;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using global::Avalonia;
using System.Threading.Tasks;

namespace HomeManager.Avalonia.ViewModels;

public partial class PerfilViewModel : ViewModelBase
{
    /// <summary>
    /// Source of the signed-in user; both commands read _main.Usuario, and Guardar changes that
    /// object in place.
    /// </summary>
    private readonly MainWindowViewModel _main;

    [ObservableProperty] private string    _nombre          = string.Empty;
    [ObservableProperty] private string    _email           = string.Empty;
    /// <summary>
    /// Held with a zero offset, converted from the user's DateTime when loading and back through
    /// .DateTime when saving.
    /// </summary>
    [ObservableProperty] private DateTimeOffset? _fechaNacimiento;

    public System.Collections.ObjectModel.ObservableCollection<IdiomaItem> Idiomas { get; } = [];
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Iniciales))]
    private IdiomaItem?  _idiomaSeleccionado;

    public System.Collections.ObjectModel.ObservableCollection<FiltroItem> Temas { get; } = [];
    /// <summary>
    /// Id 0 is the light theme and Id 1 the dark one; a null selection is saved and applied as
    /// light.
    /// </summary>
    [ObservableProperty] private FiltroItem?  _temaSeleccionado;

    [ObservableProperty] private bool   _guardando;

    // Iniciales from full name (fallback to "?")
    public string Iniciales
    {
        get
        {
            // Example: "  ana lopez" trims to "ana lopez" and yields "A"; a blank name yields "?".
            if (!string.IsNullOrWhiteSpace(Nombre))
                return Nombre.Trim()[..1].ToUpper();
            return "?";
        }
    }

    /// <summary>Descripción del rol desde BD (fuente: USUARIO.ROL).</summary>
    public string RolDescripcion => _main.Usuario?.RolDescripcion ?? string.Empty;

    // Password change fields
    [ObservableProperty] private string _passwordActual   = string.Empty;
    [ObservableProperty] private string _passwordNueva    = string.Empty;
    [ObservableProperty] private string _passwordConfirmar = string.Empty;

    // Status messages
    [ObservableProperty] private string _mensajeExito    = string.Empty;
    [ObservableProperty] private string _mensajeError    = string.Empty;
    [ObservableProperty] private string _mensajeExitoPass = string.Empty;
    [ObservableProperty] private string _mensajeErrorPass = string.Empty;

    public PerfilViewModel(MainWindowViewModel main)
    {
        _main = main;

        // Items keep the order of IdiomasDisponibles, so the first one becomes the fallback
        // selection when loading.
        foreach (var (code, display) in IdiomaHelper.IdiomasDisponibles)
            Idiomas.Add(new IdiomaItem(code, display));

        // The order matters because CargarDatosUsuario picks Temas[0] for light and Temas[1] for
        // dark by index.
        Temas.Add(new FiltroItem(0, IdiomaHelper.T("Cfg_TemaClaro")));
        Temas.Add(new FiltroItem(1, IdiomaHelper.T("Cfg_TemaOscuro")));

        // This must run after both lists are filled, since it indexes into them.
        CargarDatosUsuario();
    }

    private void CargarDatosUsuario()
    {
        var usuario = _main.Usuario;
        // Without a user, the fields keep their empty defaults and nothing is selected.
        if (usuario is null) return;

        Nombre = usuario.Nombre;
        Email  = usuario.Email;
        FechaNacimiento = usuario.FechaNacimiento.HasValue
            ? new DateTimeOffset(usuario.FechaNacimiento.Value, TimeSpan.Zero)
            : null;

        var idioma = IdiomaHelper.IdiomaActual;
        // The first language is the fallback when no item's code matches the current one, so this
        // needs at least one available language.
        IdiomaSeleccionado = Idiomas[0];
        foreach (var item in Idiomas)
            if (item.Codigo == idioma) { IdiomaSeleccionado = item; break; }

        TemaSeleccionado = TemaService.ModoOscuroActual ? Temas[1] : Temas[0];
    }

    [RelayCommand]
    private async Task Guardar()
    {
        MensajeError = MensajeExito = string.Empty;
        Guardando = true;
        try
        {
            var u = _main.Usuario;
            // Returning here still runs finally, which resets Guardando.
            if (u is null) return;

            // The lambda returns the service's error message, or null when the update and both
            // preference writes went through.
            var error = await Task.Run(() =>
            {
                u.Nombre = Nombre.Trim();
                u.Email  = Email.Trim();
                u.FechaNacimiento = FechaNacimiento?.DateTime;
                var res = UsuarioService.Actualizar(u);
                // A failed update skips the preference writes.
                if (!res.Exitoso) return res.Mensaje;

                // Guardar preferencias
                if (IdiomaSeleccionado is not null)
                    ConfiguracionAppService.GuardarUsuario(u.IdTenant, u.IdUsuario, "Cfg_Idioma", IdiomaSeleccionado.Codigo, "", 1);
                var esOscuro = TemaSeleccionado?.Id == 1;
                ConfiguracionAppService.GuardarUsuario(u.IdTenant, u.IdUsuario, "Cfg_Tema", esOscuro ? "oscuro" : "claro", "", 1);
                return null;
            });

            if (error is not null) { MensajeError = error; return; }

            // El idioma se cambia en el hilo de la interfaz y fuera de este método async: CambiarIdioma
            // solo afecta al hilo que lo llama, y un cambio de cultura hecho dentro de un método async
            // se pierde al volver de él.
            if (IdiomaSeleccionado is not null)
            {
                var codigo = IdiomaSeleccionado.Codigo;
                // Only the code string is captured, so the posted action does not depend on a
                // later change of the selection.
                global::Avalonia.Threading.Dispatcher.UIThread.Post(() => IdiomaHelper.CambiarIdioma(codigo));
            }

            // Aplicar tema visual
            var modoOscuro = TemaSeleccionado?.Id == 1;
            // The theme applies to the application-wide resources and only after a successful
            // save.
            TemaService.Aplicar(global::Avalonia.Application.Current!.Resources, modoOscuro);

            // Refrescar vista de perfil
            OnPropertyChanged(nameof(Iniciales));

            MensajeExito = "Perfil actualizado correctamente.";
        }
        catch (Exception ex)
        {
            // Exceptions from the background work or from applying the theme both end up in the
            // profile error message.
            MensajeError = ex.Message;
        }
        finally { Guardando = false; }
    }

    [RelayCommand]
    private async Task CambiarPassword()
    {
        MensajeErrorPass = MensajeExitoPass = string.Empty;

        // Validation happens before any service call, so blank input never reaches UsuarioService.
        if (string.IsNullOrWhiteSpace(PasswordActual) ||
            string.IsNullOrWhiteSpace(PasswordNueva)  ||
            string.IsNullOrWhiteSpace(PasswordConfirmar))
        { MensajeErrorPass = "Completa todos los campos de contraseña."; return; }

        // The comparison is exact and case-sensitive.
        if (PasswordNueva != PasswordConfirmar)
        { MensajeErrorPass = "La nueva contraseña y la confirmación no coinciden."; return; }

        var u = _main.Usuario;
        if (u is null) return;

        string? error;
        try
        {
            // Errors and exceptions here only set the password messages and leave the profile
            // messages untouched.
            error = await Task.Run(() =>
            {
                var res = UsuarioService.CambiarPassword(u.IdUsuario, PasswordActual, PasswordNueva);
                return res.Exitoso ? null : res.Mensaje;
            });
        }
        catch (Exception ex) { MensajeErrorPass = ex.Message; return; }

        if (error is not null) { MensajeErrorPass = error; return; }

        // The fields are cleared only on success, so a failed attempt keeps what the user typed.
        PasswordActual = PasswordNueva = PasswordConfirmar = string.Empty;
        MensajeExitoPass = "Contraseña cambiada correctamente.";
    }
}
