/*
 * Tests recurring movements, the month reports with their CSV export, and the annual summary, each
 * on a fresh BaseDatosPrueba using builders from the two other test classes. Theories with
 * "SQLite" and "MariaDB" run the same checks on both engines, so a difference in their SQL shows
 * up as a failure. CrearPeriodico creates a recurring movement on day 31 that starts two months
 * back. D reads any numeric column as decimal, whatever type the engine returned.
 */
using System.Data;
using HomeManager.Models;
using HomeManager.Repositories;
using HomeManager.Services;
using static HomeManager.Tests.CuentasMovimientosTests;
using static HomeManager.Tests.PresupuestosMetasDeudasTests;

namespace HomeManager.Tests;

/// <summary>Movimientos periódicos, informes (FormInformes / InformesViewModel) y el resumen anual del panel.</summary>
public class PeriodicosInformesTests
{
    /// <summary>
    /// DiaDelMes 31 lets a test check that the generated date falls on the last day of shorter
    /// months.
    /// </summary>
    internal static int CrearPeriodico(BaseDatosPrueba bd, string nombre, int cuenta, int cat, decimal importe, int? idDeuda = null)
    {
        var res = PeriodicoService.Crear(new MovimientoPeriodico
        {
            IdTenant = bd.IdTenant, IdAmbito = bd.IdAmbito, IdUsuario = bd.IdUsuario, Nombre = nombre, IdCategoria = cat,
            IdCuenta = cuenta, TipoMovimiento = 1, ImporteBase = importe, TipoPeriodicidad = 1, DiaDelMes = 31,
            FechaInicio = DateTime.Today.AddMonths(-2), IdDeuda = idDeuda
        });
        Assert.True(res.Exitoso, res.Mensaje);
        return res.IdGenerado;
    }

    /// <summary>
    /// Convert.ToDecimal is used because the column can come back as an integer, a real or a
    /// decimal, depending on the engine and the value.
    /// </summary>
    static decimal D(DataRow fila, string col) => Convert.ToDecimal(fila[col]);

    [Theory]
    [InlineData("SQLite")]
    [InlineData("MariaDB")]
    public void Generar_pendientes_crea_una_vez_el_movimiento_del_mes(string motor)
    {
        using var bd = new BaseDatosPrueba(motor);
        int cuenta = CrearCuenta(bd, "Corriente", 1000m);
        int cat = CrearCategoria(bd, "Suministros");
        var hoy = DateTime.Today;
        // Expected due date: day 31 moved to the last day of the current month, for example the
        // 30th in a 30-day month.
        var dia = new DateTime(hoy.Year, hoy.Month, DateTime.DaysInMonth(hoy.Year, hoy.Month));
        int luz = CrearPeriodico(bd, "Luz", cuenta, cat, 45m);
        int idDeuda = CrearDeuda(bd, 1000m);
        int prestamo = CrearPeriodico(bd, "Cuota préstamo", cuenta, cat, 100m, idDeuda);
        // El mismo mes del año pasado la luz costó 60 y 80: el importe pasa a ser su media
        foreach (var importe in new[] { 60m, 80m })
        {
            // Movements from the same month last year, linked to the Luz schedule. They give the
            // history from which this month's amount is taken.
            var m = Mov(bd, cuenta, TipoMovimiento.Gasto, importe, hoy.AddYears(-1), cat);
            m.IdMovimientoPeriodico = luz;
            Assert.True(MovimientoService.Crear(m).Exitoso);
        }

        // Al entrar en el programa (MainWindowViewModel) y con el botón de PeriodicosViewModel
        PeriodicoService.GenerarPendientes(bd.IdAmbito, bd.IdTenant, bd.IdUsuario);
        // The second call checks that nothing is duplicated: Assert.Single below fails if another
        // pending movement were created.
        PeriodicoService.GenerarPendientes(bd.IdAmbito, bd.IdTenant, bd.IdUsuario);

        var mes = MovimientoService.ObtenerPorMes(bd.IdAmbito, hoy.Year, hoy.Month);
        var mLuz = Assert.Single(mes, m => m.IdMovimientoPeriodico == luz);
        // (60 + 80) / 2 = 70 replaces the base amount of 45.
        Assert.Equal(70m, mLuz.Importe);
        Assert.Equal(dia, mLuz.FechaPrevista);
        Assert.Equal((int)EstadoMovimiento.Pendiente, mLuz.Estado);
        var mPrestamo = Assert.Single(mes, m => m.IdMovimientoPeriodico == prestamo);
        Assert.Equal(100m, mPrestamo.Importe);
        // La cuota generada paga la deuda vinculada
        Assert.Equal(100m, DeudaService.ObtenerPorId(idDeuda)!.ImportePagado);
        Assert.Equal(idDeuda, MovimientoDeudaService.ObtenerPorMovimiento(mPrestamo.IdMovimiento)?.IdDeuda);
    }

    [Theory]
    [InlineData("SQLite")]
    [InlineData("MariaDB")]
    public void Informes_del_mes_cuadran_con_los_movimientos_y_dejan_fuera_los_traspasos(string motor)
    {
        using var bd = new BaseDatosPrueba(motor);
        var hoy = DateTime.Today;
        int a = CrearCuenta(bd, "A corriente", 1000m), b = CrearCuenta(bd, "B ahorro", 0m, (int)TipoCuenta.Ahorro);
        int comida = CrearCategoria(bd, "Comida"), nomina = CrearCategoria(bd, "Nómina", TipoCategoria.Ingreso);
        int traspasos = CrearCategoria(bd, "Traspasos", TipoCategoria.Ambos);
        MovimientoService.Crear(Mov(bd, a, TipoMovimiento.Ingreso, 2000m, hoy, nomina));
        MovimientoService.Crear(Mov(bd, a, TipoMovimiento.Gasto, 300m, hoy, comida));
        MovimientoService.Crear(Mov(bd, a, TipoMovimiento.Gasto, 50m, hoy, comida, EstadoMovimiento.Anulado));
        // A transfer is passed as two movements: the outgoing expense from A and the incoming
        // income to B.
        Assert.True(MovimientoService.CrearTransferencia(Mov(bd, a, TipoMovimiento.Gasto, 500m, hoy, traspasos),
            Mov(bd, b, TipoMovimiento.Ingreso, 500m, hoy, traspasos)).Exitoso);
        PresupuestoService.Crear(new Presupuesto
        {
            IdTenant = bd.IdTenant, IdAmbito = bd.IdAmbito, IdUsuario = bd.IdUsuario, IdCategoria = comida,
            Importe = 400m, Periodo = 1, Mes = hoy.Month, Anio = hoy.Year
        });
        CrearDeuda(bd, 1000m);

        var resumen = Assert.Single(InformesService.ObtenerResumen(bd.IdAmbito, hoy.Year, hoy.Month).Rows.Cast<DataRow>());
        // The cancelled 50 and both sides of the 500 transfer are left out: income 2000, expenses
        // 300, balance 2000 − 300 = 1700.
        Assert.Equal((2000m, 300m, 1700m), (D(resumen, "Ingresos"), D(resumen, "Gastos"), D(resumen, "Balance")));

        var porCat = InformesService.ObtenerPorCategoria(bd.IdAmbito, hoy.Year, hoy.Month).Rows.Cast<DataRow>()
            .ToDictionary(f => f["Categoria"].ToString()!);
        Assert.Equal(300m, D(porCat["Comida"], "Gastos"));
        Assert.Equal(2000m, D(porCat["Nómina"], "Ingresos"));
        Assert.False(porCat.ContainsKey("Traspasos"));

        var porCuenta = InformesService.ObtenerPorCuenta(bd.IdAmbito, hoy.Year, hoy.Month).Rows.Cast<DataRow>()
            .ToDictionary(f => f["Cuenta"].ToString()!);
        // Account balances do include the transfer: A = 1000 + 2000 − 300 − 500 = 2200, B = 0 +
        // 500 = 500.
        Assert.Equal(2200m, D(porCuenta["A corriente"], "SaldoActual"));
        Assert.Equal(500m, D(porCuenta["B ahorro"], "SaldoActual"));

        // Cada presupuesto mensual se compara con el gasto de su mes; el anual (Mes 0, como lo guarda
        // FormPresupuestos) con el del periodo pedido
        int mesOtro = hoy.Month == 1 ? 2 : hoy.Month - 1;
        // One monthly budget in that other month and one with Periodo 3 and Mes 0.
        foreach (var (periodo, mes) in new[] { (1, mesOtro), (3, 0) })
            Assert.True(PresupuestoService.Crear(new Presupuesto
            {
                IdTenant = bd.IdTenant, IdAmbito = bd.IdAmbito, IdUsuario = bd.IdUsuario, IdCategoria = comida,
                Importe = 400m, Periodo = periodo, Mes = mes, Anio = hoy.Year
            }).Exitoso);
        var pre = InformesService.ObtenerPresupuestos(bd.IdAmbito, hoy.Year, hoy.Month).Rows.Cast<DataRow>()
            .ToDictionary(f => Convert.ToInt32(f["Mes"]));
        // Asking for the current month returns that month's budget and the Mes 0 one, but not the
        // budget of the other month.
        Assert.Equal(new[] { 0, hoy.Month }, pre.Keys.Order());
        // Deviation 400 − 300 = 100.
        Assert.Equal((400m, 300m, 100m), (D(pre[hoy.Month], "Presupuestado"), D(pre[hoy.Month], "Ejecutado"), D(pre[hoy.Month], "Desviacion")));
        Assert.Equal(300m, D(pre[0], "Ejecutado"));
        var preAnio = InformesService.ObtenerPresupuestos(bd.IdAmbito, hoy.Year, 0).Rows.Cast<DataRow>()
            .ToDictionary(f => Convert.ToInt32(f["Mes"]), f => D(f, "Ejecutado"));
        // With month 0 the whole year is asked for: 300 spent in the current month, 0 in the other
        // month, and 300 on the Mes 0 budget.
        Assert.Equal((300m, 0m, 300m), (preAnio[hoy.Month], preAnio[mesOtro], preAnio[0]));

        var deuda = Assert.Single(InformesService.ObtenerDeudasYGarantias(bd.IdAmbito).Rows.Cast<DataRow>());
        // No payments have been made, so the whole 1000 is still pending.
        Assert.Equal(1000m, D(deuda, "Pendiente"));
        Assert.Contains(hoy.Year, InformesService.ObtenerAniosDisponibles(bd.IdAmbito));

        // Exportar CSV (botón de FormInformes / InformesViewModel)
        string ruta = InformesService.ExportarCsv(InformesService.ObtenerResumen(bd.IdAmbito, hoy.Year, hoy.Month), "Resumen");
        var lineas = File.ReadAllLines(ruta);
        // The header is quoted and separated by semicolons. The one data row of the summary gives
        // two lines in all.
        Assert.Equal("\"Mes\";\"Ingresos\";\"Gastos\";\"Balance\"", lineas[0]);
        Assert.Equal(2, lineas.Length);
    }

    [Fact]
    public void Informe_por_cuentas_conserva_los_decimales_aunque_la_primera_fila_sea_cero()
    {
        using var bd = new BaseDatosPrueba();
        CrearCuenta(bd, "Ahorro", 0m);
        int cuenta = CrearCuenta(bd, "Cuenta", 1000m);
        // A fixed date, with the report asked for that same month, so the result does not depend
        // on today.
        var dia = new DateTime(2026, 12, 1);
        foreach (var importe in new[] { 45.50m, 23.45m, 89.90m })
            MovimientoService.Crear(Mov(bd, cuenta, TipoMovimiento.Gasto, importe, dia));

        // En SQLite la primera fila trae COALESCE(SUM(...), 0) entero
        var filas = InformesService.ObtenerPorCuenta(bd.IdAmbito, 2026, 12).Rows.Cast<DataRow>().ToList();
        // The account with nothing spent must come first, so the zero sum is the first value of
        // its column.
        Assert.Equal("Ahorro", filas[0]["Cuenta"]);
        // 45.50 + 23.45 + 89.90 = 158.85, decimals kept.
        Assert.Equal(158.85m, D(filas.Single(f => (string)f["Cuenta"] == "Cuenta"), "Gastos"));
        // Ni cuando la primera fila de una columna calculada es NULL
        var suma = DataProviderFactory.Instancia.EjecutarConsulta(
            "SELECT (SELECT SUM(Importe) FROM Movimiento m WHERE m.IdCuenta = c.IdCuenta) AS Suma FROM Cuenta c ORDER BY c.Nombre;");
        // Ahorro has no movements, so its subquery gives NULL, and it sorts before "Cuenta".
        Assert.Equal(new decimal?[] { null, 158.85m },
            suma.Rows.Cast<DataRow>().Select(f => f["Suma"] is DBNull ? (decimal?)null : Convert.ToDecimal(f["Suma"])));
    }

    [Fact]
    public void Resumen_anual_da_lo_real_del_mes_y_proyecta_periodicos_y_cuotas()
    {
        using var bd = new BaseDatosPrueba();
        var hoy = DateTime.Today;
        int cuenta = CrearCuenta(bd, "Corriente", 1000m);
        int cat = CrearCategoria(bd, "Comida");
        MovimientoService.Crear(Mov(bd, cuenta, TipoMovimiento.Gasto, 80m, hoy, cat));
        CrearPeriodico(bd, "Luz", cuenta, cat, 50m);
        CrearDeuda(bd, 1200m, cuotas: 12, cuota: 100m);

        // Meses starts at index 0, so month M is at M − 1.
        var actual = ResumenAnualService.ObtenerTablaAnual(bd.IdAmbito, hoy.Year).Meses[hoy.Month - 1];
        Assert.False(actual.EsProyectado);
        Assert.Equal(80m, actual.Gastos);

        // El año que viene: cada mes la luz (50) y, en enero, la cuota del préstamo (100)
        var siguiente = ResumenAnualService.ObtenerTablaAnual(bd.IdAmbito, hoy.Year + 1);
        Assert.True(siguiente.Meses[0].EsProyectado);
        // January of next year: Luz 50 + loan instalment 100 = 150.
        Assert.Equal(150m, siguiente.Meses[0].Gastos);
        // Luz over twelve projected months: 12 × 50 = 600.
        Assert.Equal(600m, siguiente.Filas.Single(f => f.Nombre == "Luz").Total);
    }
}
