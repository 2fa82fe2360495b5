/*
 * Reads and writes account movements in the Movimiento table, and turns each returned DataRow into
 * a Movimiento through one shared mapper. Every query and command goes through the shared
 * DataProviderFactory.Instancia provider. That provider also holds the last inserted id and any
 * open transaction, so each insert here is followed directly by UltimoIdInsertado. The monthly
 * queries read the configured engine from the connection file on each call and pick YEAR/MONTH or
 * strftime filters to match it. Crear and Editar validate before storing, then recheck any linked
 * goal through MetaService and record the change through LogService. The write methods catch
 * exceptions and return them inside a ResultadoOperacion, while the read methods let exceptions
 * propagate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Repositories;

namespace HomeManager.Services
{
    /// <summary>
    /// Stateless class with no fields: callers share only the provider's state, including the
    /// transaction that CrearTransferencia opens and closes.
    /// </summary>
    public static class MovimientoService
    {
        // ── Consultas ─────────────────────────────────────────────────────────

        public static List<Movimiento> ObtenerPorCuenta(int idCuenta, DateTime fechaDesde,
            DateTime? fechaHasta = null)
        {
            // A missing end date defaults to today, so the default range runs from fechaDesde up
            // to and including today.
            DateTime hasta = fechaHasta ?? DateTime.Today;

            // Newest first; IdMovimiento breaks ties between rows on the same date, so their order
            // is stable from call to call.
            string sql = @"
                SELECT * FROM Movimiento
                WHERE IdCuenta     = @idCuenta
                AND   FechaPrevista >= @desde
                AND   FechaPrevista <= @hasta
                ORDER BY FechaPrevista DESC, IdMovimiento DESC;";

            // Both bounds are sent as yyyy-MM-dd strings, and both comparisons in the query are
            // inclusive.
            var parametros = new Dictionary<string, object>
            {
                { "@idCuenta", idCuenta },
                { "@desde",    fechaDesde.ToString("yyyy-MM-dd") },
                { "@hasta",    hasta.ToString("yyyy-MM-dd") },
            };

            DataTable tabla = DataProviderFactory.Instancia
                .EjecutarConsulta(sql, parametros);

            var lista = new List<Movimiento>();
            // Each row becomes one Movimiento; an empty result gives an empty list, never null.
            foreach (DataRow fila in tabla.Rows)
                lista.Add(MapearMovimiento(fila));

            return lista;
        }

        public static List<Movimiento> ObtenerPorMes(int idAmbito, int anio, int mes)
        {
            // The config is read again on every call. If LeerJson returns null, or Motor holds any
            // value other than the three checked names, both flags stay false and the SQLite
            // branch is used.
            var cfg = ConfiguracionHelper.LeerJson<ConexionConfig>(
                ConfiguracionHelper.RutaFicheroConexion);
            bool esSqlServer = cfg?.Motor == "SqlServer";
            bool esMariaDb = cfg?.Motor == "MariaDB" || cfg?.Motor == "MySQL";

            string sql;

            if (esSqlServer || esMariaDb)
            {
                // The category's EsSistema comes back as CategEsSistema, and MapearMovimiento
                // copies it into EsSistema. Because the join is a LEFT JOIN, a movement whose
                // category has no match is still listed, with the alias NULL, which maps to false.
                sql = @"
                    SELECT m.*, cat.EsSistema AS CategEsSistema
                    FROM   Movimiento m
                    INNER JOIN Cuenta    c   ON m.IdCuenta    = c.IdCuenta
                    LEFT  JOIN Categoria cat ON m.IdCategoria = cat.IdCategoria
                    WHERE  c.IdAmbito              = @idAmbito
                    AND    YEAR(m.FechaPrevista)   = @anio
                    AND    MONTH(m.FechaPrevista)  = @mes
                    ORDER BY m.FechaPrevista DESC, m.IdMovimiento DESC;";
            }
            else  // SQLite
            {
                // strftime returns zero-padded text, not numbers, so this branch compares against
                // string parameters.
                sql = @"
                    SELECT m.*, cat.EsSistema AS CategEsSistema
                    FROM   Movimiento m
                    INNER JOIN Cuenta    c   ON m.IdCuenta    = c.IdCuenta
                    LEFT  JOIN Categoria cat ON m.IdCategoria = cat.IdCategoria
                    WHERE  c.IdAmbito                         = @idAmbito
                    AND    strftime('%Y', m.FechaPrevista)    = @anio
                    AND    strftime('%m', m.FechaPrevista)    = @mes
                    ORDER BY m.FechaPrevista DESC, m.IdMovimiento DESC;";
            }

            // The value's type follows the branch. For month 3, the server engines get the int 3,
            // and SQLite gets "03", to match strftime('%m'). The year is padded the same way to
            // four digits for '%Y'.
            var parametros = new Dictionary<string, object>
            {
                { "@idAmbito", idAmbito },
                { "@anio", (esSqlServer || esMariaDb) ? (object)anio : anio.ToString("D4") },
                { "@mes",  (esSqlServer || esMariaDb) ? (object)mes : mes.ToString("D2") },
            };

            DataTable tabla = DataProviderFactory.Instancia
                .EjecutarConsulta(sql, parametros);

            var lista = new List<Movimiento>();
            foreach (DataRow fila in tabla.Rows)
                lista.Add(MapearMovimiento(fila));

            return lista;
        }

        public static Movimiento ObtenerPorId(int idMovimiento)
        {
            string sql = @"
                SELECT * FROM Movimiento
                WHERE IdMovimiento = @id;";

            var parametros = new Dictionary<string, object>
            {
                { "@id", idMovimiento }
            };

            DataTable tabla = DataProviderFactory.Instancia
                .EjecutarConsulta(sql, parametros);

            // No row for that id gives null, so callers must check before using the result.
            if (tabla.Rows.Count == 0)
                return null;

            return MapearMovimiento(tabla.Rows[0]);
        }

        public static List<Movimiento> ObtenerPorCiclo(int idCuenta, DateTime fechaCierre)
        {
            // Collects one account's movements for a closing: Estado 3, not a card installment (0
            // or NULL counts as not), not yet tied to any IdCierre, and dated up to fechaCierre
            // inclusive. There is no lower bound, so older movements left without a closing are
            // picked up too. Results are sorted oldest first.
            string sql = @"
                SELECT * FROM Movimiento
                WHERE IdCuenta              = @idCuenta
                  AND Estado                = 3
                  AND (EsCuotaTarjeta       = 0 OR EsCuotaTarjeta IS NULL)
                  AND IdCierre              IS NULL
                  AND FechaPrevista         <= @cierre
                ORDER BY FechaPrevista;";

            var parametros = new Dictionary<string, object>
    {
        { "@idCuenta", idCuenta },
        { "@cierre",   fechaCierre.ToString("yyyy-MM-dd") },
    };

            DataTable tabla = DataProviderFactory.Instancia
                .EjecutarConsulta(sql, parametros);

            var lista = new List<Movimiento>();
            foreach (DataRow fila in tabla.Rows)
                lista.Add(MapearMovimiento(fila));

            return lista;
        }

        public static List<Movimiento> ObtenerPeriodicos(int idAmbito)
        {
            // Returns only template rows (EsPlantilla = 1) with a positive Periodicidad. The
            // ambito is reached through the account join rather than the movement's own IdAmbito.
            // Rows are sorted by Descripcion.
            string sql = @"
                SELECT m.*
                FROM   Movimiento m
                INNER JOIN Cuenta c ON m.IdCuenta = c.IdCuenta
                WHERE  c.IdAmbito    = @idAmbito
                AND    m.EsPlantilla = 1
                AND    m.Periodicidad > 0
                ORDER BY m.Descripcion;";

            var parametros = new Dictionary<string, object>
            {
                { "@idAmbito", idAmbito }
            };

            DataTable tabla = DataProviderFactory.Instancia
                .EjecutarConsulta(sql, parametros);

            var lista = new List<Movimiento>();
            foreach (DataRow fila in tabla.Rows)
                lista.Add(MapearMovimiento(fila));

            return lista;
        }

        // ── Altas y bajas ─────────────────────────────────────────────────────

        public static ResultadoOperacion Crear(Movimiento movimiento)
        {
            try
            {
                // Validation runs before any database access, so a rejected movement writes
                // nothing and returns the first failing check's message.
                ResultadoOperacion validacion = Validar(movimiento);
                if (!validacion.Exitoso)
                    return validacion;

                string sql = @"
                    INSERT INTO Movimiento (
                        IdTenant, IdAmbito, IdCuenta, IdCategoria,
                        IdUsuario, Tipo, Importe, Descripcion,
                        Notas, MetodoPago, Estado, FechaPrevista,
                        Periodicidad, IdMovimientoPadre, EsPlantilla,
                        IntervaloDias, DiaSemana, DiaDelMes,
                        FechaFinRepeticion, RutaDocumento,
                        IdMeta, IdMovimientoPeriodico, IdFraccionamiento,
                        EsCuotaTarjeta, TotalCuotasTarjeta, NumeroCuotaTarjeta,
                        FechaCreacion)
                    VALUES (
                        @idTenant, @idAmbito, @idCuenta, @idCategoria,
                        @idUsuario, @tipo, @importe, @descripcion,
                        @notas, @metodoPago, @estado, @fechaPrevista,
                        @periodicidad, @idMovimientoPadre, @esPlantilla,
                        @intervaloDias, @diaSemana, @diaDelMes,
                        @fechaFinRepeticion, @rutaDocumento,
                        @idMeta, @idMovimientoPeriodico, @idFraccionamiento,
                        @esCuotaTarjeta, @totalCuotasTarjeta, @numeroCuotaTarjeta,
                        @fechaCreacion);";

                // BuildParametros has no keys for the three card fields, so the indexer adds them
                // here. EsCuotaTarjeta is always stored as a bool, and the two counters become
                // DBNull when they are not set.
                var parametros = BuildParametros(movimiento);
                // Las cuotas de tarjeta (CreditoService, FraccionamientoService) se guardan marcadas
                parametros["@esCuotaTarjeta"] = movimiento.EsCuotaTarjeta;
                parametros["@totalCuotasTarjeta"] = (object?)movimiento.TotalCuotasTarjeta ?? DBNull.Value;
                parametros["@numeroCuotaTarjeta"] = (object?)movimiento.NumeroCuotaTarjeta ?? DBNull.Value;
                DataProviderFactory.Instancia.EjecutarComando(sql, parametros);

                // Must run right after the insert on the same provider, or it would return another
                // row's id. The value is cast to int.
                int idMovimiento = (int)DataProviderFactory.Instancia.UltimoIdInsertado();

                // Marcar meta como conseguida si al añadir el movimiento
                // se alcanza el importe objetivo
                if (movimiento.IdMeta.HasValue && movimiento.Estado != 4)
                {
                    // Runs after the insert, so the new amount already counts toward the goal; it
                    // is skipped when Estado is 4.
                    MetaService.VerificarYMarcarConseguida(movimiento.IdMeta.Value);
                }

                LogService.Crear(movimiento.IdTenant, movimiento.IdUsuario,
                    "Movimiento", idMovimiento, movimiento.IdAmbito);

                // The new id travels in the result, so callers can link further rows to this
                // movement.
                return ResultadoOperacion.Ok(
                    "Movimiento registrado correctamente.", idMovimiento);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo(
                    "Error al registrar el movimiento: " + ex.Message, ex);
            }
        }

        public static ResultadoOperacion CrearTransferencia(
            Movimiento movSalida, Movimiento movEntrada, string notas = null)
        {
            try
            {
                // Both checks run before the transaction opens, so these early returns leave
                // nothing to roll back.
                if (movSalida.IdCuenta == movEntrada.IdCuenta)
                    return ResultadoOperacion.Fallo(
                        "La cuenta de origen y destino no pueden ser la misma.");

                if (movSalida.Importe != movEntrada.Importe)
                    return ResultadoOperacion.Fallo(
                        "El importe de salida y entrada deben coincidir.");

                // Transacción — si algo falla deshace todo
                DataProviderFactory.Instancia.IniciarTransaccion();

                // InsertarMovimiento does not call Validar, so descriptions, types and the sign of
                // the amounts are not checked here. Each id is read straight after its own insert,
                // because the provider keeps only the latest one.
                InsertarMovimiento(movSalida);
                int idSalida = (int)DataProviderFactory.Instancia.UltimoIdInsertado();

                InsertarMovimiento(movEntrada);
                int idEntrada = (int)DataProviderFactory.Instancia.UltimoIdInsertado();

                // This link row is what lets ResumenMes leave both legs out of its totals and lets
                // ObtenerMovimientoVinculado find the opposite leg.
                string sqlVinculo = @"
                    INSERT INTO TransferenciaInterna (
                        IdMovimientoOrigen, IdMovimientoDestino,
                        Notas, FechaCreacion)
                    VALUES (
                        @idOrigen, @idDestino,
                        @notas, @fechaCreacion);";

                var paramsVinculo = new Dictionary<string, object>
                {
                    { "@idOrigen",      idSalida },
                    { "@idDestino",     idEntrada },
                    { "@notas",         (object)notas ?? DBNull.Value },
                    { "@fechaCreacion", DateTime.Now },
                };

                DataProviderFactory.Instancia.EjecutarComando(sqlVinculo, paramsVinculo);
                // The commit comes only after both movements and the link are stored. For example,
                // 50 from account 1 to account 2 commits two movement rows plus one
                // TransferenciaInterna row that points at both ids.
                DataProviderFactory.Instancia.ConfirmarTransaccion();

                return ResultadoOperacion.Ok(
                    "Transferencia registrada correctamente.");
            }
            catch (Exception ex)
            {
                // Any failure between IniciarTransaccion and the commit undoes whatever rows were
                // already inserted. Unlike Crear, this path writes no log entry and does no goal
                // check.
                DataProviderFactory.Instancia.RevertirTransaccion();
                return ResultadoOperacion.Fallo(
                    "Error al registrar la transferencia: " + ex.Message, ex);
            }
        }

        public static ResultadoOperacion Editar(Movimiento movimiento)
        {
            try
            {
                ResultadoOperacion validacion = Validar(movimiento);
                if (!validacion.Exitoso)
                    return validacion;

                // Only these columns change. Tenant, ambito, user, creation date, template and
                // interval fields, and the card installment fields keep their stored values.
                string sql = @"
                    UPDATE Movimiento
                    SET IdCuenta           = @idCuenta,
                        IdCategoria        = @idCategoria,
                        Tipo               = @tipo,
                        Descripcion        = @descripcion,
                        Importe            = @importe,
                        FechaPrevista      = @fechaPrevista,
                        Estado             = @estado,
                        Notas              = @notas,
                        MetodoPago         = @metodoPago,
                        Periodicidad       = @periodicidad,
                        FechaFinRepeticion = @fechaFinRepeticion,
                        RutaDocumento      = @rutaDocumento,
                        IdMeta             = @idMeta
                    WHERE IdMovimiento = @id;";

                // The parameters are built here rather than through BuildParametros, because only
                // the SET columns and the key are needed.
                var parametros = new Dictionary<string, object>
                {
                    { "@idCuenta",           movimiento.IdCuenta },
                    { "@idCategoria",        movimiento.IdCategoria },
                    { "@tipo",               movimiento.Tipo },
                    { "@descripcion",        movimiento.Descripcion },
                    { "@importe",            movimiento.Importe },
                    { "@fechaPrevista",      movimiento.FechaPrevista.ToString("yyyy-MM-dd") },
                    { "@estado",             movimiento.Estado },
                    { "@notas",              (object)movimiento.Notas         ?? DBNull.Value },
                    { "@metodoPago",         (object)movimiento.MetodoPago     ?? DBNull.Value },
                    { "@periodicidad",       movimiento.Periodicidad },
                    { "@fechaFinRepeticion", movimiento.FechaFinRepeticion != null
                                             ? (object)movimiento.FechaFinRepeticion.Value.ToString("yyyy-MM-dd")
                                             : DBNull.Value },
                    { "@rutaDocumento",      (object)movimiento.RutaDocumento  ?? DBNull.Value },
                    { "@idMeta",             (object)movimiento.IdMeta          ?? DBNull.Value },
                    { "@id",                 movimiento.IdMovimiento },
                };

                // The number of affected rows is not checked, so an unknown IdMovimiento updates
                // nothing and the method still reports success.
                DataProviderFactory.Instancia.EjecutarComando(sql, parametros);

                // Marcar meta como conseguida si al editar el movimiento
                // se alcanza el importe objetivo
                if (movimiento.IdMeta.HasValue && movimiento.Estado != 4)
                    MetaService.VerificarYMarcarConseguida(movimiento.IdMeta.Value);

                // Tenant, user and ambito for the log come from the object passed in, not from the
                // stored row.
                LogService.Modificar(
                    movimiento.IdTenant,
                    movimiento.IdUsuario,
                    "Movimiento",
                    movimiento.IdMovimiento,
                    null, null,
                    movimiento.IdAmbito);

                return ResultadoOperacion.Ok("Movimiento actualizado correctamente.");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo(
                    "Error al editar el movimiento: " + ex.Message, ex);
            }
        }

        public static ResultadoOperacion Anular(int idMovimiento)
        {
            try
            {
                // Obtenemos el movimiento ANTES de anularlo
                // para poder recalcular la meta vinculada
                Movimiento movimiento = ObtenerPorId(idMovimiento);

                // Cancelling only changes Estado; the row stays, so history and transfer links
                // remain, and queries filtering on Estado 2 or 3 stop seeing it.
                string sql = @"
                    UPDATE Movimiento
                    SET Estado = @estado
                    WHERE IdMovimiento = @id;";

                // The update runs even when the earlier read found nothing; in that case it
                // changes no row.
                DataProviderFactory.Instancia.EjecutarComando(sql,
                    new Dictionary<string, object>
                    {
                { "@estado", (int)EstadoMovimiento.Anulado },
                { "@id",     idMovimiento }
                    });

                // A log entry is written only when the movement existed, because its tenant, user
                // and ambito come from the row read before the update.
                if (movimiento != null)
                {
                    LogService.Eliminar(
                        movimiento.IdTenant,
                        movimiento.IdUsuario,
                        "Movimiento",
                        idMovimiento,
                        movimiento.IdAmbito);
                }

                // Si tenía meta vinculada, recalculamos el progreso
                if (movimiento != null)
                    if (movimiento.IdMeta.HasValue)
                        MetaService.VerificarYMarcarConseguida(movimiento.IdMeta.Value);

                // Reported as success even for an unknown id, since nothing above fails in that
                // case.
                return ResultadoOperacion.Ok("Movimiento anulado correctamente.");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo(
                    "Error al anular el movimiento: " + ex.Message, ex);
            }
        }

        public static ResultadoOperacion Confirmar(int idMovimiento)
        {
            try
            {
                // Sets the confirmed state and stamps FechaConfirmacion with today's date only, as
                // yyyy-MM-dd, with no time part.
                string sql = @"
                    UPDATE Movimiento
                    SET Estado             = @estado,
                        FechaConfirmacion  = @fechaConfirmacion
                    WHERE IdMovimiento = @id;";

                var parametros = new Dictionary<string, object>
                {
                    { "@estado",             (int)EstadoMovimiento.Confirmado },
                    { "@fechaConfirmacion",   DateTime.Now.ToString("yyyy-MM-dd") },
                    { "@id",                  idMovimiento }
                };

                DataProviderFactory.Instancia.EjecutarComando(sql, parametros);

                // The row is read back after the update only to get tenant, user and ambito for
                // the log. If the id is unknown, no log is written and success is still returned.
                // No goal check runs here.
                Movimiento m = ObtenerPorId(idMovimiento);

                if (m != null)
                {
                    LogService.Confirmar(
                        m.IdTenant,
                        m.IdUsuario,
                        "Movimiento",
                        idMovimiento,
                        m.IdAmbito
                    );
                }
                return ResultadoOperacion.Ok(
                    "Movimiento confirmado correctamente.");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo(
                    "Error al confirmar el movimiento: " + ex.Message, ex);
            }
        }

        // ── Resumen mensual para el dashboard ────────────────────────────────

        public static (decimal Ingresos, decimal Gastos, decimal Neto)
            ResumenMes(int idAmbito, int anio, int mes)
        {
            // Solo confirmados (Estado=3), excluyendo transferencias internas
            // y movimientos de categorías de sistema
            var cfg = ConfiguracionHelper.LeerJson<ConexionConfig>(
                    ConfiguracionHelper.RutaFicheroConexion);
            // Engine detection works the same way as in ObtenerPorMes: a null config or an
            // unrecognised Motor falls back to the SQLite branch.
            bool esSqlServer = cfg?.Motor == "SqlServer";
            bool esMariaDb = cfg?.Motor == "MariaDB" || cfg?.Motor == "MySQL";

            string sql;

            if (esSqlServer || esMariaDb)
            {
                // Tipo 2 is summed as Ingresos and Tipo 1 as Gastos. The LEFT JOIN to
                // TransferenciaInterna, followed by "ti.IdTransferencia IS NULL", keeps only
                // movements that appear in no transfer, as either origin or destination. Movements
                // with no category row pass the EsSistema filter.
                sql = @"
                    SELECT
                        SUM(CASE WHEN m.Tipo = 2 THEN m.Importe ELSE 0 END) AS Ingresos,
                        SUM(CASE WHEN m.Tipo = 1 THEN m.Importe ELSE 0 END) AS Gastos
                    FROM   Movimiento m
                    INNER JOIN Cuenta    c   ON m.IdCuenta    = c.IdCuenta
                    LEFT  JOIN Categoria cat ON m.IdCategoria = cat.IdCategoria
                    LEFT  JOIN TransferenciaInterna ti
                               ON m.IdMovimiento = ti.IdMovimientoOrigen
                               OR m.IdMovimiento = ti.IdMovimientoDestino
                    WHERE  c.IdAmbito             = @idAmbito
                    AND    m.Estado               = 3
                    AND    YEAR(m.FechaPrevista)  = @anio
                    AND    MONTH(m.FechaPrevista) = @mes
                    AND    (cat.EsSistema IS NULL OR cat.EsSistema = 0)
                    AND    ti.IdTransferencia IS NULL;";
            }
            else  // SQLite
            {
                // Same filters as the server branch, with strftime text comparisons in place of
                // YEAR and MONTH.
                sql = @"
                    SELECT
                        SUM(CASE WHEN m.Tipo = 2 THEN m.Importe ELSE 0 END) AS Ingresos,
                        SUM(CASE WHEN m.Tipo = 1 THEN m.Importe ELSE 0 END) AS Gastos
                    FROM   Movimiento m
                    INNER JOIN Cuenta    c   ON m.IdCuenta    = c.IdCuenta
                    LEFT  JOIN Categoria cat ON m.IdCategoria = cat.IdCategoria
                    LEFT  JOIN TransferenciaInterna ti
                               ON m.IdMovimiento = ti.IdMovimientoOrigen
                               OR m.IdMovimiento = ti.IdMovimientoDestino
                    WHERE  c.IdAmbito                       = @idAmbito
                    AND    m.Estado                         = 3
                    AND    strftime('%Y', m.FechaPrevista)  = @anio
                    AND    strftime('%m', m.FechaPrevista)  = @mes
                    AND    (cat.EsSistema IS NULL OR cat.EsSistema = 0)
                    AND    ti.IdTransferencia IS NULL;";
            }

            // Built the same way as in ObtenerPorMes: ints for the server engines, zero-padded
            // strings for SQLite.
            var parametros = new Dictionary<string, object>
    {
        { "@idAmbito", idAmbito },
        { "@anio", (esSqlServer || esMariaDb) ? (object)anio : anio.ToString("D4") },
        { "@mes",  (esSqlServer || esMariaDb) ? (object)mes : mes.ToString("D2") },
    };

            DataTable tabla = DataProviderFactory.Instancia
                .EjecutarConsulta(sql, parametros);

            // An aggregate with no GROUP BY still returns one row, so this guard covers only a
            // provider that returns none.
            if (tabla.Rows.Count == 0)
                return (0m, 0m, 0m);

            DataRow fila = tabla.Rows[0];

            // SUM over no matching rows yields NULL, which becomes 0 here, so a month with no
            // movements gives (0, 0, 0).
            decimal ingresos = fila["Ingresos"] == DBNull.Value
                ? 0m : Convert.ToDecimal(fila["Ingresos"]);

            decimal gastos = fila["Gastos"] == DBNull.Value
                ? 0m : Convert.ToDecimal(fila["Gastos"]);

            // Neto is income minus expenses. For example, a confirmed income of 1200 and expenses
            // of 300 and 200 give (1200, 500, 700).
            return (ingresos, gastos, ingresos - gastos);
        }

        public static (int Cantidad, decimal Importe)
            ResumenPendientesMes(int idAmbito, int anio, int mes)
        {
            var cfg = ConfiguracionHelper.LeerJson<ConexionConfig>(
                    ConfiguracionHelper.RutaFicheroConexion);
            bool esSqlServer = cfg?.Motor == "SqlServer";
            bool esMariaDb = cfg?.Motor == "MariaDB" || cfg?.Motor == "MySQL";

            string sql;

            if (esSqlServer || esMariaDb)
            {
                // Counts movements with Estado 2 and sums their amounts whatever their Tipo, so
                // incomes and expenses add together. A pending expense of 40 and a pending income
                // of 100 give (2, 140). Transfers are not left out here, unlike in ResumenMes.
                sql = @"
                    SELECT COUNT(*)                          AS Cantidad,
                           COALESCE(SUM(m.Importe), 0)      AS Importe
                    FROM   Movimiento m
                    INNER JOIN Cuenta    c   ON m.IdCuenta    = c.IdCuenta
                    LEFT  JOIN Categoria cat ON m.IdCategoria = cat.IdCategoria
                    WHERE  c.IdAmbito             = @idAmbito
                    AND    m.Estado               = 2
                    AND    YEAR(m.FechaPrevista)  = @anio
                    AND    MONTH(m.FechaPrevista) = @mes
                    AND    (cat.EsSistema IS NULL OR cat.EsSistema = 0);";
            }
            else  // SQLite
            {
                sql = @"
                    SELECT COUNT(*)                          AS Cantidad,
                           COALESCE(SUM(m.Importe), 0)      AS Importe
                    FROM   Movimiento m
                    INNER JOIN Cuenta    c   ON m.IdCuenta    = c.IdCuenta
                    LEFT  JOIN Categoria cat ON m.IdCategoria = cat.IdCategoria
                    WHERE  c.IdAmbito                      = @idAmbito
                    AND    m.Estado                        = 2
                    AND    strftime('%Y', m.FechaPrevista) = @anio
                    AND    strftime('%m', m.FechaPrevista) = @mes
                    AND    (cat.EsSistema IS NULL OR cat.EsSistema = 0);";
            }

            var parametros = new Dictionary<string, object>
    {
        { "@idAmbito", idAmbito },
        { "@anio", (esSqlServer || esMariaDb) ? (object)anio : anio.ToString("D4") },
        { "@mes",  (esSqlServer || esMariaDb) ? (object)mes : mes.ToString("D2") },
    };

            DataTable tabla = DataProviderFactory.Instancia
                .EjecutarConsulta(sql, parametros);

            if (tabla.Rows.Count == 0)
                return (0, 0m);

            DataRow fila = tabla.Rows[0];
            // COUNT(*) is never NULL, so no DBNull check is needed here.
            int cantidad = Convert.ToInt32(fila["Cantidad"]);
            // COALESCE already turns an empty sum into 0; the DBNull check is a second guard on
            // the same case.
            decimal importe = fila["Importe"] == DBNull.Value
                ? 0m : Convert.ToDecimal(fila["Importe"]);

            return (cantidad, importe);
        }

        // ── Pendientes ────────────────────────────────────────────────────────

        public static List<Movimiento> ObtenerPendientesPorCuenta(int idCuenta)
        {
            // Solo pendientes (Estado=2), excluyendo categorías de sistema
            string sql = @"
                SELECT m.*
                FROM   Movimiento m
                LEFT  JOIN Categoria cat ON m.IdCategoria = cat.IdCategoria
                WHERE  m.IdCuenta = @idCuenta
                AND    m.Estado   = 2
                AND    (cat.EsSistema IS NULL OR cat.EsSistema = 0)
                ORDER BY m.FechaPrevista ASC, m.IdMovimiento ASC;";

            // Unlike the other list queries here, this one has no date range, and the ascending
            // order puts the oldest pending movement first.
            var parametros = new Dictionary<string, object>
            {
                { "@idCuenta", idCuenta }
            };

            DataTable tabla = DataProviderFactory.Instancia
                .EjecutarConsulta(sql, parametros);

            var lista = new List<Movimiento>();
            // An account with no pending movements gives an empty list.
            foreach (DataRow fila in tabla.Rows)
                lista.Add(MapearMovimiento(fila));

            return lista;
        }

        // ── Helpers privados ──────────────────────────────────────────────────

        private static void InsertarMovimiento(Movimiento movimiento)
        {
            // Used here only by CrearTransferencia. Its column list has no IdMovimientoPeriodico
            // or card installment columns, so those fields of the movement are not written by this
            // insert.
            string sql = @"
                INSERT INTO Movimiento (
                    IdTenant, IdAmbito, IdCuenta, IdCategoria,
                    IdUsuario, Tipo, Importe, Descripcion,
                    Notas, MetodoPago, Estado, FechaPrevista,
                    Periodicidad, IdMovimientoPadre, EsPlantilla,
                    IntervaloDias, DiaSemana, DiaDelMes,
                    FechaFinRepeticion, RutaDocumento,
                    IdMeta, IdFraccionamiento, FechaCreacion)
                VALUES (
                    @idTenant, @idAmbito, @idCuenta, @idCategoria,
                    @idUsuario, @tipo, @importe, @descripcion,
                    @notas, @metodoPago, @estado, @fechaPrevista,
                    @periodicidad, @idMovimientoPadre, @esPlantilla,
                    @intervaloDias, @diaSemana, @diaDelMes,
                    @fechaFinRepeticion, @rutaDocumento,
                    @idMeta, @idFraccionamiento, @fechaCreacion);";

            var parametros = BuildParametros(movimiento);
            // There is no try block here, so an exception reaches the caller's catch, which rolls
            // back the transaction.
            DataProviderFactory.Instancia.EjecutarComando(sql, parametros);
        }

        private static Dictionary<string, object> BuildParametros(Movimiento m)
        {
            // Keys must match the placeholders in both INSERT statements. Nullable fields become
            // DBNull.Value so they are stored as NULL. Dates are sent as yyyy-MM-dd strings,
            // except FechaCreacion, which is passed as the current DateTime object.
            return new Dictionary<string, object>
            {
                { "@idTenant",           m.IdTenant },
                { "@idAmbito",           m.IdAmbito },
                { "@idCuenta",           m.IdCuenta },
                { "@idCategoria",        m.IdCategoria },
                { "@idUsuario",          m.IdUsuario },
                { "@tipo",               m.Tipo },
                { "@importe",            m.Importe },
                { "@descripcion",        m.Descripcion },
                { "@notas",              (object)m.Notas              ?? DBNull.Value },
                { "@metodoPago",         (object)m.MetodoPago         ?? DBNull.Value },
                { "@estado",             m.Estado },
                { "@fechaPrevista",      m.FechaPrevista.ToString("yyyy-MM-dd") },
                { "@periodicidad",       m.Periodicidad },
                { "@idMovimientoPadre",  (object)m.IdMovimientoPadre  ?? DBNull.Value },
                { "@esPlantilla",        m.EsPlantilla },
                { "@intervaloDias",      (object)m.IntervaloDias      ?? DBNull.Value },
                { "@diaSemana",          (object)m.DiaSemana          ?? DBNull.Value },
                { "@diaDelMes",          (object)m.DiaDelMes          ?? DBNull.Value },
                { "@fechaFinRepeticion", m.FechaFinRepeticion != null
                                         ? (object)m.FechaFinRepeticion.Value.ToString("yyyy-MM-dd")
                                         : DBNull.Value },
                { "@rutaDocumento",      (object)m.RutaDocumento      ?? DBNull.Value },
                { "@idMeta",             (object)m.IdMeta             ?? DBNull.Value },
                { "@idMovimientoPeriodico", (object)m.IdMovimientoPeriodico ?? DBNull.Value },
                { "@idFraccionamiento",  (object)m.IdFraccionamiento  ?? DBNull.Value },
                { "@fechaCreacion",      DateTime.Now },
            };
        }

        private static ResultadoOperacion Validar(Movimiento movimiento)
        {
            // Checks run in this order, and only the first failure is returned. A movement with a
            // blank description and a zero amount reports only the description.
            if (string.IsNullOrWhiteSpace(movimiento.Descripcion))
                return ResultadoOperacion.Fallo(
                    "La descripción es obligatoria.");

            if (movimiento.IdCuenta <= 0)
                return ResultadoOperacion.Fallo(
                    "Debes seleccionar una cuenta.");

            // Zero and negative amounts are both rejected, so the direction of a movement is
            // carried by Tipo, not by the sign.
            if (movimiento.Importe <= 0)
                return ResultadoOperacion.Fallo(
                    "El importe debe ser mayor que cero.");

            // Only the Gasto and Ingreso values of TipoMovimiento are accepted; any other int is
            // rejected.
            if (movimiento.Tipo != (int)TipoMovimiento.Gasto &&
                movimiento.Tipo != (int)TipoMovimiento.Ingreso)
                return ResultadoOperacion.Fallo(
                    "El tipo de movimiento no es válido.");

            // DateTime.MinValue is the default of an unset DateTime, so this check catches a date
            // that was never assigned.
            if (movimiento.FechaPrevista == DateTime.MinValue)
                return ResultadoOperacion.Fallo(
                    "La fecha no es válida.");

            return ResultadoOperacion.Ok();
        }

        /// <summary>
        /// Public entry point to the mapper, for callers that run their own Movimiento queries and
        /// need the same row-to-object mapping.
        /// </summary>
        public static Movimiento MapearPublico(DataRow fila) => MapearMovimiento(fila);

        private static Movimiento MapearMovimiento(DataRow fila)
        {
            // The required columns are converted without DBNull checks, so they must be present
            // and non-null in every result passed in. The later columns are guarded with
            // Columns.Contains, so rows from queries or tables without them map to null or false
            // instead of throwing.
            var m = new Movimiento
            {
                IdMovimiento = Convert.ToInt32(fila["IdMovimiento"]),
                IdTenant = Convert.ToInt32(fila["IdTenant"]),
                IdAmbito = Convert.ToInt32(fila["IdAmbito"]),
                IdCuenta = Convert.ToInt32(fila["IdCuenta"]),
                IdCategoria = Convert.ToInt32(fila["IdCategoria"]),
                IdUsuario = Convert.ToInt32(fila["IdUsuario"]),
                Tipo = Convert.ToInt32(fila["Tipo"]),
                Importe = Convert.ToDecimal(fila["Importe"]),
                Descripcion = fila["Descripcion"].ToString(),
                Notas = fila["Notas"] == DBNull.Value
                                         ? null : fila["Notas"].ToString(),
                MetodoPago = fila["MetodoPago"] == DBNull.Value
                                         ? (int?)null
                                         : Convert.ToInt32(fila["MetodoPago"]),
                Estado = Convert.ToInt32(fila["Estado"]),
                FechaPrevista = Convert.ToDateTime(fila["FechaPrevista"]),
                FechaConfirmacion = fila["FechaConfirmacion"] == DBNull.Value
                                         ? (DateTime?)null
                                         : Convert.ToDateTime(fila["FechaConfirmacion"]),
                Periodicidad = Convert.ToInt32(fila["Periodicidad"]),
                IdMovimientoPadre = fila["IdMovimientoPadre"] == DBNull.Value
                                         ? (int?)null
                                         : Convert.ToInt32(fila["IdMovimientoPadre"]),
                EsPlantilla = Convert.ToBoolean(fila["EsPlantilla"]),
                IntervaloDias = fila["IntervaloDias"] == DBNull.Value
                                         ? (int?)null
                                         : Convert.ToInt32(fila["IntervaloDias"]),
                DiaSemana = fila["DiaSemana"] == DBNull.Value
                                         ? (int?)null
                                         : Convert.ToInt32(fila["DiaSemana"]),
                DiaDelMes = fila["DiaDelMes"] == DBNull.Value
                                         ? (int?)null
                                         : Convert.ToInt32(fila["DiaDelMes"]),
                FechaFinRepeticion = fila["FechaFinRepeticion"] == DBNull.Value
                                         ? (DateTime?)null
                                         : Convert.ToDateTime(fila["FechaFinRepeticion"]),
                RutaDocumento = fila["RutaDocumento"] == DBNull.Value
                                         ? null : fila["RutaDocumento"].ToString(),
                IdMeta = fila["IdMeta"] == DBNull.Value
                                         ? (int?)null
                                         : Convert.ToInt32(fila["IdMeta"]),
                IdCierre = !fila.Table.Columns.Contains("IdCierre") || fila["IdCierre"] == DBNull.Value
                                        ? (int?)null
                                        : Convert.ToInt32(fila["IdCierre"]),
                PospuestoSiguienteCiclo = fila.Table.Columns.Contains("PospuestoSiguienteCiclo")
                                        && Convert.ToBoolean(fila["PospuestoSiguienteCiclo"]),
                EsCuotaTarjeta = fila.Table.Columns.Contains("EsCuotaTarjeta")
                                        && fila["EsCuotaTarjeta"] != DBNull.Value
                                        && Convert.ToBoolean(fila["EsCuotaTarjeta"]),
                TotalCuotasTarjeta = !fila.Table.Columns.Contains("TotalCuotasTarjeta") || fila["TotalCuotasTarjeta"] == DBNull.Value
                                        ? (int?)null : Convert.ToInt32(fila["TotalCuotasTarjeta"]),
                NumeroCuotaTarjeta = !fila.Table.Columns.Contains("NumeroCuotaTarjeta") || fila["NumeroCuotaTarjeta"] == DBNull.Value
                                        ? (int?)null : Convert.ToInt32(fila["NumeroCuotaTarjeta"]),
                IdMovimientoPeriodico = !fila.Table.Columns.Contains("IdMovimientoPeriodico")
                || fila["IdMovimientoPeriodico"] == DBNull.Value
                ? (int?)null
                : Convert.ToInt32(fila["IdMovimientoPeriodico"]),
                IdFraccionamiento = !fila.Table.Columns.Contains("IdFraccionamiento")
                ||  fila["IdFraccionamiento"] == DBNull.Value
                ? (int?)null
                : Convert.ToInt32(fila["IdFraccionamiento"]),
                FechaCreacion = Convert.ToDateTime(fila["FechaCreacion"]),
                EsSistema = fila.Table.Columns.Contains("CategEsSistema")
                         && fila["CategEsSistema"] != DBNull.Value
                         && Convert.ToBoolean(fila["CategEsSistema"]),
            };
            return m;
        }

        /// <summary>
        /// Dado el IdMovimiento de un movimiento que forma parte
        /// de una transferencia interna, devuelve el Id del otro
        /// movimiento vinculado. Null si no es una transferencia.
        /// </summary>
        public static int? ObtenerMovimientoVinculado(int idMovimiento)
        {
            // Matches on either column, because the id may be the origin or the destination leg.
            string sql = @"SELECT IdMovimientoOrigen, IdMovimientoDestino
                FROM TransferenciaInterna
                WHERE IdMovimientoOrigen = @id
                OR    IdMovimientoDestino = @id;";

            var parametros = new Dictionary<string, object> { { "@id", idMovimiento } };
            DataTable tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, parametros);

            // No link row means the movement is not part of a transfer.
            if (tabla.Rows.Count == 0) return null;

            // Only the first matching row is read.
            DataRow fila = tabla.Rows[0];
            int origen = Convert.ToInt32(fila["IdMovimientoOrigen"]);
            int destino = Convert.ToInt32(fila["IdMovimientoDestino"]);

            // Returns the leg that was not asked for. For a link from origin 10 to destination 11,
            // asking with 11 returns 10, and asking with 10 returns 11.
            return origen == idMovimiento ? destino : origen;
        }

    }
}
