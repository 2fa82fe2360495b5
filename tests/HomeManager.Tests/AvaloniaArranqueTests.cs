using Avalonia.Threading;
using HomeManager.Avalonia;
using HomeManager.Avalonia.ViewModels;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Repositories;
using HomeManager.Services;

namespace HomeManager.Tests;

/// <summary>
/// La primera página del programa Avalonia al arrancar y el inicio de sesión de su página de login.
/// Corren en el hilo de interfaz de las pruebas (HiloInterfaz).
/// </summary>
public class AvaloniaArranqueTests
{
    [Fact]
    public void Primera_pagina_sigue_el_orden_conexion_administrador_login() => HiloInterfaz.Ejecutar(() =>
    {
        var carpeta = Path.Combine(Path.GetTempPath(), "hm-test-" + Guid.NewGuid().ToString("N"));
        ConfiguracionHelper.SetDirectorioBase(carpeta);
        DataProviderFactory.Cerrar();
        Assert.IsType<ConexionViewModel>(App.CrearVentanaPrincipal().PaginaActual);
        Directory.Delete(carpeta, true);

        using (var sinAdmin = new BaseDatosPrueba(crearAdmin: false))
            Assert.IsType<ConfiguracionInicialViewModel>(App.CrearVentanaPrincipal().PaginaActual);

        using var bd = new BaseDatosPrueba();
        Assert.IsType<LoginViewModel>(App.CrearVentanaPrincipal().PaginaActual);
    });

    [Fact]
    public void Login_con_credenciales_validas_abre_el_dashboard() => HiloInterfaz.Ejecutar(() =>
    {
        using var bd = new BaseDatosPrueba();
        // La comprobación de actualizaciones tras el login no sale de este equipo
        Environment.SetEnvironmentVariable("HOMEMANAGER_UPDATE_URL", "http://127.0.0.1:9/version.json");
        Assert.True(AlertaService.Crear(new Alerta
        {
            IdTenant = bd.IdTenant, IdUsuario = bd.IdUsuario, IdAmbito = bd.IdAmbito, Tipo = 5, Titulo = "Hoy",
            Mensaje = "Aviso", FechaAviso = DateTime.Today, Activa = true, FechaCreacion = DateTime.Now
        }).Exitoso);
        var main = new MainWindowViewModel();
        var login = Assert.IsType<LoginViewModel>(main.PaginaActual);

        login.Email = BaseDatosPrueba.EmailAdmin;
        login.Password = "incorrecta";
        login.IniciarSesionCommand.ExecuteAsync(null).GetAwaiter().GetResult();
        Dispatcher.UIThread.RunJobs(null);
        Assert.Equal(IdiomaHelper.T("Log_CredencialesInvalidas"), login.MensajeError);
        Assert.Same(login, main.PaginaActual);

        login.Password = BaseDatosPrueba.PasswordAdmin;
        login.IniciarSesionCommand.ExecuteAsync(null).GetAwaiter().GetResult();
        Dispatcher.UIThread.RunJobs(null);
        Assert.True(main.EstaLogueado);
        Assert.Equal(bd.IdUsuario, main.Usuario!.IdUsuario);
        Assert.Equal(bd.IdAmbito, main.Ambito!.IdAmbito);
        var dashboard = Assert.IsType<DashboardViewModel>(main.PaginaActual);

        // La campana muestra la alerta de hoy cuando termina el trabajo de arranque (y con él el acceso a la base)
        Assert.True(SpinWait.SpinUntil(() =>
        {
            Dispatcher.UIThread.RunJobs(null);
            return main.NumAlertasPendientes == 1 && !dashboard.Cargando;
        }, TimeSpan.FromSeconds(20)));
        Environment.SetEnvironmentVariable("HOMEMANAGER_UPDATE_URL", null);
    });
}
