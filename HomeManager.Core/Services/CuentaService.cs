/*
 * Reads, creates, updates and deactivates account rows in the Cuenta table, and works out balances
 * from the Movimiento table, all through the shared DataProviderFactory.Instancia provider. The
 * query methods turn each DataRow into a Cuenta with MapearCuenta, and the balance methods add
 * signed movement sums to the stored opening balance. Crear and Editar first run Validar, then try
 * three ALTER TABLE statements whose errors are ignored, then write the row. Crear then reads back
 * the new id, grants the creator a CuentaUsuario row and logs the change. Crear, Editar and
 * Desactivar return exceptions as a failed ResultadoOperacion instead of throwing.
 */
using HomeManager.Repositories;
using HomeManager.Models;
using HomeManager.Helpers;

namespace HomeManager.Services;

/// <summary>
/// Holds no state of its own. Every call goes through DataProviderFactory.Instancia, so whichever
/// provider that returns at call time decides which database is read or written.
/// </summary>
public static class CuentaService
{
    // ─────────────────────────────────────────
    // CONSULTAS
    // ─────────────────────────────────────────

    public static List<Cuenta> ObtenerTodas(int idAmbito, int? tipo = null)
    {
        // Returns only active rows (Activo = 1) of the given ámbito, sorted by Nombre. A null tipo
        // means no type filter, and no matching rows give an empty list, not null.
        var sql = @"SELECT * FROM Cuenta
                        WHERE IdAmbito = @idAmbito AND Activo = 1";

        // The SQL fragment here and the parameter added at the second tipo check depend on the
        // same condition, so @tipo and its value always appear together. ORDER BY is appended
        // after both so it follows any filter.
        if (tipo.HasValue)
            sql += " AND Tipo = @tipo";

        sql += " ORDER BY Nombre;";

        var parametros = new Dictionary<string, object>
        {
            { "@idAmbito", idAmbito }
        };

        if (tipo.HasValue)
            parametros.Add("@tipo", tipo.Value);

        var tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, parametros);
        var cuentas = new List<Cuenta>();

        foreach (System.Data.DataRow fila in tabla.Rows)
            cuentas.Add(MapearCuenta(fila));

        return cuentas;
    }

    /// <summary>
    /// Does not filter on Activo, so deactivated accounts are still returned. Returns null only
    /// when no row has this id. CalcularSaldoActual and ObtenerConSaldo rely on this null.
    /// </summary>
    public static Cuenta? ObtenerPorId(int idCuenta)
    {
        var sql = "SELECT * FROM Cuenta WHERE IdCuenta = @id;";
        var parametros = new Dictionary<string, object>
        {
            { "@id", idCuenta }
        };

        var tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, parametros);
        if (tabla.Rows.Count == 0) return null;

        return MapearCuenta(tabla.Rows[0]);
    }

    /// <summary>
    /// Balance = SaldoInicial plus the signed sum of this account's movements with Estado 3 dated
    /// on or after FechaSaldoInicial. Tipo 2 adds Importe and any other Tipo subtracts it. Example:
    /// opening 1000, one Tipo 2 of 200 and one Tipo 1 of 50 gives 1000 + 200 − 50 = 1150. An
    /// unknown id returns 0, the same value as an account with no movements and a zero opening
    /// balance.
    /// </summary>
    public static decimal CalcularSaldoActual(int idCuenta)
    {
        var cuenta = ObtenerPorId(idCuenta);
        if (cuenta == null) return 0;

        // COALESCE turns the empty-sum NULL into 0 when no movement matches. The >= keeps
        // movements dated on the opening day itself. The start date is sent as yyyy-MM-dd text,
        // the format Crear and Editar use when they store FechaSaldoInicial.
        var sql = @"SELECT COALESCE(
                            SUM(CASE WHEN Tipo = 2
                                THEN Importe ELSE -Importe END)
                        , 0)
                        FROM Movimiento
                        WHERE IdCuenta = @idCuenta
                          AND FechaPrevista >= @fechaDesde
                          AND Estado = 3;";

        var parametros = new Dictionary<string, object>
        {
            { "@idCuenta", idCuenta },
            { "@fechaDesde", cuenta.FechaSaldoInicial.ToString("yyyy-MM-dd") }
        };

        var resultado = DataProviderFactory.Instancia.EjecutarEscalar(sql, parametros);
        // The null check covers a provider that returns null for the scalar. Otherwise the value
        // is converted to decimal, whatever numeric type the engine returned.
        decimal movimientos = resultado != null ? Convert.ToDecimal(resultado) : 0;

        return cuenta.SaldoInicial + movimientos;
    }

    /// <summary>
    /// Signed sum, with the same Tipo 2 plus / other minus rule, of movements with Estado 2 that
    /// fall in the given year and month. It does not use the opening balance or date. The
    /// connection configuration file is read on every call to choose the SQL dialect.
    /// </summary>
    public static decimal CalcularPendiente(
        int idCuenta, int anio, int mes)
    {
        var config = ConfiguracionHelper.LeerJson<
            HomeManager.Repositories.ConexionConfig>(
                ConfiguracionHelper.RutaFicheroConexion);
        // Motor "SqlServer", "MariaDB" or "MySQL" selects the YEAR()/MONTH() query. Any other
        // value, including a null config where both flags are false, falls through to the strftime
        // query.
        bool esSqlServer = config?.Motor == "SqlServer";
        bool esMariaDB = config?.Motor == "MariaDB"
                          || config?.Motor == "MySQL";

        string sql;

        if (esSqlServer || esMariaDB)
        {
            // SQL Server y MariaDB usan YEAR() y MONTH()
            sql = @"SELECT COALESCE(
                                SUM(CASE WHEN Tipo = 2
                                    THEN Importe ELSE -Importe END)
                            , 0)
                        FROM Movimiento
                        WHERE IdCuenta = @idCuenta
                          AND Estado = 2
                          AND YEAR(FechaPrevista)  = @anio
                          AND MONTH(FechaPrevista) = @mes;";
        }
        else
        {
            // SQLite usa strftime
            sql = @"SELECT COALESCE(
                                SUM(CASE WHEN Tipo = 2
                                    THEN Importe ELSE -Importe END)
                            , 0)
                        FROM Movimiento
                        WHERE IdCuenta = @idCuenta
                          AND Estado = 2
                          AND strftime('%Y', FechaPrevista) = @anio
                          AND strftime('%m', FechaPrevista) = @mes;";
        }

        // strftime returns text, so the strftime branch gets zero-padded strings: anio 2024
        // becomes "2024" and mes 3 becomes "03". An unpadded "3" would never equal strftime's
        // "03". The YEAR()/MONTH() branch gets plain integers to compare with those numeric
        // functions.
        var parametros = new Dictionary<string, object>
        {
            { "@idCuenta", idCuenta },
            { "@anio", esSqlServer || esMariaDB
                ? (object)anio : anio.ToString("D4") },
            { "@mes", esSqlServer || esMariaDB
                ? (object)mes   : mes.ToString("D2") }
        };

        var resultado = DataProviderFactory.Instancia
            .EjecutarEscalar(sql, parametros);

        // A null scalar is treated as no pending amount. COALESCE already yields 0 for an empty
        // month.
        if (resultado == null) return 0;
        return Convert.ToDecimal(resultado);
    }
    /// <summary>
    /// Returns null for an unknown id, otherwise the account with SaldoActual filled in. The row is
    /// read twice, once here and once inside CalcularSaldoActual.
    /// </summary>
    public static Cuenta? ObtenerConSaldo(int idCuenta)
    {
        var cuenta = ObtenerPorId(idCuenta);
        if (cuenta == null) return null;

        cuenta.SaldoActual = CalcularSaldoActual(idCuenta);
        return cuenta;
    }

    /// <summary>
    /// Covers active accounts of every type, because no tipo is passed. Each account costs two more
    /// queries, the lookup and the sum inside CalcularSaldoActual, so N accounts take 1 + 2N round
    /// trips.
    /// </summary>
    public static List<Cuenta> ObtenerTodasConSaldo(int idAmbito)
    {
        var cuentas = ObtenerTodas(idAmbito);

        foreach (var cuenta in cuentas)
            cuenta.SaldoActual = CalcularSaldoActual(cuenta.IdCuenta);

        return cuentas;
    }

    // ─────────────────────────────────────────
    // CREAR
    // ─────────────────────────────────────────

    public static ResultadoOperacion Crear(
        Cuenta cuenta, int idUsuarioCreador)
    {
        // Order matters: validate, then add the columns, then INSERT, then read the new id, then
        // grant permissions and log. Any exception from these steps becomes a Fallo result.
        try
        {
            // Validation happens before anything touches the database. Its failure result, message
            // included, is returned unchanged.
            var validacion = Validar(cuenta);
            if (!validacion.Exitoso) return validacion;

            // Migraciones: columnas nuevas
            try {
                // Each ALTER TABLE has its own empty catch, so one failing statement, for example
                // because the column already exists, does not skip the others or abort the
                // creation. The INSERT below names all three columns, so it still needs them to
                // exist.
                DataProviderFactory.Instancia.EjecutarScript(
                    "ALTER TABLE Cuenta ADD COLUMN PrecioReferencia REAL NULL;");
            } catch { }
            try {
                DataProviderFactory.Instancia.EjecutarScript(
                    "ALTER TABLE Cuenta ADD COLUMN UmbralAlertaCredito " +
                    "INTEGER NOT NULL DEFAULT 80;");
            } catch { }
            try {
                DataProviderFactory.Instancia.EjecutarScript(
                    "ALTER TABLE Cuenta ADD COLUMN LimiteFraccionamiento " +
                    "REAL NULL;");
            } catch { }

            // Activo is fixed to 1 for every new account. FechaCreacion comes from the local clock
            // via @fechaCreacion.
            var sql = @"INSERT INTO Cuenta (
                                IdTenant, IdAmbito, Nombre, Tipo,
                                Entidad, IBAN, UltimosDigitos,
                                SaldoInicial, FechaSaldoInicial,
                                LimiteCredito, DiaCierreCredito,
                                DiaPagoCredito, IdCuentaVinculada,
                                Moneda, Color,
                                RutaImagen, EsCripto,
                                NumeroDecimales, PrecioReferencia,
                                UmbralAlertaCredito, LimiteFraccionamiento,
                                Activo, FechaCreacion)
                            VALUES (
                                @idTenant, @idAmbito, @nombre, @tipo,
                                @entidad, @iban, @ultimosDigitos,
                                @saldoInicial, @fechaSaldoInicial,
                                @limiteCredito, @diaCierre,
                                @diaPago, @idCuentaVinculada,
                                @moneda, @color,
                                @rutaImagen, @esCripto,
                                @numeroDecimales, @precioReferencia,
                                @umbralAlertaCredito, @limiteFraccionamiento,
                                1, @fechaCreacion);";

            // Keys must match the INSERT placeholders exactly. Nullable properties become
            // DBNull.Value so the provider receives a database NULL. FechaSaldoInicial is stored
            // as yyyy-MM-dd text, the format CalcularSaldoActual compares against.
            var parametros = new Dictionary<string, object>
            {
                { "@idTenant",              cuenta.IdTenant },
                { "@idAmbito",              cuenta.IdAmbito },
                { "@nombre",                cuenta.Nombre },
                { "@tipo",                  cuenta.Tipo },
                { "@entidad",               cuenta.Entidad               ?? (object)DBNull.Value },
                { "@iban",                  cuenta.IBAN                  ?? (object)DBNull.Value },
                { "@ultimosDigitos",        cuenta.UltimosDigitos        ?? (object)DBNull.Value },
                { "@saldoInicial",          cuenta.SaldoInicial },
                { "@fechaSaldoInicial",     cuenta.FechaSaldoInicial.ToString("yyyy-MM-dd") },
                { "@limiteCredito",         cuenta.LimiteCredito         ?? (object)DBNull.Value },
                { "@diaCierre",             cuenta.DiaCierreCredito      ?? (object)DBNull.Value },
                { "@diaPago",               cuenta.DiaPagoCredito        ?? (object)DBNull.Value },
                { "@idCuentaVinculada",     cuenta.IdCuentaVinculada     ?? (object)DBNull.Value },
                { "@moneda",                cuenta.Moneda },
                { "@color",                 cuenta.Color                 ?? (object)DBNull.Value },
                { "@rutaImagen",            cuenta.RutaImagen            ?? (object)DBNull.Value },
                { "@esCripto",              cuenta.EsCripto },
                { "@numeroDecimales",       cuenta.NumeroDecimales },
                { "@precioReferencia",      cuenta.PrecioReferencia      ?? (object)DBNull.Value },
                { "@umbralAlertaCredito",   cuenta.UmbralAlertaCredito },
                { "@limiteFraccionamiento", cuenta.LimiteFraccionamiento ?? (object)DBNull.Value },
                { "@fechaCreacion",         DateTime.Now }
            };

            DataProviderFactory.Instancia.EjecutarComando(sql, parametros);

            // UltimoIdInsertado is read right after the INSERT on the same provider instance, and
            // the value is cast to int. The creator is then granted owner, operate and read rights
            // on the new account.
            var nuevoId = (int)DataProviderFactory.Instancia.UltimoIdInsertado();
            // If the permission insert or the log call throws, the catch returns Fallo, but the
            // Cuenta row inserted above stays in place.
            AsignarUsuario(nuevoId, idUsuarioCreador, true, true, true);
            LogService.Crear(cuenta.IdTenant, idUsuarioCreador,
                "Cuenta", nuevoId, cuenta.IdAmbito);

            return ResultadoOperacion.Ok(
                "Cuenta creada correctamente.", nuevoId);
        }
        catch (Exception ex)
        {
            // The exception message is appended to the user text, and the exception itself goes
            // into the result.
            return ResultadoOperacion.Fallo(
                "Error al crear la cuenta: " + ex.Message, ex);
        }
    }
    // ─────────────────────────────────────────
    // EDITAR
    // ─────────────────────────────────────────

    public static ResultadoOperacion Editar(Cuenta cuenta, int idUsuario)
    {
        // Updates every editable column of the row matching cuenta.IdCuenta. IdTenant, IdAmbito,
        // Activo and FechaCreacion are left as they are. The return value of EjecutarComando is
        // not inspected, so the success message does not depend on how many rows changed.
        try
        {
            // Validar excludes cuenta.IdCuenta from the duplicate-IBAN count, so saving an account
            // that keeps its own IBAN does not fail.
            var validacion = Validar(cuenta);
            if (!validacion.Exitoso) return validacion;

            // Migraciones: columnas nuevas
            try {
                DataProviderFactory.Instancia.EjecutarScript(
                    "ALTER TABLE Cuenta ADD COLUMN PrecioReferencia REAL NULL;");
            } catch { }
            try {
                DataProviderFactory.Instancia.EjecutarScript(
                    "ALTER TABLE Cuenta ADD COLUMN UmbralAlertaCredito " +
                    "INTEGER NOT NULL DEFAULT 80;");
            } catch { }
            try {
                DataProviderFactory.Instancia.EjecutarScript(
                    "ALTER TABLE Cuenta ADD COLUMN LimiteFraccionamiento " +
                    "REAL NULL;");
            } catch { }

            var sql = @"UPDATE Cuenta SET
                                Nombre               = @nombre,
                                Tipo                 = @tipo,
                                Entidad              = @entidad,
                                IBAN                 = @iban,
                                UltimosDigitos       = @ultimosDigitos,
                                SaldoInicial         = @saldoInicial,
                                FechaSaldoInicial    = @fechaSaldoInicial,
                                LimiteCredito        = @limiteCredito,
                                DiaCierreCredito     = @diaCierre,
                                DiaPagoCredito       = @diaPago,
                                IdCuentaVinculada    = @idCuentaVinculada,
                                Moneda               = @moneda,
                                Color                = @color,
                                RutaImagen           = @rutaImagen,
                                EsCripto             = @esCripto,
                                NumeroDecimales      = @numeroDecimales,
                                PrecioReferencia        = @precioReferencia,
                                UmbralAlertaCredito     = @umbralAlertaCredito,
                                LimiteFraccionamiento   = @limiteFraccionamiento
                            WHERE IdCuenta = @idCuenta;";

            var parametros = new Dictionary<string, object>
            {
                { "@nombre",               cuenta.Nombre },
                { "@tipo",                 cuenta.Tipo },
                { "@entidad",              cuenta.Entidad             ?? (object)DBNull.Value },
                { "@iban",                 cuenta.IBAN               ?? (object)DBNull.Value },
                { "@ultimosDigitos",       cuenta.UltimosDigitos     ?? (object)DBNull.Value },
                { "@saldoInicial",         cuenta.SaldoInicial },
                { "@fechaSaldoInicial",    cuenta.FechaSaldoInicial.ToString("yyyy-MM-dd") },
                { "@limiteCredito",        cuenta.LimiteCredito      ?? (object)DBNull.Value },
                { "@diaCierre",            cuenta.DiaCierreCredito   ?? (object)DBNull.Value },
                { "@diaPago",              cuenta.DiaPagoCredito     ?? (object)DBNull.Value },
                { "@idCuentaVinculada",    cuenta.IdCuentaVinculada  ?? (object)DBNull.Value },
                { "@moneda",               cuenta.Moneda },
                { "@color",                cuenta.Color              ?? (object)DBNull.Value },
                { "@rutaImagen",           cuenta.RutaImagen         ?? (object)DBNull.Value },
                { "@esCripto",             cuenta.EsCripto },
                { "@numeroDecimales",      cuenta.NumeroDecimales },
                { "@precioReferencia",     cuenta.PrecioReferencia   ?? (object)DBNull.Value },
                { "@umbralAlertaCredito",  cuenta.UmbralAlertaCredito },
                { "@limiteFraccionamiento",cuenta.LimiteFraccionamiento ?? (object)DBNull.Value },
                { "@idCuenta",             cuenta.IdCuenta }
            };

            DataProviderFactory.Instancia.EjecutarComando(sql, parametros);
            // The change is logged with null for the two value arguments, so no before or after
            // values are recorded here.
            LogService.Modificar(cuenta.IdTenant, idUsuario,
                "Cuenta", cuenta.IdCuenta, null, null, cuenta.IdAmbito);

            return ResultadoOperacion.Ok("Cuenta actualizada correctamente.");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion.Fallo(
                "Error al editar la cuenta: " + ex.Message, ex);
        }
    }
    // ─────────────────────────────────────────
    // DESACTIVAR
    // ─────────────────────────────────────────

    public static ResultadoOperacion Desactivar(
        int idCuenta, int idTenant, int idUsuario)
    {
        // Refuses when any movement with Estado other than 4 exists. Otherwise it only clears
        // Activo, so the row remains. idTenant is used only for the log entry.
        try
        {
            if (TieneMovimientos(idCuenta))
                return ResultadoOperacion.Fallo(
                    "No se puede eliminar una cuenta con " +
                    "movimientos registrados. " +
                    "Desactívala desde la edición.");

            // Soft delete. ObtenerTodas stops listing the account, but ObtenerPorId and the
            // balance methods still find it.
            var sql = @"UPDATE Cuenta SET Activo = 0
                            WHERE IdCuenta = @id;";

            var parametros = new Dictionary<string, object>
            {
                { "@id", idCuenta }
            };

            DataProviderFactory.Instancia.EjecutarComando(sql, parametros);
            LogService.Eliminar(idTenant, idUsuario, "Cuenta", idCuenta);

            return ResultadoOperacion.Ok("Cuenta desactivada correctamente.");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion.Fallo(
                "Error al desactivar la cuenta: " + ex.Message, ex);
        }
    }

    // ─────────────────────────────────────────
    // PERMISOS
    // ─────────────────────────────────────────

    public static void AsignarUsuario(
        int idCuenta, int idUsuario,
        bool esPropietario, bool puedeOperar, bool puedeLeer)
    {
        // Inserts a new CuentaUsuario row on every call. The code does not look for an existing
        // row for the same account and user first. It has no try/catch, so errors reach the
        // caller; in Crear that caller turns them into a Fallo.
        var sql = @"INSERT INTO CuentaUsuario (
                            IdCuenta, IdUsuario, EsPropietario,
                            PuedeOperar, PuedeLeer, FechaAlta)
                        VALUES (
                            @idCuenta, @idUsuario, @esPropietario,
                            @puedeOperar, @puedeLeer, @fechaAlta);";

        var parametros = new Dictionary<string, object>
        {
            { "@idCuenta",      idCuenta },
            { "@idUsuario",     idUsuario },
            { "@esPropietario", esPropietario },
            { "@puedeOperar",   puedeOperar },
            { "@puedeLeer",     puedeLeer },
            { "@fechaAlta",     DateTime.Now }
        };

        DataProviderFactory.Instancia.EjecutarComando(sql, parametros);
    }

    /// <summary>
    /// True when at least one CuentaUsuario row for this account and user has PuedeOperar = 1.
    /// EsPropietario alone does not grant it, and an unknown pair gives a count of 0, so false.
    /// </summary>
    public static bool PuedeOperar(int idCuenta, int idUsuario)
    {
        var sql = @"SELECT COUNT(*) FROM CuentaUsuario
                        WHERE IdCuenta  = @idCuenta
                          AND IdUsuario = @idUsuario
                          AND PuedeOperar = 1;";

        var parametros = new Dictionary<string, object>
        {
            { "@idCuenta",  idCuenta },
            { "@idUsuario", idUsuario }
        };

        var resultado = DataProviderFactory.Instancia
            .EjecutarEscalar(sql, parametros);
        // COUNT(*) always yields one row, and the numeric scalar is normalised with
        // Convert.ToInt32 before comparing with zero.
        return Convert.ToInt32(resultado) > 0;
    }

    // ─────────────────────────────────────────
    // AUXILIARES PRIVADOS
    // ─────────────────────────────────────────

    private static bool TieneMovimientos(int idCuenta)
    {
        // Counts this account's movements with any Estado except 4. One such movement is enough
        // for Desactivar to refuse.
        var sql = @"SELECT COUNT(*) FROM Movimiento
                WHERE IdCuenta = @id
                AND Estado != 4;";
        var parametros = new Dictionary<string, object>
        {
            { "@id", idCuenta }
        };

        var resultado = DataProviderFactory.Instancia
            .EjecutarEscalar(sql, parametros);
        return Convert.ToInt32(resultado) > 0;
    }

    /// <summary>
    /// Checks run in order and the first failure is returned. The order is: name present, ámbito
    /// positive, Tipo between 1 and 7, currency present, a positive credit limit for the Credito
    /// type, IBAN length, then IBAN uniqueness. Only the uniqueness check touches the database.
    /// </summary>
    private static ResultadoOperacion Validar(Cuenta cuenta)
    {
        if (string.IsNullOrWhiteSpace(cuenta.Nombre))
            return ResultadoOperacion.Fallo(
                "El nombre de la cuenta es obligatorio.");

        if (cuenta.IdAmbito <= 0)
            return ResultadoOperacion.Fallo(
                "El ámbito no es válido.");

        if (cuenta.Tipo < 1 || cuenta.Tipo > 7)
            return ResultadoOperacion.Fallo(
                "El tipo de cuenta no es válido.");

        if (string.IsNullOrWhiteSpace(cuenta.Moneda))
            return ResultadoOperacion.Fallo(
                "La moneda es obligatoria.");

        // A null LimiteCredito and one of zero or less are rejected alike. Other types may leave
        // the limit null.
        if (cuenta.Tipo == (int)TipoCuenta.Credito
            && (cuenta.LimiteCredito == null
                || cuenta.LimiteCredito <= 0))
            return ResultadoOperacion.Fallo(
                "Las tarjetas de crédito requieren un límite " +
                "de crédito mayor que cero.");
        
        // Only length is checked: 15 to 34 characters inclusive, so a 24-character value passes
        // and a 14-character one fails. A null or empty IBAN skips both IBAN checks.
        if (!string.IsNullOrEmpty(cuenta.IBAN))
        {
            if (cuenta.IBAN.Length < 15 || cuenta.IBAN.Length > 34)
                return ResultadoOperacion.Fallo(
                    "El IBAN introducido no tiene un formato válido.");
        }
        // Validar IBAN duplicado en el mismo tenant
        if (!string.IsNullOrEmpty(cuenta.IBAN))
        {
            // Looks for another active account in the same tenant with exactly the same IBAN text,
            // excluding this account's own IdCuenta. Deactivated accounts do not count, so their
            // IBAN can be reused. This message comes from IdiomaHelper.T, while the others are
            // literal Spanish.
            var sqlIban = @"SELECT COUNT(*) FROM Cuenta
                    WHERE IBAN = @iban
                    AND IdTenant = @idTenant
                    AND Activo = 1
                    AND IdCuenta != @idCuenta;";
            var paramsIban = new Dictionary<string, object>
            {
                { "@iban", cuenta.IBAN },
                { "@idTenant", cuenta.IdTenant },
                { "@idCuenta", cuenta.IdCuenta }
            };
            var count = Convert.ToInt32(
                DataProviderFactory.Instancia.EjecutarEscalar(
                    sqlIban, paramsIban));
            if (count > 0)
                return ResultadoOperacion.Fallo(
                    IdiomaHelper.T("Err_IBANDuplicado"));
        }
        // Success carries an empty message and id 0. Callers only check Exitoso.
        return ResultadoOperacion.Ok("", 0);
    }

    /// <summary>
    /// Required columns are converted directly, so a DBNull in one of them, such as SaldoInicial,
    /// makes Convert throw. The four columns added later are read only if the result set contains
    /// them, so rows from a table without them still map. UmbralAlertaCredito falls back to 80, the
    /// same default the ALTER TABLE gives the column. Nombre and Moneda use ToString, which turns
    /// DBNull into an empty string.
    /// </summary>
    private static Cuenta MapearCuenta(System.Data.DataRow fila)
    {
        return new Cuenta
        {
            IdCuenta            = Convert.ToInt32(fila["IdCuenta"]),
            IdTenant            = Convert.ToInt32(fila["IdTenant"]),
            IdAmbito            = Convert.ToInt32(fila["IdAmbito"]),
            Nombre              = fila["Nombre"].ToString()!,
            Tipo                = Convert.ToInt32(fila["Tipo"]),
            Entidad             = fila["Entidad"] == DBNull.Value
                                    ? null
                                    : fila["Entidad"].ToString(),
            IBAN                = fila["IBAN"] == DBNull.Value
                                    ? null
                                    : fila["IBAN"].ToString(),
            UltimosDigitos      = fila["UltimosDigitos"] == DBNull.Value
                                    ? null
                                    : fila["UltimosDigitos"].ToString(),
            SaldoInicial        = Convert.ToDecimal(fila["SaldoInicial"]),
            FechaSaldoInicial   = Convert.ToDateTime(fila["FechaSaldoInicial"]),
            LimiteCredito       = fila["LimiteCredito"] != DBNull.Value
                                    ? Convert.ToDecimal(fila["LimiteCredito"])
                                    : null,
            DiaCierreCredito    = fila["DiaCierreCredito"] != DBNull.Value
                                    ? Convert.ToInt32(fila["DiaCierreCredito"])
                                    : null,
            DiaPagoCredito      = fila["DiaPagoCredito"] != DBNull.Value
                                    ? Convert.ToInt32(fila["DiaPagoCredito"])
                                    : null,
            Moneda              = fila["Moneda"].ToString()!,
            Color               = fila["Color"] == DBNull.Value
                                    ? null
                                    : fila["Color"].ToString(),
            RutaImagen          = fila["RutaImagen"] == DBNull.Value
                                    ? null
                                    : fila["RutaImagen"].ToString(),
            EsCripto            = Convert.ToBoolean(fila["EsCripto"]),
            NumeroDecimales     = Convert.ToInt32(fila["NumeroDecimales"]),
            IdCuentaVinculada   = !fila.Table.Columns.Contains("IdCuentaVinculada") || fila["IdCuentaVinculada"] == DBNull.Value
                                    ? null
                                    : Convert.ToInt32(fila["IdCuentaVinculada"]),
            PrecioReferencia    = fila.Table.Columns.Contains("PrecioReferencia") && fila["PrecioReferencia"] != DBNull.Value
                                    ? Convert.ToDecimal(fila["PrecioReferencia"])
                                    : null,
            UmbralAlertaCredito = fila.Table.Columns.Contains("UmbralAlertaCredito") && fila["UmbralAlertaCredito"] != DBNull.Value
                                    ? Convert.ToInt32(fila["UmbralAlertaCredito"])
                                    : 80,
            LimiteFraccionamiento = fila.Table.Columns.Contains("LimiteFraccionamiento") && fila["LimiteFraccionamiento"] != DBNull.Value
                                    ? Convert.ToDecimal(fila["LimiteFraccionamiento"])
                                    : null,
            Activo              = Convert.ToBoolean(fila["Activo"]),
            FechaCreacion       = Convert.ToDateTime(fila["FechaCreacion"]),
        };
    }
}
