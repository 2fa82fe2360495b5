/*
 * Budgets, savings goals, debts with instalment schedules, card instalment plans and warranties
 * are created through their services or Avalonia view models, and their totals and states are
 * checked with traced numbers. CrearCategoria, Mov, CrearDeuda and SesionAvalonia are internal
 * static helpers also used by other test classes. Tests that drive view models run inside
 * HiloInterfaz.Ejecutar so that every Avalonia call happens on one thread.
 */
using System.Globalization;
using HomeManager.Avalonia.ViewModels;
using HomeManager.Models;
using HomeManager.Services;
using static HomeManager.Tests.CuentasMovimientosTests;

namespace HomeManager.Tests;

/// <summary>Presupuestos, metas, deudas, fraccionamientos y garantías, como los llaman sus pantallas.</summary>
public class PresupuestosMetasDeudasTests
{
    /// <summary>
    /// Asserts success and returns the new id; expense is the default category type.
    /// </summary>
    internal static int CrearCategoria(BaseDatosPrueba bd, string nombre, TipoCategoria tipo = TipoCategoria.Gasto)
    {
        var res = CategoriaService.Crear(new Categoria
        { IdTenant = bd.IdTenant, IdAmbito = bd.IdAmbito, Nombre = nombre, Tipo = (int)tipo, Activo = true }, bd.IdUsuario);
        Assert.True(res.Exitoso, res.Mensaje);
        return res.IdGenerado;
    }

    /// <summary>
    /// NuevoMovimiento with a category added; the default 0 is passed through unchanged as the
    /// category id.
    /// </summary>
    internal static Movimiento Mov(BaseDatosPrueba bd, int idCuenta, TipoMovimiento tipo, decimal importe, DateTime fecha,
        int idCategoria = 0, EstadoMovimiento estado = EstadoMovimiento.Confirmado)
    {
        var m = NuevoMovimiento(bd, idCuenta, tipo, importe, fecha, estado);
        m.IdCategoria = idCategoria;
        return m;
    }

    /// <summary>
    /// Type and direction are fixed at 1. With an instalment count and amount left null the debt
    /// has no instalment schedule; CrearDeuda(bd, 1200m, 12m, 12, 106.62m) gets 12 instalments, as
    /// one test checks.
    /// </summary>
    internal static int CrearDeuda(BaseDatosPrueba bd, decimal total, decimal interes = 0, int? cuotas = null, decimal? cuota = null)
    {
        var res = DeudaService.Crear(new Deuda
        {
            IdTenant = bd.IdTenant, IdAmbito = bd.IdAmbito, IdUsuario = bd.IdUsuario, Nombre = "Préstamo coche",
            Tipo = 1, Direccion = 1, ImporteTotal = total, TipoInteres = interes, NumeroCuotas = cuotas,
            ImporteCuota = cuota, FechaInicio = DateTime.Today
        });
        Assert.True(res.Exitoso, res.Mensaje);
        return res.IdGenerado;
    }

    [Theory]
    [InlineData("SQLite")]
    [InlineData("MariaDB")]
    public void Presupuesto_mensual_suma_los_gastos_de_su_categoria_y_queda_excedido(string motor)
    {
        using var bd = new BaseDatosPrueba(motor);
        int cuenta = CrearCuenta(bd, "Corriente", 2000m);
        int comida = CrearCategoria(bd, "Comida"), ocio = CrearCategoria(bd, "Ocio");
        var hoy = DateTime.Today;
        // Periodo 1 with today's month and year makes this a budget for the current month.
        var res = PresupuestoService.Crear(new Presupuesto
        {
            IdTenant = bd.IdTenant, IdAmbito = bd.IdAmbito, IdUsuario = bd.IdUsuario, IdCategoria = comida,
            Importe = 300m, Periodo = 1, Mes = hoy.Month, Anio = hoy.Year, Activo = true
        });
        Assert.True(res.Exitoso, res.Mensaje);

        MovimientoService.Crear(Mov(bd, cuenta, TipoMovimiento.Gasto, 200m, hoy, comida));
        MovimientoService.Crear(Mov(bd, cuenta, TipoMovimiento.Gasto, 150m, hoy, comida, EstadoMovimiento.Pendiente));
        MovimientoService.Crear(Mov(bd, cuenta, TipoMovimiento.Gasto, 90m, hoy, comida, EstadoMovimiento.Anulado));
        MovimientoService.Crear(Mov(bd, cuenta, TipoMovimiento.Gasto, 70m, hoy, ocio));
        MovimientoService.Crear(Mov(bd, cuenta, TipoMovimiento.Gasto, 40m, hoy.AddMonths(-1), comida));

        // Only the Comida budget exists, so the list has a single entry.
        var p = Assert.Single(PresupuestoService.ObtenerConGasto(bd.IdAmbito, hoy.Year, hoy.Month));
        // 200 confirmed + 150 pending = 350; the annulled 90, the Ocio 70 and last month's 40 are
        // not counted.
        Assert.Equal(350m, p.ImporteGastado);
        // 350 against a limit of 300 is over budget.
        Assert.True(p.EstaExcedido);
        // The single budget counts only in the last of the three figures.
        Assert.Equal((0, 0, 1), PresupuestoService.ResumenEstado(bd.IdAmbito, hoy.Year, hoy.Month));
        // Un segundo presupuesto para la misma categoría y mes se rechaza
        Assert.False(PresupuestoService.Crear(new Presupuesto
        {
            IdTenant = bd.IdTenant, IdAmbito = bd.IdAmbito, IdUsuario = bd.IdUsuario, IdCategoria = comida,
            Importe = 100m, Periodo = 1, Mes = hoy.Month, Anio = hoy.Year
        }).Exitoso);
    }

    [Fact]
    public void Meta_suma_sus_aportaciones_y_al_llegar_al_objetivo_queda_conseguida()
    {
        using var bd = new BaseDatosPrueba();
        int cuenta = CrearCuenta(bd, "Ahorro", 0m, (int)TipoCuenta.Ahorro);
        // The goal starts with 200 already saved toward 1000.
        var res = MetaService.Crear(new Meta
        {
            IdTenant = bd.IdTenant, IdAmbito = bd.IdAmbito, IdUsuario = bd.IdUsuario, Nombre = "Vacaciones",
            ImporteObjetivo = 1000m, ImporteActual = 200m, FechaInicio = DateTime.Today, FechaObjetivo = DateTime.Today.AddMonths(6)
        });
        Assert.True(res.Exitoso, res.Mensaje);
        int idMeta = res.IdGenerado;

        // Aportación como movimiento vinculado (FormMovimientos / EditarMovimiento)
        var m = Mov(bd, cuenta, TipoMovimiento.Ingreso, 300m, DateTime.Today);
        m.IdMeta = idMeta;
        Assert.True(MovimientoService.Crear(m).Exitoso);
        var meta = MetaService.ObtenerPorId(idMeta);
        // The 300 linked income is added: 200 + 300 = 500.
        Assert.Equal(500m, meta.ImporteActual);
        // State 1 while the total is below the target.
        Assert.Equal(1, meta.Estado);

        // Aportación directa (AnadirAportacionViewModel) que alcanza el objetivo
        Assert.True(MetaService.AnadirAportacion(idMeta, 500m).Exitoso);
        meta = MetaService.ObtenerPorId(idMeta);
        Assert.Equal(1000m, meta.ImporteActual);
        // 500 + 500 reaches the 1000 target, so the state becomes 2 and today is stored as
        // FechaConseguida.
        Assert.Equal(2, meta.Estado);
        Assert.Equal(DateTime.Today, meta.FechaConseguida);
        Assert.Empty(MetaService.ObtenerEnProgreso(bd.IdAmbito));
        // Once the goal is reached, further contributions are rejected.
        Assert.False(MetaService.AnadirAportacion(idMeta, 10m).Exitoso);
    }

    [Fact]
    public void Guardar_una_meta_con_movimientos_vinculados_no_los_suma_otra_vez()
    {
        using var bd = new BaseDatosPrueba();
        int cuenta = CrearCuenta(bd, "Corriente", 1000m);
        int idMeta = MetaService.Crear(new Meta
        {
            IdTenant = bd.IdTenant, IdAmbito = bd.IdAmbito, IdUsuario = bd.IdUsuario, Nombre = "Vacaciones",
            ImporteObjetivo = 1000m, FechaInicio = DateTime.Today
        }).IdGenerado;
        var m = Mov(bd, cuenta, TipoMovimiento.Gasto, 200m, DateTime.Today);
        m.IdMeta = idMeta;
        Assert.True(MovimientoService.Crear(m).Exitoso);
        // The total is now 250: the 200 linked expense counts as a contribution, plus 50 added
        // directly.
        Assert.True(MetaService.AnadirAportacion(idMeta, 50m).Exitoso);

        // FormMetas / EditarMetaViewModel: se guarda la meta tal como se cargó
        Assert.True(MetaService.Editar(MetaService.ObtenerPorId(idMeta)).Exitoso);
        // Saving a goal loaded by id and again from the list keeps 250, so a save does not count
        // the linked movement a second time.
        Assert.True(MetaService.Editar(MetaService.ObtenerTodas(bd.IdAmbito).Single()).Exitoso);
        Assert.Equal(250m, MetaService.ObtenerPorId(idMeta).ImporteActual);

        // Un «Importe actual» cambiado en FormMetas es el total que se ve
        var meta = MetaService.ObtenerPorId(idMeta);
        meta.ImporteActual = 600m;
        // An edited ImporteActual replaces the total instead of being added to the linked amounts.
        Assert.True(MetaService.Editar(meta).Exitoso);
        Assert.Equal(600m, MetaService.ObtenerPorId(idMeta).ImporteActual);
    }

    [Fact]
    public void Deuda_con_pagos_se_liquida_y_al_borrar_el_ultimo_pago_se_reabre()
    {
        using var bd = new BaseDatosPrueba();
        int cuenta = CrearCuenta(bd, "Corriente", 2000m);
        int idDeuda = CrearDeuda(bd, 1000m);

        // Pago desde un movimiento vinculado (FormMovimientos)
        var res = MovimientoService.Crear(Mov(bd, cuenta, TipoMovimiento.Gasto, 400m, DateTime.Today));
        // Passing the movement id links the payment, so it can be found later by movement.
        Assert.True(DeudaService.RegistrarPago(idDeuda, 400m, res.IdGenerado).Exitoso);
        Assert.Equal(idDeuda, MovimientoDeudaService.ObtenerPorMovimiento(res.IdGenerado)?.IdDeuda);
        // After paying 400, 600 of 1000 remains and the debt counts once in the third figure.
        Assert.Equal((600m, 0m, 1, 0), DeudaService.ResumenDeudas(bd.IdAmbito));

        // Segundo pago vinculado, que la liquida
        var ultimo = MovimientoService.Crear(Mov(bd, cuenta, TipoMovimiento.Gasto, 600m, DateTime.Today));
        // 400 + 600 = 1000 settles the debt, with today as FechaLiquidacion.
        Assert.True(DeudaService.RegistrarPago(idDeuda, 600m, ultimo.IdGenerado).Exitoso);
        var deuda = DeudaService.ObtenerPorId(idDeuda)!;
        Assert.True(deuda.EstaLiquidada);
        Assert.Equal(DateTime.Today, deuda.FechaLiquidacion);
        Assert.Empty(DeudaService.ObtenerPendientes(bd.IdAmbito));
        // A settled debt rejects any further payment.
        Assert.False(DeudaService.RegistrarPago(idDeuda, 1m).Exitoso);

        // Borrar el movimiento del último pago (FormMovimientos) devuelve la deuda a pendiente
        Assert.True(MovimientoDeudaService.RevertirPagoSiVinculado(ultimo.IdGenerado));
        // Revertido una vez, el movimiento ya no está vinculado (editarlo otra vez no descuenta)
        Assert.False(MovimientoDeudaService.RevertirPagoSiVinculado(ultimo.IdGenerado));
        deuda = DeudaService.ObtenerPorId(idDeuda)!;
        // Reverting the 600 payment leaves 1000 − 600 = 400 paid, so the debt is pending again.
        Assert.Equal(400m, deuda.ImportePagado);
        Assert.False(deuda.EstaLiquidada);
        Assert.Single(DeudaService.ObtenerPendientes(bd.IdAmbito));
    }

    [Fact]
    public void Pago_de_deuda_cuyo_movimiento_no_se_puede_vincular_falla_y_deja_la_deuda_como_estaba()
    {
        // Runs on MariaDB, where the link is checked by a foreign key.
        using var bd = new BaseDatosPrueba("MariaDB");
        int idDeuda = CrearDeuda(bd, 1200m, 12m, 12, 106.62m);

        // Un movimiento que no existe: MariaDB rechaza el vínculo por su clave ajena
        Assert.False(DeudaService.RegistrarPago(idDeuda, 106.62m, 999999).Exitoso);
        // A failed link leaves nothing paid and the first instalment still pending.
        Assert.Equal(0m, DeudaService.ObtenerPorId(idDeuda)!.ImportePagado);
        Assert.Equal(1, CuotaDeudaService.ObtenerProximaPendiente(idDeuda)!.NumeroCuota);
    }

    [Fact]
    public void Deuda_con_interes_paga_la_cuota_y_solo_el_capital_reduce_lo_pendiente()
    {
        using var bd = new BaseDatosPrueba();
        // 1200 al 12 % anual en 12 cuotas de 106,62: la primera es 12,00 de interés y 94,62 de capital
        int idDeuda = CrearDeuda(bd, 1200m, 12m, 12, 106.62m);
        Assert.Equal(12, CuotaDeudaService.ObtenerPorDeuda(idDeuda).Count);

        Assert.True(DeudaService.RegistrarPago(idDeuda, 106.62m).Exitoso);
        var deuda = DeudaService.ObtenerPorId(idDeuda)!;
        // Only the 94.62 of capital counts as paid; the 12.00 of interest does not reduce the
        // debt.
        Assert.Equal(94.62m, deuda.ImportePagado);
        Assert.Equal(1, deuda.CuotasPagadasSchedule);
        // One instalment is marked as paid, so the next pending one is number 2.
        Assert.Equal(2, CuotaDeudaService.ObtenerProximaPendiente(idDeuda)!.NumeroCuota);
    }

    [Fact]
    public void Deuda_nueva_crea_desde_el_asistente_su_pago_periodico_mensual()
    {
        HiloInterfaz.Ejecutar(() =>
        {
            using var bd = new BaseDatosPrueba();
            int cuenta = CrearCuenta(bd, "Corriente", 0m);
            int cat = CrearCategoria(bd, "Préstamos");
            var main = SesionAvalonia(bd);
            bool cerrado = false;
            // A fixed start date lets the test check the periodic payment's exact end date.
            var inicio = new DateTime(2026, 1, 15);
            // En es-ES «1.200» son mil doscientos, no 1,2
            var vm = new EditarDeudaViewModel(main, null, () => cerrado = true)
            { Nombre = "Préstamo coche", ImporteTotal = "1.200", NumeroCuotas = "12", FechaInicio = inicio };

            // EditarDeudaView: Guardar → paso 1 (omitido) → paso 2 "Crear pago periódico"
            var cultura = CultureInfo.CurrentCulture;
            // The culture is switched only around Guardar, where ImporteTotal is parsed, and
            // restored in finally so later code on this shared thread is unaffected.
            CultureInfo.CurrentCulture = new CultureInfo("es-ES");
            try { vm.GuardarCommand.ExecuteAsync(null).GetAwaiter().GetResult(); }
            finally { CultureInfo.CurrentCulture = cultura; }
            // MensajeError is shown as the failure message if the wizard did not open.
            Assert.True(vm.MostrarWizardInicial, vm.MensajeError);
            // Skips step 1, the initial movement, and goes on to the periodic payment.
            vm.OmitirMovimientoInicialCommand.Execute(null);
            vm.WizardPerCuentaSeleccionada = vm.WizardCuentas.Single(c => c.Id == cuenta);
            vm.WizardPerCategoriaSeleccionada = vm.WizardCategorias.Single(c => c.Id == cat);
            vm.WizardPerImporte = "100,50";
            vm.WizardPerDia = "5";
            vm.ConfirmarMovimientoPeriodicoCommand.ExecuteAsync(null).GetAwaiter().GetResult();

            Assert.True(cerrado);
            var p = Assert.Single(PeriodicoService.ObtenerTodos(bd.IdAmbito));
            // Monthly periodicity on day 5, with the amount, account and category chosen in the
            // wizard.
            Assert.Equal((1, 100.50m, 5, cuenta, cat), (p.TipoPeriodicidad, p.ImporteBase, p.DiaDelMes, p.IdCuenta, p.IdCategoria));
            // The end date is 12 months after the start, one per instalment.
            Assert.Equal((inicio, inicio.AddMonths(12)), (p.FechaInicio, p.FechaFin));
            var deuda = DeudaService.ObtenerPendientes(bd.IdAmbito).Single();
            // The periodic payment is linked to the new debt, and the 1200 total confirms that
            // "1.200" was read as one thousand two hundred.
            Assert.Equal((deuda.IdDeuda, 1200m), (p.IdDeuda, deuda.ImporteTotal));
        });
    }

    /// <summary>La ventana principal de Avalonia tras entrar como el administrador de la base de prueba.</summary>
    internal static MainWindowViewModel SesionAvalonia(BaseDatosPrueba bd) => new()
    {
        Usuario = new Usuario { IdUsuario = bd.IdUsuario, IdTenant = bd.IdTenant, Nombre = "Admin" },
        Ambito = new Ambito { IdAmbito = bd.IdAmbito, IdTenant = bd.IdTenant, Nombre = "Familia" }
    };

    [Fact]
    public void Quitar_la_deuda_al_editar_un_movimiento_revierte_su_pago()
    {
        HiloInterfaz.Ejecutar(() =>
        {
            using var bd = new BaseDatosPrueba();
            int cuenta = CrearCuenta(bd, "Corriente", 2000m);
            int idDeuda = CrearDeuda(bd, 1000m);
            int cat = CrearCategoria(bd, "Préstamos");
            int idMov = MovimientoService.Crear(Mov(bd, cuenta, TipoMovimiento.Gasto, 400m, DateTime.Today, cat)).IdGenerado;
            Assert.True(DeudaService.RegistrarPago(idDeuda, 400m, idMov).Exitoso);

            // EditarMovimientoView: la deuda vinculada sale elegida; se pasa a «sin deuda» y se guarda
            bool cerrado = false;
            // Opening the view model on the stored movement preselects the debt it pays.
            var vm = new EditarMovimientoViewModel(SesionAvalonia(bd), MovimientoService.ObtenerPorId(idMov), () => cerrado = true);
            Assert.Equal(idDeuda, vm.DeudaSeleccionada?.Id);
            // The first entry in Deudas is the no-debt option.
            vm.DeudaSeleccionada = vm.Deudas[0];
            vm.GuardarCommand.ExecuteAsync(null).GetAwaiter().GetResult();

            Assert.True(cerrado, vm.MensajeError);
            // Removing the link on save reverts the 400 payment, and the link row is gone.
            Assert.Equal(0m, DeudaService.ObtenerPorId(idDeuda)!.ImportePagado);
            Assert.Null(MovimientoDeudaService.ObtenerPorMovimiento(idMov));
        });
    }

    [Fact]
    public void Fraccionamiento_genera_sus_cuotas_consume_limite_y_se_completa_al_pagarlas()
    {
        using var bd = new BaseDatosPrueba();
        int tarjeta = CrearCuenta(bd, "Visa", 0m, (int)TipoCuenta.Credito);
        var cuenta = CuentaService.ObtenerPorId(tarjeta)!;
        // CrearCuenta leaves LimiteFraccionamiento unset, so it is set to 2000 by editing the
        // account.
        cuenta.LimiteFraccionamiento = 2000m;
        Assert.True(CuentaService.Editar(cuenta, bd.IdUsuario).Exitoso);
        int cat = CrearCategoria(bd, "Electrónica");
        int compra = MovimientoService.Crear(Mov(bd, tarjeta, TipoMovimiento.Gasto, 600m, DateTime.Today, cat)).IdGenerado;

        // EditarFraccionamientoViewModel: 600 en 3 cuotas de 200, desde la compra
        var res = FraccionamientoService.Crear(new FraccionamientoCredito
        {
            IdTenant = bd.IdTenant, IdAmbito = bd.IdAmbito, IdCuenta = tarjeta, IdCategoria = cat, Descripcion = "Portátil",
            ImporteTotal = 600m, NumCuotas = 3, ImporteCuota = 200m, FechaPrimeraCuota = DateTime.Today.AddMonths(1),
            IdMovimientoOrigen = compra
        }, bd.IdUsuario);
        Assert.True(res.Exitoso, res.Mensaje);
        int idFrac = res.IdGenerado;

        var cuotas = FraccionamientoService.ObtenerCuotas(idFrac);
        // 600 split into 3 instalments gives 200 each.
        Assert.Equal(new[] { 200m, 200m, 200m }, cuotas.Select(c => c.Importe));
        // Las cuotas se guardan numeradas y marcadas como cuotas de tarjeta
        Assert.Equal(new int?[] { 1, 2, 3 }, cuotas.Select(c => c.NumeroCuotaTarjeta));
        Assert.All(cuotas, c => Assert.True(c.EsCuotaTarjeta));
        // The first instalment is a month from today, so the third falls three months from today.
        Assert.Equal(DateTime.Today.AddMonths(3), cuotas[2].FechaPrevista);
        // The original purchase moves to state 4 and is no longer offered for splitting.
        Assert.Equal(4, MovimientoService.ObtenerPorId(compra).Estado);
        Assert.DoesNotContain(FraccionamientoService.ObtenerMovimientosParaFraccionar(tarjeta), m => m.IdMovimiento == compra);
        // 2000 − 600 = 1400 of the limit remains available.
        Assert.Equal(1400m, FraccionamientoService.DisponibleFraccionamiento(tarjeta));

        // Each instalment is paid by its own movement id.
        foreach (var c in cuotas)
            Assert.True(FraccionamientoService.MarcarCuotaPagada(c.IdMovimiento, idFrac, bd.IdUsuario).Exitoso);
        var frac = FraccionamientoService.ObtenerPorId(idFrac)!;
        Assert.Equal(3, frac.CuotasPagadas);
        Assert.True(frac.EstaCompletado);
        // With all instalments paid, the full 2000 limit is available again.
        Assert.Equal(2000m, FraccionamientoService.DisponibleFraccionamiento(tarjeta));
    }

    [Fact]
    public void Fraccionamiento_finalizado_antes_de_tiempo_anula_cuotas_y_registra_el_ajuste()
    {
        using var bd = new BaseDatosPrueba();
        int tarjeta = CrearCuenta(bd, "Visa", 0m, (int)TipoCuenta.Credito);
        int cat = CrearCategoria(bd, "Electrónica");
        int idFrac = FraccionamientoService.Crear(new FraccionamientoCredito
        {
            IdTenant = bd.IdTenant, IdAmbito = bd.IdAmbito, IdCuenta = tarjeta, IdCategoria = cat, Descripcion = "Sofá",
            ImporteTotal = 600m, NumCuotas = 3, ImporteCuota = 200m, FechaPrimeraCuota = DateTime.Today
        }, bd.IdUsuario).IdGenerado;
        var primera = FraccionamientoService.ObtenerCuotas(idFrac)[0];
        // Pays the first 200, leaving 400 of the 600.
        FraccionamientoService.MarcarCuotaPagada(primera.IdMovimiento, idFrac, bd.IdUsuario);

        // FinalizarFraccionamientoViewModel: pagado 200 de 600 → ingreso de ajuste de 400
        Assert.True(FraccionamientoService.Finalizar(idFrac, cat, bd.IdUsuario).Exitoso);
        var movs = FraccionamientoService.ObtenerCuotas(idFrac);
        // The two unpaid instalments end in state 4; the paid one and the adjustment are the
        // movements in state 3.
        Assert.Equal(2, movs.Count(m => m.Estado == 4));
        var ajuste = Assert.Single(movs, m => m.Estado == 3 && m.IdMovimiento != primera.IdMovimiento);
        Assert.Equal((int)TipoMovimiento.Ingreso, ajuste.Tipo);
        // 600 − 200 paid = 400, recorded as an income adjustment.
        Assert.Equal(400m, ajuste.Importe);
        Assert.True(FraccionamientoService.ObtenerPorId(idFrac)!.EstaCompletado);
    }

    [Fact]
    public void Garantias_se_cuentan_como_vigentes_proximas_o_vencidas_segun_su_fin_efectivo()
    {
        using var bd = new BaseDatosPrueba();
        var hoy = DateTime.Today;
        // Each warranty is bought two years back; only the end date and the optional extended end
        // differ.
        int Crear(string nombre, DateTime fin, DateTime? extendida = null)
        {
            var res = GarantiaService.Crear(new Garantia
            {
                IdTenant = bd.IdTenant, IdAmbito = bd.IdAmbito, IdUsuario = bd.IdUsuario, Nombre = nombre, Tipo = 1,
                FechaCompra = hoy.AddYears(-2), FechaFinGarantia = fin, FechaFinGarantiaExtendida = extendida, Activo = true
            });
            Assert.True(res.Exitoso, res.Mensaje);
            return res.IdGenerado;
        }
        // Ends 400 days from now: in force and not close to expiry.
        Crear("Nevera", hoy.AddDays(400));
        // Ends in 10 days: in force and about to expire.
        int lavadora = Crear("Lavadora", hoy.AddDays(10));
        // Ended 30 days ago with no extension: expired.
        Crear("Tostadora", hoy.AddDays(-30));
        // The base end has passed, but the extension 200 days ahead keeps it in force.
        Crear("Televisor", hoy.AddDays(-30), hoy.AddDays(200));
        Crear("Portátil", hoy.AddDays(5), hoy.AddDays(300)); // la extendida la lleva más allá del aviso

        // Four are in force (all but Tostadora), one is about to expire (Lavadora) and one has
        // expired (Tostadora).
        Assert.Equal((4, 1, 1), GarantiaService.ResumenEstado(bd.IdAmbito));
        Assert.Equal(lavadora, Assert.Single(GarantiaService.ObtenerProximasAVencer(bd.IdAmbito)).IdGarantia);
        Assert.Equal(4, GarantiaService.ObtenerVigentes(bd.IdAmbito).Count);

        // Su alerta se genera una vez y, borrada en Alertas, no vuelve al generar otra vez
        AlertaService.GenerarDesdeGarantias(bd.IdTenant, bd.IdUsuario, bd.IdAmbito);
        var alerta = Assert.Single(AlertaService.ObtenerTodas(bd.IdUsuario));
        Assert.Equal(lavadora, alerta.IdReferenciaFK);
        // After the alert is deactivated, it no longer appears in ObtenerTodas.
        Assert.True(AlertaService.Desactivar(alerta.IdAlerta).Exitoso);
        // Generating again does not recreate the alert that was deactivated.
        AlertaService.GenerarDesdeGarantias(bd.IdTenant, bd.IdUsuario, bd.IdAmbito);
        Assert.Empty(AlertaService.ObtenerTodas(bd.IdUsuario));
    }
}
