using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using HomeManager.Avalonia.Services;
using HomeManager.Avalonia.ViewModels;
using HomeManager.Avalonia.Views;
using HomeManager.Services;

namespace HomeManager.Avalonia;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Colores del tema (FondoBrush, PrimarioBrush...) que las vistas usan como DynamicResource.
            TemaService.Aplicar(Resources);

            desktop.MainWindow = new MainWindow { DataContext = CrearVentanaPrincipal() };
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Inicialización (como Program.Main del programa WinForms) y la primera página de la ventana.
    /// </summary>
    public static MainWindowViewModel CrearVentanaPrincipal()
    {
        // --- inicialización (como Program.Main del programa WinForms) ---
        var resultado = InicializacionService.Inicializar();
        InicializacionBDService.CrearTablaMovimientoDeudaSiNoExiste();
        InicializacionBDService.AplicarMigracionV105SiNecesario();
        InicializacionBDService.AplicarMigracionV106SiNecesario();

        // El constructor deja el login como página; sin conexión o sin administrador se
        // empieza por la configuración de conexión o por la creación del administrador.
        var main = new MainWindowViewModel();
        if (!resultado.Exitoso || resultado.NecesitaConfiguracion)
            main.PaginaActual = new ConexionViewModel(main);
        else if (resultado.NecesitaCrearAdmin)
            main.PaginaActual = new ConfiguracionInicialViewModel(main);

        return main;
    }
}
