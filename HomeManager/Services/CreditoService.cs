using System.Data;
using HomeManager.Models;
using HomeManager.Repositories;
using HomeManager.Helpers;

namespace HomeManager.Services;

/// <summary>
/// Servicio de gestión de tarjetas de crédito y acumulado de gasto por período.
/// Sin referencias a MySqlConnector, Microsoft.Data.Sqlite ni ningún proveedor concreto.
/// </summary>
public static class CreditoService
{
    // ── Cálculo de fechas de ciclo ────────────────────────────────

    /// <summary>
    /// Calcula las fechas de inicio y cierre del ciclo vigente
    /// a partir de la fecha actual y el día de cierre configurado.
    ///
    /// Regla: si hoy <= diaCierre, el ciclo empieza el día siguiente al de cierre
    /// del mes anterior y termina el día de cierre del mes actual.
    /// Si hoy > diaCierre, el ciclo empieza el día siguiente al de cierre del mes actual
    /// y termina el día de cierre del mes siguiente.
    /// </summary>
    public static (DateTime Inicio, DateTime Cierre) CalcularFechasCicloActual(
        DateTime hoy, int diaCierre)
    {
        // The cycle runs from the day after the closing day to the closing day itself. Both days
        // are included. With closing day 15: on 10 March the cycle is 16 Feb to 15 Mar, and on 20
        // March it is 16 Mar to 15 Apr.
        if (hoy.Day <= diaCierre)
        {
            // Estamos antes o en el día de cierre:
            // Ciclo: día_cierre_mes_anterior+1 → día_cierre_mes_actual
            DateTime mesAnt    = hoy.AddMonths(-1);
            // Day numbers are capped to the month's length so the DateTime constructor never gets
            // an invalid day. For closing day 30 on 10 Feb 2025, the start becomes 31 Jan and the
            // close becomes 28 Feb.
            int diasMesAnt     = DateTime.DaysInMonth(mesAnt.Year, mesAnt.Month);
            // If the closing day is the last day of the previous month or later, the start is the
            // day after that month's capped close, which is the first day of the current month.
            int diaInicioAnt   = Math.Min(diaCierre, diasMesAnt);

            var inicio = new DateTime(mesAnt.Year, mesAnt.Month, diaInicioAnt).AddDays(1);

            int diasMes        = DateTime.DaysInMonth(hoy.Year, hoy.Month);
            int diaFinActual   = Math.Min(diaCierre, diasMes);

            var cierre = new DateTime(hoy.Year, hoy.Month, diaFinActual);

            return (inicio, cierre);
        }
        else
        {
            // Ya pasó el día de cierre:
            // Ciclo: día_cierre_mes_actual+1 → día_cierre_mes_siguiente
            int diasMes      = DateTime.DaysInMonth(hoy.Year, hoy.Month);
            // The same cap applies here. The closing day plus one is limited to the current
            // month's length.
            int diaInicio    = Math.Min(diaCierre + 1, diasMes);

            var inicio = new DateTime(hoy.Year, hoy.Month, diaInicio);

            // AddMonths keeps the year rollover right. A date in December moves to January of the
            // next year.
            DateTime mesSig  = hoy.AddMonths(1);
            int diasMesSig   = DateTime.DaysInMonth(mesSig.Year, mesSig.Month);
            int diaFinSig    = Math.Min(diaCierre, diasMesSig);

            var cierre = new DateTime(mesSig.Year, mesSig.Month, diaFinSig);

            return (inicio, cierre);
        }
    }

    // ── Obtener o crear el ciclo actual ───────────────────────────

    /// <summary>
    /// Devuelve el CierreCredito del ciclo actual.
    /// Si no existe uno abierto para hoy, lo crea con importe 0.
    /// </summary>
    public static CierreCredito ObtenerOCrearCierreActual(Cuenta cuenta)
    {
        // Both checks are needed because the cycle dates cannot be worked out without a closing
        // day.
        if (!cuenta.EsTarjetaCredito || !cuenta.DiaCierreCredito.HasValue)
            throw new InvalidOperationException(
                "La cuenta no es una tarjeta de crédito o no tiene día de cierre configurado.");

        // An open cycle is reused as long as it exists, even if its dates no longer contain today.
        // A new cycle is only calculated when none is open.
        var cierreExistente = ObtenerCierreAbierto(cuenta.IdCuenta);
        if (cierreExistente != null)
            return cierreExistente;

        var (inicio, cierre) = CalcularFechasCicloActual(
            DateTime.Today, cuenta.DiaCierreCredito.Value);

        // The cycle starts open (Estado 0) with amount 0. The real total is only written when the
        // cycle is closed.
        var nuevoCierre = new CierreCredito
        {
            IdTenant    = cuenta.IdTenant,
            IdCuenta    = cuenta.IdCuenta,
            FechaInicio = inicio,
            FechaCierre = cierre,
            FechaPago   = cuenta.DiaPagoCredito.HasValue
                              ? CalcularFechaPago(cierre, cuenta.DiaPagoCredito.Value)
                              : null,
            ImporteTotal = 0,
            Estado       = 0,  // Abierto
            FechaCreacion = DateTime.Now
        };

        // InsertarCierre fills IdCierre on this object, so the caller gets back an instance that
        // already has its key.
        InsertarCierre(nuevoCierre);
        return nuevoCierre;
    }

    // ── Calcular gastado en un ciclo ──────────────────────────────

    /// <summary>
    /// Calcula el total gastado en una cuenta de crédito dentro de un período.
    /// Solo cuenta movimientos de tipo PAGO (1) con FechaPrevista dentro del ciclo,
    /// más los pospuestos de ciclos anteriores.
    /// </summary>
    public static decimal CalcularGastadoCiclo(
        int idCuenta, DateTime fechaInicio, DateTime fechaCierre)
    {
        // Both ends of the range are inclusive. Dates are compared as 'yyyy-MM-dd' text, so the
        // same format must be used wherever FechaPrevista is written. Rows with Estado 4 are
        // excluded.
        const string sql = @"
            SELECT COALESCE(SUM(Importe), 0)
            FROM Movimiento
            WHERE IdCuenta      = @idCuenta
              AND Tipo          = 1
              AND Estado        != 4
              AND ((FechaPrevista >= @inicio
              AND FechaPrevista <= @cierre)
               OR (PospuestoSiguienteCiclo = 1 AND FechaPrevista < @inicio));";

        var parametros = new Dictionary<string, object?>
        {
            ["@idCuenta"] = idCuenta,
            ["@inicio"]   = fechaInicio.ToString("yyyy-MM-dd"),
            ["@cierre"]   = fechaCierre.ToString("yyyy-MM-dd")
        };

        var resultado = DataProviderFactory.Instancia.EjecutarEscalar(sql, parametros);
        // COALESCE already turns an empty sum into 0. This check also covers a provider that
        // returns null or DBNull.
        return (resultado != null && resultado != DBNull.Value)
            ? Convert.ToDecimal(resultado)
            : 0m;
    }

    // ── Calcular crédito disponible ───────────────────────────────

    /// <summary>
    /// Calcula el crédito disponible = LimiteCredito - Gastado en ciclo actual.
    /// </summary>
    public static decimal CalcularCreditoDisponible(Cuenta cuenta)
    {
        // Accounts that are not credit cards, or that have no limit or no closing day, report 0
        // available. ValidarGastoCredito then rejects any positive amount on them.
        if (!cuenta.EsTarjetaCredito || !cuenta.LimiteCredito.HasValue || !cuenta.DiaCierreCredito.HasValue)
            return 0;

        var (inicio, cierre) = CalcularFechasCicloActual(
            DateTime.Today, cuenta.DiaCierreCredito.Value);

        decimal gastado = CalcularGastadoCiclo(cuenta.IdCuenta, inicio, cierre);
        // The result can be negative when spending in the cycle is over the limit.
        return cuenta.LimiteCredito.Value - gastado;
    }

    // ── Validar gasto contra límite ───────────────────────────────

    /// <summary>
    /// Comprueba si un gasto supera el crédito disponible.
    /// Devuelve resultado fallido con mensaje informativo si lo supera.
    /// </summary>
    public static ResultadoOperacion ValidarGastoCredito(Cuenta cuenta, decimal importe)
    {
        decimal disponible = CalcularCreditoDisponible(cuenta);

        // An amount exactly equal to the available credit is allowed.
        if (importe > disponible)
            return ResultadoOperacion.Fallo(
                $"Límite de crédito insuficiente. " +
                $"Disponible: {disponible:N2} {cuenta.Moneda}. " +
                $"Importe solicitado: {importe:N2} {cuenta.Moneda}.");

        return ResultadoOperacion.Ok();
    }

    // ── Cerrar ciclo y generar movimiento de pago ─────────────────

    /// <summary>
    /// Cierra el ciclo indicado, calcula el total gastado y genera el movimiento
    /// de pago (cargo) sobre la cuenta que cubre la tarjeta.
    ///
    /// Si el usuario elige posponer (posponer = true), marca los movimientos
    /// del ciclo con PospuestoSiguienteCiclo = 1 y el importe queda
    /// para el siguiente cierre.
    /// </summary>
    public static ResultadoOperacion CerrarCicloYGenerarCargo(
        int idCierre, Cuenta cuentaCredito,
        int idCategoria, int idUsuario,
        bool posponer = false)
    {
        try
        {
            var cierre = ObtenerCierrePorId(idCierre);
            if (cierre is null)
                return ResultadoOperacion.Fallo("No se encontró el cierre indicado.");

            // Any state other than open counts as already processed, so a cycle cannot be charged
            // twice.
            if (!cierre.EstaAbierto)
                return ResultadoOperacion.Fallo("El cierre ya está procesado.");

            decimal total = CalcularGastadoCiclo(
                cuentaCredito.IdCuenta, cierre.FechaInicio, cierre.FechaCierre);

            // A cycle with no spending is closed with no generated movement, so the next call to
            // ObtenerOCrearCierreActual creates the current cycle.
            if (total <= 0)
            {
                ActualizarEstadoCierre(idCierre, 1, null, total);
                return ResultadoOperacion.Ok(
                    "El ciclo no tiene gastos. No se genera cargo.");
            }

            // When the charge is deferred, no movement is created. The cycle is still closed, and
            // its total is stored with no generated movement id.
            if (posponer)
            {
                // Marcar los movimientos como pospuestos al siguiente ciclo
                MarcarMovimientosPospuestos(
                    cuentaCredito.IdCuenta,
                    cierre.FechaInicio,
                    cierre.FechaCierre);

                ActualizarEstadoCierre(idCierre, 1, null, total); // Cerrado sin generar mov
                return ResultadoOperacion.Ok(
                    "Ciclo cerrado. Gastos pospuestos al siguiente ciclo.");
            }

            // Cuenta contra la que se cobra el cargo
            int idCuentaCargo = cuentaCredito.IdCuentaVinculada
                                ?? cuentaCredito.IdCuenta;

            // Crear movimiento de cargo confirmado
            var movCargo = new Movimiento
            {
                IdTenant      = cuentaCredito.IdTenant,
                IdAmbito      = cuentaCredito.IdAmbito,
                IdCuenta      = idCuentaCargo,
                IdCategoria   = idCategoria,
                IdUsuario     = idUsuario,
                Tipo          = (int)TipoMovimiento.Pago,
                Importe       = total,
                Descripcion   = $"Cargo tarjeta crédito — {cuentaCredito.Nombre} " +
                                $"({cierre.FechaInicio:MM/yy}-{cierre.FechaCierre:MM/yy})",
                Estado        = 2, // Confirmado
                // Sin cuenta vinculada el cargo va a la propia tarjeta: con la fecha de cierre
                // queda en el ciclo cerrado y no cuenta como gasto del siguiente
                FechaPrevista = cuentaCredito.IdCuentaVinculada.HasValue
                                ? cierre.FechaPago ?? cierre.FechaCierre
                                : cierre.FechaCierre,
                Periodicidad  = 0,
                EsPlantilla   = false,
                FechaCreacion = DateTime.Now
            };

            // The cycle is only marked closed after the charge has been created. If creation
            // fails, the cycle stays open and the close can be retried.
            var resultado = MovimientoService.Crear(movCargo);
            if (!resultado.Exitoso)
                return resultado;

            // Storing the movement id ties the cycle to the charge it produced.
            ActualizarEstadoCierre(idCierre, 1, resultado.IdGenerado, total);
            LimpiarMovimientosPospuestos(cuentaCredito.IdCuenta, cierre.FechaInicio);

            return ResultadoOperacion.Ok(
                $"Ciclo cerrado. Cargo de {total:N2} {cuentaCredito.Moneda} generado.",
                resultado.IdGenerado);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion.Fallo("Error al cerrar el ciclo: " + ex.Message, ex);
        }
    }

    // ── Dividir movimiento en cuotas ──────────────────────────────

    /// <summary>
    /// Divide un movimiento de compra con tarjeta en N cuotas mensuales.
    /// El original queda anulado. Cada cuota tiene EsCuotaTarjeta = true
    /// y se imputa al siguiente cierre que le corresponda.
    /// </summary>
    public static ResultadoOperacion DividirEnCuotas(
        Movimiento movOriginal, int numCuotas)
    {
        // The number of instalments must be from 2 to 60. Any other value is rejected before
        // anything is written.
        if (numCuotas < 2 || numCuotas > 60)
            return ResultadoOperacion.Fallo(
                "El número de cuotas debe estar entre 2 y 60.");

        try
        {
            // Every instalment except the last is rounded to cents. The last one takes the
            // remainder, so the instalments always add up to the original amount. For example, 100
            // in 3 gives 33.33, 33.33 and 33.34.
            decimal importePorCuota = Math.Round(
                movOriginal.Importe / numCuotas, 2, MidpointRounding.AwayFromZero);
            // La última cuota ajusta por redondeo
            decimal importeUltimaCuota = movOriginal.Importe
                                         - (importePorCuota * (numCuotas - 1));

            // Each instalment is dated one month after the previous one. AddMonths caps the day,
            // so a purchase on 31 Jan has its second instalment on 28 or 29 Feb.
            for (int i = 1; i <= numCuotas; i++)
            {
                var cuota = new Movimiento
                {
                    IdTenant             = movOriginal.IdTenant,
                    IdAmbito             = movOriginal.IdAmbito,
                    IdCuenta             = movOriginal.IdCuenta,
                    IdCategoria          = movOriginal.IdCategoria,
                    IdUsuario            = movOriginal.IdUsuario,
                    Tipo                 = movOriginal.Tipo,
                    Importe              = i == numCuotas
                                              ? importeUltimaCuota
                                              : importePorCuota,
                    Descripcion          = $"{movOriginal.Descripcion} " +
                                          $"({i}/{numCuotas})",
                    Estado               = movOriginal.Estado,
                    FechaPrevista        = movOriginal.FechaPrevista.AddMonths(i - 1),
                    Periodicidad         = (int)PeriodicidadMovimiento.Unico,
                    EsPlantilla          = false,
                    EsCuotaTarjeta       = true,
                    TotalCuotasTarjeta   = numCuotas,
                    NumeroCuotaTarjeta   = i,
                    FechaCreacion        = DateTime.Now
                };

                // If an instalment fails, the loop stops. Instalments already created are kept,
                // and the original is not annulled.
                var res = MovimientoService.Crear(cuota);
                if (!res.Exitoso)
                    return ResultadoOperacion.Fallo(
                        $"Error en cuota {i}: {res.Mensaje}");
            }

            // Anular el movimiento original
            MovimientoService.Anular(movOriginal.IdMovimiento);

            return ResultadoOperacion.Ok(
                $"Movimiento dividido en {numCuotas} cuotas.");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion.Fallo(
                "Error al dividir en cuotas: " + ex.Message, ex);
        }
    }

    // ── Comprobación de descubierto ──────────────────────────────

    /// <summary>
    /// Comprueba si un gasto dejaría el saldo de la cuenta en números negativos.
    /// </summary>
    public static bool SaldoSeraDescubierto(int idCuenta, decimal importe)
    {
        // Se apoya en CuentaService.CalcularSaldoActual
        return CuentaService.CalcularSaldoActual(idCuenta) - importe < 0;
    }

    // ── Métodos privados ──────────────────────────────────────────

    private static CierreCredito? ObtenerCierreAbierto(int idCuenta)
    {
        // SQL Server has no LIMIT clause, so TOP 1 is used there. The connection configuration is
        // read on every call.
        string sql = ConfiguracionHelper.LeerJson<Repositories.ConexionConfig>(
                        ConfiguracionHelper.RutaFicheroConexion)?.Motor == "SqlServer"
            ? @"SELECT TOP 1 * FROM CierreCredito
                        WHERE IdCuenta = @idCuenta AND Estado = 0
                        ORDER BY FechaInicio DESC;"
            : @"SELECT * FROM CierreCredito
                        WHERE IdCuenta = @idCuenta AND Estado = 0
                        ORDER BY FechaInicio DESC LIMIT 1;";

        // Only the most recent open cycle, by start date, is returned.
        var parametros = new Dictionary<string, object?> { ["@idCuenta"] = idCuenta };
        var tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, parametros);
        return tabla.Rows.Count == 0 ? null : MapearCierre(tabla.Rows[0]);
    }

    private static CierreCredito? ObtenerCierrePorId(int idCierre)
    {
        // Unlike the query above, this one needs no row limit because IdCierre identifies a single
        // row.
        const string sqlBase = @"SELECT * FROM CierreCredito
                        WHERE IdCierre = @id;";

        var parametros = new Dictionary<string, object?> { ["@id"] = idCierre };
        var tabla = DataProviderFactory.Instancia.EjecutarConsulta(sqlBase, parametros);
        return tabla.Rows.Count == 0 ? null : MapearCierre(tabla.Rows[0]);
    }

    private static void InsertarCierre(CierreCredito cierre)
    {
        // Estado is written as the literal 0, so a new cycle is always stored as open, whatever
        // the object holds.
        const string sql = @"INSERT INTO CierreCredito (
                            IdTenant, IdCuenta, FechaInicio,
                            FechaCierre, FechaPago, ImporteTotal,
                            Estado, FechaCreacion)
                        VALUES (
                            @idTenant, @idCuenta, @inicio,
                            @cierre, @pago, @importe,
                            0, @fechaCreacion);";

        var parametros = new Dictionary<string, object?>
        {
            ["@idTenant"]      = cierre.IdTenant,
            ["@idCuenta"]      = cierre.IdCuenta,
            ["@inicio"]        = cierre.FechaInicio.ToString("yyyy-MM-dd"),
            ["@cierre"]        = cierre.FechaCierre.ToString("yyyy-MM-dd"),
            ["@pago"]          = cierre.FechaPago.HasValue
                                    ? (object)cierre.FechaPago.Value.ToString("yyyy-MM-dd")
                                    : DBNull.Value,
            ["@importe"]       = cierre.ImporteTotal,
            ["@fechaCreacion"] = cierre.FechaCreacion.ToString("yyyy-MM-dd HH:mm:ss")
        };

        DataProviderFactory.Instancia.EjecutarComando(sql, parametros);
        // This must run right after the INSERT on the same provider so that it returns this row's
        // key.
        cierre.IdCierre = (int)DataProviderFactory.Instancia.UltimoIdInsertado();
    }

    private static void ActualizarEstadoCierre(
        int idCierre, int estado, int? idMovimientoGenerado, decimal importeTotal)
    {
        const string sql = @"UPDATE CierreCredito SET
                            Estado               = @estado,
                            IdMovimientoGenerado = @idMov,
                            ImporteTotal         = @importe
                        WHERE IdCierre = @id;";

        var parametros = new Dictionary<string, object?>
        {
            ["@estado"]  = estado,
            ["@idMov"]   = idMovimientoGenerado.HasValue
                              ? (object)idMovimientoGenerado.Value : DBNull.Value,
            ["@importe"] = importeTotal,
            ["@id"]      = idCierre
        };

        DataProviderFactory.Instancia.EjecutarComando(sql, parametros);
    }

    /// <summary>
    /// This marks the movements of the cycle's date range. Movements deferred from earlier cycles
    /// keep their mark, so every movement that was added up stays marked.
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

        var parametros = new Dictionary<string, object?>
        {
            ["@idCuenta"] = idCuenta,
            ["@inicio"]   = fechaInicio.ToString("yyyy-MM-dd"),
            ["@cierre"]   = fechaCierre.ToString("yyyy-MM-dd")
        };

        DataProviderFactory.Instancia.EjecutarComando(sql, parametros);
    }

    private static void LimpiarMovimientosPospuestos(int idCuenta, DateTime fechaInicio)
    {
        const string sql = @"UPDATE Movimiento
                        SET PospuestoSiguienteCiclo = 0
                        WHERE IdCuenta      = @idCuenta
                          AND PospuestoSiguienteCiclo = 1
                          AND FechaPrevista < @inicio;";

        var parametros = new Dictionary<string, object?>
        {
            ["@idCuenta"] = idCuenta,
            ["@inicio"]   = fechaInicio.ToString("yyyy-MM-dd")
        };

        DataProviderFactory.Instancia.EjecutarComando(sql, parametros);
    }

    private static DateTime CalcularFechaPago(DateTime fechaCierre, int diaPago)
    {
        // The payment falls in the month after the close, with the day capped to that month's
        // length. A close on 15 Mar with payment day 5 pays on 5 Apr. With payment day 31, a close
        // on 15 Mar pays on 30 Apr.
        var mesPago   = fechaCierre.AddMonths(1);
        int diasMes   = DateTime.DaysInMonth(mesPago.Year, mesPago.Month);
        int diaReal   = Math.Min(diaPago, diasMes);
        return new DateTime(mesPago.Year, mesPago.Month, diaReal);
    }

    /// <summary>
    /// FechaPago and IdMovimientoGenerado are the only columns that are expected to be null.
    /// </summary>
    private static CierreCredito MapearCierre(DataRow fila)
        => new()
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
                                      ? Convert.ToInt32(fila["IdMovimientoGenerado"])
                                      : null,
            FechaCreacion        = Convert.ToDateTime(fila["FechaCreacion"])
        };
}
