using Avalonia.Threading;
using HomeManager.Avalonia;
using HomeManager.Avalonia.ViewModels;
using HomeManager.Helpers;
using HomeManager.Repositories;

namespace HomeManager.Tests;

/// <summary>
/// La primera página del programa Avalonia al arrancar y el inicio de sesión de su página de login.
/// El hilo de la prueba hace de hilo de interfaz (Dispatcher.UIThread.RunJobs), como en DashboardViewModelTests.
/// </summary>
public class AvaloniaArranqueTests
{
    [Fact]
    public void Primera_pagina_sigue_el_orden_conexion_administrador_login()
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
    }

    [Fact]
    public void Login_con_credenciales_validas_abre_el_dashboard()
    {
        var contextoAnterior = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        _ = Dispatcher.UIThread;
        try
        {
            using var bd = new BaseDatosPrueba();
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
            Assert.IsType<DashboardViewModel>(main.PaginaActual);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(contextoAnterior);
        }
    }
}
