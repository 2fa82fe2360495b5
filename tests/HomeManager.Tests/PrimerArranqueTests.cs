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
}
