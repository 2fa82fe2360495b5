using Serilog;
using HomeManager.Forms;
using HomeManager.Helpers;
using HomeManager.Repositories;
using HomeManager.Services;
using HomeManager.Models;
using System.Text.Json;

namespace HomeManager
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // --- modo silencioso para el Programador de Tareas ---
            // Comprueba alertas sin abrir la ventana; al terminar cierra el proceso
            if (args.Contains("--check-alerts"))
            {
                // Silent mode returns before ApplicationConfiguration.Initialize and outside the
                // main try, so it sets up and flushes its own log and handles its own errors.
                EjecutarCheckAlertas();
                return;
            }

            // --- log ---
            ConfigurarLog();
            Log.Information("HomeManager iniciando...");

            try
            {
                ApplicationConfiguration.Initialize();

                // El programa sigue mientras quede un formulario visible: cada formulario muestra
                // el siguiente antes de ocultarse o cerrarse, y al no quedar ninguno termina.
                Application.Idle += (_, _) =>
                {
                    if (!Application.OpenForms.Cast<Form>().Any(f => f.Visible))
                        Application.ExitThread();
                };

                // --- inicialización ---
                var resultado = InicializacionService.Inicializar();

                // Aplica el idioma guardado (o el del SO) antes de cargar cualquier formulario,
                // ya con la conexión abierta
                AplicarIdiomaInicialDesdeConfig();

                // Comprueba y crea la tabla MovimientoDeuda si las tablas ya existían
                InicializacionBDService.CrearTablaMovimientoDeudaSiNoExiste();
                InicializacionBDService.AplicarMigracionV105SiNecesario();
                InicializacionBDService.AplicarMigracionV106SiNecesario();

                // The checks run in order: connection setup, then admin creation, then login. Each
                // branch returns, so only one form starts the chain.
                if (!resultado.Exitoso || resultado.NecesitaConfiguracion)
                {
                    Log.Warning("Abriendo configuración de conexión...");
                    new FormConexion().Show();
                    Application.Run();
                    return;
                }

                if (resultado.NecesitaCrearAdmin)
                {
                    Log.Warning("Abriendo creación de administrador...");
                    new FormCrearAdmin().Show();
                    Application.Run();
                    return;
                }

                Log.Information("Inicialización correcta. Abriendo login.");
                Application.Run(new FormLogin());
                Log.Information("HomeManager cerrando correctamente.");
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Error fatal al iniciar HomeManager.");
                MessageBox.Show(
                    "Error crítico al iniciar: " + ex.Message,
                    "Error Fatal",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                // This flushes buffered events so they reach the file before the process exits.
                Log.CloseAndFlush();
            }
        }

        private static void ConfigurarLog()
        {
            // Ruta fija en AppData — independiente del directorio Application.StartupPath
            // que en la task del Scheduler puede ser System32 o C:\Program Files
            var rutaLog = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "HomeManager", "Logs", "homemanager-.log");

            // Without rolling on size, Serilog drops a day's further events once that file reaches
            // 1 GB. Thirty daily files are kept.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(
                    rutaLog,
                    rollingInterval: RollingInterval.Day,
                    fileSizeLimitBytes: 1_073_741_824, // 1 GB límite por fichero
                    retainedFileCountLimit: 30, // ~30 días de histórico
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();
        }

        private static void EjecutarCheckAlertas()
        {
            ConfigurarLog();
            Log.Information("--check-alerts iniciado.");
            try
            {
                // Leer sesión local
                var ruta = HomeManager.Helpers.ConfiguracionHelper.RutaSesionLocal;
                // With no session file, no notification is shown, and this is logged at
                // Information level rather than as a warning.
                if (!System.IO.File.Exists(ruta))
                {
                    Log.Information("--check-alerts: sin sesión activa. El usuario no ha iniciado sesión en HomeManager.");
                    return;
                }

                var sesion = JsonSerializer.Deserialize<SesionLocal>(System.IO.File.ReadAllText(ruta));
                // An IdUsuario of zero or below counts as no user.
                if (sesion == null || sesion.IdUsuario <= 0)
                {
                    Log.Warning("--check-alerts: sesión inválida o sin IdUsuario.");
                    return;
                }

                // Inicializar BD (solo necesitamos la conexión, no WinForms)
                if (!DataProviderFactory.InicializarDesdeConfig())
                {
                    Log.Warning("--check-alerts: no se pudo conectar a la BD.");
                    return;
                }

                // Obtener alertas no enviadas HOY
                var alertas = Services.AlertaService.ObtenerParaHoy(sesion.IdUsuario);
                if (alertas.Count == 0)
                {
                    Log.Information("--check-alerts: sin alertas para hoy. IdUsuario={IdUsuario}",
                        sesion.IdUsuario);
                    return;
                }

                Log.Information("--check-alerts: {N} alerta(s) para hoy. IdUsuario={IdUsuario}",
                    alertas.Count, sesion.IdUsuario);

                // Mostrar toasts — útil cuando HomeManager está cerrado y el Scheduler lo lanza
                if (alertas.Count == 1)
                    NotificacionService.MostrarToast(alertas[0]);
                else
                {
                    // Varias alertas → una única notificación resumen
                    var lineas = string.Join("\n", alertas.ConvertAll(a => a.IconoTipo + " " + a.Titulo));
                    // The joined lines are cut to 200 characters plus "…", so a 250-character list
                    // shows its first 200 characters and an ellipsis.
                    NotificacionService.MostrarToast(
                        $"HomeManager — {alertas.Count} alertas pendientes",
                        lineas.Length > 200 ? lineas[..200] + "…" : lineas);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "--check-alerts: error inesperado.");
            }
            finally
            {
                // This runs on every early return as well, including when the database was never
                // initialised.
                DataProviderFactory.Cerrar();
                Log.Information("--check-alerts finalizado.");
                Log.CloseAndFlush();
            }
        }

        private static void AplicarIdiomaInicialDesdeConfig()
        {
            var idiomasDisponibles = new[] { "es-ES", "en-US", "fr-FR", "de-DE" };

            try
            {
                // Intentar leer el idioma guardado en BD (clave global = IdUsuario NULL)
                string sql = "SELECT Valor FROM Configuracion WHERE Clave = 'Cfg_Idioma' AND IdUsuario IS NULL LIMIT 1;";
                var resultado = DataProviderFactory.Instancia.EjecutarEscalar(sql, null);
                // A missing row or a NULL value selects en-US, not the system language. The system
                // language is used only when the query throws.
                string codigo = resultado != null && resultado != DBNull.Value
                    ? resultado.ToString()!
                    : "en-US";

                // If the saved code is not a valid culture, the exception here also goes to the
                // catch block, which then applies the system language.
                AplicarCultura(codigo);
                Log.Information("Cultura establecida desde BD: {Idioma}", codigo);
            }
            catch
            {
                // Sin BD conectada → detectar idioma del SO y aplicarlo si está disponible
                var idiomaSO = System.Globalization.CultureInfo.CurrentUICulture.Name;
                // This is an exact name match, so "es-MX" does not match "es-ES" and falls back to
                // en-US.
                var codigo = Array.Exists(idiomasDisponibles, i => i == idiomaSO)
                    ? idiomaSO
                    : "en-US";

                AplicarCultura(codigo);
                Log.Warning("Sin BD — cultura desde SO: {Idioma}", codigo);
            }
        }

        private static void AplicarCultura(string codigo)
        {
            IdiomaHelper.Inicializar();
            IdiomaHelper.CambiarIdioma(codigo);

            // The process-wide defaults must be set before any form is created, so that every form
            // uses this culture.
            var cultura = new System.Globalization.CultureInfo(codigo);
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = cultura;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = cultura;
        }
    }
}
