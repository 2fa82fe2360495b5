/*
 * Builds the yearly table of income and expenses per concept and month for one scope. Periodic
 * templates not tied to a debt and the active debts are loaded once, and each debt's instalments
 * are computed once before the month loop. Every month then takes the consolidated category totals
 * from InformesService. Months after the current one also add periodic occurrences and debt
 * instalments. AcumularCelda gathers all amounts into rows keyed by name and type, so one name can
 * feed a single row from several sources. The rows end sorted with expenses first, then by total.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using HomeManager.Models;

namespace HomeManager.Services
{
    /// <summary>
    /// Genera la tabla de desglose anual (ingresos/gastos por concepto por mes) para el informe.
    /// Combina los datos ya consolidados (pagos reales/proyecciones de historial vía 
    /// InformesService) con una proyección pura de los movimientos periódicos y las
    /// cuotas pendientes de los meses futuros.
    /// </summary>
    public static class ResumenAnualService
    {
        public static TablaResumenAnual ObtenerTablaAnual(int idAmbito, int anio)
        {
            // Today is read once, so all twelve months are judged against the same date.
            DateTime hoy = DateTime.Today;

            // Carga masiva de datos para evitar consultas N+1
            var plantillas = PeriodicoService.ObtenerTodos(idAmbito)
                .Where(p => !p.IdDeuda.HasValue) // Solo movimientos libres
                .ToList();

            // Only debts whose Estado is 1 or 3 are projected; debts in any other state add no
            // instalments. Their instalments are precomputed below, so the month loop only filters
            // them.
            var deudasActivas = DeudaService.ObtenerTodas(idAmbito)
                .Where(d => d.Estado == 1 || d.Estado == 3) // Pendiente o Parcial
                .ToList();

            // Precargar cuotas de deudas activas
            var cuotasPorDeuda = deudasActivas.ToDictionary(
                d => d.IdDeuda,
                d => ObtenerCuotasProyectadas(d)
            );

            // Rows are keyed by name and type together. A concept that is both income and expense
            // gets two rows, and a template or debt with the same name as a category adds into
            // that category's row.
            var filas = new Dictionary<(string Nombre, int Tipo), FilaConceptoAnual>();
            // Slot i holds month i+1, and the loop fills every slot.
            var meses = new MesResumenAnual[12];

            for (int mes = 1; mes <= 12; mes++)
            {
                // A month is projected only when it lies after the current month. A later year
                // makes all twelve projected and an earlier year none; in the current year with
                // today in May, June to December are projected.
                bool esProyectado = anio > hoy.Year || (anio == hoy.Year && mes > hoy.Month);

                decimal ingresosMes = 0m;
                decimal gastosMes = 0m;
                int indiceMes = mes - 1;

                // 1) Movimientos ya ocurridos (mes pasado o en curso), consolidados en InformesService
                DataTable resumenCategorias = InformesService.ObtenerPorCategoria(idAmbito, anio, mes);
                // Consolidated rows are read for every month, projected ones included, so any rows
                // returned for a future month add to the projection below.
                foreach (DataRow row in resumenCategorias.Rows)
                {
                    string categoria = row["Categoria"].ToString() ?? string.Empty;
                    decimal ingreso = Convert.ToDecimal(row["Ingresos"]);
                    decimal gasto = Convert.ToDecimal(row["Gastos"]);

                    // Income and expense of one category row are posted separately as type 2 and
                    // type 1. Zero amounts are skipped so they create no empty row.
                    if (ingreso != 0)
                    {
                        AcumularCelda(filas, categoria, 2, indiceMes, ingreso);
                        ingresosMes += ingreso;
                    }
                    if (gasto != 0)
                    {
                        AcumularCelda(filas, categoria, 1, indiceMes, gasto);
                        gastosMes += gasto;
                    }
                }

                // 2) Mes futuro: proyección pura (movimientos periódicos + cuotas sin pagar)
                if (esProyectado)
                {
                    foreach (var p in plantillas)
                    {
                        decimal importe = ImporteOcurrenciaEnMes(p, anio, mes);
                        // A zero amount means the template does not occur in this month.
                        if (importe == 0) continue;

                        AcumularCelda(filas, p.Nombre, p.TipoMovimiento, indiceMes, importe);
                        // Type 2 counts as income; any other TipoMovimiento counts as expense.
                        if (p.TipoMovimiento == 2) ingresosMes += importe;
                        else gastosMes += importe;
                    }

                    foreach (var d in deudasActivas)
                    {
                        // Sums every instalment of the debt due in this month, so two instalments
                        // falling in the same month add together.
                        decimal importeCuotas = cuotasPorDeuda[d.IdDeuda]
                            .Where(c => c.FechaVto.Year == anio && c.FechaVto.Month == mes)
                            .Sum(c => c.Importe);
                        if (importeCuotas == 0) continue;

                        // A debt with DeboDinero set becomes an expense row of type 1, otherwise
                        // an income row of type 2, under the debt's name.
                        int tipo = d.DeboDinero ? 1 : 2;
                        AcumularCelda(filas, d.Nombre, tipo, indiceMes, importeCuotas);
                        if (tipo == 1) gastosMes += importeCuotas;
                        else ingresosMes += importeCuotas;
                    }
                }

                // The month totals equal the sum of everything posted to the rows for that month
                // in both steps.
                meses[indiceMes] = new MesResumenAnual
                {
                    Mes = mes,
                    Ingresos = ingresosMes,
                    Gastos = gastosMes,
                    EsProyectado = esProyectado
                };
            }

            // Gastos primero, cada grupo ordenado por total anual descendente
            var filasOrdenadas = filas.Values
                .OrderByDescending(f => f.Tipo == 1)
                .ThenByDescending(f => f.Total)
                .ToList();

            // Sorting descending on Tipo == 1 puts expenses first, because true orders before
            // false. Each group is then ordered by Total, highest first.
            return new TablaResumenAnual
            {
                Filas = filasOrdenadas,
                Meses = meses
            };
        }

        /// <summary>
        /// Creates the row on the first use of a name and type, then adds into the month's cell.
        /// Repeated calls accumulate rather than overwrite.
        /// </summary>
        private static void AcumularCelda(Dictionary<(string Nombre, int Tipo), FilaConceptoAnual> filas,
            string nombre, int tipo, int indiceMes, decimal importe)
        {
            var clave = (nombre, tipo);
            if (!filas.TryGetValue(clave, out var fila))
            {
                fila = new FilaConceptoAnual { Nombre = nombre, Tipo = tipo };
                filas[clave] = fila;
            }
            fila.ImportesPorMes[indiceMes] += importe;
        }

        /// <summary>Importe del movimiento periódico en un mes concreto (según frecuencia e importes por mes).</summary>
        private static decimal ImporteOcurrenciaEnMes(MovimientoPeriodico p, int anio, int mes)
        {
            // A payment plan sums each plan entry for this month whose date falls within
            // FechaInicio and FechaFin, inclusive. Other templates yield ImporteBase whenever
            // ObtenerFechaOcurrenciaEnMes finds a date.
            if (p.EsPlanPagos)
            {
                decimal total = 0m;
                foreach (var pp in p.PlanPagos)
                {
                    if (pp.Mes != mes) continue;
                    // The day is clamped to the month length: in a non-leap February, plan day 31
                    // becomes 28, which avoids an invalid DateTime.
                    int diaSeguro = Math.Min(pp.Dia, DateTime.DaysInMonth(anio, mes));
                    var f = new DateTime(anio, mes, diaSeguro);
                    if (f < p.FechaInicio) continue;
                    if (p.FechaFin.HasValue && f > p.FechaFin.Value) continue;
                    total += pp.Importe;
                }
                return total;
            }

            return ObtenerFechaOcurrenciaEnMes(p, anio, mes).HasValue ? p.ImporteBase : 0m;
        }

        /// <summary>Fecha en la que una plantilla periódica ocurre (o no) en un mes dado.</summary>
        private static DateTime? ObtenerFechaOcurrenciaEnMes(MovimientoPeriodico p, int anio, int mes)
        {
            var inicioMes = new DateTime(anio, mes, 1);
            var finMes = new DateTime(anio, mes, DateTime.DaysInMonth(anio, mes));

            // The template must overlap the month. It is dropped if it starts after the month's
            // last day or ends before its first day.
            if (p.FechaInicio > finMes) return null;
            if (p.FechaFin.HasValue && p.FechaFin.Value < inicioMes) return null;

            // A DiaDelMes of zero or less is treated as day 1, then clamped; for example, 31 in
            // April becomes 30.
            int diaSeguro = Math.Min(p.DiaDelMes <= 0 ? 1 : p.DiaDelMes, DateTime.DaysInMonth(anio, mes));

            // Type 1 occurs every month, type 2 in January, April, July and October, and type 3 in
            // January and July. Type 4 occurs only in the month of FechaInicio. Quarters and
            // semesters follow the calendar, not the start date, and any other type never occurs.
            return p.TipoPeriodicidad switch
            {
                1 => new DateTime(anio, mes, diaSeguro),
                2 => EsInicioTrimestre(mes) ? new DateTime(anio, mes, diaSeguro) : null,
                3 => EsInicioSemestre(mes) ? new DateTime(anio, mes, diaSeguro) : null,
                4 => (mes == p.FechaInicio.Month) ? new DateTime(anio, mes, diaSeguro) : null,
                _ => null
            };
        }

        private static bool EsInicioTrimestre(int mes) => mes == 1 || mes == 4 || mes == 7 || mes == 10;
        private static bool EsInicioSemestre(int mes) => mes == 1 || mes == 7;

        /// <summary>
        /// Proyección de cuotas pendientes: usa la tabla de cuotas en BD si existe,
        /// y si no la calcula a partir del importe y el número de cuotas de la deuda.
        /// </summary>
        private static List<(DateTime FechaVto, decimal Importe)> ObtenerCuotasProyectadas(Deuda d)
        {
            var resultado = new List<(DateTime, decimal)>();
            // Without a positive NumeroCuotas there are no instalments, even if a generated table
            // exists.
            if (!d.NumeroCuotas.HasValue || d.NumeroCuotas.Value <= 0) return resultado;

            // A stored instalment table takes precedence and is used as is, taking
            // FechaVencimiento and ImporteTotal from each row.
            if (CuotaDeudaService.ExisteTablaGenerada(d.IdDeuda))
            {
                foreach (var c in CuotaDeudaService.ObtenerPorDeuda(d.IdDeuda))
                    resultado.Add((c.FechaVencimiento, c.ImporteTotal));
                return resultado;
            }

            if (!d.ImporteCuota.HasValue || d.ImporteCuota.Value <= 0) return resultado;

            // Instalment i falls i months after FechaInicio, so the first is due one month after
            // the start. Example: start on 15 January with 3 instalments and DiaPago 31 gives 28
            // February in a non-leap year, then 31 March and 30 April.
            for (int i = 1; i <= d.NumeroCuotas.Value; i++)
            {
                DateTime fechaVto = d.FechaInicio.AddMonths(i);
                if (d.DiaPago.HasValue)
                {
                    int diaSeguro = Math.Min(d.DiaPago.Value, DateTime.DaysInMonth(fechaVto.Year, fechaVto.Month));
                    fechaVto = new DateTime(fechaVto.Year, fechaVto.Month, diaSeguro);
                }

                // Generation stops at the first due date after FechaVencimiento, which can leave
                // fewer instalments than NumeroCuotas.
                if (d.FechaVencimiento.HasValue && fechaVto > d.FechaVencimiento.Value) break;
                resultado.Add((fechaVto, d.ImporteCuota.Value));
            }

            return resultado;
        }
    }
}
