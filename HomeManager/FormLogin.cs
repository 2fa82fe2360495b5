/*
 * Builds a fixed-size login dialog in code, checks the entered email and password against
 * UsuarioService, and on success hands control to FormPrincipal. ConstruirUI creates and wires
 * every control. Clicking the button or pressing Enter in either field runs IntentarLogin, which
 * validates the input and calls the service. A successful login loads the user's language setting
 * first and then opens the main form. The login form is hidden rather than closed, and it closes
 * only when the main form does.
 */
using HomeManager.Helpers;
using HomeManager.Services;
using System;
using System.Reflection;
using System.Windows.Forms;

namespace HomeManager
{
    public class FormLogin : FormBase
    {
        private System.ComponentModel.IContainer? components;

        // ── Cabecera ──────────────────────────────────────────────────────────

        private readonly Panel   pnlCabecera   = new Panel();
        private readonly Label   lblTitulo     = new Label();
        private readonly Label   lblSubtitulo  = new Label();

        // ── Campos ────────────────────────────────────────────────────────────

        private readonly Label   lblEmail      = new Label();
        private readonly TextBox txtEmail      = new TextBox();
        private readonly Label   lblPassword   = new Label();
        private readonly TextBox txtPassword   = new TextBox();
        private readonly Button  btnEntrar     = new Button();
        private readonly Label   lblVersion    = new Label();
        private readonly CheckBox chkMostrarPass = new CheckBox();

        // ── Constructor ───────────────────────────────────────────────────────

        public FormLogin()
        {
            // InitializeComponent runs first so its scale mode is set before ConstruirUI creates
            // and positions the controls.
            InitializeComponent();
            ConstruirUI();
        }

        // ── Construcción de controles ─────────────────────────────────────────

        private void ConstruirUI()
        {
            Text          = "HomeManager — Acceso";
            // Controls are placed with absolute pixel coordinates inside this fixed, non-resizable
            // client area, so changing the size means checking those positions too.
            Size          = new System.Drawing.Size(420, 420);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            MinimizeBox     = false;

            // ── Panel cabecera ────────────────────────────────────────────────
            EstiloPanelCabecera(pnlCabecera);

            lblTitulo.Text = T("App_Nombre");
            EstiloLabelTitulo(lblTitulo);

            lblSubtitulo.Text      = T("App_Subtitulo");
            lblSubtitulo.ForeColor = ColorBlanco;
            lblSubtitulo.Font      = FuenteBase;
            lblSubtitulo.AutoSize  = true;
            lblSubtitulo.Location  = new System.Drawing.Point(20, 44);

            // These labels are children of the header panel, so their locations are relative to
            // the panel and not to the form.
            pnlCabecera.Controls.Add(lblTitulo);
            pnlCabecera.Controls.Add(lblSubtitulo);

            // ── Campo Email ───────────────────────────────────────────────────
            lblEmail.Text     = T("Usr_Email");
            lblEmail.Location = new System.Drawing.Point(40, 100);
            lblEmail.AutoSize = true;

            txtEmail.Location   = new System.Drawing.Point(40, 122);
            txtEmail.Size       = new System.Drawing.Size(320, 28);
            // The TextBox enforces these length limits on typed and pasted text, so the service
            // never receives a longer value from this form.
            txtEmail.MaxLength  = 150;
            txtEmail.PlaceholderText = "usuario@ejemplo.com";
            EstiloTextBox(txtEmail);

            // ── Campo Contraseña ──────────────────────────────────────────────
            lblPassword.Text     = T("Log_Password");
            lblPassword.Location = new System.Drawing.Point(40, 165);
            lblPassword.AutoSize = true;

            txtPassword.Location      = new System.Drawing.Point(40, 187);
            txtPassword.Size          = new System.Drawing.Size(320, 28);
            txtPassword.PasswordChar  = '*';
            txtPassword.MaxLength     = 100;
            EstiloTextBox(txtPassword);

            // ── Mostrar contraseña ────────────────────────────────────────────
            chkMostrarPass.Text      = T("Log_MostrarPassword");
            chkMostrarPass.Location  = new System.Drawing.Point(40, 222);
            chkMostrarPass.AutoSize  = true;
            chkMostrarPass.ForeColor = ColorGrisTexto;
            chkMostrarPass.Font      = FuentePequena;

            // ── Botón Entrar ──────────────────────────────────────────────────
            btnEntrar.Text      = T("Log_Entrar");
            btnEntrar.Location  = new System.Drawing.Point(40, 265);
            btnEntrar.Size      = new System.Drawing.Size(320, 42);
            EstiloBotonPrincipal(btnEntrar);

            // ── Versión ───────────────────────────────────────────────────────
            lblVersion.Text      = System.Reflection.Assembly.GetExecutingAssembly()
                                       .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                                       ?.InformationalVersion
                                       ?? System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString()
                                       ?? string.Empty;
            // The text above uses the informational version if it exists, then the assembly
            // version, and is empty if neither is found.
            lblVersion.ForeColor = System.Drawing.Color.LightGray;
            lblVersion.Font      = FuentePequena;
            lblVersion.Location  = new System.Drawing.Point(170, 340);
            lblVersion.AutoSize  = true;

            // ── Añadir al form ────────────────────────────────────────────────
            Controls.AddRange(new Control[]
            {
                pnlCabecera,
                lblEmail, txtEmail,
                lblPassword, txtPassword, chkMostrarPass,
                btnEntrar,
                lblVersion
            });

            // ── Eventos ───────────────────────────────────────────────────────
            btnEntrar.Click           += btnEntrar_Click;
            chkMostrarPass.CheckedChanged += chkMostrarPass_CheckedChanged;
            // Both fields share one handler, so Enter in either field submits the form.
            txtEmail.KeyDown          += Campo_KeyDown;
            txtPassword.KeyDown       += Campo_KeyDown;

            // Enfocar el campo email al abrir
            ActiveControl = txtEmail;
        }

        // ── Eventos ───────────────────────────────────────────────────────────

        private void btnEntrar_Click(object? sender, EventArgs e) => IntentarLogin();

        private void Campo_KeyDown(object? sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode != System.Windows.Forms.Keys.Enter) return;
            // The key press is suppressed so the Enter key is not passed on to the TextBox after
            // the login attempt.
            e.SuppressKeyPress = true;
            IntentarLogin();
        }

        /// <summary>
        /// A PasswordChar of '\0' makes the TextBox show the real characters; '*' masks them again.
        /// </summary>
        private void chkMostrarPass_CheckedChanged(object? sender, EventArgs e)
            => txtPassword.PasswordChar = chkMostrarPass.Checked ? '\0' : '*';

        // ── Lógica de login ───────────────────────────────────────────────────

        private void IntentarLogin()
        {
            string email = txtEmail.Text.Trim();
            string pass  = txtPassword.Text;

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(pass))
            {
                MostrarAviso(T("Err_CampoObligatorio"), T("App_Aviso"));
                return;
            }

            // Disabling the button and changing its text give feedback while the synchronous Login
            // call runs on the UI thread.
            btnEntrar.Enabled = false;
            btnEntrar.Text    = "Comprobando...";

            try
            {
                // A null result means the credentials were rejected. The password is cleared and
                // focused, and the email is left in place for another try.
                var usuario = UsuarioService.Login(email, pass);

                if (usuario is null)
                {
                    MostrarError(T("Log_ErrorCredenciales"), T("App_Error"));
                    txtPassword.Clear();
                    txtPassword.Focus();
                    return;
                }

                // Login correcto: aplicar idioma preferido antes de abrir el formulario
                AplicarIdiomaUsuario(usuario);
                // This runs only after a non-null user, and after the language is applied, so
                // FormPrincipal is built in that language.
                AbrirFormularioPrincipal(usuario);
            }
            finally
            {
                // The finally block restores the button on every exit: rejected credentials,
                // success and exceptions from the service. Exceptions are not caught here and
                // still reach the caller.
                btnEntrar.Enabled = true;
                btnEntrar.Text    = T("Log_Entrar");
            }
        }

        /// <summary>
        /// Carga y aplica el idioma que el usuario tenía configurado.
        /// Se ejecuta aquí, antes de abrir el formulario principal,
        /// para que la app se muestre directamente en su idioma.
        /// </summary>
        private void AplicarIdiomaUsuario(HomeManager.Models.Usuario usuario)
        {
            // Any failure while reading or applying the setting is swallowed. A null or empty
            // setting also leaves the current language unchanged.
            try
            {
                string? idioma = ConfiguracionAppService.ObtenerUsuario(
                    usuario.IdTenant, usuario.IdUsuario, "Cfg_Idioma");

                if (!string.IsNullOrEmpty(idioma))
                    IdiomaHelper.CambiarIdioma(idioma);
            }
            catch { /* no bloquear el login por un fallo de idioma */ }
        }

        private void AbrirFormularioPrincipal(HomeManager.Models.Usuario usuario)
        {
            // Cerrar cualquier otro formulario abierto antes de mostrar el principal
            // A copy is enumerated: closing a form removes it from Application.OpenForms.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                // The login form is skipped because it must stay alive. It is hidden below and
                // closed later from the FormPrincipal closing handler.
                if (!ReferenceEquals(f, this))
                    f.Close();
            }

            var form = new FormPrincipal(usuario);

            // Cerrar la aplicación cuando se cierra FormPrincipal
            form.FormClosed += (_, _) => Close();

            // The main form is shown before this form is hidden, so one window is visible at every
            // point in the handoff.
            form.Show();
            Hide();
        }

        // ── Dispose ───────────────────────────────────────────────────────────

        protected override void Dispose(bool disposing)
        {
            // components is disposed only during explicit disposal and only when it was created.
            // The base class then disposes the controls.
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }
        /// <summary>
        /// Only the scale mode is set here. All controls are built in ConstruirUI, and
        /// ResumeLayout(false) resumes layout without forcing an immediate layout pass.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();

            AutoScaleMode = AutoScaleMode.Font;

            ResumeLayout(false);
        }

    }
}
