using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Avalonia.Services;
using HomeManager.Core.Interfaces;
using HomeManager.Core.Services;

namespace HomeManager.Avalonia.ViewModels;

/// <summary>
/// ViewModel del formulario de autenticación.
/// Gestiona estado de carga, mensajes de error y navegación tras login exitoso.
/// </summary>
public partial class LoginViewModel : ViewModelBase
{
    private readonly INavigationService _navigationService;

    /// <summary>
    /// Notifies LoginCommand so its CanExecute is re-read on each change; PuedeLogin and
    /// PuedeLoginCompleto raise no change events of their own.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private string _usuario = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private string _contraseña = string.Empty;

    [ObservableProperty]
    private bool _recordarme;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuedeLoginDemo), nameof(PuedeLoginNormal))]
    [NotifyCanExecuteChangedFor(nameof(LoginDemoCommand))]
    private bool _conexionConfigurada;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuedeLoginNormal))]
    private bool _mostrarLoginNormal;

    public LoginViewModel(INavigationService navigationService)
    {
        _navigationService = navigationService;
    }

    /// <summary>Habilita el botón de login sólo si usuario y contraseña tienen contenido.</summary>
    public bool PuedeLogin => !string.IsNullOrWhiteSpace(Usuario) &&
                              !string.IsNullOrWhiteSpace(Contraseña);

    /// <summary>Habilita el acceso en modo demo cuando hay conexión configurada.</summary>
    public bool PuedeLoginDemo => ConexionConfigurada;

    /// <summary>Habilita el panel de login normal cuando lo ha pedido el usuario y hay conexión.</summary>
    public bool PuedeLoginNormal => ConexionConfigurada && MostrarLoginNormal;

    /// <summary>
    /// Alterna la visibilidad del panel de login normal y reinicia los campos al cerrarlo.
    /// </summary>
    [RelayCommand]
    private void MostrarLogin()
    {
        // Closing the panel clears the credentials and error, so reopening it starts empty and
        // LoginCommand turns disabled again.
        MostrarLoginNormal = !MostrarLoginNormal;
        if (!MostrarLoginNormal)
        {
            Usuario      = string.Empty;
            Contraseña   = string.Empty;
            ErrorMensaje = null;
        }
    }

    /// <summary>
    /// Valida las credenciales contra la BD vía <see cref="IUsuarioService"/> y navega
    /// al Dashboard si el login es correcto.
    /// </summary>
    [RelayCommand(CanExecute = nameof(PuedeLoginCompleto))]
    private async Task LoginAsync()
    {
        IsBusy       = true;
        ErrorMensaje = null;

        // This lookup runs outside the try/finally, so this early return has to clear IsBusy by
        // hand.
        if (!ServiceLocator.TryGet<IUsuarioService>(out var usuarioService))
        {
            ErrorMensaje = "No hay conexión com la base de datos. Configúrala primero.";
            IsBusy       = false;
            return;
        }

        try
        {
            var (resultado, usuario) = await usuarioService.AutenticarAsync(
                Usuario, Contraseña);

            switch (resultado)
            {
                case ServicioUsuarios.ResultadoLogin.ExitoNormal:
                case ServicioUsuarios.ResultadoLogin.ExitoSuperusuario:
                    // The session is set before seeding. If a seed call throws, the catch shows
                    // the error, no navigation happens, and SessionContext.Current stays set.
                    HomeManager.Avalonia.ViewModels.SessionContext.Current = usuario;
                    await DemoSeedService.SeedAsync();
                    await PlantillasTransaccionesService.SeedAsync();
                    // Navigation only happens after both seed calls finish.
                    _navigationService.NavigateTo<DashboardViewModel>();
                    break;

                case ServicioUsuarios.ResultadoLogin.ErrorContraseña:
                    ErrorMensaje = "Contraseña incorrecta.";
                    break;

                case ServicioUsuarios.ResultadoLogin.CuentaBloqueada:
                    ErrorMensaje = "Cuenta bloqueada. Contacta con el administrador.";
                    break;

                // Any other result value is reported as a connection failure.
                default:
                    ErrorMensaje = "No se pudo conectar con la base de datos. " +
                                   "Verifica la configuración de conexión.";
                    break;
            }
        }
        catch (Exception ex)
        {
            ErrorMensaje = $"Error de conexión: {ex.Message}";
        }
        finally
        {
            // Runs on success, on a rejected login and on an exception, so the busy state never
            // stays on.
            IsBusy = false;
        }
    }

    /// <summary>Propiedad de estado separada de <c>PuedeLogin</c> usada exclusivamente
    /// por <c>CanExecute</c> para evitar conflictos de notificación con los source
    /// generators de CommunityToolkit.</summary>
    public bool PuedeLoginCompleto => PuedeLogin;

    /// <summary>Entra en modo demo: activa el modo demo global y navega al Dashboard.</summary>
    [RelayCommand(CanExecute = nameof(PuedeLoginDemo))]
    private void LoginDemo()
    {
        // No credentials are checked here and SessionContext.Current is not set.
        ResolverModoAplicacion.ModoActual = ModoAplicacion.Demo;
        _navigationService.NavigateTo<DashboardViewModel>();
    }
}
