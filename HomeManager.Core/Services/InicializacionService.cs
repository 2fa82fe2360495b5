/*
 * Prepares the application at startup and brings the database schema up to date for the configured
 * engine. Inicializar runs its steps in a fixed order: local folders, language, connection
 * settings, connecting the data provider, building the schema, then the admin check. It reports
 * every outcome in a ResultadoInicializacion instead of throwing. CrearEstructuraBD runs an
 * engine-specific base script from an embedded resource only on an empty database, then applies
 * incremental migrations that add columns and tables and skip what already exists. The engine name
 * read from the connection settings chooses the SQL dialect, and every database call goes through
 * the shared DataProviderFactory.Instancia.
 */
using System;
using System.Globalization;
using System.IO;
using Serilog;

using HomeManager.Repositories;
using HomeManager.Helpers;

namespace HomeManager.Services
{
    /// <summary>
    /// Holds no fields. The methods that need the engine name read it from the connection settings
    /// file on each call, so a change saved to that file is used by the next call.
    /// </summary>
    public static class InicializacionService
    {
        /// <summary>
        /// Se ejeucta al arrancar: 
        /// - Inicializa carpetas y idioma
        /// - Comprueba si ya existe configuración
        /// - Si existe, inicializa el DataProviderFactory
        /// - Si no existe, informa que se necesita configuración
        /// </summary>
        public static ResultadoInicializacion Inicializar()
        {
            // Any exception from the steps below ends in the catch. Because it reports Exitoso
            // false with NecesitaConfiguracion false, a caller can tell a crash apart from a
            // failed connection.
            try
            {
                // Inicializar carpetas
                ConfiguracionHelper.InicializarCarpetas();

                // Inicializar el idioma desde la configuración de la aplicación:
                // - Con configuración previa: usa el idioma guardado
                // - Sin configuración (primera vez): usa el idioma del sistema operativo
                IdiomaHelper.Inicializar();

                // Verificar si existe la configuracion de conexión
                bool existeConfiguracion = ConfiguracionHelper.ExisteConfiguracionConexion();

                // Without saved settings nothing touches the database and the result is Exitoso
                // true with NecesitaConfiguracion true. NecesitaCrearAdmin keeps its default false
                // because no user table was queried.
                if (!existeConfiguracion)
                {
                    // Primera ejecución, necesario configurar
                    return new ResultadoInicializacion
                    {
                        Exitoso              = true,
                        NecesitaConfiguracion = true,
                        Mensaje              = "Primera ejecución. Se necesita configurar la conexión a la base de datos."
                    };
                }

                // Ya hay configuración, inicializar DataProviderFactory
                bool conectado = DataProviderFactory.InicializarDesdeConfig();
                // Saved settings that fail to connect give Exitoso false together with
                // NecesitaConfiguracion true. It is the only result where both hold, which
                // separates it from the missing-settings case (true, true).
                if (!conectado)
                {
                      return new ResultadoInicializacion
                      {
                          Exitoso              = false,
                          NecesitaConfiguracion = true,
                          Mensaje              = "No se pudo conectar a la base de datos. Verifica la configuración."
                    };
                }

                // Crear estructura si falta y aplicar migraciones incrementales
                CrearEstructuraBD();

                // Comprobar que exista como mínimo un usuario administrador
                bool necesitaAdmin = !ExisteUsuarioAdmin();

                // Reached only after a successful connection and after CrearEstructuraBD has
                // returned. NecesitaCrearAdmin comes from ExisteUsuarioAdmin, which also gives
                // false when its query fails, so an unreadable Usuario table shows up here as
                // needing an admin rather than as an error.
                return new ResultadoInicializacion
                {
                    Exitoso             = true,
                    NecesitaConfiguracion = false,
                    NecesitaCrearAdmin  = necesitaAdmin,
                    Mensaje = necesitaAdmin 
                        ? "Base de datos lista. Se necesita crear el usuario administrador."
                        : "Inicialización completada."
                };
            }
            catch (Exception ex)
            {
                // NecesitaCrearAdmin stays false here. Error keeps the whole exception, while
                // Mensaje holds only its Message after a fixed Spanish prefix.
                return new ResultadoInicializacion
                {
                    Exitoso             = false,
                    NecesitaConfiguracion = false,
                    Mensaje = "Error durante la inicialización: " + ex.Message,
                    Error  = ex
                };
            }
        }

        /// <summary>
        /// Cambia el idioma segun el idioma del sistema
        /// </summary>
        private static void CambiarIdiomaSegunSistema()
        {
            string[] idiomasIncluidos = { "es-ES", "en-US", "fr-FR", "de-DE" };
            string idiomaSistema = CultureInfo.CurrentUICulture.Name;

            if (Array.Exists(idiomasIncluidos, i => i == idiomaSistema))
            {
                // El idioma del sistema está incluido
                IdiomaHelper.CambiarIdioma(idiomaSistema);
            }
            else
            {
                // El idioma del sistema no está incluido, inglés por defecto
                IdiomaHelper.CambiarIdioma("en-US");
            }
        }

        /// <summary>
        /// Comprueba si hay migraciones pendientes, si la estructura está creada
        /// </summary>
        public static bool HayMigracionesPendientes()
        {
            // Returns true only when the Documento table is missing, and Documento is the table
            // added by the 1.1.4 migration; no column migration is checked. Any exception gives
            // false, so nothing is reported as pending.
            try 
            { 
                // Comprobar si la tabla Documento existe
                if (!DataProviderFactory.Instancia.ExisteTabla("Documento"))
                    return true;
                    
                return false;
            }
            catch 
            { 
                // Si da error, probablemente no existe BD       
                return false;
            }
        }

        /// <summary>
        /// Crea estructura (script) 
        /// Aplica también migraciones incrementales sobre BDs ya existentes
        /// </summary>
        public static void CrearEstructuraBD()
        {
            // Tenant serves as the marker of an empty database. If it exists, the whole base
            // script is skipped, even if other tables from that script are absent.
            IDataProvider motor = DataProviderFactory.Instancia;

            // Script base: solo si la BD está completamente vacía
            if (!motor.ExisteTabla("Tenant"))
            {
                // ObtenerScript returns an empty string when the settings are missing, when the
                // engine is not one of the four known names, or when the embedded resource is
                // absent. In those cases no base schema is created, but the migrations below still
                // run, and their ALTER statements on absent tables fail and are swallowed.
                string script = ObtenerScript();
                if (!string.IsNullOrEmpty(script))
                    motor.EjecutarScript(script);
            }

            // Migraciones incrementales: añaden columnas o tablas en BDs existentes (v1.1.2)
            AplicarMigracionesIncrementales();
        }

        // ----------------------------------------------------------------
        // Migraciones incrementales
        // Se ejecutan en cada arranque; son idempotentes (comprueban si
        // ya se ejecutaron antes de hacer cambios).
        // ----------------------------------------------------------------

        public static void AplicarMigracionesIncrementales()
        {
            // Unlike ObtenerScript, a missing settings file or a null Motor stops nothing here,
            // because the engine name falls back to SQLite syntax.
            var cfg = ConfiguracionHelper.LeerJson<ConexionConfig>(ConfiguracionHelper.RutaFicheroConexion);
            AplicarMigracionesIncrementales(DataProviderFactory.Instancia, cfg?.Motor ?? "SQLite");
        }

        /// <summary>
        /// Migrations run in a fixed order on every call, and each one checks for itself whether it
        /// already applied, so a second run makes no further change. The engine name is passed in
        /// explicitly and is not reread from the settings file.
        /// </summary>
        public static void AplicarMigracionesIncrementales(IDataProvider motor, string nombreMotor)
        {
            // Column additions never throw, because AgregarColumnaSiNoExiste swallows its own
            // errors. Only ExisteTabla or a table creation can reach the catch. When that happens,
            // every migration after that point is skipped in this run and tried again the next
            // time this method runs.
            try
            {
                // Migración 1.1.2: vincular Período para los presupuestos/movimientos periódicos con movimiento generado en el mes del período
                AgregarColumnaSiNoExiste(motor, nombreMotor, "Movimiento", "IdMovimientoPeriodico", "INTEGER NULL");

                // Migración 1.1.4: tabla Documento, adjuntos individuales sobre Movimiento o Deuda si el ambito lo permite
                if (!motor.ExisteTabla("Documento"))
                    CrearTablaDocumento(motor, nombreMotor);

                // Migración 1.1.6: precio de referencia por unidad en movimientos de tarjeta de crédito
                AgregarColumnaSiNoExiste(motor, nombreMotor, "Cuenta", "PrecioReferencia", "REAL NULL");

                // Migración 1.1.8
                AgregarColumnaSiNoExiste(motor, nombreMotor, "Categoria", "EsSistema", "INTEGER NOT NULL DEFAULT 0");

                // Migración 1.1.9: Umbral de alerta de crédito y fraccionamiento
                AgregarColumnaSiNoExiste(motor, nombreMotor, "Cuenta", "UmbralAlertaCredito", "INTEGER NOT NULL DEFAULT 80");
                // These two columns go with the FraccionamientoCredito table created just below.
                // Movimiento.IdFraccionamiento is a plain nullable INTEGER with no foreign key
                // declared.
                AgregarColumnaSiNoExiste(motor, nombreMotor, "Cuenta", "LimiteFraccionamiento", "REAL NULL");
                AgregarColumnaSiNoExiste(motor, nombreMotor, "Movimiento", "IdFraccionamiento", "INTEGER NULL");

                // Each dialect's CREATE statement carries its own existence guard as well (IF NOT
                // EXISTS or a sys.tables lookup), so running it while the table exists creates no
                // second table.
                if (!motor.ExisteTabla("FraccionamientoCredito"))
                    CrearTablaFraccionamiento(motor, nombreMotor);

                // Migración 1.1.10: Capital aplicado individual en MovimientoDeuda y tabla CuotaDeuda
                AgregarColumnaSiNoExiste(motor, nombreMotor, "MovimientoDeuda", "CapitalAplicado", "REAL NULL");

                // CuotaDeuda declares foreign keys to Deuda and MovimientoDeuda, so engines that
                // check referenced tables at creation need those two tables to exist first. If
                // creation throws, the catch below also skips the IdDeuda migration that follows.
                if (!motor.ExisteTabla("CuotaDeuda"))
                    CrearTablaCuotaDeuda(motor, nombreMotor);

                // Migración 1.2.0: Relación directa MovimientoPeriodico → Deuda
                AgregarColumnaSiNoExiste(motor, nombreMotor, "MovimientoPeriodico", "IdDeuda", "INTEGER NULL");
            }
            catch (Exception ex2)
            {
                // Only a warning is logged. The failure never reaches Inicializar, which goes on
                // to report success.
                Serilog.Log.Warning(ex2, "[InicializacionService] Error en migraciones incrementales: {Error}", ex2.Message);
            }
        }

        private static void CrearTablaDocumento(IDataProvider motor)
        {
            var cfg = ConfiguracionHelper.LeerJson<ConexionConfig>(ConfiguracionHelper.RutaFicheroConexion);
            CrearTablaDocumento(motor, cfg?.Motor ?? "SQLite");
        }

        /// <summary>
        /// Picks one of three dialects by exact engine name. Any name other than MariaDB, MySQL or
        /// SqlServer, including SQLite and null, gets the SQLite text. The table declares no
        /// foreign keys; its four Id link columns are nullable, and on SQLite FechaSubida is stored
        /// as TEXT.
        /// </summary>
        private static void CrearTablaDocumento(IDataProvider motor, string nombreMotor)
        {
            string sql = nombreMotor switch
            {
                "MariaDB" or "MySQL" =>
                    @"CREATE TABLE IF NOT EXISTS Documento (
                        IdDocumento  INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
                        IdTenant     INT          NOT NULL DEFAULT 1,
                        IdMovimiento INT          NULL,
                        IdDeuda      INT          NULL,
                        IdGarantia   INT          NULL,
                        IdPeriodico  INT          NULL,
                        Nombre       VARCHAR(260) NOT NULL,
                        RutaFichero  VARCHAR(512) NOT NULL,
                        Descripcion  VARCHAR(500) NULL,
                        TamanioBytes BIGINT       NOT NULL DEFAULT 0,
                        TipoMime     VARCHAR(100) NULL,
                        FechaSubida  DATETIME     NOT NULL
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;",

                "SqlServer" =>
                    @"IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name='Documento')
                      CREATE TABLE Documento (
                        IdDocumento  INT IDENTITY(1,1) PRIMARY KEY,
                        IdTenant     INT          NOT NULL DEFAULT 1,
                        IdMovimiento INT          NULL,
                        IdDeuda      INT          NULL,
                        IdGarantia   INT          NULL,
                        IdPeriodico  INT          NULL,
                        Nombre       NVARCHAR(260) NOT NULL,
                        RutaFichero  NVARCHAR(512) NOT NULL,
                        Descripcion  NVARCHAR(500) NULL,
                        TamanioBytes BIGINT        NOT NULL DEFAULT 0,
                        TipoMime     NVARCHAR(100) NULL,
                        FechaSubida  DATETIME2     NOT NULL
                      );",

                _ =>
                    @"CREATE TABLE IF NOT EXISTS Documento (
                        IdDocumento  INTEGER PRIMARY KEY AUTOINCREMENT,
                        IdTenant     INTEGER NOT NULL DEFAULT 1,
                        IdMovimiento INTEGER NULL,
                        IdDeuda      INTEGER NULL,
                        IdGarantia   INTEGER NULL,
                        IdPeriodico  INTEGER NULL,
                        Nombre       TEXT    NOT NULL,
                        RutaFichero  TEXT    NOT NULL,
                        Descripcion  TEXT    NULL,
                        TamanioBytes INTEGER NOT NULL DEFAULT 0,
                        TipoMime     TEXT    NULL,
                        FechaSubida  TEXT    NOT NULL
                    );"
            };

            motor.EjecutarScript(sql);
        }

        /// <summary>
        /// Uses the same dialect choice as CrearTablaDocumento. Amounts are DECIMAL(18,4) on MySQL
        /// and SQL Server but REAL on SQLite. Flags are TINYINT, BIT or INTEGER, and the defaults
        /// start a record with CuotasPagadas 0, ModoCuota 1, Estado 1 and Activo 1.
        /// </summary>
        private static void CrearTablaFraccionamiento(IDataProvider motor, string nombreMotor)
        {
            string sql = nombreMotor switch
            {
                "MariaDB" or "MySQL" =>
                    @"CREATE TABLE IF NOT EXISTS FraccionamientoCredito (
                        IdFraccionamiento   INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
                        IdTenant            INT          NOT NULL DEFAULT 1,
                        IdAmbito            INT          NOT NULL,
                        IdCuenta            INT          NOT NULL,
                        IdMovimientoOrigen  INT          NULL,
                        IdCategoria         INT          NOT NULL,
                        Descripcion         VARCHAR(200) NOT NULL,
                        Notas               TEXT         NULL,
                        ImporteTotal        DECIMAL(18,4) NOT NULL,
                        NumCuotas           INT          NOT NULL,
                        TasaInteresAnual    DECIMAL(8,4) NOT NULL DEFAULT 0,
                        ImporteCuota        DECIMAL(18,4) NOT NULL,
                        FechaPrimeraCuota   DATE         NOT NULL,
                        CuotasPagadas       INT          NOT NULL DEFAULT 0,
                        ModoCuota           INT          NOT NULL DEFAULT 1,
                        EsPromocion         TINYINT      NOT NULL DEFAULT 0,
                        FechaFinPromocion   DATE         NULL,
                        Estado              INT          NOT NULL DEFAULT 1,
                        Activo              TINYINT      NOT NULL DEFAULT 1,
                        FechaCreacion       DATETIME     NOT NULL
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;",

                "SqlServer" =>
                    @"IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'FraccionamientoCredito')
                      CREATE TABLE [FraccionamientoCredito] (
                        [IdFraccionamiento]   INT           NOT NULL IDENTITY(1,1) PRIMARY KEY,
                        [IdTenant]            INT           NOT NULL DEFAULT 1,
                        [IdAmbito]            INT           NOT NULL,
                        [IdCuenta]            INT           NOT NULL,
                        [IdMovimientoOrigen]  INT           NULL,
                        [IdCategoria]         INT           NOT NULL,
                        [Descripcion]         NVARCHAR(200) NOT NULL,
                        [Notas]               NVARCHAR(MAX) NULL,
                        [ImporteTotal]        DECIMAL(18,4) NOT NULL,
                        [NumCuotas]           INT           NOT NULL,
                        [TasaInteresAnual]    DECIMAL(8,4)  NOT NULL DEFAULT 0,
                        [ImporteCuota]        DECIMAL(18,4) NOT NULL,
                        [FechaPrimeraCuota]   DATE          NOT NULL,
                        [CuotasPagadas]       INT           NOT NULL DEFAULT 0,
                        [ModoCuota]           INT           NOT NULL DEFAULT 1,
                        [EsPromocion]         BIT           NOT NULL DEFAULT 0,
                        [FechaFinPromocion]   DATE          NULL,
                        [Estado]              INT           NOT NULL DEFAULT 1,
                        [Activo]              BIT           NOT NULL DEFAULT 1,
                        [FechaCreacion]       DATETIME      NOT NULL
                    );",

                _ =>
                    @"CREATE TABLE IF NOT EXISTS FraccionamientoCredito (
                        IdFraccionamiento  INTEGER PRIMARY KEY AUTOINCREMENT,
                        IdTenant           INTEGER NOT NULL DEFAULT 1,
                        IdAmbito           INTEGER NOT NULL,
                        IdCuenta           INTEGER NOT NULL,
                        IdMovimientoOrigen INTEGER NULL,
                        IdCategoria        INTEGER NOT NULL,
                        Descripcion        TEXT    NOT NULL,
                        Notas              TEXT    NULL,
                        ImporteTotal       REAL    NOT NULL,
                        NumCuotas          INTEGER NOT NULL,
                        TasaInteresAnual   REAL    NOT NULL DEFAULT 0,
                        ImporteCuota       REAL    NOT NULL,
                        FechaPrimeraCuota  TEXT    NOT NULL,
                        CuotasPagadas      INTEGER NOT NULL DEFAULT 0,
                        ModoCuota          INTEGER NOT NULL DEFAULT 1,
                        EsPromocion        INTEGER NOT NULL DEFAULT 0,
                        FechaFinPromocion  TEXT    NULL,
                        Estado             INTEGER NOT NULL DEFAULT 1,
                        Activo             INTEGER NOT NULL DEFAULT 1,
                        FechaCreacion      TEXT    NOT NULL
                    );"
            };

            motor.EjecutarScript(sql);
        }

        /// <summary>
        /// Unlike the other two tables, CuotaDeuda has no IdTenant column and declares foreign
        /// keys. Each row belongs to one Deuda and may point to a MovimientoDeuda row. Amounts use
        /// DECIMAL(18,2), and Estado starts at 0.
        /// </summary>
        private static void CrearTablaCuotaDeuda(IDataProvider motor, string nombreMotor)
        {
            string sql = nombreMotor switch
            {
                "MariaDB" or "MySQL" =>
                    @"CREATE TABLE IF NOT EXISTS CuotaDeuda (
                        IdCuotaDeuda      INT           NOT NULL AUTO_INCREMENT,
                        IdDeuda           INT           NOT NULL,
                        NumeroCuota       INT           NOT NULL,
                        FechaVencimiento  DATE          NOT NULL,
                        ImporteCapital    DECIMAL(18,2) NOT NULL DEFAULT 0,
                        ImporteInteres    DECIMAL(18,2) NOT NULL DEFAULT 0,
                        ImporteTotal      DECIMAL(18,2) NOT NULL DEFAULT 0,
                        Estado            TINYINT       NOT NULL DEFAULT 0,
                        IdMovimientoDeuda INT           NULL,
                        FechaCreacion     DATETIME      NOT NULL,
                        PRIMARY KEY (IdCuotaDeuda),
                        FOREIGN KEY (IdDeuda)           REFERENCES Deuda(IdDeuda),
                        FOREIGN KEY (IdMovimientoDeuda) REFERENCES MovimientoDeuda(IdMovimientoDeuda)
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;",

                "SqlServer" =>
                    @"IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'CuotaDeuda')
                      CREATE TABLE [CuotaDeuda] (
                        [IdCuotaDeuda]      INT           NOT NULL IDENTITY(1,1) PRIMARY KEY,
                        [IdDeuda]           INT           NOT NULL,
                        [NumeroCuota]       INT           NOT NULL,
                        [FechaVencimiento]  DATE          NOT NULL,
                        [ImporteCapital]    DECIMAL(18,2) NOT NULL DEFAULT 0,
                        [ImporteInteres]    DECIMAL(18,2) NOT NULL DEFAULT 0,
                        [ImporteTotal]      DECIMAL(18,2) NOT NULL DEFAULT 0,
                        [Estado]            TINYINT       NOT NULL DEFAULT 0,
                        [IdMovimientoDeuda] INT           NULL,
                        [FechaCreacion]     DATETIME      NOT NULL,
                        FOREIGN KEY ([IdDeuda]) REFERENCES [Deuda]([IdDeuda]),
                        FOREIGN KEY ([IdMovimientoDeuda]) REFERENCES [MovimientoDeuda]([IdMovimientoDeuda])
                      );",

                _ =>
                    @"CREATE TABLE IF NOT EXISTS CuotaDeuda (
                        IdCuotaDeuda      INTEGER PRIMARY KEY AUTOINCREMENT,
                        IdDeuda           INTEGER NOT NULL,
                        NumeroCuota       INTEGER NOT NULL,
                        FechaVencimiento  TEXT    NOT NULL,
                        ImporteCapital    REAL    NOT NULL DEFAULT 0,
                        ImporteInteres    REAL    NOT NULL DEFAULT 0,
                        ImporteTotal      REAL    NOT NULL DEFAULT 0,
                        Estado            INTEGER NOT NULL DEFAULT 0,
                        IdMovimientoDeuda INTEGER NULL,
                        FechaCreacion     TEXT    NOT NULL,
                        FOREIGN KEY (IdDeuda)           REFERENCES Deuda(IdDeuda),
                        FOREIGN KEY (IdMovimientoDeuda) REFERENCES MovimientoDeuda(IdMovimientoDeuda)
                    );"
            };

            motor.EjecutarScript(sql);
        }

        /// <summary>
        /// Añade una columna a una tabla existente.
        /// </summary>
        private static void AgregarColumnaSiNoExiste(IDataProvider motor, string tabla, string columna, string definicion)
        {
            var config = ConfiguracionHelper.LeerJson<ConexionConfig>(ConfiguracionHelper.RutaFicheroConexion);
            AgregarColumnaSiNoExiste(motor, config?.Motor ?? "SQLite", tabla, columna, definicion);
        }

        /// <summary>
        /// Añade una columna a una tabla existente con la sintaxis correcta
        /// según el motor de BD.
        /// </summary>
        private static void AgregarColumnaSiNoExiste(IDataProvider motor, string nombreMotor, string tabla, string columna, string definicion)
        {
            // No branch lets an error escape. On MySQL the inner catch drops errors, on SqlServer
            // the outer catch does, and on SQLite a duplicate column is filtered out while any
            // other error falls through to the outer catch. A failed addition stays silent and is
            // attempted again the next time migrations run.
            try
            {
                switch (nombreMotor)
                {
                    case "MariaDB":
                    case "MySQL":
                        // Example: tabla Cuenta, columna PrecioReferencia and definicion REAL NULL
                        // give ALTER TABLE `Cuenta` ADD COLUMN IF NOT EXISTS `PrecioReferencia`
                        // REAL NULL;. If the server rejects the statement, the error is ignored
                        // and the column is not added.
                        string addMysql = $"ALTER TABLE `{tabla}` ADD COLUMN IF NOT EXISTS `{columna}` {definicion};";
                        // MariaDB soporta ADD COLUMN IF NOT EXISTS (10.3+)
                        try { motor.EjecutarScript(addMysql); } catch { }
                        return;

                    case "SqlServer":
                        // The sys.columns lookup makes this repeatable: the column is added only
                        // when no column of that name exists on the table that OBJECT_ID resolves.
                        string addSqlServer = $@"IF NOT EXISTS (
                            SELECT 1 FROM sys.columns
                            WHERE object_id = OBJECT_ID(N'{tabla}')
                              AND name = N'{columna}')
                           ALTER TABLE [{tabla}] ADD [{columna}] {definicion};";
                        motor.EjecutarScript(addSqlServer);
                        return;

                    default: // SQLite
                        // SQLite's ADD COLUMN has no IF NOT EXISTS form, so the statement is
                        // always tried and an existing column is recognized afterwards from the
                        // error text.
                        string alterSqlite = $"ALTER TABLE {tabla} ADD COLUMN {columna} {definicion};";
                        // The filter matches substrings, ignoring case. Any message containing
                        // already exists passes, which already covers the third pattern. Other
                        // messages, such as a missing table, are not matched and are swallowed by
                        // the outer catch.
                        try
                        {
                            motor.EjecutarScript(alterSqlite);
                        }
                        catch (Exception ex2) when (
                            ex2.Message.Contains("duplicate column name", StringComparison.OrdinalIgnoreCase) ||
                            ex2.Message.Contains("duplicate column", StringComparison.OrdinalIgnoreCase) ||
                            ex2.Message.Contains("Column already exists", StringComparison.OrdinalIgnoreCase) ||
                            ex2.Message.Contains("already exists", StringComparison.OrdinalIgnoreCase))
                        {
                            // Ya existe: ignorar
                        }
                        return;
                }
            }
            catch { }
        }

        /// <summary>
        /// Antigua función solo para comprobar si existen usuarios administradores, no crear
        /// </summary>
        public static ResultadoInicializacion VerificarEstadoInicial()
        {
            // Runs only the admin query, with no folder, language, settings or schema step.
            // Because ExisteUsuarioAdmin turns any failure inside its try into false, a broken
            // provider is reported here as Exitoso true with NecesitaCrearAdmin true.
            try
            {
                bool necesitaAdmin = !ExisteUsuarioAdmin();

                return new ResultadoInicializacion
                {
                    Exitoso             = true,
                    NecesitaConfiguracion = false,
                    NecesitaCrearAdmin  = necesitaAdmin,
                    Mensaje = necesitaAdmin
                        ? "Se necesita crear el administrador."
                        : "Inicialización completada."
                };
            }
            catch (Exception ex)
            {
                // NecesitaConfiguracion and NecesitaCrearAdmin stay false, and Mensaje is the bare
                // exception message without the prefix that Inicializar adds.
                return new ResultadoInicializacion
                {
                    Exitoso = false,
                    Mensaje = ex.Message,
                    Error  = ex
                };
            }
        }

        // ----------------------------------
        // Lectura de scripts
        // ----------------------------------

        /// <summary>
        /// Obtiene el script con la estructura según el motor de BD configurado, desde recursos extraídos
        /// </summary>
        private static string ObtenerScript()
        {
            // When LeerJson gives null, no script is returned. The migrations behave differently,
            // falling back to SQLite instead.
            ConexionConfig? cfg = ConfiguracionHelper.LeerJson<ConexionConfig>(ConfiguracionHelper.RutaFicheroConexion);
            if (cfg == null) return string.Empty;

            // MariaDB and MySQL share one script. Matching is exact and case-sensitive, so a value
            // such as sqlite maps to no file.
            string nombreFichero = cfg.Motor switch
            {
                "SQLite"    => "script_sqlite.sql",
                "MariaDB"   => "script_mariadb.sql",
                "MySQL"     => "script_mariadb.sql",
                "SqlServer" => "script_sqlserver.sql",
                _           => string.Empty
            };

            if (string.IsNullOrEmpty(nombreFichero))
                return string.Empty;

            // Carga embed resources desde la DLL Core
            string resourceName = $"HomeManager.SQL.{nombreFichero}";
            // Example: Motor SqlServer gives the resource name
            // HomeManager.SQL.script_sqlserver.sql, looked up in the assembly that defines this
            // class. A name with no matching embedded resource yields a null stream and therefore
            // an empty script.
            System.Reflection.Assembly asm = typeof(InicializacionService).Assembly;
            using Stream? stream = asm.GetManifestResourceStream(resourceName);
            if (stream == null) return string.Empty;
            // The whole resource is read as UTF-8 and returned as a single script for
            // EjecutarScript. The stream and the reader are both disposed when the method returns.
            using var sr = new StreamReader(stream, System.Text.Encoding.UTF8);
            return sr.ReadToEnd();
        }

        /// <summary>
        /// Comprueba si existe algún usuario administrador activo
        /// </summary>
        private static bool ExisteUsuarioAdmin()
        {
            try
            {
                // Counts active users whose Rol is 1. Convert.ToInt32 accepts either a long or an
                // int result for COUNT(*), and a null result converts to 0.
                object? resultado = DataProviderFactory.Instancia.EjecutarEscalar(
                    "SELECT COUNT(*) FROM Usuario WHERE Rol = 1 AND Activo = 1;", null);    
                return Convert.ToInt32(resultado) > 0;
            }
            catch
            {
                // Any failure, such as a missing Usuario table, counts as no admin, so Inicializar
                // and VerificarEstadoInicial both report that an admin must be created.
                return false;
            }
        }

        /// <summary>
        /// Crea el registro Tenant inicial con el nombre del hogar dado.
        /// Usa EjecutarComando al estar dentro del Core.
        /// </summary>
        public static int CrearTenantSiNoExiste(string nombreHogar)
        {
            // This reuses an existing household instead of inserting another, so calling it again
            // returns the same Id. Example: with tenants 3 and 7, it returns 3.
            // Engine names are compared exactly and case-sensitively. Only "SqlServer" gets
            // TOP 1, and every other value uses LIMIT.
            bool esSqlServer = ConfiguracionHelper.LeerJson<ConexionConfig>(ConfiguracionHelper.RutaFicheroConexion)?.Motor == "SqlServer";
            // The count and the ordered lookup are two separate queries. If the count is positive
            // but the lookup returns no rows, control falls through and a new tenant is inserted.
            object? count = DataProviderFactory.Instancia.EjecutarEscalar("SELECT COUNT(*) FROM Tenant;", null);
            if (Convert.ToInt32(count) > 0)
            {
                string selSql = esSqlServer
                    ? "SELECT TOP 1 IdTenant FROM Tenant ORDER BY IdTenant;"
                    : "SELECT IdTenant FROM Tenant ORDER BY IdTenant LIMIT 1;";
                // EjecutarConsulta returns a table, and IdTenant is read by column name from its
                // first row.
                var dtTenant = DataProviderFactory.Instancia.EjecutarConsulta(selSql, null);
                if (dtTenant.Rows.Count > 0)
                    return Convert.ToInt32(dtTenant.Rows[0]["IdTenant"]);
            }

            // Plan Pro completo en la instalación local
            const string sql = @"INSERT INTO Tenant (
                Nombre, Email, Plan,
                EstadoSuscripcion, FechaInicioPlan,
                LimiteAmbitos, LimiteUsuarios,
                AlmacenamientoMB, Activo, FechaCreacion)
                VALUES (
                @nombre, @email, 1,
                1, @fechaInicio,
                999, 999,
                999999, 1, @fechaCreacion);";

            // Plan, EstadoSuscripcion, the limits and Activo are fixed literals in the SQL. Only
            // the name, an empty email and the two dates are parameters. FechaInicioPlan gets the
            // local date as yyyy-MM-dd, and FechaCreacion gets the local date and time as
            // yyyy-MM-dd HH:mm:ss.
            var p = new System.Collections.Generic.Dictionary<string, object?>
            {
                { "@nombre",        nombreHogar },
                { "@email",         "" },
                { "@fechaInicio",   DateTime.Today.ToString("yyyy-MM-dd") },
                { "@fechaCreacion", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }
            };

            // En SQL Server PLAN es palabra reservada: la columna va entre corchetes
            DataProviderFactory.Instancia.EjecutarComando(esSqlServer ? sql.Replace(" Plan,", " [Plan],") : sql, p);
            // The new Id comes from UltimoIdInsertado on the same shared provider. It is read
            // right after the insert, with no other statement in between, and cast to int.
            return (int)DataProviderFactory.Instancia.UltimoIdInsertado();
        }

        // ----------------------------------
        // RESULTADO
        // ----------------------------------
        public class ResultadoInicializacion
        {
            /// <summary>
            /// True when there are no settings yet, or when the connection and schema step both
            /// completed. False after a failed connection or a caught exception.
            /// </summary>
            public bool      Exitoso              { get; set; }
            /// <summary>
            /// True when settings are missing or when the saved settings failed to connect. Read it
            /// together with Exitoso to tell those two cases apart.
            /// </summary>
            public bool      NecesitaConfiguracion { get; set; }
            /// <summary>
            /// Set only by the paths that queried the Usuario table. It stays false on every early
            /// return and after exceptions.
            /// </summary>
            public bool      NecesitaCrearAdmin   { get; set; }
            /// <summary>
            /// Spanish text describing the outcome. It starts as an empty string, and every path in
            /// this class assigns it either a literal or an exception message.
            /// </summary>
            public string    Mensaje              { get; set; } = string.Empty;
            /// <summary>
            /// Holds the caught exception on the exception paths of Inicializar and
            /// VerificarEstadoInicial. It is null on every other path, including a failed
            /// connection.
            /// </summary>
            public Exception? Error {  get; set; }
        }
    }
}
