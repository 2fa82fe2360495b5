/*
 * Runs a one-time setup form that creates a household, its first administrator account and an
 * initial scope from typed-in values. ConstruirUI builds and wires the controls, and
 * btnCrear_Click checks the inputs and then calls the services in a fixed order. Each step feeds
 * the ids it gets back into the next step, and the form stops at the first failure. After success
 * it offers sample data or, failing that, default categories, then opens a new FormLogin and
 * closes itself.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager
{
    public class FormCrearAdmin : FormBase
    {
        /// <summary>
        /// Each control is created once with the form and placed only by ConstruirUI, so the fields
        /// are readonly and need no null checks.
        /// </summary>
        private readonly Panel pnlCabecera = new Panel();
        private readonly Label lblTitulo = new Label();
        private readonly Label lblSubtitulo = new Label();
        private readonly Label lblNombreHogar = new Label();
        private readonly TextBox txtNombreHogar = new TextBox();
        private readonly Label lblNombre = new Label();
        private readonly TextBox txtNombre = new TextBox();
        private readonly Label lblEmail = new Label();
        private readonly TextBox txtEmail = new TextBox();
        private readonly Label lblPassword = new Label();
        private readonly TextBox txtPassword = new TextBox();
        private readonly Label lblConfirmar = new Label();
        private readonly TextBox txtConfirmar = new TextBox();
        private readonly Label lblNombreAmbito = new Label();
        private readonly TextBox txtNombreAmbito = new TextBox();
        private readonly Label lblTipoAmbito = new Label();
        private readonly ComboBox cmbTipoAmbito = new ComboBox();
        private readonly Button btnCrear = new Button();
        /// <summary>
        /// Designer-style container released in Dispose; nothing in this class assigns it, so it
        /// stays null unless InitializeComponent is extended.
        /// </summary>
        private System.ComponentModel.IContainer? components = null;

        public FormCrearAdmin()
        {
            // Runs first so AutoScaleMode is set before ConstruirUI adds and sizes any control.
            InitializeComponent();
            ConstruirUI();
        }

        /// <summary>
        /// Lays out every control by absolute coordinates, and the form is a fixed-size dialog, so
        /// moving one field means shifting all the positions below it by hand.
        /// </summary>
        private void ConstruirUI()
        {
            Text = T("Adm_Titulo");
            Size = new Size(480, 640);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            // --- Cabecera ---
            EstiloPanelCabecera(pnlCabecera);
            lblTitulo.Text = T("Adm_Titulo"); EstiloLabelTitulo(lblTitulo);

            lblSubtitulo.Text = T("Adm_Subtitulo");
            lblSubtitulo.ForeColor = ColorVerdeClaro;
            lblSubtitulo.Font = FuentePequena;
            lblSubtitulo.AutoSize = false;
            lblSubtitulo.Size = new Size(420, 16);
            lblSubtitulo.Location = new Point(16, 44);

            pnlCabecera.Controls.Add(lblTitulo);
            pnlCabecera.Controls.Add(lblSubtitulo);

            // --- Campos ---
            int x = 24, y = 82;
            int anchoTexto = 410;
            int altoMinimo = 30;
            int paso = 56;

            lblNombreHogar.Text = T("Adm_NombreHogar");
            lblNombreHogar.Location = new Point(x, y);
            lblNombreHogar.AutoSize = true;
            txtNombreHogar.Location = new Point(x, y + 20);
            txtNombreHogar.Size = new Size(anchoTexto, altoMinimo);
            EstiloTextBox(txtNombreHogar);
            y += paso;

            lblNombre.Text = T("Adm_NombreAdmin");
            lblNombre.Location = new Point(x, y);
            lblNombre.AutoSize = true;
            txtNombre.Location = new Point(x, y + 20);
            txtNombre.Size = new Size(anchoTexto, altoMinimo);
            EstiloTextBox(txtNombre);
            y += paso;

            lblEmail.Text = T("Usr_Email");
            lblEmail.Location = new Point(x, y);
            lblEmail.AutoSize = true;
            txtEmail.Location = new Point(x, y + 20);
            txtEmail.Size = new Size(anchoTexto, altoMinimo);
            EstiloTextBox(txtEmail);
            y += paso;

            lblPassword.Text = T("Log_Password");
            lblPassword.Location = new Point(x, y);
            lblPassword.AutoSize = true;
            txtPassword.Location = new Point(x, y + 20);
            txtPassword.Size = new Size(anchoTexto, altoMinimo);
            txtPassword.PasswordChar = '*';
            EstiloTextBox(txtPassword);
            y += paso;

            lblConfirmar.Text = T("Adm_PasswordConfirmar");
            lblConfirmar.Location = new Point(x, y);
            lblConfirmar.AutoSize = true;
            txtConfirmar.Location = new Point(x, y + 20);
            txtConfirmar.Size = new Size(anchoTexto, altoMinimo);
            txtConfirmar.PasswordChar = '*';
            EstiloTextBox(txtConfirmar);
            // The extra 8 px sets the scope fields apart from the account fields: 306 + 64 = 370,
            // so the scope name row is at 370, the type row at 426 and the button at 482, ending
            // at 522 inside the 640 px form.
            y += paso + 8;

            // Separador visual
            lblNombreAmbito.Text = T("Adm_NombreAmbito");
            lblNombreAmbito.Location = new Point(x, y);
            lblNombreAmbito.AutoSize = true;
            txtNombreAmbito.Location = new Point(x, y + 20);
            txtNombreAmbito.Size = new Size(anchoTexto, altoMinimo);
            EstiloTextBox(txtNombreAmbito);
            y += paso;

            lblTipoAmbito.Text = T("Adm_TipoAmbito");
            lblTipoAmbito.Location = new Point(x, y);
            lblTipoAmbito.AutoSize = true;
            cmbTipoAmbito.Location = new Point(x, y + 20);
            cmbTipoAmbito.Size = new Size(anchoTexto, altoMinimo);
            // DropDownList allows no free text and SelectedIndex is set to 0, so the index stays
            // within the three items, and the order of the items sets the stored Tipo value.
            cmbTipoAmbito.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbTipoAmbito.Items.AddRange(new object[]
            {
                T("Amb_TipoFamiliar"), T("Amb_TipoPersonal"), T("Amb_TipoInfantil")
            });
            cmbTipoAmbito.SelectedIndex = 0;
            EstiloComboBox(cmbTipoAmbito);
            y += paso;

            btnCrear.Text = T("Adm_Crear");
            btnCrear.Location = new Point(x, y);
            btnCrear.Size = new Size(anchoTexto, 40);
            EstiloBotonPrincipal(btnCrear);

            Controls.AddRange(new Control[]
            {
                pnlCabecera,
                lblNombreHogar, txtNombreHogar,
                lblNombre, txtNombre,
                lblEmail, txtEmail,
                lblPassword, txtPassword,
                lblConfirmar, txtConfirmar,
                lblNombreAmbito, txtNombreAmbito,
                lblTipoAmbito, cmbTipoAmbito,
                btnCrear
            });

            btnCrear.Click += btnCrear_Click;
            // Pressing Enter in the last password box submits the form through the same handler as
            // the button, so validation and the disabled state are shared.
            txtConfirmar.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) btnCrear.PerformClick(); };
        }

        /// <summary>
        /// Validates the input, then creates the tenant, the user and the scope in that order,
        /// because each later record needs the ids produced by the earlier ones.
        /// </summary>
        private void btnCrear_Click(object sender, EventArgs e)
        {
            // The confirmation box is not checked here; an empty confirmation still fails the
            // equality test below because the password has already been required to be non-blank.
            if (string.IsNullOrWhiteSpace(txtNombreHogar.Text) || string.IsNullOrWhiteSpace(txtNombre.Text) ||
                string.IsNullOrWhiteSpace(txtEmail.Text) || string.IsNullOrWhiteSpace(txtPassword.Text) ||
                string.IsNullOrWhiteSpace(txtNombreAmbito.Text))
            {
                MostrarAviso(T("Err_CampoObligatorio"), T("App_Aviso")); return;
            }

            // Passwords are compared untrimmed and exactly, which matches what is passed to
            // UsuarioService.Crear, while the other fields are trimmed before use.
            if (txtPassword.Text != txtConfirmar.Text)
            {
                MostrarError(T("Err_PasswordNoCoincide"), T("App_Error"));
                txtConfirmar.Focus();
                return;
            }

            // Disabled before any service call so a second click or Enter press cannot start a
            // duplicate creation; the finally block re-enables it.
            btnCrear.Enabled = false;
            btnCrear.Text = T("App_Cargando");

            try
            {
                // 1. Crear tenant (si no existe)
                int idTenant = InicializacionService.CrearTenantSiNoExiste(txtNombreHogar.Text.Trim());

                // 2. Crear admin
                var usuario = new Usuario
                {
                    IdTenant = idTenant,
                    Nombre = txtNombre.Text.Trim(),
                    Email = txtEmail.Text.Trim(),
                    Rol = 1
                };
                // A failed result ends the handler at once, so no scope is created; the early
                // return still passes through finally.
                var resUsuario = UsuarioService.Crear(usuario, txtPassword.Text);
                if (!resUsuario.Exitoso)
                {
                    MostrarError(resUsuario.Mensaje, T("App_Error")); return;
                }

                // 3. Crear ámbito inicial
                var ambito = new Ambito
                {
                    IdTenant = idTenant,
                    Nombre = txtNombreAmbito.Text.Trim(),
                    Tipo = cmbTipoAmbito.SelectedIndex + 1,
                    IdCreadoPor = resUsuario.IdGenerado,
                    IdPropietario = resUsuario.IdGenerado
                };
                var resAmbito = AmbitoService.Crear(ambito);
                if (!resAmbito.Exitoso)
                {
                    MostrarError(resAmbito.Mensaje, T("App_Error")); return;
                }

                MostrarExito(T("Adm_ExitoCompleto"), T("App_Nombre"));

                // 4. Preguntar si desea generar datos de ejemplo
                var resPreguntaEjemplo = MessageBox.Show(
                    T("Adm_PreguntaDatosEjemplo"),
                    T("Adm_DatosEjemploTitulo"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                // Tracks whether sample data succeeded, because only then is the default-category
                // offer skipped; a declined or failed generation still reaches that offer.
                bool ejemploGenerado = false;
                if (resPreguntaEjemplo == DialogResult.Yes)
                {
                    btnCrear.Text = T("Adm_CargandoDatos");
                    btnCrear.Enabled = false;

                    // A failed generation shows only a warning and does not stop the flow, since
                    // the account and scope already exist.
                    var resEjemplo = DatosEjemploService.Generar(idTenant, resUsuario.IdGenerado);
                    if (!resEjemplo.Exitoso)
                    {
                        MessageBox.Show(T("Adm_ErrorDatosEjemplo") + "\n" + resEjemplo.Mensaje, T("App_Aviso"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        ejemploGenerado = true;
                        MessageBox.Show(T("Adm_ExitoDatosEjemplo"), T("Adm_CredencialesTitulo"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }

                if (!ejemploGenerado)
                {
                    // 5. Si no hay categorías y no hubo ejemplo, ofrecer categorías genéricas
                    var categoriasExistentes = CategoriaService.ObtenerTodas(resAmbito.IdGenerado, null);
                    if (categoriasExistentes.Count == 0)
                    {
                        var resCat = MessageBox.Show(
                            T("Adm_PreguntaCategoriasDefecto"),
                            T("Adm_CategoriasDefectoTitulo"),
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                        if (resCat == DialogResult.Yes)
                        {
                            // A failure here is also only a warning; the form still goes on to the
                            // login screen.
                            var resCatDefecto = DatosEjemploService.CargarCategoriasDefecto(idTenant, resAmbito.IdGenerado);
                            if (!resCatDefecto.Exitoso)
                                MessageBox.Show(T("Adm_ErrorCategorias") + "\n" + resCatDefecto.Mensaje, T("App_Aviso"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            else
                                MessageBox.Show(T("Adm_ExitoCategorias"), T("Adm_CategoriasDefectoTitulo"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                }

                // The login form is created and shown before this form closes, and this happens
                // only when every required creation step succeeded.
                var futuraLogin = new FormLogin();
                futuraLogin.Show();
                Close();
            }
            catch (Exception ex)
            {
                MostrarError(T("App_Error") + ": " + ex.Message, T("App_Error"));
            }
            finally
            {
                // Runs on every exit, including the early returns after failed results, so the
                // button never stays disabled with the loading text.
                btnCrear.Enabled = true;
                btnCrear.Text = T("Adm_Crear");
            }
        }

        /// <summary>
        /// Disposes the component container only during an explicit dispose, then lets the base
        /// form release its own controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout is suspended while the scaling mode is set, and ResumeLayout(false) does not
        /// force an immediate layout pass, since ConstruirUI sets every position right after.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            AutoScaleMode = AutoScaleMode.Font;
            ResumeLayout(false);
        }
    }
}
