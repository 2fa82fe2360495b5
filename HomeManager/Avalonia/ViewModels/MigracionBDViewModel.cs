/*
 * Runs a four-step wizard that moves data to another database engine and saves the new connection
 * as active. Paso decides which step is visible. SiguientePaso checks the required fields only
 * when leaving step 1. EjecutarMigracion jumps to step 3 and runs MigracionBDService.Migrar on a
 * worker thread, passing progress back to the UI thread. On success it saves the settings from
 * ConstruirConfig and moves to step 4; on any error it returns to step 2 with the message.
 */
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Helpers;
using HomeManager.Repositories;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels;

/// <summary>
/// Asistente de migración de base de datos entre motores.
/// Pasos: 1 Seleccionar motor, 2 Configurar, 3 Migrar, 4 Completado.
/// </summary>
public partial class MigracionBDViewModel : ViewModelBase
{
    /// <summary>
    /// Used only to close the wizard when the user cancels.
    /// </summary>
    private readonly ConfiguracionViewModel _parent;

    public MigracionBDViewModel(ConfiguracionViewModel parent)
    {
        _parent = parent;
    }

    // ── Paso 1: selección de motor ──────────────────────────────────────────

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EsPaso1), nameof(EsPaso2), nameof(EsPaso3), nameof(EsPaso4))]
    private int _paso = 1;

    /// <summary>
    /// These strings must match the literals compared in the EsMotor properties and in
    /// ConstruirConfig, or no engine flag turns true.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<string> MotoresDisponibles { get; } =
        new() { "SQLite", "MariaDB", "SQL Server" };

    [ObservableProperty, NotifyPropertyChangedFor(nameof(EsMotorSQLite), nameof(EsMotorMariaDB), nameof(EsMotorSqlServer))]
    private string _motorDestino = "SQLite";

    public bool EsPaso1 => Paso == 1;
    public bool EsPaso2 => Paso == 2;
    public bool EsPaso3 => Paso == 3;
    public bool EsPaso4 => Paso == 4;
    public bool EsMotorSQLite => MotorDestino == "SQLite";
    public bool EsMotorMariaDB => MotorDestino == "MariaDB";
    public bool EsMotorSqlServer => MotorDestino == "SQL Server";

    // ── Paso 2: parámetros de conexión ──────────────────────────────────────

    [ObservableProperty] private string _rutaSQLite = string.Empty;
    [ObservableProperty] private string _host = "localhost";
    [ObservableProperty] private string _instancia = string.Empty;
    /// <summary>
    /// Only the MariaDB branch of ConstruirConfig reads this; SQL Server always gets 1433.
    /// </summary>
    [ObservableProperty] private int _puerto = 3306;
    [ObservableProperty] private string _baseDatos = "homemanager";
    [ObservableProperty] private string _usuario = string.Empty;
    [ObservableProperty] private string _clave = string.Empty;

    // ── Paso 3: estado de migración ─────────────────────────────────────────

    [ObservableProperty] private bool _migrando;
    [ObservableProperty] private string _mensajeEstado = string.Empty;
    [ObservableProperty] private string _mensajeError = string.Empty;
    [ObservableProperty] private int _progresoPct;

    // ── Paso 4: completado ──────────────────────────────────────────────────

    [ObservableProperty] private bool _exito;

    [RelayCommand]
    private void SiguientePaso()
    {
        MensajeError = string.Empty;
        // When leaving step 1, SQLite needs only a path, while the other engines need host,
        // database and user; later steps advance without checks.
        if (Paso == 1 && EsMotorSQLite && string.IsNullOrWhiteSpace(RutaSQLite))
        {
            MensajeError = "Especifica la ruta del archivo SQLite destino.";
            return;
        }
        if (Paso == 1 && !EsMotorSQLite &&
            (string.IsNullOrWhiteSpace(Host) || string.IsNullOrWhiteSpace(BaseDatos) || string.IsNullOrWhiteSpace(Usuario)))
        {
            MensajeError = "Host, base de datos y usuario son obligatorios.";
            return;
        }
        Paso++;
    }

    [RelayCommand]
    private void PasoAnterior() => Paso = System.Math.Max(1, Paso - 1);

    [RelayCommand]
    private void Cancelar() => _parent.CerrarWizardMigracion();

    [RelayCommand]
    private async Task EjecutarMigracion()
    {
        MensajeError = string.Empty;
        Migrando = true;
        // Sets step 3 directly, whatever step the command was run from.
        Paso = 3;
        ProgresoPct = 0;

        ConexionConfig config = ConstruirConfig();
        string? error = null;
        try
        {
            error = await Task.Run(() => MigracionBDService.Migrar(config, p =>
            {
                // Casting to double avoids integer division truncating to 0; for example, table 3
                // of 8 gives 37.5, stored as 37.
                int pct = (int)(p.TablaActual / (double)p.TotalTablas * 100);
                // The callback runs on the Task.Run thread, so the bound properties are updated
                // through the UI dispatcher.
                Dispatcher.UIThread.Post(() =>
                {
                    ProgresoPct = pct;
                    MensajeEstado = $"Migrando {p.Tabla} " +
                                   $"({p.Filas} filas)…";
                });
            }));
        }
        catch (System.Exception ex) { error = ex.Message; }
        finally { Migrando = false; }

        // A null result means success; a returned message or a caught exception both send the user
        // back to step 2.
        if (error != null)
        {
            MensajeError = error;
            Paso = 2;
        }
        else
        {
            // Guarda la nueva configuración como conexión activa
            ConfiguracionHelper.GuardarJson(ConfiguracionHelper.RutaFicheroConexion, config);
            Exito = true;
            Paso = 4;
        }
    }

    private ConexionConfig ConstruirConfig()
    {
        var cfg = new ConexionConfig();
        switch (MotorDestino)
        {
            case "MariaDB":
                cfg.Motor = "MariaDB";
                cfg.Servidor = Host;
                cfg.Puerto = Puerto;
                cfg.BaseDatos = BaseDatos;
                cfg.Usuario = Usuario;
                cfg.EstablecerPassword(Clave);
                break;
            case "SQL Server":
                cfg.Motor = "SqlServer";
                // With instance "SQLEXPRESS" and host "localhost" the server becomes
                // "localhost\SQLEXPRESS"; with an empty instance it is just the host.
                cfg.Servidor = string.IsNullOrWhiteSpace(Instancia) ? Host : $"{Host}\\{Instancia}";
                cfg.Puerto = 1433;
                cfg.BaseDatos = BaseDatos;
                cfg.Usuario = Usuario;
                cfg.EstablecerPassword(Clave);
                break;
            // Covers "SQLite" and any unlisted engine value, so only RutaSQLite is carried over.
            default:
                cfg.Motor = "SQLite";
                cfg.RutaSQLite = RutaSQLite;
                break;
        }
        return cfg;
    }
}
