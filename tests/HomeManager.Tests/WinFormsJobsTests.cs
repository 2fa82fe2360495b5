/*
 * Runs three WinForms jobs against a test database that BaseDatosPrueba creates and disposes at
 * the end of each test. The first test follows a credit card cycle: it opens the cycle, adds two
 * purchases, postpones one, then closes the cycle and generates the charge. The second
 * reinitialises a tenant while keeping the administrator and the categories, and checks which link
 * tables are emptied. The third writes the local session, closes the data provider, reconnects
 * from configuration and queries today's alerts. Other test classes supply the helpers that create
 * accounts, movements, categories and debts, and DataProviderFactory.Instancia runs the raw SQL
 * checks.
 */
using System.Text.Json;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Repositories;
using HomeManager.Services;

namespace HomeManager.Tests;

/// <summary>
/// Trabajos del programa WinForms que no se ven desde otros tests: el cierre de ciclo de tarjeta
/// (FormCierreCredito) y la búsqueda de alertas del modo silencioso (Program --check-alerts).
/// </summary>
public class WinFormsJobsTests
{
    [Fact]
    public void Cierre_de_ciclo_de_tarjeta_pospone_y_genera_el_cargo()
    {
        using var bd = new BaseDatosPrueba();
        int idTarjeta = CuentasMovimientosTests.CrearCuenta(bd, "Tarjeta", 0m, (int)TipoCuenta.Credito);
        var tarjeta = CuentaService.ObtenerPorId(idTarjeta)!;

        // Como FormCierreCredito al abrirse: el ciclo actual y la lista de ciclos (el 0, el más reciente)
        CreditoService.ObtenerOCrearCierreActual(tarjeta);
        var cierre = CreditoService.ObtenerTodosLosCierres(idTarjeta)[0];
        Assert.True(cierre.EstaAbierto);

        // Both purchases are dated on the cycle's start date, so both fall inside the cycle that
        // is queried by its closing date.
        var compra = CuentasMovimientosTests.NuevoMovimiento(bd, idTarjeta, TipoMovimiento.Gasto, 120m, cierre.FechaInicio);
        var aplazable = CuentasMovimientosTests.NuevoMovimiento(bd, idTarjeta, TipoMovimiento.Gasto, 30m, cierre.FechaInicio);
        Assert.True(MovimientoService.Crear(compra).Exitoso);
        int idAplazable = MovimientoService.Crear(aplazable).IdGenerado;
        Assert.Equal(2, MovimientoService.ObtenerPorCiclo(idTarjeta, cierre.FechaCierre).Count);
        // 120 + 30 = 150: the cycle amount adds up every expense still in the cycle.
        Assert.Equal(150m, CreditoService.CalcularImporteCierre(idTarjeta, cierre.FechaCierre));

        // Posponer: el movimiento sale del ciclo
        Assert.True(CreditoService.PosponerMovimiento(idAplazable, cierre.FechaCierre).Exitoso);
        // Postponing takes the 30 out, so the total drops from 150 to 120.
        Assert.Equal(120m, CreditoService.CalcularImporteCierre(idTarjeta, cierre.FechaCierre));

        // Cerrar y generar el cargo, con los argumentos de FormCierreCredito
        var res = CreditoService.CerrarCicloYGenerarCargo(cierre.IdCierre, tarjeta, 0, bd.IdUsuario, false);
        Assert.True(res.Exitoso, res.Mensaje);

        // IdGenerado of the close result is the id of the new charge movement.
        var cargo = MovimientoService.ObtenerPorId(res.IdGenerado);
        Assert.Equal(120m, cargo.Importe);
        Assert.Equal((int)TipoMovimiento.Gasto, cargo.Tipo);
        // The charge carries the closed cycle's 120 and is recorded as a pending expense.
        Assert.Equal((int)EstadoMovimiento.Pendiente, cargo.Estado);

        var cerrado = CreditoService.ObtenerTodosLosCierres(idTarjeta).Single(c => c.IdCierre == cierre.IdCierre);
        Assert.False(cerrado.EstaAbierto);
        Assert.Equal(120m, cerrado.ImporteTotal);
        // Once the cycle is closed, a query by its closing date returns no movements, not even the
        // 120 purchase.
        Assert.Empty(MovimientoService.ObtenerPorCiclo(idTarjeta, cierre.FechaCierre));
    }

    [Fact]
    public void Reinicializar_respetando_las_categorias_las_pasa_al_ambito_nuevo_y_vacia_los_enlaces()
    {
        using var bd = new BaseDatosPrueba();
        int cuenta = CuentasMovimientosTests.CrearCuenta(bd, "Corriente", 1000m);
        PresupuestosMetasDeudasTests.CrearCategoria(bd, "Comida");
        PresupuestosMetasDeudasTests.CrearCategoria(bd, "Nómina", TipoCategoria.Ingreso);
        // The debt of 500 gets a payment of 100 linked to a movement, so MovimientoDeuda has a row
        // that the reinitialisation must clear.
        int idDeuda = PresupuestosMetasDeudasTests.CrearDeuda(bd, 500m);
        var pago = MovimientoService.Crear(CuentasMovimientosTests.NuevoMovimiento(bd, cuenta, TipoMovimiento.Gasto, 100m, DateTime.Today));
        Assert.True(DeudaService.RegistrarPago(idDeuda, 100m, pago.IdGenerado).Exitoso);
        var p = DataProviderFactory.Instancia;
        // Local helper that turns a COUNT(*) scalar into an int for the assertions below.
        int Contar(string sql) => Convert.ToInt32(p.EjecutarEscalar(sql, null));
        // Un traspaso de otro hogar de la misma base
        int otra = CuentasMovimientosTests.CrearCuenta(bd, "Otra", 0m);
        Assert.True(MovimientoService.CrearTransferencia(
            CuentasMovimientosTests.NuevoMovimiento(bd, cuenta, TipoMovimiento.Gasto, 50m, DateTime.Today),
            CuentasMovimientosTests.NuevoMovimiento(bd, otra, TipoMovimiento.Ingreso, 50m, DateTime.Today)).Exitoso);
        // Moves the origin side of the transfer to tenant IdTenant + 1. That makes the transfer
        // belong to another household, and the last assertion expects its TransferenciaInterna row
        // to survive.
        p.EjecutarComando("UPDATE Movimiento SET IdTenant = @t WHERE IdMovimiento IN (SELECT IdMovimientoOrigen FROM TransferenciaInterna);",
            new Dictionary<string, object> { ["@t"] = bd.IdTenant + 1 });

        // Recrear el administrador sin sus datos, o con un email que no vale, falla antes de borrar nada
        Assert.False(InicializacionBDService.Reinicializar(bd.IdTenant, bd.IdAmbito,
            InicializacionBDService.OpcionAdmin.Recrear, InicializacionBDService.OpcionCategorias.Respetar).Exitoso);
        // Name and password are given, but the email value "nuevoadmin" is rejected, so nothing is
        // deleted.
        Assert.False(InicializacionBDService.Reinicializar(bd.IdTenant, bd.IdAmbito, InicializacionBDService.OpcionAdmin.Recrear,
            InicializacionBDService.OpcionCategorias.Respetar, "Nuevo", "nuevoadmin", BaseDatosPrueba.PasswordAdmin).Exitoso);
        // A working login and a surviving account show that both failed calls left the data
        // untouched.
        Assert.NotNull(UsuarioService.Login(BaseDatosPrueba.EmailAdmin, BaseDatosPrueba.PasswordAdmin));
        Assert.NotNull(CuentaService.ObtenerPorId(cuenta));

        // FormInicializacionBD: mantener el administrador y respetar las categorías actuales
        var res = InicializacionBDService.Reinicializar(bd.IdTenant, bd.IdAmbito,
            InicializacionBDService.OpcionAdmin.Mantener, InicializacionBDService.OpcionCategorias.Respetar);
        Assert.True(res.Exitoso, res.Mensaje);

        var usuario = UsuarioService.Login(BaseDatosPrueba.EmailAdmin, BaseDatosPrueba.PasswordAdmin)!;
        var ambito = Assert.Single(AmbitoService.ObtenerPorUsuario(usuario.IdUsuario));
        // Only the two categories created above, Comida and Nómina, are carried over to the new
        // scope.
        Assert.Equal(2, InicializacionBDService.ContarCategorias(ambito.IdAmbito));
        Assert.Equal(0, Contar("SELECT COUNT(*) FROM MovimientoDeuda"));
        Assert.Equal(0, Contar("SELECT COUNT(*) FROM CuentaUsuario"));
        // After the reset, no user other than the kept administrator is linked to a scope.
        Assert.Equal(0, Contar("SELECT COUNT(*) FROM UsuarioAmbito WHERE IdUsuario <> " + usuario.IdUsuario));
        Assert.Equal(1, Contar("SELECT COUNT(*) FROM TransferenciaInterna"));
    }

    [Fact]
    public void Check_alerts_encuentra_la_alerta_de_hoy_del_usuario_de_la_sesion()
    {
        using var bd = new BaseDatosPrueba();
        Alerta NuevaAlerta(string titulo, DateTime fecha) => new()
        {
            IdTenant = bd.IdTenant, IdUsuario = bd.IdUsuario, IdAmbito = bd.IdAmbito, Tipo = 5,
            Titulo = titulo, Mensaje = "Mensaje de " + titulo, FechaAviso = fecha, Repeticion = 0,
            Leida = false, Activa = true, FechaCreacion = DateTime.Now
        };
        // FormAlertas: guardar la alerta manual seleccionada la cambia, no crea otra
        var manana = NuevaAlerta("Mañana", DateTime.Today.AddDays(3));
        // The generated id is stored back on the object so that Editar updates this same row.
        manana.IdAlerta = AlertaService.Crear(manana).IdGenerado;
        manana.FechaAviso = DateTime.Today.AddDays(1);
        Assert.True(AlertaService.Editar(manana).Exitoso);
        // Single proves that the edit changed the existing alert instead of adding a second one.
        Assert.Equal(DateTime.Today.AddDays(1), Assert.Single(AlertaService.ObtenerTodas(bd.IdUsuario)).FechaAviso);
        Assert.True(AlertaService.Crear(NuevaAlerta("Hoy", DateTime.Today.AddHours(9))).Exitoso);
        // This alert is dated today but marked as read, so today's search must leave it out.
        int idLeida = AlertaService.Crear(NuevaAlerta("Leída", DateTime.Today)).IdGenerado;
        Assert.True(AlertaService.MarcarLeida(idLeida).Exitoso);

        // FormPrincipal escribe la sesión; --check-alerts la lee, conecta desde conexion.json y busca
        ConfiguracionHelper.GuardarJson(ConfiguracionHelper.RutaSesionLocal,
            new SesionLocal { IdTenant = bd.IdTenant, IdUsuario = bd.IdUsuario, IdAmbito = bd.IdAmbito });
        // Closing the provider forces the next steps to reconnect from configuration, the way the
        // silent mode starts.
        DataProviderFactory.Cerrar();

        // The session is read back from the JSON file just written, not taken from bd.
        var sesion = JsonSerializer.Deserialize<SesionLocal>(File.ReadAllText(ConfiguracionHelper.RutaSesionLocal))!;
        Assert.True(DataProviderFactory.InicializarDesdeConfig());
        var alertas = AlertaService.ObtenerParaHoy(sesion.IdUsuario);

        // Of "Hoy", "Leída" (read) and "Mañana" (moved to tomorrow), only "Hoy" should come back.
        var alerta = Assert.Single(alertas);
        Assert.Equal("Hoy", alerta.Titulo);
        Assert.Equal("Mensaje de Hoy", alerta.Mensaje);
    }
}
