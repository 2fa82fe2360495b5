using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Repositories;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels
{
    public partial class LoginViewModel : ViewModelBase
    {
        private readonly MainWindowViewModel _main;

        /// <summary>Versión de la aplicación (para mostrar en pie de página).</summary>
        public string Version
        {
            get
            {
                var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                // MAYOR.MENOR.BUILD — se muestra solo los primeros tres campos
                return "v" + (v?.ToString(3) ?? "—");
            }
        }

        [ObservableProperty] private string _email = string.Empty;
        [ObservableProperty] private string _password = string.Empty;
        [ObservableProperty] private string _mensajeError = string.Empty;
        [ObservableProperty] private bool _cargando = false;
        [ObservableProperty] private bool _hayConexion = false;

        // ── Estado de conexión ────────────────────────────────────────────

        /// <summary>Motor de BD activo, para mostrar en pantalla.</summary>
        [ObservableProperty] private string _motorBD = string.Empty;

        /// <summary>Texto descriptivo de la conexión activa.</summary>
        public string TextoConexion =>
            HayConexion
                ? string.Empty
                : IdiomaHelper.T("Log_SinConexion");

        // ── Migración incremental ────────────────────────────────────────

        [ObservableProperty][NotifyPropertyChangedFor(nameof(MostrarAvisoMigracion))]
        private bool _migracionPendiente = false;

        public bool MostrarAvisoMigracion => MigracionPendiente;

        // ── Backup rápido sin necesidad de login ─────────────────────────

        [ObservableProperty] private bool   _realizandoBackup = false;
        [ObservableProperty] private string _mensajeBackup    = string.Empty;

        public LoginViewModel(MainWindowViewModel main)
        {
            _main = main;
            ComprobarConexion();
        }

        // ── Backup rápido ─────────────────────────────────────────────────

        [RelayCommand]
        private async Task HacerCopiaRapida()
        {
            RealizandoBackup = true;
            MensajeBackup    = string.Empty;
            try
            {
                var config = ConfiguracionHelper.LeerJson<ConexionConfig>(
                    ConfiguracionHelper.RutaFicheroConexion);

                // Only an existing SQLite file is copied. A null config, or SQLite with an empty
                // or missing path, falls through to the last branch.
                if (config?.EsSQLite == true && !string.IsNullOrEmpty(config.RutaSQLite)
                    && File.Exists(config.RutaSQLite))
                {
                    // Nombre con fecha para no sobreescribir backups anteriores
                    var dest = string.Concat(
                        config.RutaSQLite,
                        $".backup_{DateTime.Now:yyyyMMdd_HHmmss}.db");
                    // File.Copy without overwrite throws if the target exists. Two copies in the
                    // same second collide, and the catch below reports that as an error.
                    await Task.Run(() => File.Copy(config.RutaSQLite, dest));
                    MensajeBackup = "✅ Copia creada: " + Path.GetFileName(dest);
                }
                else if (config != null && !config.EsSQLite)
                {
                    // MariaDB — no soportado sin login, indicación al usuario
                    MensajeBackup = "Para MariaDB/SQL Server usa la pantalla de Backup tras iniciar sesión.";
                }
                else
                {
                    MensajeBackup = "No se encontró el archivo de base de datos.";
                }
            }
            catch (Exception ex)
            {
                MensajeBackup = "Error: " + ex.Message;
            }
            finally { RealizandoBackup = false; }
        }

        [RelayCommand(CanExecute = nameof(PuedeIniciarSesion))]
        private async Task IniciarSesionAsync()
        {
            MensajeError = string.Empty;
            Cargando = true;

            try
            {
                // ── Aplicar migración incremental antes del login ────────
                await Task.Run(() => InicializacionService.AplicarMigracionesIncrementales());

                // MigracionPendiente is computed only once, in ComprobarConexion at construction.
                // The full structure step runs after the incremental migrations and only when that
                // flag was set. Clearing it keeps later attempts from repeating the step.
                if (MigracionPendiente)
                {
                    await Task.Run(() => InicializacionService.CrearEstructuraBD());
                    MigracionPendiente = false;
                }

                Usuario? resultado = null;
                // resultado is assigned inside the worker lambda and read only there. Navigation
                // is posted to the UI thread, so the screen changes only after a successful login.
                await Task.Run(() =>
                {
                    resultado = UsuarioService.Login(
                        Email.Trim(), // ← Trim por si el gestor añade espacio
                        Password);

                    if (resultado == null)
                    {
                        // Returning here skips the post, so the user stays on this screen with the
                        // error shown.
                        MensajeError = IdiomaHelper.T("Log_CredencialesInvalidas");
                        return;
                    }
                    // ── Cargar el primer ámbito del usuario ───────────
                    var ambitoInicial = AmbitoService
                        .ObtenerPorUsuario(resultado.IdUsuario)
                        .FirstOrDefault();

                    // Avalonia usa un dispatcher propio para volver al hilo de UI.
                    global::Avalonia.Threading.Dispatcher.UIThread.Post(
                        () => _main.OnLoginExitoso(resultado, ambitoInicial));
                });
            }
            catch (Exception ex)
            {
                MensajeError = "Error: " + ex.Message;
            }
            finally
            {
                // This runs even when a migration throws. The catch above shows the error,
                // and the button is re-enabled through OnCargandoChanged.
                Cargando = false;
            }
        }

        private bool PuedeIniciarSesion() =>
            !Cargando &&
            Email.Length > 0 &&
            Password.Length > 0 &&
            HayConexion;   // no permite login sin BD disponible

        /// <summary>Texto del botón según estado de carga.</summary>
        public string TextoBoton => Cargando ? "Iniciando sesión…" : "Iniciar sesión";

        [RelayCommand]
        private void ConfigurarConexion()
        {
            _main.PaginaActual = new ConexionViewModel(_main);
        }

        [RelayCommand]
        private void RecuperarPassword()
            => _main.PaginaActual = new RecuperarPasswordViewModel(_main);

        // ── Comprobar conexión al arrancar ────────────────────────────────

        private void ComprobarConexion()
        {
            try
            {
                var config = ConfiguracionHelper.LeerJson<ConexionConfig>(
                                 ConfiguracionHelper.RutaFicheroConexion);
                // Short-circuit keeps Inicializar from running on a null config. Any exception
                // leaves HayConexion false, and MotorBD may stay unchanged.
                HayConexion = config != null
                           && DataProviderFactory.Inicializar(config);
                MotorBD     = config?.Motor ?? string.Empty;

                if (HayConexion)
                    MigracionPendiente = InicializacionService.HayMigracionesPendientes();
            }
            catch { HayConexion = false; }

            // Notificar cambios para que los bindings de la UI se actualicen
            OnPropertyChanged(nameof(TextoConexion));
            // HayConexion has no change hook, so CanExecute must be re-evaluated here.
            IniciarSesionCommand.NotifyCanExecuteChanged();
        }

        // ── Callbacks ─────────────────────────────────────────────────────

        // Notificar impacto de Email/Password en PuedeIniciarSesion
        // sin acoplarse manualmente con NotifyCanExecuteChanged en cada handler.
        partial void OnEmailChanged(string value)
            => IniciarSesionCommand.NotifyCanExecuteChanged();

        partial void OnPasswordChanged(string value)
            => IniciarSesionCommand.NotifyCanExecuteChanged();

        partial void OnCargandoChanged(bool value)
        {
            IniciarSesionCommand.NotifyCanExecuteChanged();
            // TextoBoton is computed, so it raises no change of its own.
            OnPropertyChanged(nameof(TextoBoton));
        }
    }
}
