using System;
using System.Data.Common;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Helpers;
using HomeManager.Repositories;


namespace HomeManager.Avalonia.ViewModels;

// Cuestinonario de configuración: motor, servidor, credenciales, puerto y
// SSL. Lee la configuración actual al abrir la pestaña, se la enseña al
// usuario, y deja cambiarla. Antes de guardar siempre prueba la conexión con
// los datos nuevos para no estropear una configuración que sí funcionaba.
public partial class ConexionBDViewModel : ViewModelBase
{
    // Se ejecuta tras guardar con éxito, para que la ventana principal
    // refresque la cinta con el nombre del usuario de la nueva conexión.
    private readonly Action _onGuardado;

    [ObservableProperty]
    private string _servidor = string.Empty;

    [ObservableProperty]
    private int _puerto = 3306;

    [ObservableProperty]
    private string _baseDatos = string.Empty;

    [ObservableProperty]
    private string _usuario = string.Empty;

    [ObservableProperty]
    private bool _usarSSL;

    [ObservableProperty]
    private int _timeout = 30;

    // Solo si el usuario escribe algo, se cifra y reemplaza la guardada. Si
    // lo deja vacío, se conserva la que ya hubiera.
    [ObservableProperty]
    private string _nuevaPassword = string.Empty;

    [ObservableProperty]
    private string _confirmarPassword = string.Empty;

    // Se carga de la configuración y se guarda tal cual.
    [ObservableProperty]
    private string _motor = string.Empty;

    [ObservableProperty]
    private string _mensajeExito = string.Empty;

    [ObservableProperty]
    private string _mensajeError = string.Empty;

    [ObservableProperty]
    private bool _guardando;

    [ObservableProperty]
    private bool _probando;

    // La contraseña cifrada actual se conserva aparte: si el usuario no
    // escribe una nueva, se vuelve a guardar esta misma, sin descifrarla a
    // la vista (esta pantalla no muestra la contraseña).
    private string _passwordCifradaActual = string.Empty;

    public ConexionBDViewModel(Action onGuardado)
    {
        _onGuardado = onGuardado;
        Cargar();
    }

    // Lee la configuración actual y la refleja. Si aún no se ha guardado
    // ninguna, deja los campos vacíos (no es un error: se crean en ese
    // momento).
    private void Cargar()
    {
        var config = ConfiguracionHelper.LeerJson<ConexionConfig>(ConfiguracionHelper.RutaFicheroConexion);
        if (config == null) return;

        Motor = config.Motor;
        Servidor = config.Servidor;
        Puerto = config.Puerto;
        BaseDatos = config.BaseDatos;
        Usuario = config.Usuario;
        UsarSSL = config.UsarSSL;
        Timeout = config.TimeoutConexion;
        _passwordCifradaActual = config.PasswordCifrada;
    }

    // Construye una configuración con los datos del formulario, para
    // probarla o guardarla. Siempre lleva PasswordCifrada y ScopeProteccion.
    // Si el usuario escribió una contraseña nueva se cifra; si no, se
    // conserva la cifrada actual.
    private ConexionConfig ConstruirConfig()
    {
        var config = new ConexionConfig
        {
            Motor = Motor,
            Servidor = Servidor.Trim(),
            Puerto = Puerto,
            BaseDatos = BaseDatos.Trim(),
            Usuario = Usuario.Trim(),
            UsarSSL = UsarSSL,
            TimeoutConexion = Timeout,
            PasswordCifrada = _passwordCifradaActual,
            ScopeProteccion = "v2"
        };

        // An empty field keeps the encrypted password read at load; only non-empty text replaces
        // it.
        if (!string.IsNullOrEmpty(NuevaPassword))
            config.EstablecerPassword(NuevaPassword);

        return config;
    }

    [RelayCommand]
    private async Task ProbarConexion()
    {
        MensajeError = string.Empty;
        MensajeExito = string.Empty;
        Probando = true;
        try
        {
            // null = conexión correcta; un mensaje = fallo.
            string? error = await Task.Run<string?>(() =>
            {
                // Runs off the UI thread; ConstruirConfig reads the bound properties from the
                // worker thread, so the form should not change while Probando is true.
                var proveedor = DataProviderFactory.CrearProveedor(ConstruirConfig());
                // A null provider is the only failure signal checked here; exceptions fall through
                // to the catch and show their message.
                return proveedor == null ? "No se pudo conectar. Revisa los datos." : null;
            });

            if (error == null)
                MensajeExito = "Conexion correcta.";
            else
                MensajeError = error;
        }
        catch (Exception ex)
        {
            MensajeError = ex.Message;
        }
        finally
        {
            Probando = false;
        }
    }

    [RelayCommand]
    private async Task Guardar()
    {
        MensajeError = string.Empty;
        MensajeExito = string.Empty;

        // Confirmation is only required when a new password was typed; an empty NuevaPassword
        // skips the check even if ConfirmarPassword holds text.
        if (!string.IsNullOrEmpty(NuevaPassword) && NuevaPassword != ConfirmarPassword)
        {
            MensajeError = "La nueva contrasena y la confirmacion no coinciden.";
            return;
        }

        Guardando = true;
        try
        {
            // null = éxito; un mensaje = fallo.
            string? error = await Task.Run<string?>(() =>
            {
                ConexionConfig config = ConstruirConfig();

                // Se prueba ANTES de guardar, para no sustituir la
                // configuración que sí funcionaba por una que no.
                var proveedor = DataProviderFactory.CrearProveedor(config);
                if (proveedor == null)
                    return "No se pudo conectar con los nuevos datos. No se ha guardado nada.";

                // Solo tras comprobar que funciona de verdad: se guarda en
                // disco y se reinicia el proveedor en caliente, sin pedir
                // salir de la aplicación.
                ConfiguracionHelper.GuardarJson(ConfiguracionHelper.RutaFicheroConexion, config);
                // Close must come before Inicializar so the old connection is released before the
                // new one replaces it.
                DataProviderFactory.Cerrar();
                DataProviderFactory.Inicializar(config);
                return null;
            });

            if (error != null)
            {
                MensajeError = error;
                return;
            }

            MensajeExito = "Configuracion guardada y conexion reiniciada correctamente.";
            // Rebuilds the config to capture the new ciphertext; this runs before the fields are
            // cleared, otherwise the old encrypted password would be kept.
            _passwordCifradaActual = ConstruirConfig().PasswordCifrada;
            NuevaPassword = string.Empty;
            ConfirmarPassword = string.Empty;

            // La cinta muestra el nombre del usuario de la conexión: al
            // cambiarla hay que refrescarla.
            _onGuardado.Invoke();
        }
        catch (Exception ex)
        {
            // Any exception from writing the file or restarting the provider lands here; the file
            // may already have been written at that point.
            MensajeError = ex.Message;
        }
        finally
        {
            Guardando = false;
        }
    }
}
