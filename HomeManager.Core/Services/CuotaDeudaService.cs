using HomeManager.Models;
using HomeManager.Repositories;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace HomeManager.Services;

// ============================================================
// CuotaDeudaService
// Gestiona la tabla de amortización de deudas con interés.
//
// Fórmula de cuota mensual (amortización francesa):
//   Interés del mes   = ImporteTotal × (TipoInteres / 12 / 100)
//   Capital del mes   = ImporteCuota - Interés del mes
//   Nuevo ImporteTotal = ImporteTotal - Capital del mes
// ============================================================
public static class CuotaDeudaService
{
    // ─── Generar tabla ────────────────────────────────────────
    public static void GenerarTablaAmortizacion(Deuda deuda)
    {
        // Without a positive rate the method returns and no schedule is written, since an
        // interest-free debt needs no split between interest and principal.
        if (deuda.TipoInteres <= 0) return;
        if (deuda.NumeroCuotas is null or <= 0) return;
        if (deuda.ImporteCuota is null or <= 0) return;

        // No regenerar si ya existe
        if (ExisteTablaGenerada(deuda.IdDeuda)) return;

        List<CuotaDeuda> cuotas = CalcularCuotas(deuda);
        foreach (var cuota in cuotas)
            Insertar(cuota);
    }

    // ─── Cálculo puro de cuotas ───────────────────────────────
    // Extraído para poder usarse tanto en Generar como en el Reparar
    private static List<CuotaDeuda> CalcularCuotas(Deuda deuda)
    {
        List<CuotaDeuda> cuotas = [];
        // This is the monthly rate as a fraction. With TipoInteres 6, i = 6 / 12 / 100 = 0.005.
        double i = (double)deuda.TipoInteres / 12.0 / 100.0;
        decimal capitalPendiente = deuda.ImporteTotal;

        for (int n = 1; n <= deuda.NumeroCuotas!.Value; n++)
        {
            // Interest is taken on the balance still owed and rounded to cents. With a balance of
            // 10000 and i = 0.005, interest is 50.00. With an instalment of 200, principal is 150
            // and the balance drops to 9850.
            decimal interes = Math.Round(capitalPendiente * (decimal)i, 2);
            // The last instalment takes whatever balance remains, so the schedule ends at zero.
            // Its total can therefore differ from ImporteCuota.
            decimal capital = n == deuda.NumeroCuotas.Value
                ? capitalPendiente // Última cuota: capital exacto restante
                : deuda.ImporteCuota!.Value - interes;

            // When interest is larger than the instalment, principal is clamped to zero. The
            // balance then does not shrink for that month.
            if (capital < 0) capital = 0;

            capitalPendiente -= capital;

            cuotas.Add(new CuotaDeuda
            {
                IdDeuda = deuda.IdDeuda,
                NumeroCuota = n,
                FechaVencimiento = CalcularFechaCuota(deuda, n),
                ImporteCapital = capital,
                ImporteInteres = interes,
                ImporteTotal = capital + interes,
                Estado = 0,
                FechaCreacion = DateTime.Now
            });
        }

        return cuotas;
    }

    // ─── Calcular fecha de vencimiento de una cuota ───────────
    private static DateTime CalcularFechaCuota(Deuda deuda, int numeroCuota)
    {
        // Instalment n falls n months after FechaInicio, so the first one is due one month after
        // the start.
        DateTime fecha = deuda.FechaInicio.AddMonths(numeroCuota);

        if (deuda.DiaPago.HasValue)
        {
            int dias = DateTime.DaysInMonth(fecha.Year, fecha.Month);
            // DiaPago is capped to the length of the target month. A DiaPago of 31 in a 30-day
            // month gives day 30.
            int dia = Math.Min(deuda.DiaPago.Value, dias);
            fecha = new DateTime(fecha.Year, fecha.Month, dia);
        }

        return fecha;
    }

    // ─── Comprobar si ya existe tabla ─────────────────────────
    public static bool ExisteTablaGenerada(int idDeuda)
    {
        string sql = @"SELECT IdCuotaDeuda FROM CuotaDeuda
                        WHERE IdDeuda = @id;";

        var p = new Dictionary<string, object?> { { "@id", idDeuda } };
        var cuota = DataProviderFactory.Instancia.EjecutarConsulta(sql, p);
        // Any single row counts as an existing schedule, whatever its state.
        return cuota.Rows.Count > 0;
    }

    // ─── Obtener cuotas de una deuda ─────────────────────────
    public static List<CuotaDeuda> ObtenerPorDeuda(int idDeuda)
    {
        string sql = @"SELECT * FROM CuotaDeuda
                        WHERE IdDeuda = @id
                        ORDER BY NumeroCuota ASC;";

        var p = new Dictionary<string, object?> { { "@id", idDeuda } };
        var tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, p);
        List<CuotaDeuda> lista = [];
        foreach (System.Data.DataRow fila in tabla.Rows)
            lista.Add(MapearCuota(fila));
        return lista;
    }

    // ─── Próxima cuota pendiente ──────────────────────────────
    public static CuotaDeuda? ObtenerProximaPendiente(int idDeuda)
    {
        string sql = @"SELECT * FROM CuotaDeuda
                        WHERE IdDeuda = @id AND Estado = 0
                        ORDER BY NumeroCuota ASC;";

        var p = new Dictionary<string, object?> { { "@id", idDeuda } };
        var tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, p);
        // Rows are ordered by NumeroCuota, so the first row is the lowest-numbered unpaid
        // instalment.
        return tabla.Rows.Count > 0 ? MapearCuota(tabla.Rows[0]) : null;
    }

    // ─── Número de cuotas pagadas ────────────────────────────
    public static int? ContarPagadas(int idDeuda)
    {
        string sql = @"SELECT Estado FROM CuotaDeuda
                        WHERE IdDeuda = @id;";

        var p = new Dictionary<string, object?> { { "@id", idDeuda } };
        var tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, p);
        // Null means the debt has no schedule at all, which is different from a schedule with 0
        // paid instalments.
        if (tabla.Rows.Count == 0) return null;

        int pagadas = 0;
        foreach (System.Data.DataRow fila in tabla.Rows)
            if (Convert.ToInt32(fila["Estado"]) == 1)
                pagadas++;

        return pagadas;
    }

    // ─── Marcar cuota como pagada ─────────────────────────────
    public static void MarcarPagada(int idCuotaDeuda, int? idMovimientoDeuda)
    {
        string sql = @"UPDATE CuotaDeuda SET
                            Estado = 1,
                            IdMovimientoDeuda = @mov
                        WHERE IdCuotaDeuda = @id;";

        var p = new Dictionary<string, object?>
        {
            { "@mov", idMovimientoDeuda.HasValue ? idMovimientoDeuda.Value : DBNull.Value },
            { "@id",  idCuotaDeuda }
        };

        DataProviderFactory.Instancia.EjecutarComando(sql, p);
    }

    // ─── Revertir cuota (para cancelar pago) ─────────────────
    public static void MarcarPendientePorMovimientoDeuda(int idMovimientoDeuda)
    {
        // Every instalment linked to this movement reverts to pending and loses its link.
        string sql = @"UPDATE CuotaDeuda SET
                            Estado = 0,
                            IdMovimientoDeuda = NULL
                        WHERE IdMovimientoDeuda = @id;";

        var p = new Dictionary<string, object?> { { "@id", idMovimientoDeuda } };
        DataProviderFactory.Instancia.EjecutarComando(sql, p);
    }

    // ─── Reparar deuda ────────────────────────────────────────
    // Regenera la tabla de amortización individual para una deuda a partir de X cuotas ya pagadas.
    // Esto es necesario porque cuando las cuotas se pagan por pago diferido (Opción B),
    // el algoritmo financiero clásico no refleja correctamente el capital amortizado.
    //
    // Parámetros:
    //   - cuotasYaPagadas: número real de cuotas que el cliente ha pagado
    //   - capitalPendienteReal: si se proporciona, ImportePagado = ImporteTotal - capitalPendienteReal
    //     y se ignora el capital de las cuotas. Si es null, se calcula sumando capital de las X primeras cuotas.
    public static ResultadoOperacion RepararDeuda(int idDeuda, int cuotasYaPagadas,
        decimal? capitalPendienteReal = null)
    {
        try
        {
            Deuda? deuda = DeudaService.ObtenerPorId(idDeuda);
            if (deuda is null) return ResultadoOperacion.Fallo("No se encontró la deuda.");
            // Only the rate is checked here. The other inputs to CalcularCuotas are read from the
            // stored debt.
            if (deuda.TipoInteres <= 0) return ResultadoOperacion.Fallo("Esta deuda no tiene intereses; no necesita tabla de amortización.");

            List<CuotaDeuda> cuotasNuevas = CalcularCuotas(deuda);

            // 1. Eliminar tabla antigua
            EliminarPorDeuda(idDeuda);

            // 2. Regenerar tabla usando el mismo algoritmo que se usa al crear
            foreach (var cuota in cuotasNuevas)
                Insertar(cuota);

            // 3. Marcar las primeras X cuotas como pagadas
            List<CuotaDeuda> nuevaTabla = ObtenerPorDeuda(idDeuda);
            // ObtenerPorDeuda returns rows in NumeroCuota order, so Take marks the lowest-numbered
            // instalments. A count above the schedule length marks them all, and zero or a
            // negative count marks none.
            decimal capitalPagado = 0;
            foreach (var cuota in nuevaTabla.Take(cuotasYaPagadas))
            {
                // These instalments are marked paid with no movement, so
                // MarcarPendientePorMovimientoDeuda cannot later revert them.
                MarcarPagada(cuota.IdCuotaDeuda, null);
                capitalPagado += cuota.ImporteCapital;
            }

            // 4. Actualizar ImportePagado en la deuda
            //    Si se pasa capitalPendienteReal, se usa directamente:
            //       capitalPagado = ImporteTotal - capitalPendienteReal
            //    Esto permite al usuario corregir manualmente el capital pagado real
            //    (ej: cuando el algoritmo francés amortiza más rápido de lo que refleja la realidad por pagos parciales).
            decimal importePagadoNuevo = capitalPendienteReal.HasValue
                ? deuda.ImporteTotal - capitalPendienteReal.Value
                : capitalPagado;

            // The log records ImportePagado before and after, so the correction can be traced.
            Log.Information("[CuotaDeuda] Reparación de Deuda {IdDeuda}: {CuotasPagadas} cuotas marcadas como pagadas, " +
                            "ImportePagado {Antes}€ → {Despues}€",
                idDeuda, cuotasYaPagadas,
                deuda.ImportePagado, importePagadoNuevo);

            // Only ImportePagado is stored on the debt. The schedule rows were already rewritten
            // above.
            return DeudaService.ActualizarImportePagado(idDeuda, importePagadoNuevo);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[CuotaDeuda] Error al reparar deuda {Id}", idDeuda);
            // Any exception becomes a failed result instead of propagating. Rows deleted or
            // inserted before the error are not restored here.
            return ResultadoOperacion.Fallo($"Error al reparar la deuda: {ex.Message}", ex);
        }
    }

    public static void EliminarPorDeuda(int idDeuda)
    {
        // This removes paid and pending instalments alike.
        string sql = "DELETE FROM CuotaDeuda WHERE IdDeuda = @id;";
        var p = new Dictionary<string, object?> { { "@id", idDeuda } };
        DataProviderFactory.Instancia.EjecutarComando(sql, p);
    }

    // ─── Helpers privados ─────────────────────────────────────
    private static void Insertar(CuotaDeuda cuota)
    {
        string sql = @"INSERT INTO CuotaDeuda (
                            IdDeuda, NumeroCuota, FechaVencimiento,
                            ImporteCapital, ImporteInteres, ImporteTotal,
                            Estado, IdMovimientoDeuda, FechaCreacion)
                        VALUES (
                            @idDeuda, @numeroCuota, @fechaVencimiento,
                            @importeCapital, @importeInteres, @importeTotal,
                            @estado, NULL, @fechaCreacion);";

        var p = new Dictionary<string, object?>
        {
            { "@idDeuda",         cuota.IdDeuda },
            { "@numeroCuota",     cuota.NumeroCuota },
            { "@fechaVencimiento",cuota.FechaVencimiento.ToString("yyyy-MM-dd") },
            { "@importeCapital",  cuota.ImporteCapital },
            { "@importeInteres",  cuota.ImporteInteres },
            { "@importeTotal",    cuota.ImporteTotal },
            { "@estado",          cuota.Estado },
            { "@fechaCreacion",   cuota.FechaCreacion }
        };

        DataProviderFactory.Instancia.EjecutarComando(sql, p);
    }

    private static CuotaDeuda MapearCuota(System.Data.DataRow fila) => new()
    {
        IdCuotaDeuda = Convert.ToInt32(fila["IdCuotaDeuda"]),
        IdDeuda = Convert.ToInt32(fila["IdDeuda"]),
        NumeroCuota = Convert.ToInt32(fila["NumeroCuota"]),
        FechaVencimiento = Convert.ToDateTime(fila["FechaVencimiento"]),
        ImporteCapital = Convert.ToDecimal(fila["ImporteCapital"]),
        ImporteInteres = Convert.ToDecimal(fila["ImporteInteres"]),
        ImporteTotal = Convert.ToDecimal(fila["ImporteTotal"]),
        Estado = Convert.ToInt32(fila["Estado"]),
        IdMovimientoDeuda = fila["IdMovimientoDeuda"] != DBNull.Value
            ? Convert.ToInt32(fila["IdMovimientoDeuda"]) : null,
        FechaCreacion = Convert.ToDateTime(fila["FechaCreacion"])
    };
}
