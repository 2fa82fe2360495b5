/*
 * Tracks credit-card billing cycles per account: it works out each cycle's start and closing dates
 * from the account's closing day, and stores one CierreCredito row per cycle. It also sums the
 * cycle's movements to get spent and available credit. Closing a cycle turns the unsettled
 * movements into one pending charge on the linked (or same) account and stamps those movements
 * with the cycle's id so later sums skip them. It can also split a movement into monthly
 * instalments, push a movement into the next cycle and check for overdraft. All data goes through
 * DataProviderFactory.Instancia, and queries that differ by database engine are picked by reading
 * the connection config's Motor on each call.
 */
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Repositories;
using Serilog;

namespace HomeManager.Services;

/// <summary>
/// Servicio de crédito: cierres de ciclo, cuotas y límites.
/// §28.1-28.6 del documento funcional.
/// </summary>
public static class CreditoService
{
    // ── §28.1: Cálculo de fechas ────────────────────────────

    /// <summary>
    /// Devuelve las fechas del ciclo actual dado un día de cierre.
    /// </summary>
    public static (DateTime Inicio, DateTime Cierre) CalcularFechasCicloActual(
        DateTime hoy, int diaCierre)
    {
        // A day equal to diaCierre takes this branch, so the closing day itself is the last day of
        // the current cycle. Example: today day 10 with diaCierre 15 gives day 16 of last month to
        // day 15 of this month.
        if (hoy.Day <= diaCierre)
        {
            // Only the year and month of this value are used, so AddMonths clamping the day does
            // not matter; the day is rebuilt below and clamped to the month's length (diaCierre 31
            // in a 30-day month closes on day 30).
            var cierre = hoy.AddMonths(-1);
            int diasMes = DateTime.DaysInMonth(cierre.Year, cierre.Month);
            var fechaC = new DateTime(cierre.Year, cierre.Month,
                                      Math.Min(diaCierre, diasMes));
            // The cycle starts the day after the previous closing; if that closing was the last
            // day of the month, the start rolls into the next month.
            var inicio = fechaC.AddDays(1);
            int diasMesActual = DateTime.DaysInMonth(hoy.Year, hoy.Month);
            var fechaF = new DateTime(hoy.Year, hoy.Month,
                                      Math.Min(diaCierre, diasMesActual));
            return (inicio, fechaF);
        }
        else
        {
            // Today is past the closing day. Example: today day 20 with diaCierre 15 gives day 16
            // of this month to day 15 of next month.
            int diasMes = DateTime.DaysInMonth(hoy.Year, hoy.Month);
            var cierreEsteMes = new DateTime(hoy.Year, hoy.Month,
                                             Math.Min(diaCierre, diasMes));
            var inicio = cierreEsteMes.AddDays(1);
            // Again only year and month are taken from the shifted date, and the closing day is
            // clamped to the next month's length.
            var siguiente = hoy.AddMonths(1);
            int diasSig = DateTime.DaysInMonth(siguiente.Year, siguiente.Month);
            var cierreSig = new DateTime(siguiente.Year, siguiente.Month,
                                         Math.Min(diaCierre, diasSig));
            return (inicio, cierreSig);
        }
    }

    // ── §28.2: Obtener o crear cierre ───────────────────────

    /// <summary>
    /// Obtiene el CierreCredito activo (Estado=Abierto) de una cuenta.
    /// Si no existe, lo crea con las fechas del ciclo actual.
    /// </summary>
    public static CierreCredito ObtenerOCrearCierreActual(Cuenta cuenta)
    {
        // Both the credit flag and a closing day are required, because the cycle dates cannot be
        // computed without diaCierre.
        if (!cuenta.EsTarjetaCredito || cuenta.DiaCierreCredito == null)
            throw new InvalidOperationException(
                "La cuenta no es una tarjeta de crédito o no tiene día de cierre configurado.");

        // An existing open cycle is reused rather than a second one being created, so each account
        // keeps at most one cycle created here at a time.
        var cierreActual = ObtenerCierreAbierto(cuenta.IdCuenta);

        if (cierreActual != null)
        {
            // Recomputes today's cycle start to check whether the stored cycle starts earlier than
            // it should.
            var (inicio, _) = CalcularFechasCicloActual(
                DateTime.Today, cuenta.DiaCierreCredito!.Value);
            // The start is moved only forward and only while the new start still falls on or
            // before the stored closing date. Example: stored start day 1, computed start day 16,
            // closing day 15 of next month gives a new start of day 16. A stored start later than
            // the computed one is left alone.
            if (cierreActual.FechaInicio.Date != inicio.Date
                && cierreActual.FechaInicio < inicio
                && inicio <= cierreActual.FechaCierre)
            {
                // The in-memory object and the database row are both updated, so the caller
                // receives the corrected start.
                cierreActual.FechaInicio = inicio;
                const string upd = @"UPDATE CierreCredito SET FechaInicio = @inicio
                                   WHERE IdCierre = @id;";
                DataProviderFactory.Instancia.EjecutarComando(upd,
                    new Dictionary<string, object?> {
                        { "@inicio", inicio.ToString("yyyy-MM-dd") },
                        { "@id",     cierreActual.IdCierre } });
            }
            return cierreActual;
        }

        // No open cycle exists, so a new one is built for the cycle that contains today.
        var (inicioCiclo, cierre) = CalcularFechasCicloActual(
            DateTime.Today, cuenta.DiaCierreCredito!.Value);

        // FechaPago stays null when the account has no payment day; the new cycle starts open with
        // a zero total.
        var nuevo = new CierreCredito
        {
            IdTenant    = cuenta.IdTenant,
            IdCuenta    = cuenta.IdCuenta,
            FechaInicio = inicioCiclo,
            FechaCierre = cierre,
            FechaPago   = cuenta.DiaPagoCredito.HasValue
                ? CalcularFechaPago(cierre, cuenta.DiaPagoCredito.Value)
                : null,
            ImporteTotal = 0,
            Estado       = EstadoCierre.Abierto,
            FechaCreacion = DateTime.Now
        };

        // InsertarCierre fills in IdCierre, so the returned object can be used to close the cycle
        // later.
        InsertarCierre(nuevo);
        return nuevo;
    }

    // ── §28.3: Cálculo de gastos acumulados ─────────────────

    /// <summary>
    /// Calcula el gasto del ciclo activo — todos los movimientos
    /// del ciclo, no solo los pospuestos.
    /// El crédito se consume al introducir el gasto, no al cerrar.
    /// </summary>
    public static decimal CalcularGastadoCiclo(
        int idCuenta, DateTime fechaInicio, DateTime fechaCierre)
    {
        // Net spend of the cycle: rows with Tipo 1 add, rows with Tipo 2 subtract, and rows with
        // Estado 4 are ignored. Both date limits are inclusive. Unlike the closing total, this sum
        // counts instalments and rows already settled. Example: 100 of Tipo 1 and 30 of Tipo 2
        // give 70.
        const string sql = @"SELECT COALESCE(SUM(CASE WHEN Tipo = 1 THEN Importe
                                               WHEN Tipo = 2 THEN -Importe
                                               ELSE 0 END), 0)
                        FROM Movimiento
                        WHERE IdCuenta      = @idCuenta
                          AND Estado        != 4
                          AND FechaPrevista >= @inicio
                          AND FechaPrevista <= @cierre;";

        var t = new Dictionary<string, object?>
        {
            { "@idCuenta", idCuenta },
            { "@inicio",   fechaInicio.ToString("yyyy-MM-dd") },
            { "@cierre",   fechaCierre.ToString("yyyy-MM-dd") }
        };

        object? resultado = DataProviderFactory.Instancia.EjecutarEscalar(sql, t);
        // COALESCE already turns an empty set into 0; the null and DBNull check also covers a
        // provider that returns nothing.
        return (resultado != null && resultado != DBNull.Value)
            ? Convert.ToDecimal(resultado) : 0m;
    }

    /// <summary>
    /// Calcula el importe del ciclo cerrado — solo movimientos
    /// con Estado='Planificado', excluye cuotas TC y ciclos
    /// anteriores ya liquidados.
    /// </summary>
    public static decimal CalcularImporteCierre(
        int idCuenta, DateTime fechaCierre)
    {
        // The sum has no lower date bound, so any Estado 3 row up to the closing date that no
        // earlier closing stamped is included, such as movements left over from a postponed cycle.
        // The filter must stay identical to LiquidarMovimientosDeCierre so that the rows billed
        // are exactly the rows later stamped.
        const string sql = @"SELECT COALESCE(SUM(CASE WHEN Tipo = 1 THEN Importe
                                               WHEN Tipo = 2 THEN -Importe
                                               ELSE 0 END), 0)
                        FROM Movimiento
                        WHERE IdCuenta              = @idCuenta
                          AND Estado                = 3
                          AND (EsCuotaTarjeta       = 0 OR EsCuotaTarjeta IS NULL)
                          AND IdCierre              IS NULL
                          AND FechaPrevista         <= @cierre;";

        var t = new Dictionary<string, object?>
        {
            { "@idCuenta", idCuenta },
            { "@cierre",   fechaCierre.ToString("yyyy-MM-dd") }
        };

        object? resultado = DataProviderFactory.Instancia.EjecutarEscalar(sql, t);
        return (resultado != null && resultado != DBNull.Value)
            ? Convert.ToDecimal(resultado) : 0m;
    }

    /// <summary>
    /// Calcula el crédito disponible en el ciclo actual de una tarjeta.
    /// LimiteCredito - gastado en el ciclo activo.
    /// </summary>
    public static decimal CalcularCreditoDisponible(Cuenta cuenta)
    {
        // Accounts that are not credit cards, or lack a limit or closing day, report zero
        // available.
        if (!cuenta.EsTarjetaCredito
            || cuenta.LimiteCredito == null
            || cuenta.DiaCierreCredito == null)
            return 0m;

        // Uses the stored open cycle's dates when one exists, so a start moved by
        // ObtenerOCrearCierreActual is respected. Otherwise it computes today's cycle without
        // creating a row.
        var cierreActivo = ObtenerCierreAbierto(cuenta.IdCuenta);

        DateTime inicio, cierre;
        if (cierreActivo != null)
        {
            inicio = cierreActivo.FechaInicio;
            cierre = cierreActivo.FechaCierre;
        }
        else
        {
            var (i, c) = CalcularFechasCicloActual(
                DateTime.Today, cuenta.DiaCierreCredito.Value);
            inicio = i;
            cierre = c;
        }

        // Example: limit 1000 and 250 spent give 750. The result can go negative when the spend
        // exceeds the limit.
        decimal gastado = CalcularGastadoCiclo(cuenta.IdCuenta, inicio, cierre);
        return cuenta.LimiteCredito.Value - gastado;
    }

    /// <summary>
    /// Valida si un gasto cabe en el límite de crédito disponible.
    /// </summary>
    public static ResultadoOperacion ValidarGastoCredito(
        Cuenta cuenta, decimal importe)
    {
        decimal disponible = CalcularCreditoDisponible(cuenta);
        // An amount equal to the available credit passes. For accounts without credit data the
        // available credit is 0, so any positive amount fails.
        if (importe > disponible)
            return ResultadoOperacion.Fallo(
                $"Límite de crédito insuficiente. " +
                $"Disponible: {disponible:N2} {cuenta.Moneda}. " +
                $"Importe solicitado: {importe:N2} {cuenta.Moneda}.");
        return ResultadoOperacion.Ok();
    }

    // ── §28.4: Cierre de ciclo ──────────────────────────────
    public static ResultadoOperacion CerrarCicloYGenerarCargo(
        int idCierre, Cuenta cuentaCredito,
        int idCategoria, int idUsuario, bool posponer = false)
    {
        // Closing runs in this order: check the cycle, compute the total, create the charge, mark
        // the cycle closed, then stamp the billed movements. Any exception is returned as a
        // failure result rather than thrown.
        try
        {
            // Only an existing cycle that is still open can be closed; a second call on the same
            // cycle stops here.
            var cierre = ObtenerCierrePorId(idCierre);
            if (cierre == null)
                return ResultadoOperacion.Fallo("No se encontró el cierre indicado.");
            if (!cierre.EstaAbierto)
                return ResultadoOperacion.Fallo("El cierre ya está procesado.");

            // The total comes from the card account even when the charge goes to a linked account.
            decimal importe = CalcularImporteCierre(cuentaCredito.IdCuenta, cierre.FechaCierre);
            // An empty or negative total closes the cycle with zero and creates no charge.
            if (importe <= 0)
            {
                ActualizarEstadoCierre(idCierre, EstadoCierre.Cerrado, null, 0);
                return ResultadoOperacion.Ok(IdiomaHelper.T("Cre_CicloVacio"));
            }

            // Postponing closes the cycle without a charge and without stamping the movements.
            // Because CalcularImporteCierre has no lower date bound, those movements are billed by
            // a later closing.
            if (posponer)
            {
                ActualizarEstadoCierre(idCierre, EstadoCierre.Cerrado, null, 0);
                return ResultadoOperacion.Ok(IdiomaHelper.T("Cre_GastosPospuestos"));
            }

            // The charge lands on the linked account when there is one, and on the card itself
            // otherwise.
            int idCuentaSoporte = cuentaCredito.IdCuentaVinculada ?? cuentaCredito.IdCuenta;
            var fechaMovimiento = cierre.FechaCierre;
            // Short period label built from the start and closing months, each formatted as MM/yy.
            string descripcion  = $"({cierre.FechaInicio:MM/yy}-{cierre.FechaCierre:MM/yy})";

            // All charges share one system category per ambito, found or created on demand.
            int idCategoriaCargo = ObtenerOCrearCategoriaCargoTC(
                cuentaCredito.IdTenant, cuentaCredito.IdAmbito);

            // The charge is a pending, one-off expense dated on the closing day for the full
            // total.
            var movCargo = new Movimiento
            {
                IdTenant      = cuentaCredito.IdTenant,
                IdAmbito      = cuentaCredito.IdAmbito,
                IdCuenta      = idCuentaSoporte,
                IdCategoria   = idCategoriaCargo,
                IdUsuario     = idUsuario,
                Tipo          = (int)TipoMovimiento.Gasto,
                Importe       = importe,
                Descripcion   = string.Format(
                    IdiomaHelper.T("Cre_DescripcionCargo"), cuentaCredito.NombreCorto, descripcion),
                Estado        = (int)EstadoMovimiento.Pendiente,
                FechaPrevista = fechaMovimiento,
                Periodicidad  = (int)Periodicidad.Unico,
                EsPlantilla   = false,
                FechaCreacion = DateTime.Now
            };

            var resultado = MovimientoService.Crear(movCargo);
            if (!resultado.Exitoso)
                return ResultadoOperacion.Fallo(resultado.Mensaje);

            // When the charge went to a linked account, a matching income of the same amount is
            // added on the card, recording the transfer on both sides.
            if (idCuentaSoporte != cuentaCredito.IdCuenta)
            {
                var movPagoTC = new Movimiento
                {
                    IdTenant      = cuentaCredito.IdTenant,
                    IdAmbito      = cuentaCredito.IdAmbito,
                    IdCuenta      = cuentaCredito.IdCuenta,
                    IdCategoria   = idCategoriaCargo,
                    IdUsuario     = idUsuario,
                    Tipo          = (int)TipoMovimiento.Ingreso,
                    Importe       = importe,
                    Descripcion   = string.Format(
                        IdiomaHelper.T("Cre_PagoTarjeta"), cuentaCredito.NombreCorto, descripcion),
                    Estado        = (int)EstadoMovimiento.Pendiente,
                    FechaPrevista = fechaMovimiento,
                    Periodicidad  = (int)Periodicidad.Unico,
                    EsPlantilla   = false,
                    FechaCreacion = DateTime.Now
                };
                MovimientoService.Crear(movPagoTC);
            }

            // Stores the charge's id and total on the cycle row and sets it to Cerrado.
            ActualizarEstadoCierre(idCierre, EstadoCierre.Cerrado,
                resultado.IdGenerado, importe);
            // Stamps the billed movements with this cycle's id so that later closings and
            // CalcularImporteCierre no longer count them.
            LiquidarMovimientosDeCierre(cuentaCredito.IdCuenta, idCierre, cierre.FechaCierre);

            return ResultadoOperacion.Ok(
                string.Format(IdiomaHelper.T("Cre_CargoGenerado"), $"{importe:N2}", cuentaCredito.Moneda),
                resultado.IdGenerado);
        }
        catch (Exception ex)
        {
            // The exception is passed into the result along with the message.
            return ResultadoOperacion.Fallo("Error al cerrar el ciclo: " + ex.Message, error: ex);
        }
    }

    // ── §28.5: División en cuotas ────────────────────────────

    /// <summary>
    /// Divide un movimiento en N cuotas mensuales.
    /// Marca el movimiento original como Anulado y crea N nuevos movimientos.
    /// </summary>
    public static ResultadoOperacion DividirEnCuotas(Movimiento movOriginal, int numCuotas)
    {
        // Allowed range is 2 to 60 instalments; anything else is rejected before any row is
        // written.
        if (numCuotas < 2 || numCuotas > 60)
            return ResultadoOperacion.Fallo(
                "El número de cuotas debe estar entre 2 y 60.");

        try
        {
            // Each instalment is rounded to cents, with halves rounded away from zero.
            decimal importeCuota = Math.Round(
                movOriginal.Importe / numCuotas, 2, MidpointRounding.AwayFromZero);

            // The last instalment takes the remainder so the instalments add up exactly to the
            // original. Example: 100 in 3 gives 33.33, 33.33 and 100 - 66.66 = 33.34; 10 in 6
            // gives five of 1.67 and a last of 1.65.
            decimal diferencia = movOriginal.Importe - (importeCuota * (numCuotas - 1));

            // Instalment i is dated i-1 months after the original, so the first keeps the original
            // date. AddMonths clamps day 31 to shorter months. Each instalment is flagged
            // EsCuotaTarjeta, which keeps it out of closing totals but not out of
            // CalcularGastadoCiclo.
            for (int i = 1; i <= numCuotas; i++)
            {
                var cuota = new Movimiento
                {
                    IdTenant      = movOriginal.IdTenant,
                    IdAmbito      = movOriginal.IdAmbito,
                    IdCuenta      = movOriginal.IdCuenta,
                    IdCategoria   = movOriginal.IdCategoria,
                    IdUsuario     = movOriginal.IdUsuario,
                    Tipo          = movOriginal.Tipo,
                    Importe       = (i == numCuotas) ? diferencia : importeCuota,
                    Descripcion   = $"{movOriginal.Descripcion} " +
                                    $"({i}/{numCuotas})",
                    Estado        = movOriginal.Estado,
                    FechaPrevista = movOriginal.FechaPrevista.AddMonths(i - 1),
                    Periodicidad  = (int)Periodicidad.Unico,
                    EsPlantilla   = false,
                    EsCuotaTarjeta     = true,
                    TotalCuotasTarjeta = numCuotas,
                    NumeroCuotaTarjeta = i,
                    FechaCreacion = DateTime.Now
                };

                // Stops at the first instalment that fails, before the original is annulled.
                var resultado = MovimientoService.Crear(cuota);
                if (!resultado.Exitoso)
                    return ResultadoOperacion.Fallo(
                        $"Error en cuota {i}: {resultado.Mensaje}");
            }

            // The original is annulled only after every instalment has been created, so it is not
            // counted alongside them.
            MovimientoService.Anular(movOriginal.IdMovimiento);

            return ResultadoOperacion.Ok(
                $"Movimiento dividido en {numCuotas} cuotas.");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion.Fallo(
                "Error al dividir en cuotas: " + ex.Message, error: ex);
        }
    }

    // ── §28.6: Validación de descubierto ────────────────────

    /// <summary>
    /// Indica si una compra dejaría el saldo actual de la cuenta en negativo.
    /// </summary>
    public static bool SaldoSeraDescubierto(int idCuenta, decimal importe)
    {
        // Exactly zero after the purchase is not an overdraft. Example: balance 50 and amount 50
        // give false.
        decimal saldoActual = CuentaService.CalcularSaldoActual(idCuenta);
        return (saldoActual - importe) < 0;
    }

    // ── Posponer movimiento de un ciclo a otro ───────────────
    public static ResultadoOperacion PosponerMovimiento(
        int idMovimiento, DateTime fechaCierreActual)
    {
        try
        {
            // The day after the closing date is the next cycle's start (see
            // CalcularFechasCicloActual), so the movement leaves the current cycle's date range
            // and is counted in the next one.
            var nuevaFecha = fechaCierreActual.AddDays(1);
            const string sql = @"UPDATE Movimiento
                            SET FechaPrevista = @fecha
                            WHERE IdMovimiento = @id;";
            var p = new Dictionary<string, object?>
            {
                { "@fecha", nuevaFecha.ToString("yyyy-MM-dd") },
                { "@id",    idMovimiento }
            };
            DataProviderFactory.Instancia.EjecutarComando(sql, p);
            return ResultadoOperacion.Ok(IdiomaHelper.T("Cre_MovPospuesto"));
        }
        catch (Exception ex)
        {
            return ResultadoOperacion.Fallo(
                "Error al posponer movimiento: " + ex.Message, error: ex);
        }
    }

    // ── Auxiliares privados ──────────────────────────────────

    /// <summary>
    /// Obtiene o crea la categoría del sistema para liquidaciones
    /// de tarjeta de crédito. Se identifica por EsSistema=1
    /// para que Overview y graficas la distingan.
    /// </summary>
    private static int ObtenerOCrearCategoriaCargoTC(int idTenant, int idAmbito)
    {
        // Finds the first system category of the ambito. The search does not filter by tenant.
        const string sqlBuscar = @"SELECT IdCategoria FROM Categoria
                        WHERE IdAmbito = @idAmbito AND EsSistema = 1
                        LIMIT 1;";

        // Ajustar para SQL Server
        var cfg = HomeManager.Helpers.ConfiguracionHelper.LeerJson<HomeManager.Repositories.ConexionConfig>(
            HomeManager.Helpers.ConfiguracionHelper.RutaFicheroConexion);
        // The connection config is read again on every call. Only the SqlServer engine gets TOP 1;
        // every other value, including a missing config, uses LIMIT.
        string sqlBuscarFinal = cfg?.Motor == "SqlServer"
            ? @"SELECT TOP 1 IdCategoria FROM Categoria
                        WHERE IdAmbito = @idAmbito AND EsSistema = 1;" : sqlBuscar;

        var p = new Dictionary<string, object?> { { "@idAmbito", idAmbito } };
        var tabla = DataProviderFactory.Instancia.EjecutarConsulta(sqlBuscarFinal, p);

        // Reuses an existing category, so repeated closings do not create duplicates.
        if (tabla.Rows.Count > 0)
            return Convert.ToInt32(tabla.Rows[0]["IdCategoria"]);

        // The new category is inserted with Tipo 1, Orden 999, Activo and EsSistema set. Each
        // engine's variant returns the new id as the first column of its last result.
        const string sqlInsert = @"INSERT INTO Categoria (IdTenant, IdAmbito, Nombre, Tipo, Orden, Activo, EsSistema, FechaCreacion)
                      VALUES (@idTenant, @idAmbito, @nombre, 1, 999, 1, 1, @fecha);
                      SELECT last_insert_rowid();";

        const string sqlInsertSqlServer = @"INSERT INTO Categoria (IdTenant, IdAmbito, Nombre, Tipo, Orden, Activo, EsSistema, FechaCreacion)
                      VALUES (@idTenant, @idAmbito, @nombre, 1, 999, 1, 1, GETDATE());
                      SELECT CAST(SCOPE_IDENTITY() AS INT);";

        const string sqlInsertMariaDB = @"INSERT INTO Categoria (IdTenant, IdAmbito, Nombre, Tipo, Orden, Activo, EsSistema, FechaCreacion)
                      VALUES (@idTenant, @idAmbito, @nombre, 1, 999, 1, 1, NOW());
                      SELECT LAST_INSERT_ID();";

        // cfg ya se obtuvo arriba
        string sqlIns = cfg?.Motor switch
        {
            "SqlServer"        => sqlInsertSqlServer,
            "MariaDB"    or
            "MySQL"            => sqlInsertMariaDB,
            _                  => sqlInsert
        };

        // @fecha is only referenced by the default variant; the SqlServer and MariaDB/MySQL
        // variants use the server clock instead.
        var parametrosNueva = new Dictionary<string, object?>
        {
            { "@idTenant", idTenant      },
            { "@idAmbito", idAmbito      },
            { "@nombre",   IdiomaHelper.T("Cre_CargoTarjeta") },
            { "@fecha",    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }
        };

        // Reads the id from the first cell of the query's result.
        var tablaNueva = DataProviderFactory.Instancia.EjecutarConsulta(sqlIns, parametrosNueva);
        return Convert.ToInt32(tablaNueva.Rows[0][0]);
    }

    /// <summary>
    /// Returns every cycle of the account, newest start first, or an empty list when there are
    /// none.
    /// </summary>
    public static List<CierreCredito> ObtenerTodosLosCierres(int idCuenta)
    {
        string sql = HomeManager.Helpers.ConfiguracionHelper.LeerJson<HomeManager.Repositories.ConexionConfig>(
            HomeManager.Helpers.ConfiguracionHelper.RutaFicheroConexion)?.Motor == "SqlServer"
            ? @"SELECT * FROM CierreCredito WHERE IdCuenta = @idCuenta ORDER BY FechaInicio DESC;"
            : @"SELECT * FROM CierreCredito WHERE IdCuenta = @idCuenta ORDER BY FechaInicio DESC;";
        var p     = new Dictionary<string, object?> { { "@idCuenta", idCuenta } };
        var tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, p);
        var lista = new List<CierreCredito>();
        foreach (System.Data.DataRow fila in tabla.Rows)
            lista.Add(MapearCierre(fila));
        return lista;
    }

    /// <summary>
    /// Finds or creates the cycle just before the given cycle start. The caller must pass the start
    /// of a cycle, not an arbitrary date.
    /// </summary>
    public static CierreCredito ObtenerOCrearCierreAnterior(
        Cuenta cuenta, DateTime fechaInicioCicloActual)
    {
        if (cuenta.DiaCierreCredito == null)
            throw new InvalidOperationException("La cuenta no tiene día de cierre configurado.");

        // The day before a cycle start is the previous closing day. Since a day equal to diaCierre
        // (or clamped to the month's end) takes the first branch of CalcularFechasCicloActual, the
        // cycle computed here is the one ending on that day. Example: start day 16 with diaCierre
        // 15 gives day 16 of the month before to day 15.
        var fechaCierreAnterior = fechaInicioCicloActual.AddDays(-1);
        var (fechaInicio, fechaCierre) = CalcularFechasCicloActual(
            fechaCierreAnterior, cuenta.DiaCierreCredito.Value);

        // Matches on exact start and closing dates, so an existing row for that cycle is reused
        // instead of duplicated.
        var existente = ObtenerCierrePorFechas(
            cuenta.IdCuenta, fechaInicio, fechaCierre);
        if (existente != null) return existente;

        // Built the same way as a new current cycle: open, zero total, payment date only when a
        // payment day is set.
        var nuevo = new CierreCredito
        {
            IdTenant      = cuenta.IdTenant,
            IdCuenta      = cuenta.IdCuenta,
            FechaInicio   = fechaInicio,
            FechaCierre   = fechaCierre,
            FechaPago     = cuenta.DiaPagoCredito.HasValue
                            ? CalcularFechaPago(fechaCierre, cuenta.DiaPagoCredito.Value)
                            : null,
            ImporteTotal  = 0,
            Estado        = EstadoCierre.Abierto,
            FechaCreacion = DateTime.Now
        };

        InsertarCierre(nuevo);
        return nuevo;
    }

    /// <summary>
    /// Returns the open cycle (Estado 0, the value InsertarCierre writes) with the latest start, or
    /// null when there is none.
    /// </summary>
    private static CierreCredito? ObtenerCierreAbierto(int idCuenta)
    {
        string sql;
        var cfg = HomeManager.Helpers.ConfiguracionHelper.LeerJson<HomeManager.Repositories.ConexionConfig>(
            HomeManager.Helpers.ConfiguracionHelper.RutaFicheroConexion);
        // Only the row-limit syntax differs by engine; the filter and ordering are the same.
        if (cfg?.Motor == "SqlServer")
        {
            sql = @"SELECT TOP 1 * FROM CierreCredito
                        WHERE IdCuenta = @idCuenta AND Estado = 0
                        ORDER BY FechaInicio DESC;";
        }
        else
        {
            sql = @"SELECT * FROM CierreCredito
                        WHERE IdCuenta = @idCuenta AND Estado = 0
                        ORDER BY FechaInicio DESC LIMIT 1;";
        }

        var p     = new Dictionary<string, object?> { { "@idCuenta", idCuenta } };
        var tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, p);
        if (tabla.Rows.Count == 0) return null;

        return MapearCierre(tabla.Rows[0]);
    }

    /// <summary>
    /// Dates are compared as yyyy-MM-dd text, the same format InsertarCierre writes, so rows
    /// inserted here are found again.
    /// </summary>
    private static CierreCredito? ObtenerCierrePorFechas(
        int idCuenta, DateTime inicio, DateTime cierre)
    {
        const string sql = @"SELECT * FROM CierreCredito
                        WHERE IdCuenta   = @idCuenta
                          AND FechaInicio = @inicio
                          AND FechaCierre = @cierre
                        LIMIT 1;";
        var p = new Dictionary<string, object?>
        {
            { "@idCuenta", idCuenta                                  },
            { "@inicio",   inicio.ToString("yyyy-MM-dd")             },
            { "@cierre",   cierre.ToString("yyyy-MM-dd")             }
        };
        var tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, p);
        return tabla.Rows.Count > 0 ? MapearCierre(tabla.Rows[0]) : null;
    }

    /// <summary>
    /// Returns null when no cycle has that id.
    /// </summary>
    private static CierreCredito? ObtenerCierrePorId(int idCierre)
    {
        const string sql = @"SELECT * FROM CierreCredito
                        WHERE IdCierre = @id;";
        var p     = new Dictionary<string, object?> { { "@id", idCierre } };
        var tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, p);
        return tabla.Rows.Count > 0 ? MapearCierre(tabla.Rows[0]) : null;
    }

    /// <summary>
    /// Inserts the cycle and writes the new id back into the object.
    /// </summary>
    private static void InsertarCierre(CierreCredito cierre)
    {
        // The state column is written as 0 directly, whatever the object's Estado holds.
        const string sql = @"INSERT INTO CierreCredito (
                            IdTenant, IdCuenta, FechaInicio,
                            FechaCierre, FechaPago, ImporteTotal,
                            Estado, FechaCreacion)
                        VALUES (
                            @idTenant, @idCuenta, @inicio,
                            @cierre, @pago, @importe,
                            0, @fechaCreacion);";
        var p = new Dictionary<string, object?>
        {
            { "@idTenant",      cierre.IdTenant },
            { "@idCuenta",      cierre.IdCuenta },
            { "@inicio",        cierre.FechaInicio.ToString("yyyy-MM-dd") },
            { "@cierre",        cierre.FechaCierre.ToString("yyyy-MM-dd") },
            { "@pago",          cierre.FechaPago.HasValue
                                  ? (object)cierre.FechaPago.Value.ToString("yyyy-MM-dd")
                                  : DBNull.Value },
            { "@importe",       cierre.ImporteTotal },
            { "@fechaCreacion", cierre.FechaCreacion.ToString("yyyy-MM-dd HH:mm:ss") }
        };
        DataProviderFactory.Instancia.EjecutarComando(sql, p);
        // The id is read right after the insert command, so nothing else may run on the provider
        // between the two calls.
        cierre.IdCierre = (int)DataProviderFactory.Instancia.UltimoIdInsertado();
    }

    /// <summary>
    /// Overwrites the state, generated-movement id and total in one statement; a null movement id
    /// is stored as DBNull.
    /// </summary>
    private static void ActualizarEstadoCierre(
        int idCierre, int estado, int? idMovimientoGenerado, decimal importeTotal)
    {
        const string sql = @"UPDATE CierreCredito SET
                            Estado               = @estado,
                            IdMovimientoGenerado = @idMov,
                            ImporteTotal         = @importe
                        WHERE IdCierre = @id;";
        var p = new Dictionary<string, object?>
        {
            { "@estado",   estado },
            { "@idMov",    idMovimientoGenerado.HasValue
                             ? (object)idMovimientoGenerado.Value : DBNull.Value },
            { "@importe",  importeTotal },
            { "@id",       idCierre }
        };
        DataProviderFactory.Instancia.EjecutarComando(sql, p);
    }

    /// <summary>
    /// Liquida los movimientos incluidos en el cierre estableciendo
    /// IdCierre en movimientos del ciclo que est&#225;n incluidos en el cargo TC.
    /// Solo liquida movimientos Planificados sin IdCierre asignado,
    /// excluye cuotas TC generadas por TC futuras, dividir en cuotas ni siguiente cargo.
    /// </summary>
    private static void LiquidarMovimientosDeCierre(
        int idCuenta, int idCierre, DateTime fechaCierre)
    {
        // Uses the same filter as CalcularImporteCierre and must run after the total has been
        // taken, so the stamped rows are exactly those billed in the charge.
        const string sql = @"UPDATE Movimiento
                        SET    IdCierre = @idCierre
                        WHERE  IdCuenta              = @idCuenta
                          AND  Estado                = 3
                          AND  (EsCuotaTarjeta       = 0 OR EsCuotaTarjeta IS NULL)
                          AND  IdCierre              IS NULL
                          AND  FechaPrevista         <= @cierre;";
        var p = new Dictionary<string, object?>
        {
            { "@idCierre",  idCierre                       },
            { "@idCuenta",  idCuenta                       },
            { "@cierre",    fechaCierre.ToString("yyyy-MM-dd") }
        };
        DataProviderFactory.Instancia.EjecutarComando(sql, p);
    }

    /// <summary>
    /// Sets PospuestoSiguienteCiclo on rows with Tipo 1 and an Estado other than 4 whose date falls
    /// within the given range, both limits inclusive.
    /// </summary>
    private static void MarcarMovimientosPospuestos(
        int idCuenta, DateTime fechaInicio, DateTime fechaCierre)
    {
        const string sql = @"UPDATE Movimiento
                        SET PospuestoSiguienteCiclo = 1
                        WHERE IdCuenta      = @idCuenta
                          AND Tipo          = 1
                          AND Estado        != 4
                          AND FechaPrevista >= @inicio
                          AND FechaPrevista <= @cierre;";
        var p = new Dictionary<string, object?>
        {
            { "@idCuenta", idCuenta },
            { "@inicio",   fechaInicio.ToString("yyyy-MM-dd") },
            { "@cierre",   fechaCierre.ToString("yyyy-MM-dd") }
        };
        DataProviderFactory.Instancia.EjecutarComando(sql, p);
    }

    /// <summary>
    /// The payment date falls in the month after the closing, on diaPago clamped to that month's
    /// length. Example: diaPago 31 and a next month with 30 days give day 30.
    /// </summary>
    private static DateTime CalcularFechaPago(DateTime fechaCierre, int diaPago)
    {
        // Only year and month of the shifted date are used, so AddMonths day clamping does not
        // matter.
        var fechaMesSig = fechaCierre.AddMonths(1);
        int diasMes     = DateTime.DaysInMonth(fechaMesSig.Year, fechaMesSig.Month);
        return new DateTime(fechaMesSig.Year, fechaMesSig.Month,
                            Math.Min(diaPago, diasMes));
    }

    /// <summary>
    /// FechaPago and IdMovimientoGenerado are the only columns mapped with DBNull allowed; the
    /// others are converted directly and must hold values.
    /// </summary>
    private static CierreCredito MapearCierre(System.Data.DataRow fila)
    {
        return new CierreCredito
        {
            IdCierre             = Convert.ToInt32(fila["IdCierre"]),
            IdTenant             = Convert.ToInt32(fila["IdTenant"]),
            IdCuenta             = Convert.ToInt32(fila["IdCuenta"]),
            FechaInicio          = Convert.ToDateTime(fila["FechaInicio"]),
            FechaCierre          = Convert.ToDateTime(fila["FechaCierre"]),
            FechaPago            = fila["FechaPago"] != DBNull.Value
                                    ? Convert.ToDateTime(fila["FechaPago"]) : null,
            ImporteTotal         = Convert.ToDecimal(fila["ImporteTotal"]),
            Estado               = Convert.ToInt32(fila["Estado"]),
            IdMovimientoGenerado = fila["IdMovimientoGenerado"] != DBNull.Value
                                    ? Convert.ToInt32(fila["IdMovimientoGenerado"]) : null,
            FechaCreacion        = Convert.ToDateTime(fila["FechaCreacion"])
        };
    }
}
