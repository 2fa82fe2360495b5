/*
 * Backs the database connection screen, where the user picks one of three engines, fills in
 * connection details, tests the connection and saves it. The constructor fills the engine list and
 * then loads any stored configuration, so the form opens prefilled. MotorIndice drives which
 * fields the view shows and the suggested port. ProbarConexion and Guardar both start from
 * ConstruirConfig, which validates the form and returns null after setting MensajeError when input
 * is incomplete. Guardar also writes the configuration to disk, prepares the database, and then
 * navigates to either first-run setup or login.
 */
using CommunityToolkit.Mvvm.ComponentModel; 
using CommunityToolkit.Mvvm.Input; 
using HomeManager.Repositories; 
using HomeManager.Services; 
using HomeManager.Helpers; 
using System.Collections.ObjectModel;
using System.Threading.Tasks; 
using System;

namespace HomeManager.Avalonia.ViewModels
{
    /// <summary>
    /// ViewModel de la pantalla de conexion a la base de datos.
    /// Permite probar la conexion y guardar la configuracion inicial.
    /// </summary>
    public partial class ConexionViewModel : ViewModelBase
    {
        /// <summary>
        /// Owner of the current page; Volver and Guardar navigate by replacing its PaginaActual.
        /// </summary>
        private readonly MainWindowViewModel _main; 

        // Lista de motores disponibles (tres motores)
        public ObservableCollection<string> Motores { get; } = new ObservableCollection<string>(); 

        /// <summary>
        /// Index into Motores: 0 is SQLite, 1 is MariaDB, 2 is SQL Server. Changing it re-notifies
        /// the three derived properties below, so the view switches field groups and port hint
        /// together.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EsSQLite))] 
        [NotifyPropertyChangedFor(nameof(EsServidor))] 
        [NotifyPropertyChangedFor(nameof(PuertoDefecto))] 
        private int _motorIndice;

        [ObservableProperty] private string _rutaSQLite = string.Empty; 
        [ObservableProperty] private string _servidor = string.Empty; 
        [ObservableProperty] private string _puerto = string.Empty; 
        [ObservableProperty] private string _baseDatos = string.Empty; 
        [ObservableProperty] private string _usuarioBD = string.Empty; 
        [ObservableProperty] private string _passwordBD = string.Empty; 
        /// <summary>
        /// Busy flags, true only while the matching command is running; both are reset in a finally
        /// block, so they also clear after an exception.
        /// </summary>
        [ObservableProperty] private bool _probando; 
        [ObservableProperty] private bool _guardando; 
        [ObservableProperty] private string _mensajeError = string.Empty; 
        [ObservableProperty] private string _mensajeExito = string.Empty; 

        // Propiedades de ayuda para la interfaz
        public bool EsSQLite => MotorIndice == 0; 
        public bool EsServidor => MotorIndice > 0; 

        /// <summary>
        /// Suggested port per server engine, for example index 2 gives "1433"; SQLite has no port,
        /// so it gives an empty string.
        /// </summary>
        public string PuertoDefecto => MotorIndice switch
        {
            1 => "3306",
            2 => "1433",
            _ => string.Empty
        };

        public ConexionViewModel(MainWindowViewModel main)
        {
            _main = main;

            // Items are added in the same order as the MotorIndice values, so each list position
            // matches its engine.
            Motores.Add(IdiomaHelper.T("Con_MotorSQLite"));
            Motores.Add(IdiomaHelper.T("Con_MotorMariaDB"));
            Motores.Add(IdiomaHelper.T("Con_MotorSqlServer"));

            CargarConfiguracionExistente();
        }

        /// <summary>
        /// Fills the port only when the field is empty, so a port the user typed is kept when
        /// switching engines.
        /// </summary>
        partial void OnMotorIndiceChanged(int value)
        {
            if (string.IsNullOrEmpty(Puerto))
                Puerto = PuertoDefecto;
        }

        /// <summary>
        /// The stored password is never copied into PasswordBD, so the field stays empty and
        /// ConstruirConfig keeps the stored encrypted value unless the user types a new one.
        /// </summary>
        private void CargarConfiguracionExistente()
        {
            var config = ConfiguracionHelper.LeerJson<ConexionConfig>(ConfiguracionHelper.RutaFicheroConexion); 

            if (config == null)
            {
                // With no saved file, the form defaults to SQLite at the default path.
                MotorIndice = 0; 
                RutaSQLite = ConfiguracionHelper.RutaSQLiteDefecto; 
                return; 
            }

            // Setting the index first triggers OnMotorIndiceChanged while Puerto is still empty,
            // which fills the default port; for server engines, the stored port then overwrites
            // it. "MySQL" shares index 1 with MariaDB, and any unknown name falls back to SQLite.
            MotorIndice = config.Motor switch
            {
                "MariaDB" => 1,
                "MySQL" => 1,
                "SqlServer" => 2,
                _ => 0
            };

            if (config.EsSQLite)
            {
                RutaSQLite = config.RutaSQLite; 
            }
            else
            {
                Servidor = config.Servidor; 
                Puerto = config.Puerto.ToString(); 
                BaseDatos = config.BaseDatos; 
                UsuarioBD = config.Usuario; 
            }
        }

        /// <summary>Vuelve a la pantalla de login.</summary>
        [RelayCommand]
        private void Volver()
        {
            // Returns to login without saving anything typed here.
            _main.PaginaActual = new LoginViewModel(_main); 
        }

        /// <summary>Intenta establecer una conexion con la base de datos configurada.</summary>
        [RelayCommand]
        private async Task ProbarConexion()
        {
            var config = ConstruirConfig(); 
            if (config == null) return; 

            // Messages are cleared only after validation passes, so an error that ConstruirConfig
            // set stays visible.
            MensajeError = MensajeExito = string.Empty; 
            Probando = true; 

            try
            {
                // Runs the connection attempt on a worker thread so the UI stays responsive while
                // it waits.
                bool ok = await Task.Run(() => DataProviderFactory.Inicializar(config)); 

                if (ok)
                    MensajeExito = IdiomaHelper.T("Con_ConexionOk"); 
                else
                    MensajeError = IdiomaHelper.T("Con_ConexionError"); 
            }
            catch (Exception e)
            {
                // An exception's message is shown as the error text instead of the generic failure
                // text.
                MensajeError = e.Message; 
            }
            finally
            {
                Probando = false; 
            }
        }

        /// <summary>Guarda la configuracion de conexion y navega a login o configuracion inicial.</summary>
        [RelayCommand]
        private async Task Guardar()
        {
            var config = ConstruirConfig(); 
            if (config == null) return; 

            MensajeError = MensajeExito = string.Empty; 
            Guardando = true; 

            try
            {
                // The configuration is saved only if this connection attempt succeeds, so a
                // failing configuration never reaches disk.
                bool ok = await Task.Run(() => DataProviderFactory.Inicializar(config)); 
                if (!ok)
                {
                    MensajeError = IdiomaHelper.T("Con_ConexionError"); 
                    return; 
                }

                // Folders are created before the JSON is written into them, and the file is saved
                // before the structure is created and the state is checked.
                ConfiguracionHelper.InicializarCarpetas(); 
                ConfiguracionHelper.GuardarJson(ConfiguracionHelper.RutaFicheroConexion, config); 

                await Task.Run(() => InicializacionService.CrearEstructuraBD()); 

                var resultado = await Task.Run(() => InicializacionService.VerificarEstadoInicial()); 

                // Page navigation is posted to Avalonia's UI thread. If NecesitaCrearAdmin is
                // true, the user goes to first-run setup; otherwise to login.
                global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    _main.PaginaActual = resultado.NecesitaCrearAdmin
                        ? new ConfiguracionInicialViewModel(_main)
                        : new LoginViewModel(_main);
                });
            }
            catch (Exception e)
            {
                MensajeError = e.Message; 
            }
            finally
            {
                Guardando = false; 
            }
        }

        private ConexionConfig ConstruirConfig()
        {
            if (MotorIndice == 0)
            {
                // A blank or whitespace-only path falls back to the default path, and any other
                // path is trimmed.
                string ruta = string.IsNullOrWhiteSpace(RutaSQLite)
                    ? ConfiguracionHelper.RutaSQLiteDefecto
                    : RutaSQLite.Trim();

                return new ConexionConfig { Motor = "SQLite", RutaSQLite = ruta };
            }

            // The server, database and user are all required; the port is not required.
            if (string.IsNullOrWhiteSpace(Servidor) ||
                string.IsNullOrWhiteSpace(BaseDatos) ||
                string.IsNullOrWhiteSpace(UsuarioBD))
            {
                MensajeError = IdiomaHelper.T("Con_ErrorCamposObligatorios"); 
                return null; 
            }

            var config = new ConexionConfig
            {
                Motor = MotorIndice == 1 ? "MariaDB" : "SqlServer",
                Servidor = Servidor.Trim(),
                BaseDatos = BaseDatos.Trim(),
                Usuario = UsuarioBD.Trim(),
                UsarSSL = false
            };

            // If the port text does not parse, for example "abc" or an empty field, the
            // configuration's own PuertoDefecto is used.
            if (int.TryParse(Puerto, out int puerto))
                config.Puerto = puerto;
            else
                config.Puerto = config.PuertoDefecto;

            // This checks IsNullOrEmpty rather than whitespace, so a password made only of spaces
            // still counts as a new password.
            if (!string.IsNullOrEmpty(PasswordBD))
            {
                // El usuario ha escrito una contrasena nueva.
                config.EstablecerPassword(PasswordBD);
            }
            else
            {
                // El campo esta vacio: conservar la contrasena cifrada ya almacenada.
                var actual = ConfiguracionHelper.LeerJson<ConexionConfig>(ConfiguracionHelper.RutaFicheroConexion);
                // The cipher text and its protection scope are copied together, because the stored
                // password is kept only as both.
                if (actual != null && !string.IsNullOrEmpty(actual.PasswordCifrada))
                {
                    config.PasswordCifrada = actual.PasswordCifrada;
                    config.ScopeProteccion = actual.ScopeProteccion;
                }
                else
                {
                    // On a first setup with no stored password, an empty field stops the save.
                    MensajeError = IdiomaHelper.T("Con_PasswordRequerida");
                    return null;
                }
            }

            return config;
        }
    }
}
