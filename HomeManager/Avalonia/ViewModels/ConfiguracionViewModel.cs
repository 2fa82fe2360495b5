/*
 * Backs the settings screen. It shows inline editors for the database connection and SMTP, opens a
 * migration wizard, and runs a database optimization chosen by engine. Each panel is open while
 * its view-model property is non-null, and each close callback sets that property back to null.
 * Engine-dependent values are read from the connection config file on every get, and a missing
 * file or engine counts as SQLite. The optimization runs on a background task and reports its
 * outcome through the success and error messages.
 */
namespace HomeManager.Avalonia.ViewModels;

using System;
using System.Reflection;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Helpers;
using HomeManager.Repositories;

/// <summary>Configuración: conexión BD, servidor SMTP, migración cross-provider y optimización.</summary>
public partial class ConfiguracionViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _mensajeExito = string.Empty;

    [ObservableProperty]
    private string _mensajeError = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostrarWizardMigracion))]
    private MigracionBDViewModel? _wizardMigracion;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostrarPanelConexion))]
    private ConexionBDViewModel? _editorConexion;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostrarPanelSmtp))]
    private ConfiguracionSmtpViewModel? _editorSmtp;

    [ObservableProperty]
    private bool _optimizando;

    /// <summary>Indica si el wizard de migración está abierto.</summary>
    public bool MostrarWizardMigracion => WizardMigracion != null;

    /// <summary>Indica si la sección "Conexión a BD" debe mostrarse (solo motores externos).</summary>
    public bool MostrarConexionBD
    {
        get
        {
            // The config is read on every get, so the value only updates in the view when
            // PropertyChanged is raised for it, as the connection editor's close callback does.
            var cfg   = ConfiguracionHelper.LeerJson<ConexionConfig>(ConfiguracionHelper.RutaFicheroConexion);
            var motor = cfg?.Motor ?? "SQLite";
            return motor == "MariaDB"
                || motor == "MySQL"
                || motor == "SqlServer";
        }
    }

    /// <summary>Indica si el panel inline del editor de conexión está visible.</summary>
    public bool MostrarPanelConexion => EditorConexion != null;

    [RelayCommand]
    private void AbrirEditorConexion()
    {
        // The editor receives a close callback. The callback hides the panel and re-raises
        // MostrarConexionBD, because saving may have changed the engine in the config file.
        EditorConexion = new ConexionBDViewModel(() =>
        {
            EditorConexion = null;
            // Refrescar MostrarConexionBD por si el motor cambió
            OnPropertyChanged(nameof(MostrarConexionBD));
        });
    }

    /// <summary>Indica si el panel inline del editor SMTP está visible.</summary>
    public bool MostrarPanelSmtp => EditorSmtp != null;

    [RelayCommand]
    private void AbrirEditorSmtp()
    {
        EditorSmtp = new ConfiguracionSmtpViewModel(() =>
        {
            EditorSmtp = null;
        });
    }

    /// <summary>Versión del ensamblado principal (la misma que el título de la aplicación).</summary>
    public string Version =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "—";

    /// <summary>
    /// The wizard receives this view model. Setting WizardMigracion also notifies
    /// MostrarWizardMigracion, and CerrarWizardMigracion clears it.
    /// </summary>
    [RelayCommand]
    private void AbrirWizardMigracion() => WizardMigracion = new MigracionBDViewModel(this);

    /// <summary>Cierra el wizard de migración sin hacer nada.</summary>
    public void CerrarWizardMigracion() => WizardMigracion = null;

    /// <summary>Texto del botón de optimización, según el motor configurado.</summary>
    public string TextoOptimizar
    {
        get
        {
            // A null config or a null engine falls to the VACUUM text. This matches the default
            // branch in EjecutarOptimizacion.
            var motor = ConfiguracionHelper.LeerJson<ConexionConfig>(ConfiguracionHelper.RutaFicheroConexion)?.Motor ?? "SQLite";
            return motor switch
            {
                "MariaDB" or "MySQL"
                    => "🔧 Optimizar tablas (OPTIMIZE TABLE)",
                "SqlServer"
                    => "🔧 Reconstruir índices (REBUILD INDEX)",
                _   => "🔧 Compactar base de datos (VACUUM)"
            };
        }
    }

    [RelayCommand]
    private async Task OptimizarBD()
    {
        // Both messages are cleared first, so only the outcome of this run is shown.
        MensajeError = string.Empty;
        MensajeExito = string.Empty;
        Optimizando  = true;

        string? error = null;
        try
        {
            // EjecutarOptimizacion catches its own failures and returns them as text. The catch
            // here only covers exceptions raised outside that method.
            error = await Task.Run(EjecutarOptimizacion);
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally
        {
            // The busy flag is reset in finally, so the view leaves the busy state even when an
            // exception was caught.
            Optimizando = false;
        }

        if (error != null)
        {
            MensajeError = error;
        }
        else
        {
            MensajeExito = "Base de datos optimizada correctamente.";
        }
    }

    /// <summary>
    /// Returns null on success and a prefixed error message on failure, so callers check the return
    /// value instead of catching exceptions.
    /// </summary>
    private static string? EjecutarOptimizacion()
    {
        try
        {
            var cfg  = ConfiguracionHelper.LeerJson<ConexionConfig>(ConfiguracionHelper.RutaFicheroConexion);
            var prov = DataProviderFactory.Instancia;

            switch (cfg?.Motor)
            {
                case "MariaDB":
                case "MySQL":
                    // Optimizar todas las tablas de la aplicación en un único comando
                    string[] tablas = ["Tenant", "Usuario", "Ambito", "UsuarioAmbito",
                        "Categoria", "Cuenta", "CuentaUsuario", "CierreCredito", "Meta",
                        "Movimiento", "TransferenciaInterna", "Alerta", "LogActividad",
                        "Configuracion", "Presupuesto", "Deuda", "Garantia",
                        "MovimientoPeriodico", "PlanPagoPeriodico", "MovimientoDeuda", "Documento"];
                    // Builds one statement listing every table, for example "OPTIMIZE TABLE
                    // Tenant, Usuario, …, Documento;". A table added to the schema is only
                    // optimized once it is added to this array.
                    prov.EjecutarComando("OPTIMIZE TABLE " + string.Join(", ", tablas) + ";", null);
                    break;

                case "SqlServer":
                    // sp_MSforeachtable runs the quoted command once for each user table and
                    // substitutes each table name for "?".
                    prov.EjecutarScript("EXEC sp_MSforeachtable 'ALTER INDEX ALL ON ? REBUILD';");
                    break;

                // Any engine other than MariaDB, MySQL or SqlServer runs VACUUM, including a null
                // config.
                default:
                    prov.EjecutarComando("VACUUM;", null);
                    break;
            }
            return null;
        }
        catch (Exception ex)
        {
            return "Error al optimizar: " + ex.Message;
        }
    }
}
