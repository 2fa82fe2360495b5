/*
 * Creates accounts and movements through the services and checks the resulting balances, including
 * one account edited through the Avalonia view model. CrearCuenta and NuevoMovimiento are the
 * shared builders that the other test classes import statically: CrearCuenta asserts success and
 * returns the new id, and NuevoMovimiento only builds an unsaved movement. Balances are checked as
 * the initial balance plus confirmed income minus confirmed expenses.
 */
using HomeManager.Avalonia.ViewModels;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager.Tests;

public class CuentasMovimientosTests
{
    /// <summary>
    /// Only credit accounts get a limit of 1500, a closing day of 25 and a payment day of 5; for
    /// other types these stay null. The initial balance is dated two months back, before the
    /// movements the tests create for the current and previous month.
    /// </summary>
    internal static int CrearCuenta(BaseDatosPrueba bd, string nombre, decimal saldoInicial,
        int tipo = (int)TipoCuenta.Corriente)
    {
        var res = CuentaService.Crear(new Cuenta
        {
            IdTenant = bd.IdTenant, IdAmbito = bd.IdAmbito, Nombre = nombre, Tipo = tipo,
            Moneda = "EUR", SaldoInicial = saldoInicial, FechaSaldoInicial = DateTime.Today.AddMonths(-2),
            LimiteCredito = tipo == (int)TipoCuenta.Credito ? 1500m : null,
            DiaCierreCredito = tipo == (int)TipoCuenta.Credito ? 25 : null,
            DiaPagoCredito = tipo == (int)TipoCuenta.Credito ? 5 : null,
            Activo = true
        }, bd.IdUsuario);
        // Fails the calling test with the service's message, so callers can use the returned id
        // directly.
        Assert.True(res.Exitoso, res.Mensaje);
        return res.IdGenerado;
    }

    /// <summary>
    /// The description is built from the type and amount, the periodicity is one-off and the state
    /// defaults to confirmed.
    /// </summary>
    internal static Movimiento NuevoMovimiento(BaseDatosPrueba bd, int idCuenta, TipoMovimiento tipo,
        decimal importe, DateTime fecha, EstadoMovimiento estado = EstadoMovimiento.Confirmado) => new()
    {
        IdTenant = bd.IdTenant, IdAmbito = bd.IdAmbito, IdCuenta = idCuenta, IdUsuario = bd.IdUsuario,
        Tipo = (int)tipo, Importe = importe, Descripcion = $"{tipo} {importe}", Estado = (int)estado,
        FechaPrevista = fecha, Periodicidad = (int)Periodicidad.Unico
    };

    [Fact]
    public void Cuenta_con_movimientos_confirmados_da_su_saldo()
    {
        using var bd = new BaseDatosPrueba();
        int idCuenta = CrearCuenta(bd, "Corriente", 1000m);

        Assert.True(MovimientoService.Crear(NuevoMovimiento(bd, idCuenta, TipoMovimiento.Ingreso, 200m, DateTime.Today)).Exitoso);
        Assert.True(MovimientoService.Crear(NuevoMovimiento(bd, idCuenta, TipoMovimiento.Gasto, 50m, DateTime.Today)).Exitoso);
        // Un movimiento pendiente no cuenta en el saldo actual
        Assert.True(MovimientoService.Crear(NuevoMovimiento(bd, idCuenta, TipoMovimiento.Gasto, 70m,
            DateTime.Today.AddDays(3), EstadoMovimiento.Pendiente)).Exitoso);

        // 1000 + 200 − 50 = 1150; the pending 70 is left out.
        Assert.Equal(1150m, CuentaService.CalcularSaldoActual(idCuenta));
        Assert.Equal(1150m, CuentaService.ObtenerTodasConSaldo(bd.IdAmbito).Single().SaldoActual);
    }

    [Fact]
    public void Cuenta_cripto_editada_en_Avalonia_conserva_sus_ocho_decimales()
    {
        // The view model runs on HiloInterfaz, the thread that owns Avalonia's dispatcher.
        HiloInterfaz.Ejecutar(() =>
        {
            using var bd = new BaseDatosPrueba();
            var main = PresupuestosMetasDeudasTests.SesionAvalonia(bd);
            // EditarCuentaView: nueva cuenta cripto; después se abre y se guarda sin cambiar nada
            var nueva = new EditarCuentaViewModel(main, null, () => { }) { Nombre = "Bitcoin", SaldoInicial = "0.12345678" };
            nueva.TipoSeleccionado = nueva.Tipos.Single(t => t.Id == (int)TipoCuenta.Cripto);
            nueva.GuardarCommand.ExecuteAsync(null).GetAwaiter().GetResult();
            var cuenta = CuentaService.ObtenerTodasConSaldo(bd.IdAmbito).Single();
            // Saving a second view model opened on the stored account, without changes, checks
            // that loading and saving keep every decimal.
            new EditarCuentaViewModel(main, cuenta, () => { }).GuardarCommand.ExecuteAsync(null).GetAwaiter().GetResult();

            Assert.Equal(0.12345678m, CuentaService.ObtenerPorId(cuenta.IdCuenta)!.SaldoInicial);
        });
    }

    [Fact]
    public void Movimiento_sin_importe_positivo_se_rechaza()
    {
        using var bd = new BaseDatosPrueba();
        int idCuenta = CrearCuenta(bd, "Corriente", 0m);
        // A zero amount is rejected, and the account shows that no movement was stored.
        var res = MovimientoService.Crear(NuevoMovimiento(bd, idCuenta, TipoMovimiento.Gasto, 0m, DateTime.Today));
        Assert.False(res.Exitoso);
        Assert.Empty(MovimientoService.ObtenerPorCuenta(idCuenta, DateTime.Today.AddYears(-1), DateTime.Today.AddYears(1)));
    }
}
