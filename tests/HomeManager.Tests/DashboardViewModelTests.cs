using Avalonia.Threading;
using HomeManager.Avalonia.ViewModels;
using HomeManager.Models;
using HomeManager.Services;
using static HomeManager.Tests.CuentasMovimientosTests;

namespace HomeManager.Tests;

/// <summary>
/// Las cifras del mes del Dashboard (DashboardViewModel) sobre movimientos conocidos. El view model
/// carga en segundo plano y publica cada valor en el hilo de interfaz de Avalonia
/// (Dispatcher.UIThread.Post); la prueba corre en ese hilo (HiloInterfaz) y ejecuta lo publicado con RunJobs.
/// </summary>
public class DashboardViewModelTests
{
    [Fact]
    public void Dashboard_muestra_las_cifras_del_mes_de_movimientos_conocidos()
    {
        HiloInterfaz.Ejecutar(() =>
        {
            using var bd = new BaseDatosPrueba();
            int idCorriente = CrearCuenta(bd, "Corriente", 1000m);
            int idAhorro = CrearCuenta(bd, "Ahorro", 500m, (int)TipoCuenta.Ahorro);

            // El mes anterior: lo que cuenta y lo que no
            var mesPasado = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 10).AddMonths(-1);
            Crear(NuevoMovimiento(bd, idCorriente, TipoMovimiento.Ingreso, 1200m, mesPasado));
            Crear(NuevoMovimiento(bd, idCorriente, TipoMovimiento.Gasto, 300m, mesPasado));
            Crear(NuevoMovimiento(bd, idAhorro, TipoMovimiento.Gasto, 1500m, mesPasado.AddDays(5)));
            Crear(NuevoMovimiento(bd, idCorriente, TipoMovimiento.Gasto, 80m, mesPasado.AddDays(2),
                EstadoMovimiento.Pendiente));
            Crear(NuevoMovimiento(bd, idCorriente, TipoMovimiento.Gasto, 999m, mesPasado.AddDays(1),
                EstadoMovimiento.Anulado));
            // Este mes: solo un ingreso confirmado
            Crear(NuevoMovimiento(bd, idCorriente, TipoMovimiento.Ingreso, 50m, DateTime.Today));

            var main = new MainWindowViewModel
            {
                Usuario = new Usuario { IdUsuario = bd.IdUsuario, IdTenant = bd.IdTenant, Nombre = "Admin" }
            };
            // Sin ámbito la carga del constructor no hace nada; con él, el mes se carga al navegar.
            var vm = new DashboardViewModel(main);
            main.Ambito = new Ambito { IdAmbito = bd.IdAmbito, IdTenant = bd.IdTenant, Nombre = "Familia" };

            vm.MesAnteriorCommand.ExecuteAsync(null).GetAwaiter().GetResult();
            Dispatcher.UIThread.RunJobs(null);

            Assert.Equal(mesPasado.Year, vm.Anio);
            Assert.Equal(mesPasado.Month, vm.Mes);
            // Ingresos y gastos confirmados del mes; ni el pendiente ni el anulado ni el de este mes
            Assert.Equal($"+{1200m:N2} €", vm.IngresosMes);
            Assert.Equal($"-{1800m:N2} €", vm.GastosMes);
            Assert.Equal($"{-600m:N2} €", vm.BalanceMes);
            Assert.False(vm.BalancePositivo);
            Assert.Equal(1, vm.PendientesCantidad);
            Assert.Equal($"{80m:N2} €", vm.PendientesImporte);
            Assert.False(vm.HayPresupuesto);

            // Saldos actuales (todos los confirmados) y lo pendiente de cada cuenta en el mes
            Assert.Equal(2, vm.NumeroCuentas);
            Assert.Equal($"{950m:N2} €", vm.SaldoTotal);
            Assert.Collection(vm.CuentasDetalle,
                c =>
                {
                    Assert.Equal("Ahorro", c.Nombre);
                    Assert.Equal(-1000m, c.Saldo);
                    Assert.False(c.TienePendiente);
                },
                c =>
                {
                    Assert.Equal("Corriente", c.Nombre);
                    Assert.Equal(1950m, c.Saldo);
                    Assert.Equal(-80m, c.Pendiente);
                    Assert.True(c.TienePendiente);
                });

            // El mes siguiente (el actual) solo tiene el ingreso de 50
            vm.MesSiguienteCommand.ExecuteAsync(null).GetAwaiter().GetResult();
            Dispatcher.UIThread.RunJobs(null);

            Assert.Equal(DateTime.Today.Month, vm.Mes);
            Assert.Equal($"+{50m:N2} €", vm.IngresosMes);
            Assert.Equal($"-{0m:N2} €", vm.GastosMes);
            Assert.Equal($"+{50m:N2} €", vm.BalanceMes);
            Assert.True(vm.BalancePositivo);
            Assert.Equal(0, vm.PendientesCantidad);
        });
    }

    private static void Crear(Movimiento movimiento)
    {
        var res = MovimientoService.Crear(movimiento);
        Assert.True(res.Exitoso, res.Mensaje);
    }
}
