/*
 * Creates and migrates parts of the schema, and wipes and rebuilds one tenant's data. Each schema
 * method reads the connection config to choose SQL for SQL Server or MariaDB/MySQL, and uses
 * SQLite syntax for any other or missing engine. Every statement runs through the shared
 * DataProviderFactory.Instancia, and the startup methods log failures instead of throwing.
 * Reinicializar drives the rebuild: it captures or validates the admin, deletes the tenant's rows
 * with foreign-key checks switched off, and reinserts configuration. It then restores or creates
 * the admin, creates a new ámbito linked to that admin, and either loads the standard category
 * tree or moves the kept categories into the new ámbito.
 */
namespace HomeManager.Services;

/// <summary>
/// Servicio para la inicialización y reinicialización
/// de la base de datos por el administrador.
///
/// Operaciones disponibles:
///   - Reinicialización con opciones de admin y categorías
///   - Aplicar migraciones pendientes (v1.0.5, v1.0.6)
///
/// Patrón GoF: Facade.
/// </summary>
using System;
using System.Collections.Generic;
using HomeManager.Models;
using Serilog;

/// <summary>
/// Keeps no fields. The engine is worked out again from the config file inside each method that
/// needs it, and the later steps of Reinicializar depend on ids returned by the earlier ones.
/// </summary>
public static class InicializacionBDService
{
    /// <summary>
    /// Opciones de gestión del administrador.
    /// </summary>
    public enum OpcionAdmin
    {
        /// <summary>
        /// With this option, Reinicializar reads the current admin before deleting anything and
        /// reinserts it with the same name, email and password hash. If no active admin is found,
        /// the method goes down the same path as Recrear.
        /// </summary>
        Mantener = 0,
        /// <summary>
        /// Any existing admin is ignored, and the three nuevoAdmin arguments must all be non-blank
        /// and pass validation, or Reinicializar returns a failure.
        /// </summary>
        Recrear = 1
    }

    /// <summary>
    /// Opciones de gestión de categorías.
    /// </summary>
    public enum OpcionCategorias
    {
        /// <summary>
        /// The categories of idAmbitoParaCategorias survive the wipe and are then repointed to the
        /// newly created ámbito instead of loading the standard tree.
        /// </summary>
        Respetar = 0,
        /// <summary>
        /// All of the tenant's categories are deleted, and the standard tree is created in the new
        /// ámbito.
        /// </summary>
        CargarEstandar = 1,
        /// <summary>
        /// Behaves like CargarEstandar, but CargarCategoriasEstandar first sets Activo = 0 on the
        /// target ámbito's categories before it creates the tree.
        /// </summary>
        ReemplazarConEstandar = 2
    }

    /// <summary>
    /// Obtiene el admin actual del tenant.
    /// Devuelve null si no hay admin.
    /// </summary>
    public static Usuario? ObtenerAdmin(int idTenant)
    {
        // The config may be null. In that case config?.Motor is null, no comparison below matches,
        // and the LIMIT form is used.
        var config = Helpers.ConfiguracionHelper.LeerJson<
            Repositories.ConexionConfig>(
            Helpers.ConfiguracionHelper.RutaFicheroConexion);
        // SQL Server has no LIMIT, so its row limit goes in as TOP 1 after SELECT, and the other
        // engines append LIMIT 1 instead. Example for MySQL: the query ends with "ORDER BY
        // IdUsuario LIMIT 1;" and has no TOP.
        string top = config?.Motor == "SqlServer"
            ? "SELECT TOP 1 * FROM Usuario" : "SELECT * FROM Usuario";
        string sufijo = config?.Motor == "SqlServer"
            ? "" : " LIMIT 1";

        // Only active users with Rol = 1 match. Ordering by IdUsuario makes the lowest id win when
        // a tenant has several admins.
        string sql = $"{top}\r\n                    WHERE IdTenant = @idTenant AND Rol = 1 AND Activo = 1\r\n                    ORDER BY IdUsuario{sufijo};";

        var parametros = new Dictionary<string, object>
        {
            ["@idTenant"] = idTenant
        };

        var tabla = Repositories.DataProviderFactory.Instancia
            .EjecutarConsulta(sql, parametros);

        // No matching row gives null, which Reinicializar treats as having no admin to keep.
        if (tabla.Rows.Count == 0)
            return null;

        // Columns are read by name, and Convert turns whatever the engine stored (for example
        // integer flags or text dates in SQLite) into int, bool and DateTime.
        var row = tabla.Rows[0];
        return new Usuario
        {
            IdUsuario    = Convert.ToInt32(row["IdUsuario"]),
            IdTenant     = Convert.ToInt32(row["IdTenant"]),
            Nombre       = row["Nombre"].ToString(),
            Email        = row["Email"].ToString(),
            PasswordHash = row["PasswordHash"].ToString(),
            Rol          = Convert.ToInt32(row["Rol"]),
            Activo       = Convert.ToBoolean(row["Activo"]),
            FechaCreacion = Convert.ToDateTime(row["FechaCreacion"])
        };
    }

    /// <summary>
    /// Crea la tabla MovimientoDeuda si no existe.
    /// Se ejecuta al arrancar la aplicación.
    /// </summary>
    public static void CrearTablaMovimientoDeudaSiNoExiste()
    {
        // Any failure is logged as a warning and swallowed, so a caller at startup carries on even
        // when the table could not be created.
        try
        {
            var config = Helpers.ConfiguracionHelper.LeerJson<
                Repositories.ConexionConfig>(
                Helpers.ConfiguracionHelper.RutaFicheroConexion);

            string sql;

            // SQL Server needs an explicit IF NOT EXISTS lookup in INFORMATION_SCHEMA, while the
            // other two variants use CREATE TABLE IF NOT EXISTS. Every variant does nothing when
            // the table already exists, so the method can run on every start.
            if (config?.Motor == "SqlServer")
            {
                sql = @"IF NOT EXISTS (
                        SELECT * FROM INFORMATION_SCHEMA.TABLES
                        WHERE TABLE_NAME = 'MovimientoDeuda')
                    CREATE TABLE MovimientoDeuda (
                        IdMovimientoDeuda INT NOT NULL IDENTITY(1,1),
                        IdMovimiento      INT NOT NULL,
                        IdDeuda           INT NOT NULL,
                        ImporteAplicado   DECIMAL(18,2) NOT NULL DEFAULT 0,
                        FechaCreacion     DATETIME NOT NULL,
                        CONSTRAINT PK_MovimientoDeuda
                            PRIMARY KEY (IdMovimientoDeuda),
                        CONSTRAINT FK_MovDeuda_Mov
                            FOREIGN KEY (IdMovimiento)
                            REFERENCES Movimiento(IdMovimiento),
                        CONSTRAINT FK_MovDeuda_Deuda
                            FOREIGN KEY (IdDeuda)
                            REFERENCES Deuda(IdDeuda));";
            }
            else if (config?.Motor == "MariaDB" ||
                     config?.Motor == "MySQL")
            {
                sql = @"CREATE TABLE IF NOT EXISTS MovimientoDeuda (
                        IdMovimientoDeuda INT NOT NULL AUTO_INCREMENT,
                        IdMovimiento      INT NOT NULL,
                        IdDeuda           INT NOT NULL,
                        ImporteAplicado   DECIMAL(18,2) NOT NULL DEFAULT 0,
                        FechaCreacion     DATETIME NOT NULL,
                        PRIMARY KEY (IdMovimientoDeuda),
                        FOREIGN KEY (IdMovimiento)
                            REFERENCES Movimiento(IdMovimiento),
                        FOREIGN KEY (IdDeuda)
                            REFERENCES Deuda(IdDeuda)
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;";
            }
            else
            {
                // SQLite form for any other Motor value or a missing config: REAL holds the
                // amount, TEXT holds the date, and the key uses AUTOINCREMENT.
                sql = @"CREATE TABLE IF NOT EXISTS MovimientoDeuda (
                        IdMovimientoDeuda INTEGER PRIMARY KEY AUTOINCREMENT,
                        IdMovimiento      INTEGER NOT NULL,
                        IdDeuda           INTEGER NOT NULL,
                        ImporteAplicado   REAL NOT NULL DEFAULT 0,
                        FechaCreacion     TEXT NOT NULL,
                        FOREIGN KEY (IdMovimiento)
                            REFERENCES Movimiento(IdMovimiento),
                        FOREIGN KEY (IdDeuda)
                            REFERENCES Deuda(IdDeuda));";
            }

            // The parameters are null because the statement has no placeholders.
            Repositories.DataProviderFactory.Instancia
                .EjecutarComando(sql, null);

            Log.Information(
                "[InicializacionBD] Tabla MovimientoDeuda verificada/creada correctamente.");
        }
        catch (Exception ex)
        {
            Log.Warning(
                ex,
                "[InicializacionBD] Error al crear tabla MovimientoDeuda: {Error}",
                ex.Message);
        }
    }

    /// <summary>
    /// Aplica la migración v1.0.5 si no ha sido aplicada.
    /// Se ejecuta al arrancar la aplicación.
    /// </summary>
    public static void AplicarMigracionV105SiNecesario()
    {
        // If the migration fails before its marker column is added, the check below finds no
        // marker, so the whole migration is tried again on the next start.
        try
        {
            var config = Helpers.ConfiguracionHelper.LeerJson<
                Repositories.ConexionConfig>(
                Helpers.ConfiguracionHelper.RutaFicheroConexion);

            string sqlCheck;

            // Comprobar si la columna IdCuentaVinculada ya existe
            if (config?.Motor == "SqlServer")
            {
                sqlCheck = @"SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS
                          WHERE TABLE_NAME = 'Cuenta'
                            AND COLUMN_NAME = 'IdCuentaVinculada';";
            }
            else if (config?.Motor == "MariaDB" ||
                     config?.Motor == "MySQL")
            {
                // DATABASE() limits the lookup to the current schema, because INFORMATION_SCHEMA
                // on MariaDB/MySQL covers every database on the server.
                sqlCheck = @"SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS
                          WHERE TABLE_SCHEMA = DATABASE()
                            AND TABLE_NAME = 'Cuenta'
                            AND COLUMN_NAME = 'IdCuentaVinculada';";
            }
            else
            {
                sqlCheck = @"SELECT COUNT(*) FROM pragma_table_info('Cuenta')
                          WHERE name = 'IdCuentaVinculada';";
            }

            // IdCuentaVinculada is the marker for the whole v1.0.5 migration. A count above zero,
            // for example 1, returns before any of the seven statements below runs.
            var resultado = Repositories.DataProviderFactory.Instancia.EjecutarEscalar(sqlCheck, null);
            if (resultado != null && Convert.ToInt32(resultado) > 0)
            {
                Log.Information("[InicializacionBD] Migración v1.0.5 ya aplicada.");
                return;
            }

            // Aplicar migración
            string sqlCierre;
            string sqlVinculada;
            string sqlIdCierre;
            string sqlPospuesto;
            string sqlEsCuota;
            string sqlTotalCuotas;
            string sqlNumCuota;

            // Each SQL Server statement carries its own existence check, so it is skipped on a
            // rerun. The MariaDB/MySQL and SQLite ALTERs have no such guard and rely only on the
            // marker check above.
            if (config?.Motor == "SqlServer")
            {
                sqlCierre = @"
IF NOT EXISTS (
    SELECT * FROM INFORMATION_SCHEMA.TABLES
    WHERE TABLE_NAME = 'CierreCredito')
BEGIN
    CREATE TABLE CierreCredito (
        IdCierre             INT          NOT NULL IDENTITY(1,1),
        IdTenant             INT          NOT NULL,
        IdCuenta             INT          NOT NULL,
        FechaInicio          DATE         NOT NULL,
        FechaCierre          DATE         NOT NULL,
        FechaPago            DATE         NULL,
        ImporteTotal         DECIMAL(12,2) NOT NULL DEFAULT 0,
        Estado               TINYINT      NOT NULL DEFAULT 0,
        IdMovimientoGenerado INT          NULL,
        FechaCreacion        DATETIME     NOT NULL,
        CONSTRAINT PK_CierreCredito PRIMARY KEY (IdCierre),
        CONSTRAINT FK_CierreCredito_Tenant
            FOREIGN KEY (IdTenant) REFERENCES Tenant(IdTenant),
        CONSTRAINT FK_CierreCredito_Cuenta
            FOREIGN KEY (IdCuenta) REFERENCES Cuenta(IdCuenta)
    );
END";
                sqlVinculada = @"IF NOT EXISTS (
                            SELECT * FROM INFORMATION_SCHEMA.COLUMNS
                            WHERE TABLE_NAME='Cuenta'
                              AND COLUMN_NAME='IdCuentaVinculada')
                          ALTER TABLE Cuenta ADD IdCuentaVinculada INT NULL;";
                sqlIdCierre = @"IF NOT EXISTS (
                            SELECT * FROM INFORMATION_SCHEMA.COLUMNS
                            WHERE TABLE_NAME='Movimiento'
                              AND COLUMN_NAME='IdCierre')
                          ALTER TABLE Movimiento ADD IdCierre INT NULL;";
                sqlPospuesto = @"IF NOT EXISTS (
                            SELECT * FROM INFORMATION_SCHEMA.COLUMNS
                            WHERE TABLE_NAME='Movimiento'
                              AND COLUMN_NAME='PospuestoSiguienteCiclo')
                          ALTER TABLE Movimiento
                            ADD PospuestoSiguienteCiclo BIT NOT NULL DEFAULT 0;";
                sqlEsCuota = @"IF NOT EXISTS (
                            SELECT * FROM INFORMATION_SCHEMA.COLUMNS
                            WHERE TABLE_NAME='Movimiento'
                              AND COLUMN_NAME='EsCuotaTarjeta')
                          ALTER TABLE Movimiento
                            ADD EsCuotaTarjeta BIT NOT NULL DEFAULT 0;";
                sqlTotalCuotas = @"IF NOT EXISTS (
                            SELECT * FROM INFORMATION_SCHEMA.COLUMNS
                            WHERE TABLE_NAME='Movimiento'
                              AND COLUMN_NAME='TotalCuotasTarjeta')
                          ALTER TABLE Movimiento ADD TotalCuotasTarjeta INT NULL;";
                sqlNumCuota = @"IF NOT EXISTS (
                            SELECT * FROM INFORMATION_SCHEMA.COLUMNS
                            WHERE TABLE_NAME='Movimiento'
                              AND COLUMN_NAME='NumeroCuotaTarjeta')
                          ALTER TABLE Movimiento ADD NumeroCuotaTarjeta INT NULL;";
            }
            else if (config?.Motor == "MariaDB" || config?.Motor == "MySQL")
            {
                sqlCierre = @"
CREATE TABLE IF NOT EXISTS CierreCredito (
    IdCierre             INT           NOT NULL AUTO_INCREMENT,
    IdTenant             INT           NOT NULL,
    IdCuenta             INT           NOT NULL,
    FechaInicio          DATE          NOT NULL,
    FechaCierre          DATE          NOT NULL,
    FechaPago            DATE          NULL,
    ImporteTotal         DECIMAL(12,2) NOT NULL DEFAULT 0,
    Estado               TINYINT       NOT NULL DEFAULT 0,
    IdMovimientoGenerado INT           NULL,
    FechaCreacion        DATETIME      NOT NULL,
    PRIMARY KEY (IdCierre),
    FOREIGN KEY (IdTenant) REFERENCES Tenant(IdTenant),
    FOREIGN KEY (IdCuenta) REFERENCES Cuenta(IdCuenta)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;";
                // Nothing guards this ALTER with an existence check. Running it once the column
                // exists raises a duplicate-column error, so the marker check must stay ahead of
                // these statements.
                sqlVinculada = @"ALTER TABLE Cuenta
                          ADD COLUMN IdCuentaVinculada INT NULL;";
                sqlIdCierre = @"ALTER TABLE Movimiento ADD COLUMN IdCierre INT NULL;";
                sqlPospuesto = @"ALTER TABLE Movimiento
                          ADD COLUMN PospuestoSiguienteCiclo TINYINT(1)
                              NOT NULL DEFAULT 0;";
                sqlEsCuota = @"ALTER TABLE Movimiento
                          ADD COLUMN EsCuotaTarjeta TINYINT(1)
                              NOT NULL DEFAULT 0;";
                sqlTotalCuotas = @"ALTER TABLE Movimiento
                          ADD COLUMN TotalCuotasTarjeta INT NULL;";
                sqlNumCuota = @"ALTER TABLE Movimiento
                          ADD COLUMN NumeroCuotaTarjeta INT NULL;";
            }
            else
            {
                // In SQLite, dates are TEXT, amounts are REAL and flags are INTEGER. Each ALTER
                // TABLE adds exactly one column.
                sqlCierre = @"
CREATE TABLE IF NOT EXISTS CierreCredito (
    IdCierre             INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTenant             INTEGER NOT NULL,
    IdCuenta             INTEGER NOT NULL,
    FechaInicio          TEXT    NOT NULL,
    FechaCierre          TEXT    NOT NULL,
    FechaPago            TEXT    NULL,
    ImporteTotal         REAL    NOT NULL DEFAULT 0,
    Estado               INTEGER NOT NULL DEFAULT 0,
    IdMovimientoGenerado INTEGER NULL,
    FechaCreacion        TEXT    NOT NULL,
    FOREIGN KEY (IdTenant) REFERENCES Tenant(IdTenant),
    FOREIGN KEY (IdCuenta) REFERENCES Cuenta(IdCuenta));";
                sqlVinculada = @"ALTER TABLE Cuenta
                          ADD COLUMN IdCuentaVinculada INTEGER NULL;";
                sqlIdCierre = @"ALTER TABLE Movimiento
                          ADD COLUMN IdCierre INTEGER NULL;";
                sqlPospuesto = @"ALTER TABLE Movimiento
                          ADD COLUMN PospuestoSiguienteCiclo
                              INTEGER NOT NULL DEFAULT 0;";
                sqlEsCuota = @"ALTER TABLE Movimiento
                          ADD COLUMN EsCuotaTarjeta INTEGER NOT NULL DEFAULT 0;";
                sqlTotalCuotas = @"ALTER TABLE Movimiento
                          ADD COLUMN TotalCuotasTarjeta INTEGER NULL;";
                sqlNumCuota = @"ALTER TABLE Movimiento
                          ADD COLUMN NumeroCuotaTarjeta INTEGER NULL;";
            }

            // The statements run in this fixed order, and the first exception skips the rest and
            // goes to the catch. CierreCredito runs before the marker column, so a failure there
            // leaves the marker absent and the migration is attempted again later.
            Repositories.DataProviderFactory.Instancia.EjecutarComando(sqlCierre, null);
            Repositories.DataProviderFactory.Instancia.EjecutarComando(sqlVinculada, null);
            Repositories.DataProviderFactory.Instancia.EjecutarComando(sqlIdCierre, null);
            Repositories.DataProviderFactory.Instancia.EjecutarComando(sqlPospuesto, null);
            Repositories.DataProviderFactory.Instancia.EjecutarComando(sqlEsCuota, null);
            Repositories.DataProviderFactory.Instancia.EjecutarComando(sqlTotalCuotas, null);
            Repositories.DataProviderFactory.Instancia.EjecutarComando(sqlNumCuota, null);

            Log.Information("[InicializacionBD] Migración v1.0.5 aplicada correctamente.");
        }
        catch (Exception ex)
        {
            Log.Warning(
                ex,
                "[InicializacionBD] Error al aplicar migración v1.0.5: {Error}",
                ex.Message);
        }
    }

    /// <summary>
    /// Aplica la migración v1.0.6 si no ha sido aplicada.
    /// Crea MovimientoPeriodico y PlanPagoPeriodico.
    /// Se ejecuta al arrancar la aplicación.
    /// </summary>
    public static void AplicarMigracionV106SiNecesario()
    {
        // Follows the v1.0.5 pattern, but the marker is the MovimientoPeriodico table rather than
        // a column. An already-applied migration returns without writing a log line.
        try
        {
            var config = Helpers.ConfiguracionHelper.LeerJson<
                Repositories.ConexionConfig>(
                Helpers.ConfiguracionHelper.RutaFicheroConexion);

            string sqlCheck;
            if (config?.Motor == "SqlServer")
            {
                // sys.tables lists the user tables of the current database only, so no schema
                // filter is added.
                sqlCheck = @"SELECT COUNT(*) FROM sys.tables
                          WHERE name = 'MovimientoPeriodico';";
            }
            else if (config?.Motor == "MariaDB" ||
                     config?.Motor == "MySQL")
            {
                sqlCheck = @"SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES
                          WHERE TABLE_SCHEMA = DATABASE()
                            AND TABLE_NAME = 'MovimientoPeriodico';";
            }
            else
            {
                // sqlite_master has one row per schema object. The type='table' filter keeps an
                // index or view with the same name from counting.
                sqlCheck = @"SELECT COUNT(*) FROM sqlite_master
                          WHERE type='table'
                            AND name='MovimientoPeriodico';";
            }

            var res = Repositories.DataProviderFactory.Instancia
                .EjecutarEscalar(sqlCheck, null);
            // A count of 1 means the table exists, and all three statements below are skipped.
            if (res != null && Convert.ToInt32(res) > 0)
                return; // ya aplicada

            string sqlCrear;
            string sqlCrearPlan;
            string sqlAlter;

            if (config?.Motor == "SqlServer")
            {
                // On SQL Server, the IF NOT EXISTS guards repeat the marker check per table, so a
                // statement that already took effect is skipped.
                sqlCrear = @"
                        IF NOT EXISTS (SELECT * FROM sys.tables
                                       WHERE name='MovimientoPeriodico')
                        CREATE TABLE MovimientoPeriodico (
                            IdPeriodico         INT NOT NULL IDENTITY(1,1),
                            IdTenant            INT NOT NULL,
                            IdAmbito            INT NOT NULL,
                            IdUsuario           INT NOT NULL,
                            Nombre              NVARCHAR(200) NOT NULL,
                            Descripcion         NVARCHAR(500) NULL,
                            IdCategoria         INT NOT NULL,
                            IdCuenta            INT NOT NULL,
                            TipoMovimiento      TINYINT NOT NULL DEFAULT 1,
                            ImporteBase         DECIMAL(12,2) NOT NULL DEFAULT 0,
                            TipoPeriodicidad    TINYINT NOT NULL DEFAULT 1,
                            DiaDelMes           TINYINT NOT NULL DEFAULT 1,
                            FechaInicio         DATE NOT NULL,
                            FechaFin            DATE NULL,
                            DiasAntelacionAviso INT NOT NULL DEFAULT 7,
                            Activo              BIT NOT NULL DEFAULT 1,
                            FechaCreacion       DATETIME NOT NULL,
                            CONSTRAINT PK_MovimientoPeriodico
                                PRIMARY KEY (IdPeriodico));";

                // None of the dialects declares a foreign key on PlanPagoPeriodico, so IdPeriodico
                // is tied to MovimientoPeriodico by value only.
                sqlCrearPlan = @"
                        IF NOT EXISTS (SELECT * FROM sys.tables
                                       WHERE name='PlanPagoPeriodico')
                        CREATE TABLE PlanPagoPeriodico (
                            IdPlan      INT NOT NULL IDENTITY(1,1),
                            IdPeriodico INT NOT NULL,
                            Mes         TINYINT NOT NULL,
                            Dia         TINYINT NOT NULL DEFAULT 1,
                            Importe     DECIMAL(12,2) NOT NULL DEFAULT 0,
                            CONSTRAINT PK_PlanPago PRIMARY KEY (IdPlan));";

                sqlAlter = @"
                        IF NOT EXISTS (
                            SELECT * FROM INFORMATION_SCHEMA.COLUMNS
                            WHERE TABLE_NAME='Movimiento'
                              AND COLUMN_NAME='IdMovimientoPeriodico')
                        ALTER TABLE Movimiento
                            ADD IdMovimientoPeriodico INT NULL;";
            }
            else if (config?.Motor == "MariaDB" || config?.Motor == "MySQL")
            {
                sqlCrear = @"
                        CREATE TABLE IF NOT EXISTS MovimientoPeriodico (
                            IdPeriodico         INT NOT NULL AUTO_INCREMENT,
                            IdTenant            INT NOT NULL,
                            IdAmbito            INT NOT NULL,
                            IdUsuario           INT NOT NULL,
                            Nombre              VARCHAR(200) NOT NULL,
                            Descripcion         VARCHAR(500) NULL,
                            IdCategoria         INT NOT NULL,
                            IdCuenta            INT NOT NULL,
                            TipoMovimiento      TINYINT NOT NULL DEFAULT 1,
                            ImporteBase         DECIMAL(12,2) NOT NULL DEFAULT 0,
                            TipoPeriodicidad    TINYINT NOT NULL DEFAULT 1,
                            DiaDelMes           TINYINT NOT NULL DEFAULT 1,
                            FechaInicio         DATE NOT NULL,
                            FechaFin            DATE NULL,
                            DiasAntelacionAviso INT NOT NULL DEFAULT 7,
                            Activo              TINYINT(1) NOT NULL DEFAULT 1,
                            FechaCreacion       DATETIME NOT NULL,
                            PRIMARY KEY (IdPeriodico)
                        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;";

                sqlCrearPlan = @"
                        CREATE TABLE IF NOT EXISTS PlanPagoPeriodico (
                            IdPlan      INT NOT NULL AUTO_INCREMENT,
                            IdPeriodico INT NOT NULL,
                            Mes         TINYINT NOT NULL,
                            Dia         TINYINT NOT NULL DEFAULT 1,
                            Importe     DECIMAL(12,2) NOT NULL DEFAULT 0,
                            PRIMARY KEY (IdPlan)
                        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;";

                sqlAlter = @"ALTER TABLE Movimiento
                          ADD COLUMN IdMovimientoPeriodico INT NULL;";
            }
            else
            {
                sqlCrear = @"
                        CREATE TABLE IF NOT EXISTS MovimientoPeriodico (
                            IdPeriodico         INTEGER PRIMARY KEY AUTOINCREMENT,
                            IdTenant            INTEGER NOT NULL,
                            IdAmbito            INTEGER NOT NULL,
                            IdUsuario           INTEGER NOT NULL,
                            Nombre              TEXT NOT NULL,
                            Descripcion         TEXT NULL,
                            IdCategoria         INTEGER NOT NULL,
                            IdCuenta            INTEGER NOT NULL,
                            TipoMovimiento      INTEGER NOT NULL DEFAULT 1,
                            ImporteBase         REAL NOT NULL DEFAULT 0,
                            TipoPeriodicidad    INTEGER NOT NULL DEFAULT 1,
                            DiaDelMes           INTEGER NOT NULL DEFAULT 1,
                            FechaInicio         TEXT NOT NULL,
                            FechaFin            TEXT NULL,
                            DiasAntelacionAviso INTEGER NOT NULL DEFAULT 7,
                            Activo              INTEGER NOT NULL DEFAULT 1,
                            FechaCreacion       TEXT NOT NULL);";

                sqlCrearPlan = @"
                        CREATE TABLE IF NOT EXISTS PlanPagoPeriodico (
                            IdPlan      INTEGER PRIMARY KEY AUTOINCREMENT,
                            IdPeriodico INTEGER NOT NULL,
                            Mes         INTEGER NOT NULL,
                            Dia         INTEGER NOT NULL DEFAULT 1,
                            Importe     REAL NOT NULL DEFAULT 0);";

                sqlAlter = @"ALTER TABLE Movimiento
                          ADD COLUMN IdMovimientoPeriodico INTEGER NULL;";
            }

            // MovimientoPeriodico, the marker, is created first. Once it exists, the check above
            // treats the migration as applied on later runs, whatever happens to the next two
            // statements.
            Repositories.DataProviderFactory.Instancia
                .EjecutarComando(sqlCrear, null);
            Repositories.DataProviderFactory.Instancia
                .EjecutarComando(sqlCrearPlan, null);
            Repositories.DataProviderFactory.Instancia
                .EjecutarComando(sqlAlter, null);

            Log.Information(
                "[InicializacionBD] Migración v1.0.6 aplicada correctamente.");
        }
        catch (Exception ex)
        {
            Log.Warning(
                ex,
                "[InicializacionBD] Error al aplicar migración v1.0.6: {Error}",
                ex.Message);
        }
    }

    /// <summary>
    /// Cuenta las categorías activas de un ámbito.
    /// </summary>
    public static int ContarCategorias(int idAmbito)
    {
        // Only active categories count. An ámbito with none, or a null scalar, yields 0.
        var sql = "SELECT COUNT(*) FROM Categoria WHERE IdAmbito = @id AND Activo = 1;";
        var p = new Dictionary<string, object> { ["@id"] = idAmbito };
        var res = Repositories.DataProviderFactory.Instancia
            .EjecutarEscalar(sql, p);
        return res != null ? Convert.ToInt32(res) : 0;
    }

    /// <summary>
    /// Ejecuta la reinicialización de la BD del tenant.
    /// </summary>
    public static ResultadoOperacion Reinicializar(
        int idTenant,
        int idAmbitoParaCategorias,
        OpcionAdmin opcionAdmin,
        OpcionCategorias opcionCategorias,
        string? nuevoAdminNombre = null,
        string? nuevoAdminEmail = null,
        string? nuevoAdminPassword = null)
    {
        // Any exception from the steps below becomes a Fallo carrying that exception. No
        // transaction is opened here, so steps that have already run stay in effect.
        try
        {
            // ── 1. Preparar datos del admin ───────────────────────
            Usuario? adminActual = null;
            string? passHashAdmin = null;

            // The admin and its hash must be read now, because step 2 deletes every Usuario row of
            // the tenant.
            if (opcionAdmin == OpcionAdmin.Mantener)
            {
                adminActual = ObtenerAdmin(idTenant);
                // passHashAdmin stays null with Recrear, and with Mantener when no active admin
                // exists. Both cases fall into the new-admin requirement below.
                if (adminActual != null)
                    passHashAdmin = adminActual.PasswordHash;
            }

            // Sin administrador que mantener hacen falta los datos del nuevo, y que UsuarioService.Crear
            // los acepte, antes de borrar nada (un email sin @ no deja el hogar sin datos ni administrador)
            if (passHashAdmin == null)
            {
                if (string.IsNullOrWhiteSpace(nuevoAdminNombre) ||
                    string.IsNullOrWhiteSpace(nuevoAdminEmail) ||
                    string.IsNullOrWhiteSpace(nuevoAdminPassword))
                {
                    return ResultadoOperacion.Fallo(
                        "Debes indicar nombre, email y " +
                        "contraseña para el nuevo administrador.");
                }
                // The trimmed name and email are checked with esNuevo: true, and a failing result
                // returns before step 2, while nothing has been deleted yet.
                var validacion = UsuarioService.Validar(new Usuario
                    { Nombre = nuevoAdminNombre!.Trim(), Email = nuevoAdminEmail!.Trim() }, nuevoAdminPassword, esNuevo: true);
                if (!validacion.Exitoso)
                    return ResultadoOperacion.Fallo("Error al crear el administrador: " + validacion.Mensaje);
            }

            // ── 2. Borrar todos los datos del tenant ──────────────
            BorrarTodosLosDatos(idTenant,
                opcionCategorias == OpcionCategorias.Respetar ? idAmbitoParaCategorias : (int?)null);

            // ── 3. Reinsertar datos base ──────────────────────────
            ReconstruirTenant(idTenant);

            // ── 4. Restaurar o crear admin ────────────────────────
            int idAdmin;
            // Only Mantener with a found admin takes this branch. Every other case reaches the
            // else branch, where the earlier check has already ensured that the three nuevoAdmin
            // values are non-blank.
            if (opcionAdmin == OpcionAdmin.Mantener &&
                adminActual != null &&
                passHashAdmin != null)
            {
                // The kept admin comes back under a new IdUsuario, and that id then owns the new
                // ámbito.
                idAdmin = ReinsertarAdmin(idTenant, adminActual,
                    passHashAdmin);
            }
            else
            {
                // Rol = 1 and Activo = true make this user match ObtenerAdmin's filter on a later
                // run.
                var nuevo = new Usuario
                {
                    IdTenant      = idTenant,
                    Nombre        = nuevoAdminNombre.Trim(),
                    Email         = nuevoAdminEmail.Trim(),
                    Rol           = 1,
                    Activo        = true,
                    FechaCreacion = DateTime.Now
                };

                // The password is handed over as given, and IdGenerado from the result becomes
                // idAdmin for the ámbito and the category calls.
                var res = UsuarioService.Crear(nuevo, nuevoAdminPassword);
                if (!res.Exitoso)
                    return ResultadoOperacion.Fallo(
                        "Error al crear el administrador: " + res.Mensaje);

                idAdmin = res.IdGenerado;
            }

            // ── 5. Crear ámbito inicial ───────────────────────────
            var idNuevoAmbito = CrearAmbitoInicial(idTenant, idAdmin);

            // ── 6. Cargar categorías estándar si procede ──────────
            if (opcionCategorias != OpcionCategorias.Respetar)
            {
                // Both loading options create the tree in the new ámbito returned by
                // CrearAmbitoInicial. Only ReemplazarConEstandar also runs the deactivation step.
                var reemplazar =
                    opcionCategorias ==
                    OpcionCategorias.ReemplazarConEstandar;

                // idAdmin is passed as the acting user for every CategoriaService.Crear call.
                var resCat = CargarCategoriasEstandar(
                    idTenant, idNuevoAmbito, reemplazar, idAdmin);

                if (!resCat.Exitoso)
                    return ResultadoOperacion.Fallo(
                        "Error al cargar categorías: " +
                        resCat.Mensaje);
            }
            else
            {
                // Las categorías respetadas pasan al ámbito nuevo
                Repositories.DataProviderFactory.Instancia.EjecutarComando(
                    "UPDATE Categoria SET IdAmbito = @nuevo WHERE IdTenant = @t AND IdAmbito = @anterior;",
                    new Dictionary<string, object>
                    {
                        ["@nuevo"] = idNuevoAmbito,
                        ["@t"] = idTenant,
                        ["@anterior"] = idAmbitoParaCategorias
                    });
            }

            // Reached with Respetar after the UPDATE. The kept categories pointed at an ámbito row
            // deleted in step 2 until the UPDATE moved them to idNuevoAmbito.
            return ResultadoOperacion.Ok();
        }
        catch (Exception ex)
        {
            return ResultadoOperacion.Fallo(
                "Error durante la reinicialización: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Carga el árbol estándar de categorías en un ámbito.
    /// </summary>
    public static ResultadoOperacion CargarCategoriasEstandar(
        int idTenant,
        int idAmbito,
        bool reemplazarExistentes,
        int idUsuario = 0)
    {
        // Returns Fallo at the first category that CategoriaService.Crear rejects. Categories
        // created before that one remain in place.
        try
        {
            if (reemplazarExistentes)
            {
                // Borrar lógicamente todas las activas del ámbito
                var sqlBorrar = @"UPDATE Categoria SET Activo = 0
                                  WHERE IdAmbito = @id;";
                var p = new Dictionary<string, object>
                {
                    ["@id"] = idAmbito
                };
                Repositories.DataProviderFactory.Instancia
                    .EjecutarComando(sqlBorrar, p);
            }

            // Crear padres primero y guardar sus IDs
            var definicion = ObtenerDefinicionPadres();
            // Maps each parent code to its new IdCategoria so the children can be attached once
            // the parents exist. Example: if HOGAR is created with id 57, each of its nine
            // children gets IdCategoriaPadre = 57.
            var idsPadres = new Dictionary<string, int>();

            // The definition lists are rebuilt on every call, so setting IdTenant and IdAmbito on
            // these Categoria objects never carries over into another load.
            foreach (var (codigo, cat) in definicion)
            {
                cat.IdTenant = idTenant;
                cat.IdAmbito = idAmbito;

                var res = CategoriaService.Crear(cat, idUsuario);
                if (!res.Exitoso)
                    return ResultadoOperacion.Fallo(
                        "Error creando '" + cat.Nombre + "': " + res.Mensaje);

                // A repeated code would overwrite the earlier id, but the eleven parent codes are
                // all distinct.
                idsPadres[codigo] = res.IdGenerado;
            }

            // Crear hijas
            var defHijas = ObtenerDefinicionHijas();
            foreach (var (codigoPadre, cat) in defHijas)
            {
                // A child whose parent code is missing from idsPadres is skipped without error.
                // Every code in the child list matches a parent code, so all 52 children are
                // created when no Crear call fails.
                if (idsPadres.TryGetValue(codigoPadre, out int idPadre))
                {
                    cat.IdTenant         = idTenant;
                    cat.IdAmbito         = idAmbito;
                    cat.IdCategoriaPadre = idPadre;

                    var res = CategoriaService.Crear(cat, idUsuario);
                    if (!res.Exitoso)
                        return ResultadoOperacion.Fallo(
                            "Error creando '" + cat.Nombre + "': " +
                            res.Mensaje);
                }
            }

            return ResultadoOperacion.Ok();
        }
        catch (Exception ex)
        {
            return ResultadoOperacion.Fallo(
                "Error al cargar categorías: " + ex.Message, ex);
        }
    }

    // ── Helpers privados de reinicialización ──────────────────────

    private static void DeshabilitarFK()
    {
        // Sends both the SQLite and the MariaDB/MySQL form. Whichever statement the engine rejects
        // throws, and the empty catch lets the other still run. On SQL Server, both fail and are
        // ignored.
        try
        {
            Repositories.DataProviderFactory.Instancia
                .EjecutarComando("PRAGMA foreign_keys = OFF;", null);
        }
        catch { }

        try
        {
            Repositories.DataProviderFactory.Instancia
                .EjecutarComando("SET FOREIGN_KEY_CHECKS = 0;", null);
        }
        catch { }
    }

    /// <summary>
    /// Reverses DeshabilitarFK with the same try-both approach. It is called from the finally in
    /// BorrarTodosLosDatos, so checks are switched back on even if the delete loop throws.
    /// </summary>
    private static void HabilitarFK()
    {
        try
        {
            Repositories.DataProviderFactory.Instancia
                .EjecutarComando("PRAGMA foreign_keys = ON;", null);
        }
        catch { }

        try
        {
            Repositories.DataProviderFactory.Instancia
                .EjecutarComando("SET FOREIGN_KEY_CHECKS = 1;", null);
        }
        catch { }
    }

    /// <summary>
    /// Removes every row of the tenant across the listed tables with foreign-key checks off. A
    /// non-null idAmbitoCategorias keeps that ámbito's categories.
    /// </summary>
    private static void BorrarTodosLosDatos(int idTenant, int? idAmbitoCategorias)
    {
        DeshabilitarFK();
        try
        {
            var p = new Dictionary<string, object> { ["@t"] = idTenant };
            // TransferenciaInterna rows are found through Movimiento rather than by IdTenant, so
            // this delete has to run before Movimiento is emptied.
            EjecutarBorrado("TransferenciaInterna",
                "IdMovimientoOrigen IN (SELECT IdMovimiento FROM Movimiento WHERE IdTenant = @t)", p);

            // Link tables are deleted through subqueries on Movimiento, Cuenta and Usuario, so
            // each comes before its source table. Where foreign keys are still enforced, dependent
            // tables also come before the tables they reference.
            string[] tablas =
            {
                "MovimientoDeuda", "LogActividad", "Alerta",
                "CierreCredito", "Movimiento",
                "Presupuesto", "Meta", "Deuda", "Garantia",
                "CuentaUsuario", "Cuenta", "Categoria",
                "UsuarioAmbito", "Ambito",
                "Usuario", "Configuracion"
            };

            foreach (var tabla in tablas)
            {
                switch (tabla)
                {
                    // Tablas de enlace sin IdTenant: se borran por las filas del tenant que enlazan
                    case "MovimientoDeuda":
                        // MovimientoDeuda is first in the list because its subquery needs the
                        // tenant's Movimiento rows, which are deleted fourth after it.
                        EjecutarBorrado(tabla, "IdMovimiento IN (SELECT IdMovimiento FROM Movimiento WHERE IdTenant = @t)", p);
                        break;
                    case "CuentaUsuario":
                        EjecutarBorrado(tabla, "IdCuenta IN (SELECT IdCuenta FROM Cuenta WHERE IdTenant = @t)", p);
                        break;
                    case "UsuarioAmbito":
                        EjecutarBorrado(tabla, "IdUsuario IN (SELECT IdUsuario FROM Usuario WHERE IdTenant = @t)", p);
                        break;
                    // Con «Respetar» se quedan las categorías del ámbito indicado
                    case "Categoria" when idAmbitoCategorias != null:
                        // Example: with idTenant 3 and idAmbitoCategorias 8, the tenant's
                        // categories in every ámbito except 8 are deleted. With null, this case
                        // does not match, and the default deletes all of tenant 3's categories.
                        EjecutarBorrado(tabla, "IdTenant = @t AND IdAmbito <> @a",
                            new Dictionary<string, object> { ["@t"] = idTenant, ["@a"] = idAmbitoCategorias.Value });
                        break;
                    default:
                        // The tenant id is an int, so it is formatted straight into the condition
                        // and no parameter dictionary is passed.
                        EjecutarBorrado(tabla, $"IdTenant = {idTenant}");
                        break;
                }
            }
        }
        finally
        {
            HabilitarFK();
        }
    }

    /// <summary>
    /// Each delete stands alone: an exception, such as a table missing where a migration never ran,
    /// is logged, and the caller moves on to the next table. A null condition would empty the whole
    /// table.
    /// </summary>
    private static void EjecutarBorrado(
        string tabla, string? condicion, Dictionary<string, object>? parametros = null)
    {
        try
        {
            var sql = condicion == null
                ? $"DELETE FROM {tabla};"
                : $"DELETE FROM {tabla} WHERE {condicion};";
            Repositories.DataProviderFactory.Instancia
                .EjecutarComando(sql, parametros);
        }
        catch (Exception ex)
        {
            Log.Warning(
                "[InicializacionBD] Error borrando {Tabla}: {Error}",
                tabla, ex.Message);
        }
    }

    private static void ReconstruirTenant(int idTenant)
    {
        // Dates are written as formatted text so the same value fits the date or text columns of
        // each engine. The tenant's Configuracion was emptied in step 2, so these three rows
        // become its only settings.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        var sql = @"INSERT INTO Configuracion
                (IdTenant, IdUsuario, Clave, Valor, TipoDato,
                 Descripcion, EsEditable, FechaModificacion)
                VALUES
                (@t, NULL, 'version_app',      '1.1.0', 1, 'Version de la aplicacion', 0, @f),
                (@t, NULL, 'dias_log_fichero', '90',    2, 'Dias log', 1, @f),
                (@t, NULL, 'idioma_defecto',   'es-ES', 1, 'Idioma', 1, @f);";

        var p = new Dictionary<string, object>
        {
            ["@t"] = idTenant,
            ["@f"] = now
        };
        Repositories.DataProviderFactory.Instancia
            .EjecutarComando(sql, p);
    }

    /// <summary>
    /// Reinserts the kept admin with its old name, email and hash, but with a fresh FechaCreacion
    /// and a new IdUsuario from the auto-increment. It returns that new id.
    /// </summary>
    private static int ReinsertarAdmin(
        int idTenant, Usuario admin, string passHash)
    {
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        // Borrar si ya existe (no debería, pero por seguridad)
        var sqlDel = @"DELETE FROM Usuario
                       WHERE IdTenant = @t AND Email = @e;";
        Repositories.DataProviderFactory.Instancia
            .EjecutarComando(sqlDel, new Dictionary<string, object>
            {
                ["@t"] = idTenant,
                ["@e"] = admin.Email
            });

        var sql = @"INSERT INTO Usuario
                (IdTenant, Nombre, Email, PasswordHash,
                 Rol, Activo, FechaCreacion)
                VALUES
                (@idTenant, @nombre, @email, @hash,
                 1, 1, @fecha);";

        var p = new Dictionary<string, object>
        {
            ["@idTenant"] = idTenant,
            ["@nombre"]   = admin.Nombre,
            ["@email"]    = admin.Email,
            ["@hash"]     = passHash,
            ["@fecha"]    = now
        };

        Repositories.DataProviderFactory.Instancia
            .EjecutarComando(sql, p);

        // UltimoIdInsertado must follow the INSERT directly, before any other insert runs, so that
        // it returns this user's id.
        return (int)Repositories.DataProviderFactory
            .Instancia.UltimoIdInsertado();
    }

    /// <summary>
    /// Creates one ámbito with the admin as both creator and owner, links the admin to it through
    /// UsuarioAmbito, and returns the ámbito id so categories can be placed there.
    /// </summary>
    private static int CrearAmbitoInicial(int idTenant, int idAdmin)
    {
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        var sql = @"INSERT INTO Ambito
                (IdTenant, Nombre, Descripcion, Tipo,
                 IdCreadoPor, IdPropietario, Activo, FechaCreacion)
                VALUES
                (@t, 'Familiar', 'Ámbito principal', 1,
                 @a, @a, 1, @f);";

        Repositories.DataProviderFactory.Instancia
            .EjecutarComando(sql, new Dictionary<string, object>
            {
                ["@t"] = idTenant,
                ["@a"] = idAdmin,
                ["@f"] = now
            });

        // Read right after the Ambito INSERT, because the UsuarioAmbito insert below changes what
        // the last inserted id would be.
        int idAmbito = (int)Repositories.DataProviderFactory
            .Instancia.UltimoIdInsertado();

        // Vincular admin al ámbito
        var sqlU = @"INSERT INTO UsuarioAmbito
                (IdUsuario, IdAmbito, NivelAcceso, FechaAlta)
                VALUES (@u, @a, 1, @f);";

        Repositories.DataProviderFactory.Instancia
            .EjecutarComando(sqlU, new Dictionary<string, object>
            {
                ["@u"] = idAdmin,
                ["@a"] = idAmbito,
                ["@f"] = now
            });

        // This id is the target both for the standard tree and for the UPDATE that moves kept
        // categories under Respetar.
        return idAmbito;
    }

    // ── Definición del árbol estándar ────────────────────────────

    private static List<(string codigo, Categoria cat)>
        ObtenerDefinicionPadres()
    {
        // Eleven parents, with Orden running from 1 to 11. The code is used only as a lookup key
        // when matching children and is not set on the Categoria.
        return new List<(string, Categoria)>
        {
            ("HOGAR",     Gasto("🏠 Hogar y vivienda",    "#2E9E6B", 1)),
            ("ALIM",      Gasto("🛒 Alimentación",        "#43A047", 2)),
            ("TRANSPORTE",Gasto("🚗 Transporte",          "#1E88E5", 3)),
            ("SALUD",     Gasto("🏥 Salud",               "#E53935", 4)),
            ("EDUCACION", Gasto("📚 Educación",           "#8E24AA", 5)),
            ("OCIO",      Gasto("🎉 Ocio y entretenimiento","#FB8C00", 6)),
            ("ROPA",      Gasto("👕 Ropa y calzado",      "#6D4C41", 7)),
            ("TECNOLOGIA",Gasto("💻 Tecnología",          "#546E7A", 8)),
            ("FINANZAS",  Ambos("💰 Finanzas",            "#00897B", 9)),
            ("INGRESOS",  Ingreso("💵 Ingresos",          "#2E9E6B", 10)),
            ("OTROS",     Ambos("📦 Otros",               "#757575", 11))
        };
    }

    private static List<(string codigo, Categoria cat)>
        ObtenerDefinicionHijas()
    {
        // Children have no color, and Orden restarts at 1 under each parent. For example,
        // Supermercado is 1 under ALIM and Combustible is 1 under TRANSPORTE.
        return new List<(string, Categoria)>
        {
            // HOGAR
            ("HOGAR", Gasto("Alquiler / hipoteca",    null, 1)),
            ("HOGAR", Gasto("Luz",                    null, 2)),
            ("HOGAR", Gasto("Agua",                   null, 3)),
            ("HOGAR", Gasto("Gas",                    null, 4)),
            ("HOGAR", Gasto("Internet y teléfono",    null, 5)),
            ("HOGAR", Gasto("Comunidad",              null, 6)),
            ("HOGAR", Gasto("Seguros del hogar",      null, 7)),
            ("HOGAR", Gasto("Mantenimiento",          null, 8)),
            ("HOGAR", Gasto("Limpieza y hogar",       null, 9)),
            // ALIMENTACIÓN
            ("ALIM",  Gasto("Supermercado",           null, 1)),
            ("ALIM",  Gasto("Restaurantes",           null, 2)),
            ("ALIM",  Gasto("Cafeterías",             null, 3)),
            ("ALIM",  Gasto("Comida a domicilio",     null, 4)),
            // TRANSPORTE
            ("TRANSPORTE", Gasto("Combustible",       null, 1)),
            ("TRANSPORTE", Gasto("Transporte público",null, 2)),
            ("TRANSPORTE", Gasto("Seguro del vehículo",null,3)),
            ("TRANSPORTE", Gasto("Mantenimiento vehículo",null,4)),
            ("TRANSPORTE", Gasto("Aparcamiento",      null, 5)),
            ("TRANSPORTE", Gasto("Taxi / VTC",        null, 6)),
            // SALUD
            ("SALUD", Gasto("Médico / especialista",  null, 1)),
            ("SALUD", Gasto("Farmacia",               null, 2)),
            ("SALUD", Gasto("Seguro médico",          null, 3)),
            ("SALUD", Gasto("Óptica / dental",        null, 4)),
            ("SALUD", Gasto("Gimnasio",               null, 5)),
            // EDUCACIÓN
            ("EDUCACION", Gasto("Colegios / universidades",null,1)),
            ("EDUCACION", Gasto("Material escolar",   null, 2)),
            ("EDUCACION", Gasto("Cursos y formación", null, 3)),
            ("EDUCACION", Gasto("Libros",             null, 4)),
            // OCIO
            ("OCIO", Gasto("Suscripciones",           null, 1)),
            ("OCIO", Gasto("Cine / teatro",           null, 2)),
            ("OCIO", Gasto("Viajes y vacaciones",     null, 3)),
            ("OCIO", Gasto("Deportes",                null, 4)),
            ("OCIO", Gasto("Mascotas",                null, 5)),
            ("OCIO", Gasto("Regalos",                 null, 6)),
            // ROPA
            ("ROPA", Gasto("Ropa",                    null, 1)),
            ("ROPA", Gasto("Calzado",                 null, 2)),
            ("ROPA", Gasto("Complementos",            null, 3)),
            // TECNOLOGÍA
            ("TECNOLOGIA", Gasto("Dispositivos",      null, 1)),
            ("TECNOLOGIA", Gasto("Aplicaciones / software",null,2)),
            ("TECNOLOGIA", Gasto("Accesorios",        null, 3)),
            // FINANZAS
            ("FINANZAS", Ambos("Transferencias",      null, 1)),
            ("FINANZAS", Gasto("Comisiones bancarias",null, 2)),
            ("FINANZAS", Gasto("Impuestos y tasas",   null, 3)),
            ("FINANZAS", Gasto("Intereses",           null, 4)),
            // INGRESOS
            ("INGRESOS", Ingreso("Nómina",            null, 1)),
            ("INGRESOS", Ingreso("Paga extra",        null, 2)),
            ("INGRESOS", Ingreso("Autónomo / freelance",null,3)),
            ("INGRESOS", Ingreso("Alquiler percibido",null, 4)),
            ("INGRESOS", Ingreso("Inversiones",       null, 5)),
            ("INGRESOS", Ingreso("Prestaciones",      null, 6)),
            ("INGRESOS", Ingreso("Otros ingresos",    null, 7)),
            // OTROS
            ("OTROS", Ambos("Sin clasificar",         null, 1))
        };
    }

    // ── Helpers de construcción de categorías ─────────────────────

    private static Categoria Gasto(
        string nombre, string? color, int orden) => new()
    {
        Nombre        = nombre,
        Tipo          = (int)TipoCategoria.Gasto,
        Color         = color,
        Orden         = orden,
        Activo        = true,
        FechaCreacion = DateTime.Now
    };

    /// <summary>
    /// Matches Gasto except for Tipo. Each builder returns a new active Categoria stamped with
    /// DateTime.Now at the moment the definition list is built, which is just before the Crear
    /// calls.
    /// </summary>
    private static Categoria Ingreso(
        string nombre, string? color, int orden) => new()
    {
        Nombre        = nombre,
        Tipo          = (int)TipoCategoria.Ingreso,
        Color         = color,
        Orden         = orden,
        Activo        = true,
        FechaCreacion = DateTime.Now
    };

    /// <summary>
    /// TipoCategoria.Ambos is used for Finanzas, Otros, Transferencias and Sin clasificar. All
    /// other entries are either Gasto or Ingreso.
    /// </summary>
    private static Categoria Ambos(
        string nombre, string? color, int orden) => new()
    {
        Nombre        = nombre,
        Tipo          = (int)TipoCategoria.Ambos,
        Color         = color,
        Orden         = orden,
        Activo        = true,
        FechaCreacion = DateTime.Now
    };
}
