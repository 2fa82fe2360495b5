using HomeManager.Repositories;
using HomeManager.Services;

namespace HomeManager.Tests;

/// <summary>
/// El primer arranque de los programas: conexión → estructura → administrador → login.
/// MariaDB: la base de datos y el usuario que crea .ci/run (ver README).
/// </summary>
public class PrimerArranqueTests
{
    [Theory]
    [InlineData("SQLite")]
    [InlineData("MariaDB")]
    public void Base_nueva_pide_administrador_y_tras_crearlo_se_entra(string motor)
    {
        using var bd = new BaseDatosPrueba(motor, crearAdmin: false);

        var estado = InicializacionService.VerificarEstadoInicial();
        Assert.True(estado.Exitoso, estado.Mensaje);
        Assert.True(estado.NecesitaCrearAdmin);
        Assert.False(InicializacionService.HayMigracionesPendientes());

        bd.CrearAdministrador();

        Assert.False(InicializacionService.VerificarEstadoInicial().NecesitaCrearAdmin);
        var usuario = UsuarioService.Login(BaseDatosPrueba.EmailAdmin, BaseDatosPrueba.PasswordAdmin);
        Assert.NotNull(usuario);
        Assert.Equal(bd.IdUsuario, usuario!.IdUsuario);
        Assert.Null(UsuarioService.Login(BaseDatosPrueba.EmailAdmin, "otra"));

        // Un segundo arranque sobre la misma base no rehace nada
        var arranque = InicializacionService.Inicializar();
        Assert.True(arranque.Exitoso, arranque.Mensaje);
        Assert.False(arranque.NecesitaCrearAdmin);
    }

    [Fact]
    public void Migracion_de_arranque_en_MariaDB_solo_mira_las_tablas_de_su_base_de_datos()
    {
        using var bd = new BaseDatosPrueba("MariaDB", crearAdmin: false);
        var p = DataProviderFactory.Instancia;
        // Otra base del mismo servidor ya tiene la tabla de la v1.0.6; la nuestra aún no
        string otra = BaseDatosPrueba.ConfigMariaDB().BaseDatos + "_otra";
        p.EjecutarComando($"CREATE DATABASE IF NOT EXISTS {otra};", null);
        p.EjecutarComando($"CREATE TABLE IF NOT EXISTS {otra}.MovimientoPeriodico (IdPeriodico INT);", null);
        p.EjecutarComando("SET FOREIGN_KEY_CHECKS = 0;", null);
        p.EjecutarComando("DROP TABLE PlanPagoPeriodico;", null);
        p.EjecutarComando("DROP TABLE MovimientoPeriodico;", null);
        p.EjecutarComando("SET FOREIGN_KEY_CHECKS = 1;", null);

        InicializacionBDService.AplicarMigracionV106SiNecesario();

        Assert.Equal(1, Convert.ToInt32(p.EjecutarEscalar("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES " +
            "WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'MovimientoPeriodico';", null)));
        p.EjecutarComando($"DROP DATABASE {otra};", null);
    }
}
