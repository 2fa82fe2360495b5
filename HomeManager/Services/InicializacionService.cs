/*
 * Brings the application from a cold start to a usable database. It creates folders, sets the
 * language, checks for a saved connection, starts the data provider, creates the schema if needed
 * and checks for an administrator. Each outcome is reported through ResultadoInicializacion flags
 * instead of an exception. The schema, admin and tenant helpers all go through the shared
 * DataProviderFactory.Instancia, so they need the provider to have been initialised first. The
 * schema script is chosen from the engine named in the connection file, and CrearTenantSiNoExiste
 * either reuses the lowest existing IdTenant or inserts a new tenant row.
 */
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Repositories;
using System;
using System.IO;
using System.Text;

namespace HomeManager.Services
{
    public static class InicializacionService
    {
        /// <summary>
        /// The flag combinations that Inicializar returns are: first run is Exitoso true and
        /// NecesitaConfiguracion true; a provider that fails to start is false and true; any
        /// exception is false and false, with Error set; a normal finish is true and false, with
        /// NecesitaCrearAdmin showing whether an admin is missing.
        /// </summary>
        public class ResultadoInicializacion
        {
            public bool   Exitoso                  { get; set; }
            public bool   NecesitaConfiguracion    { get; set; }
            public bool   NecesitaCrearAdmin       { get; set; }
            public string Mensaje                  { get; set; } = string.Empty;
            public Exception? Error                { get; set; }
        }

        /// <summary>
        /// Steps 1 and 2 run even on a first run, because they come before the connection check;
        /// each later step depends on the one before it.
        /// </summary>
        public static ResultadoInicializacion Inicializar()
        {
            try
            {
                // 1. Crear estructura de carpetas
                ConfiguracionHelper.InicializarCarpetas();

                // 2. Inicializar idioma
                IdiomaHelper.Inicializar();

                // 3. Verificar si hay configuración guardada
                if (!ConfiguracionHelper.ExisteConfiguracionConexion())
                {
                    // With no saved connection the provider is never started, so the schema and
                    // admin checks are skipped.
                    return new ResultadoInicializacion
                    {
                        Exitoso              = true,
                        NecesitaConfiguracion = true,
                        Mensaje              = "Primera ejecución. Se necesita configurar la conexión a la base de datos."
                    };
                }

                // 4. Inicializar proveedor de datos
                if (!DataProviderFactory.InicializarDesdeConfig())
                {
                    // NecesitaConfiguracion stays true here so the caller can send the user back
                    // to edit a saved but unusable connection.
                    return new ResultadoInicializacion
                    {
                        Exitoso              = false,
                        NecesitaConfiguracion = true,
                        Mensaje              = "No se pudo conectar a la base de datos. Verifica la configuración."
                    };
                }

                // 5. Crear estructura de BD si no existe
                CrearEstructuraBD();

                // 6. Verificar si hay usuario administrador
                bool necesitaAdmin = !ExisteUsuarioAdmin();

                // Reaching this point means CrearEstructuraBD ran without throwing; errors from
                // its script end up in the catch below.
                return new ResultadoInicializacion
                {
                    Exitoso              = true,
                    NecesitaConfiguracion = false,
                    NecesitaCrearAdmin   = necesitaAdmin,
                    Mensaje              = necesitaAdmin
                                            ? "Base de datos lista. Se necesita crear el usuario administrador."
                                            : "Inicialización completada."
                };
            }
            catch (Exception ex)
            {
                // This catches failures from any step, including folder creation and script
                // execution; the exception is kept in Error for the caller.
                return new ResultadoInicializacion
                {
                    Exitoso = false,
                    NecesitaConfiguracion = false,
                    Mensaje = $"Error durante la inicialización: {ex.Message}",
                    Error   = ex
                };
            }
        }

        /// <summary>
        /// Uses the system UI culture only when its name matches one of the four listed names
        /// exactly, so for example "es-MX" falls back to "en-US".
        /// </summary>
        private static void CambiarIdiomaSegunSistema()
        {
            // Lista los idiomas que tenemos disponibles en nuestra aplicación.
            // Si no se encuentra un idioma ponemos Inglés por defecto
            var idiomasDisponibles = new[] { "es-ES", "en-US", "fr-FR", "de-DE" };

            // Obtiene el idioma del sistema
            string idiomaSistema = System.Globalization.CultureInfo.CurrentUICulture.Name;

            if (Array.Exists(idiomasDisponibles, i => i == idiomaSistema))
            {
                IdiomaHelper.CambiarIdioma(idiomaSistema);
                return;
            }

            IdiomaHelper.CambiarIdioma("en-US");
        }

        /// <summary>
        /// The Tenant table is taken as the marker of an initialised schema, so a database that
        /// already has Tenant never gets the script run again. An empty script, from a missing
        /// config, an unknown engine or a missing file, leaves the database untouched without any
        /// error.
        /// </summary>
        public static void CrearEstructuraBD()
        {
            var provider = DataProviderFactory.Instancia;

            // Verifica si ya existe la tabla Tenant como señal de que la BD está inicializada
            if (!provider.ExisteTabla("Tenant"))
            {
                string script = ObtenerScript();

                if (!string.IsNullOrEmpty(script))
                {
                    provider.EjecutarScript(script);
                }
            }
        }

        /// <summary>
        /// Repeats only the admin check from Inicializar and does not touch folders, language or
        /// the provider, so Instancia must already be usable.
        /// </summary>
        public static ResultadoInicializacion VerificarEstadoInicial()
        {
            try
            {
                bool necesitaAdmin = !ExisteUsuarioAdmin();

                return new ResultadoInicializacion
                {
                    Exitoso               = true,
                    NecesitaConfiguracion = false,
                    NecesitaCrearAdmin    = necesitaAdmin,
                    Mensaje               = necesitaAdmin
                                                ? "Se necesita crear el administrador."
                                                : "Inicialización completada."
                };
            }
            catch (Exception ex)
            {
                return new ResultadoInicializacion
                {
                    Exitoso = false,
                    Mensaje = ex.Message,
                    Error   = ex
                };
            }
        }

        /// <summary>
        /// MariaDB and MySQL share one script. Every failure path returns an empty string rather
        /// than throwing.
        /// </summary>
        private static string ObtenerScript()
        {
            var config = ConfiguracionHelper.LeerJson<ConexionConfig>(
                            ConfiguracionHelper.RutaFicheroConexion);

            if (config is null) return string.Empty;

            string nombreScript = config.Motor switch
            {
                "SQLite"    => "script_sqlite.sql",
                "MariaDB"   => "script_mariadb.sql",
                "MySQL"     => "script_mariadb.sql",
                "SqlServer" => "script_sqlserver.sql",
                _           => string.Empty
            };

            if (string.IsNullOrEmpty(nombreScript)) return string.Empty;

            // The path is resolved against the application's base directory, so it does not depend
            // on the current working directory.
            string rutaSql = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "Assets", "SQL", nombreScript);

            if (!File.Exists(rutaSql)) return string.Empty;

            return File.ReadAllText(rutaSql, Encoding.UTF8);
        }

        /// <summary>
        /// Any exception, for example when the Usuario table does not exist yet, is read as "no
        /// admin", which makes Inicializar ask for one to be created.
        /// </summary>
        private static bool ExisteUsuarioAdmin()
        {
            try
            {
                var resultado = DataProviderFactory.Instancia.EjecutarEscalar(
                                    "SELECT COUNT(*) FROM Usuario WHERE Rol = 1 AND Activo = 1;", null);

                // Convert.ToInt32 accepts whichever numeric type the provider returns for
                // COUNT(*).
                return Convert.ToInt32(resultado) > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the lowest IdTenant if any tenant exists, so repeated calls reuse the same row;
        /// otherwise it inserts one and returns its new id.
        /// </summary>
        public static int CrearTenantSiNoExiste(string nombreHogar)
        {
            // Comprueba si ya existe un Tenant
            var countResult = DataProviderFactory.Instancia.EjecutarEscalar(
                                  "SELECT COUNT(*) FROM Tenant;", null);

            if (Convert.ToInt32(countResult) > 0)
            {
                // Ya existe — devuelve el primero
                var motor = HomeManager.Helpers.ConfiguracionHelper.LeerJson<HomeManager.Repositories.ConexionConfig>(
                    HomeManager.Helpers.ConfiguracionHelper.RutaFicheroConexion)?.Motor;

                // Only "SqlServer" gets TOP 1. Every other engine uses LIMIT 1, and so does an
                // unreadable config, where motor is null.
                string sqlPrimero = motor == "SqlServer"
                    ? "SELECT TOP 1 IdTenant FROM Tenant ORDER BY IdTenant;"
                    : "SELECT IdTenant FROM Tenant ORDER BY IdTenant LIMIT 1;";

                var tabla = HomeManager.Repositories.DataProviderFactory.Instancia.EjecutarConsulta(sqlPrimero, null);

                // If the count was positive but this query returns no rows, execution falls
                // through and a new tenant is inserted.
                if (tabla.Rows.Count > 0)
                    return Convert.ToInt32(tabla.Rows[0]["IdTenant"]);
            }

            // No existe o no hay filas — crear nuevo
            string sql = @"INSERT INTO Tenant (
                Nombre, Email, Plan,
                EstadoSuscripcion, FechaInicioPlan,
                LimiteAmbitos, LimiteUsuarios,
                AlmacenamientoMB, Activo, FechaCreacion)
                VALUES (
                @nombre, @email, 1,
                1, @fechaInicio,
                999, 999,
                999999, 1, @fechaCreacion);";

            // The email is an empty string, and both dates are written as formatted text, with the
            // start date taken from today and the creation time from the local clock.
            var parametros = new System.Collections.Generic.Dictionary<string, object>
            {
                { "@nombre",        nombreHogar },
                { "@email",         "" },
                { "@fechaInicio",   DateTime.Today.ToString("yyyy-MM-dd") },
                { "@fechaCreacion", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }
            };

            DataProviderFactory.Instancia.EjecutarComando(sql, parametros);
            // The id is read right after the insert from the same provider instance and narrowed
            // to int.
            return (int)DataProviderFactory.Instancia.UltimoIdInsertado();
        }
    }
}
