/*
 * A Windows Forms dialog that collects database connection settings for one of three engines:
 * SQLite by file path, or MariaDB or SQL Server by server, port, database, user and password. On
 * startup it fills the fields from the saved connection JSON. Changing the engine shows only the
 * fields that engine uses. Test and Save both build a ConexionConfig and pass it to
 * DataProviderFactory.Inicializar. Save also writes the JSON, creates the database structure, and
 * opens either the admin-creation form or the login form. The index-changed handler is attached
 * before the saved settings load, so selecting an engine during loading already sets which fields
 * are visible.
 */
using HomeManager.Helpers;
using HomeManager.Repositories;
using HomeManager.Services;

namespace HomeManager
{
    public class FormConexion : FormBase
    {
        private System.ComponentModel.IContainer? components = null;

        private readonly Panel pnlCabecera = new();
        private readonly Label lblTitulo = new();
        private readonly Label lblMotor = new();
        private readonly ComboBox cmbMotor = new();
        private readonly Label lblRuta = new();
        private readonly TextBox txtRuta = new();
        private readonly Button btnExaminar = new();
        private readonly Label lblServidor = new();
        private readonly TextBox txtServidor = new();
        private readonly Label lblPuerto = new();
        private readonly TextBox txtPuerto = new();
        private readonly Label lblBaseDatos = new();
        private readonly TextBox txtBaseDatos = new();
        private readonly Label lblUsuarioBD = new();
        private readonly TextBox txtUsuarioBD = new();
        private readonly Label lblPasswordBD = new();
        private readonly TextBox txtPasswordBD = new();
        private readonly Button btnProbar = new();
        private readonly Button btnGuardar = new();

        /// <summary>
        /// Order matters here: ConstruirUI attaches the engine handler, so the SelectedIndex
        /// changes made in InicializarFormulario trigger the visibility toggle.
        /// </summary>
        public FormConexion()
        {
            InitializeComponent();
            ConstruirUI();
            InicializarFormulario();
        }

        private void ConstruirUI()
        {
            Text = T("Con_Titulo");
            Size = new Size(520, 500);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            EstiloPanelCabecera(pnlCabecera);

            lblTitulo.Text = T("Con_Titulo");
            EstiloLabelTitulo(lblTitulo);
            pnlCabecera.Controls.Add(lblTitulo);

            lblMotor.Text = T("Con_Motor");
            lblMotor.Location = new Point(20, 88);
            lblMotor.AutoSize = true;

            cmbMotor.Location = new Point(20, 110);
            cmbMotor.Size = new Size(462, 25);
            cmbMotor.DropDownStyle = ComboBoxStyle.DropDownList;
            // The item order gives the index mapping used throughout the form: 0 is SQLite, 1 is
            // MariaDB and 2 is SQL Server.
            cmbMotor.Items.AddRange(new object[] { T("Con_MotorSQLite"), T("Con_MotorMariaDB"), T("Con_MotorSqlServer") });
            EstiloComboBox(cmbMotor);

            lblRuta.Text = T("Con_RutaSQLite");
            lblRuta.Location = new Point(20, 155);
            lblRuta.AutoSize = true;

            txtRuta.Location = new Point(20, 175);
            txtRuta.Size = new Size(355, 28);
            EstiloTextBox(txtRuta);

            btnExaminar.Text = "...";
            btnExaminar.Location = new Point(385, 174);
            btnExaminar.Size = new Size(97, 30);
            EstiloBotonSecundario(btnExaminar);

            // The server and port row sits at the same coordinates as the SQLite path row (y
            // 155/175). The two sets overlap until cmbMotor_SelectedIndexChanged hides one of
            // them.
            lblServidor.Text = T("Con_Servidor");
            lblServidor.Location = new Point(20, 155);
            lblServidor.AutoSize = true;

            txtServidor.Location = new Point(20, 175);
            txtServidor.Size = new Size(320, 28);
            EstiloTextBox(txtServidor);

            lblPuerto.Text = T("Con_Puerto");
            lblPuerto.Location = new Point(350, 155);
            lblPuerto.AutoSize = true;

            txtPuerto.Location = new Point(350, 175);
            txtPuerto.Size = new Size(132, 28);
            EstiloTextBox(txtPuerto);

            lblBaseDatos.Text = T("Con_BaseDatos");
            lblBaseDatos.Location = new Point(20, 215);
            lblBaseDatos.AutoSize = true;

            txtBaseDatos.Location = new Point(20, 235);
            txtBaseDatos.Size = new Size(462, 28);
            EstiloTextBox(txtBaseDatos);

            lblUsuarioBD.Text = T("Con_Usuario");
            lblUsuarioBD.Location = new Point(20, 275);
            lblUsuarioBD.AutoSize = true;

            txtUsuarioBD.Location = new Point(20, 295);
            txtUsuarioBD.Size = new Size(220, 28);
            EstiloTextBox(txtUsuarioBD);

            lblPasswordBD.Text = T("Con_Password");
            lblPasswordBD.Location = new Point(252, 275);
            lblPasswordBD.AutoSize = true;

            txtPasswordBD.Location = new Point(252, 295);
            txtPasswordBD.Size = new Size(230, 28);
            txtPasswordBD.PasswordChar = '*';
            EstiloTextBox(txtPasswordBD);

            btnProbar.Text = T("Con_TestConexion");
            btnProbar.Location = new Point(20, 415);
            btnProbar.Size = new Size(150, 38);
            EstiloBotonSecundario(btnProbar);

            btnGuardar.Text = T("Con_Guardar");
            btnGuardar.Location = new Point(332, 415);
            btnGuardar.Size = new Size(150, 38);
            EstiloBotonPrincipal(btnGuardar);

            Controls.AddRange(new Control[]
            {
                pnlCabecera, lblMotor, cmbMotor,
                lblRuta, txtRuta, btnExaminar,
                lblServidor, txtServidor, lblPuerto, txtPuerto,
                lblBaseDatos, txtBaseDatos, lblUsuarioBD, txtUsuarioBD,
                lblPasswordBD, txtPasswordBD, btnProbar, btnGuardar
            });

            // When no open forms remain at this point, the whole application exits.
            // AbrirSiguienteFormulario only hides this form, so reaching the next form does not
            // trigger it.
            FormClosed += (s, e) => { if (Application.OpenForms.Count == 0) Application.Exit(); };
            cmbMotor.SelectedIndexChanged += cmbMotor_SelectedIndexChanged;
            btnExaminar.Click += btnExaminar_Click;
            btnProbar.Click += btnProbar_Click;
            btnGuardar.Click += btnGuardar_Click;
        }

        /// <summary>
        /// The combo starts at -1. If no saved configuration sets it, forcing 0 fires the handler
        /// once, so the SQLite fields end up visible.
        /// </summary>
        private void InicializarFormulario()
        {
            CargarConfiguracionExistente();
            if (cmbMotor.SelectedIndex < 0)
                cmbMotor.SelectedIndex = 0;
        }

        private void CargarConfiguracionExistente()
        {
            // A null result means no usable saved file, and the form keeps its defaults.
            var cfg = ConfiguracionHelper.LeerJson<ConexionConfig>(ConfiguracionHelper.RutaFicheroConexion);
            if (cfg == null) return;

            // "MySQL" loads as index 1. Saving afterwards therefore writes "MariaDB". Any unknown
            // engine name falls back to SQLite.
            cmbMotor.SelectedIndex = cfg.Motor switch
            {
                "SQLite" => 0,
                "MariaDB" => 1,
                "MySQL" => 1,
                "SqlServer" => 2,
                _ => 0
            };

            if (cfg.EsSQLite)
            {
                txtRuta.Text = cfg.RutaSQLite;
            }
            else
            {
                txtServidor.Text = cfg.Servidor;
                // Selecting index 1 or 2 above already fired the handler, which filled an empty
                // port box with 3306 or 1433. This line overwrites that value with the saved port.
                txtPuerto.Text = cfg.Puerto.ToString();
                txtBaseDatos.Text = cfg.BaseDatos;
                txtUsuarioBD.Text = cfg.Usuario;
                // The stored password is never shown. The box stays empty, and the placeholder
                // only tells the user whether a readable encrypted password already exists.
                // ConstruirUI reuses that password when the box is left empty.
                txtPasswordBD.Text = string.Empty;
                txtPasswordBD.PlaceholderText = cfg.PasswordAccesible && !string.IsNullOrEmpty(cfg.PasswordCifrada)
                    ? T("Con_PasswordGuardada")
                    : T("Con_PasswordPendiente");
            }
        }

        private void cmbMotor_SelectedIndexChanged(object? sender, EventArgs e)
        {
            // Every control is set on every change, so each engine shows exactly one of the two
            // field groups.
            var esSQLite = cmbMotor.SelectedIndex == 0;

            lblRuta.Visible = esSQLite;
            txtRuta.Visible = esSQLite;
            btnExaminar.Visible = esSQLite;

            lblServidor.Visible = !esSQLite;
            txtServidor.Visible = !esSQLite;
            lblPuerto.Visible = !esSQLite;
            txtPuerto.Visible = !esSQLite;
            lblBaseDatos.Visible = !esSQLite;
            txtBaseDatos.Visible = !esSQLite;
            lblUsuarioBD.Visible = !esSQLite;
            txtUsuarioBD.Visible = !esSQLite;
            lblPasswordBD.Visible = !esSQLite;
            txtPasswordBD.Visible = !esSQLite;

            // Default ports are filled only into an empty box, so a port the user typed survives
            // switching between MariaDB (3306) and SQL Server (1433).
            if (cmbMotor.SelectedIndex == 1 && string.IsNullOrEmpty(txtPuerto.Text))
                txtPuerto.Text = "3306";
            if (cmbMotor.SelectedIndex == 2 && string.IsNullOrEmpty(txtPuerto.Text))
                txtPuerto.Text = "1433";
        }

        private void btnExaminar_Click(object? sender, EventArgs e)
        {
            // An existing file opens an open-file dialog in that file's folder. An empty or
            // missing path instead opens a save dialog suggesting homemanager.db under RutaBase,
            // so a database file that does not exist yet can be chosen.
            if (!string.IsNullOrEmpty(txtRuta.Text) && File.Exists(txtRuta.Text))
            {
                using var sfd = new OpenFileDialog
                {
                    Title = T("Con_RutaSQLite"),
                    Filter = "SQLite (*.db)|*.db|Todos|*.*",
                    InitialDirectory = Path.GetDirectoryName(txtRuta.Text) ?? ""
                };
                if (sfd.ShowDialog() == DialogResult.OK)
                    txtRuta.Text = sfd.FileName;
            }
            else
            {
                using var sfd = new SaveFileDialog
                {
                    Title = T("Con_RutaSQLite"),
                    Filter = "SQLite (*.db)|*.db|Todos|*.*",
                    DefaultExt = "db",
                    FileName = "homemanager.db",
                    InitialDirectory = ConfiguracionHelper.RutaBase
                };
                if (sfd.ShowDialog() == DialogResult.OK)
                    txtRuta.Text = sfd.FileName;
            }
        }

        private void btnProbar_Click(object? sender, EventArgs e)
        {
            // A null config means validation failed or a dialog was cancelled. The user has
            // already been told, so nothing else happens.
            var cfg = ConstruirConfig();
            if (cfg == null) return;

            // The connection attempt runs synchronously on the UI thread. Disabling the button and
            // changing its text blocks repeat clicks while it runs, and the finally block restores
            // both even if Inicializar throws.
            btnProbar.Enabled = false;
            btnProbar.Text = T("App_Cargando");

            try
            {
                var activo = DataProviderFactory.Inicializar(cfg);
                if (activo)
                    MostrarExito(T("Con_ConexionOk"), T("Con_Titulo"));
                else
                    MostrarError(T("Con_ConexionError"), T("Con_Titulo"));
            }
            finally
            {
                btnProbar.Enabled = true;
                btnProbar.Text = T("Con_TestConexion");
            }
        }

        private void btnGuardar_Click(object? sender, EventArgs e)
        {
            var cfg = ConstruirConfig();
            if (cfg == null) return;

            // The folders are prepared before the connection attempt, then the JSON file is
            // written and the structure is created.
            ConfiguracionHelper.InicializarCarpetas();

            var activo = DataProviderFactory.Inicializar(cfg);
            // The configuration is written only after a successful connection, so a failing setup
            // never replaces the saved file.
            if (!activo)
            {
                MostrarError(T("Con_ConexionError"), T("Con_Titulo"));
                return;
            }

            ConfiguracionHelper.GuardarJson(ConfiguracionHelper.RutaFicheroConexion, cfg);

            // The structure is created before the initial state is checked. The check result then
            // decides whether an administrator must be created first.
            InicializacionService.CrearEstructuraBD();
            var resultado = InicializacionService.VerificarEstadoInicial();
            AbrirSiguienteFormulario(resultado);
        }

        private ConexionConfig? ConstruirConfig()
        {
            if (cmbMotor.SelectedIndex == 0)
            {
                // An empty path is replaced by the default path and written back into the box, so
                // the user sees which file was used.
                if (string.IsNullOrWhiteSpace(txtRuta.Text))
                    txtRuta.Text = ConfiguracionHelper.RutaSQLiteDefecto;

                return new ConexionConfig { Motor = "SQLite", RutaSQLite = txtRuta.Text.Trim() };
            }

            // The port and password are not checked here. A bad port falls back to the default,
            // and the password has its own rules below.
            if (string.IsNullOrWhiteSpace(txtServidor.Text) ||
                string.IsNullOrWhiteSpace(txtBaseDatos.Text) ||
                string.IsNullOrWhiteSpace(txtUsuarioBD.Text))
            {
                MostrarAviso(T("Con_ErrorCamposObligatorios"), T("Con_CamposObligatoriosTitulo"));
                return null;
            }

            var cfg = new ConexionConfig
            {
                Motor = cmbMotor.SelectedIndex == 1 ? "MariaDB" : "SqlServer",
                Servidor = txtServidor.Text.Trim(),
                BaseDatos = txtBaseDatos.Text.Trim(),
                Usuario = txtUsuarioBD.Text.Trim(),
                UsarSSL = false
            };

            // Parsing uses the default integer style, which accepts surrounding spaces but not
            // letters. " 3307" becomes 3307, while "abc" or an empty box gives PuertoDefecto for
            // the chosen engine.
            if (int.TryParse(txtPuerto.Text, out var puerto))
                cfg.Puerto = puerto;
            else
                cfg.Puerto = cfg.PuertoDefecto;

            // A typed password is encrypted (the core uses AES whatever scope the user picks);
            // cancelling the scope dialog aborts both test and save.
            if (!string.IsNullOrEmpty(txtPasswordBD.Text))
            {
                using var scopeDlg = new FormDpapiScope();
                if (scopeDlg.ShowDialog(this) != DialogResult.OK)
                    return null;
                cfg.EstablecerPassword(txtPasswordBD.Text);
            }
            else
            {
                // With the password box empty, the encrypted password and its protection scope are
                // copied together from the saved file, so they always stay a matching pair.
                // Without a saved password, both test and save are refused.
                var existente = ConfiguracionHelper.LeerJson<ConexionConfig>(ConfiguracionHelper.RutaFicheroConexion);
                if (existente != null && !string.IsNullOrEmpty(existente.PasswordCifrada))
                {
                    cfg.PasswordCifrada = existente.PasswordCifrada;
                    cfg.ScopeProteccion = existente.ScopeProteccion;
                }
                else
                {
                    MostrarAviso(T("Con_PasswordRequerida"), T("Con_PasswordRequeridaTitulo"));
                    return null;
                }
            }

            return cfg;
        }

        /// <summary>
        /// The next form is shown before this one is hidden. This form stays alive but invisible,
        /// so the FormClosed exit handler does not run.
        /// </summary>
        private void AbrirSiguienteFormulario(InicializacionService.ResultadoInicializacion r)
        {
            if (r.NecesitaCrearAdmin)
            {
                new FormCrearAdmin().Show();
            }
            else
            {
                new FormLogin().Show();
            }
            Hide();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Designer generated code

        /// <summary>
        /// Only sets font-based auto-scaling. Every control is created and placed in ConstruirUI
        /// instead.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            // 
            // FormConexion
            // 
            AutoScaleMode = AutoScaleMode.Font;
            ResumeLayout(false);
        }

        #endregion
    }
}
