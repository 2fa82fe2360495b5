/*
 * Builds an isolated test database the way the program's first run does: it points
 * ConfiguracionHelper at a new temporary folder, starts the static data provider for SQLite or
 * MariaDB, saves the connection file, creates the schema and, unless told not to, the household,
 * administrator and first scope. Each test creates one with `using` and reads IdTenant, IdUsuario
 * and IdAmbito from it. Dispose closes the shared provider and deletes the folder. Because
 * DataProviderFactory.Instancia is static, two instances must never be alive at once, which is why
 * parallel test runs are disabled above.
 */
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Repositories;
using HomeManager.Services;

// El proveedor de datos es estático (DataProviderFactory.Instancia): las pruebas no corren en paralelo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HomeManager.Tests;

/// <summary>
/// Base de datos de prueba en una carpeta temporal, creada como la crea el primer arranque del
/// programa: conexion.json → DataProviderFactory → CrearEstructuraBD → hogar, administrador y ámbito
/// (FormCrearAdmin / ConfiguracionInicialViewModel).
/// </summary>
public sealed class BaseDatosPrueba : IDisposable
{
    /// <summary>
    /// Login of the administrator that CrearAdministrador creates.
    /// </summary>
    public const string EmailAdmin = "admin@casa.test";
    public const string PasswordAdmin = "Clave1234!";

    public string Carpeta { get; }
    /// <summary>
    /// These ids are set only by CrearAdministrador, so they stay 0 when the constructor gets
    /// crearAdmin false.
    /// </summary>
    public int IdTenant { get; private set; }
    public int IdUsuario { get; private set; }
    public int IdAmbito { get; private set; }

    public BaseDatosPrueba(string motor = "SQLite", bool crearAdmin = true)
    {
        // The GUID in "N" format (32 hex digits, no dashes) gives each instance its own folder, so
        // files left by one test never reach another.
        Carpeta = Path.Combine(Path.GetTempPath(), "hm-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Carpeta);
        // Runs before any ConfiguracionHelper path is read below, so RutaSQLiteDefecto and
        // RutaFicheroConexion belong to this base directory.
        ConfiguracionHelper.SetDirectorioBase(Carpeta);
        ConfiguracionHelper.InicializarCarpetas();

        // Any motor other than exactly "SQLite" goes to MariaDB.
        var cfg = motor == "SQLite"
            ? new ConexionConfig { Motor = "SQLite", RutaSQLite = ConfiguracionHelper.RutaSQLiteDefecto }
            : ConfigMariaDB();
        // When no connection can be made, the constructor throws here, before any schema work.
        if (!DataProviderFactory.Inicializar(cfg))
            throw new InvalidOperationException($"No se pudo conectar a {motor}");
        // The configuration is written only after the connection succeeded.
        ConfiguracionHelper.GuardarJson(ConfiguracionHelper.RutaFicheroConexion, cfg);
        // The MariaDB test database is shared between runs and keeps old tables, so it is emptied
        // before CrearEstructuraBD. The SQLite file lives in the new folder and starts empty.
        if (motor != "SQLite") VaciarMariaDB();

        InicializacionService.CrearEstructuraBD();
        if (crearAdmin) CrearAdministrador();
    }

    /// <summary>
    /// MariaDB de pruebas en este equipo (.ci/run la crea): HM_MARIADB_HOST/PORT/DB/USER/PASSWORD.
    /// </summary>
    public static ConexionConfig ConfigMariaDB()
    {
        var cfg = new ConexionConfig
        {
            Motor = "MariaDB",
            Servidor = Environment.GetEnvironmentVariable("HM_MARIADB_HOST") ?? "127.0.0.1",
            Puerto = int.Parse(Environment.GetEnvironmentVariable("HM_MARIADB_PORT") ?? "3306"),
            BaseDatos = Environment.GetEnvironmentVariable("HM_MARIADB_DB") ?? "homemanager_test",
            Usuario = Environment.GetEnvironmentVariable("HM_MARIADB_USER") ?? "homemanager",
        };
        cfg.EstablecerPassword(Environment.GetEnvironmentVariable("HM_MARIADB_PASSWORD") ?? "homemanager");
        return cfg;
    }

    /// <summary>
    /// Lists every table of the current schema from information_schema and drops each one. Foreign
    /// key checks are off while dropping, so the drop order does not matter, and they are switched
    /// back on at the end.
    /// </summary>
    private static void VaciarMariaDB()
    {
        var p = DataProviderFactory.Instancia;
        var tablas = p.EjecutarConsulta("SELECT TABLE_NAME FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE();", null);
        p.EjecutarComando("SET FOREIGN_KEY_CHECKS = 0;", null);
        foreach (System.Data.DataRow fila in tablas.Rows)
            p.EjecutarComando($"DROP TABLE `{fila[0]}`;", null);
        p.EjecutarComando("SET FOREIGN_KEY_CHECKS = 1;", null);
    }

    /// <summary>Los pasos de FormCrearAdmin: hogar, administrador y primer ámbito.</summary>
    public void CrearAdministrador()
    {
        // Same order as the first run: household first, then the user that belongs to it, then the
        // scope owned by that user.
        IdTenant = InicializacionService.CrearTenantSiNoExiste("Casa de prueba");
        var usuario = new Usuario { IdTenant = IdTenant, Nombre = "Admin", Email = EmailAdmin, Rol = 1 };
        var resUsuario = UsuarioService.Crear(usuario, PasswordAdmin);
        // A failed setup step fails the calling test with the service's own message.
        Assert.True(resUsuario.Exitoso, resUsuario.Mensaje);
        IdUsuario = resUsuario.IdGenerado;

        var resAmbito = AmbitoService.Crear(new Ambito
        {
            IdTenant = IdTenant, Nombre = "Familia", Tipo = 1,
            IdCreadoPor = IdUsuario, IdPropietario = IdUsuario
        });
        Assert.True(resAmbito.Exitoso, resAmbito.Mensaje);
        IdAmbito = resAmbito.IdGenerado;
    }

    /// <summary>
    /// The shared provider is closed first. Then SQLite's connection pools are cleared, because a
    /// pooled connection keeps the database file open and the folder could not be deleted. A
    /// remaining IOException is swallowed, so cleanup never fails a test.
    /// </summary>
    public void Dispose()
    {
        DataProviderFactory.Cerrar();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Carpeta, true); } catch (IOException) { }
    }
}
