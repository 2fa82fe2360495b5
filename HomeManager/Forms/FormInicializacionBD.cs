/*
 * Runs a three-step modal dialog that hands a data reinitialisation to InicializacionBDService.
 * Step 1 shows warnings and asks for a typed confirmation word, step 2 collects what to do with
 * the admin account and the categories, and step 3 reports the result. All three panels are built
 * once in the constructor and stacked at the same origin, and MostrarPaso switches between them by
 * visibility only. CargarEstadoActual reads the current admin and the category count to preset and
 * lock radio choices before step 2 is reached. btnEjecutar_Click turns the radios and text boxes
 * into the option fields and new-admin credentials, then passes them all to Reinicializar in one
 * synchronous call.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager.Forms
{
    public class FormInicializacionBD : FormBase
    {
        /// <summary>
        /// Supplies IdTenant for the admin lookup and for Reinicializar, and Rol for the permission
        /// check on step 1.
        /// </summary>
        private readonly Usuario _usuario;
        /// <summary>
        /// Only its IdAmbito is used, both to count categories and as the scope passed to
        /// Reinicializar.
        /// </summary>
        private readonly Ambito  _ambito;

        /// <summary>
        /// Both option fields are reassigned from the radio buttons at the start of
        /// btnEjecutar_Click, so the radios, not these initialisers, decide what is sent to
        /// Reinicializar.
        /// </summary>
        private InicializacionBDService.OpcionAdmin     _opAdmin = InicializacionBDService.OpcionAdmin.Mantener;
        private InicializacionBDService.OpcionCategorias _opCat  = InicializacionBDService.OpcionCategorias.Respetar;

        /// <summary>
        /// Created in InitializeComponent and released in Dispose; nothing in this class adds
        /// components to it.
        /// </summary>
        private System.ComponentModel.IContainer components;

        // Credenciales del nuevo admin (se guardan antes de borrar)
        private string _nuevoNombre   = string.Empty;
        private string _nuevoEmail    = string.Empty;
        /// <summary>
        /// Kept exactly as typed, not trimmed like the name and email, and left empty when the
        /// admin is kept.
        /// </summary>
        private string _nuevoPassword = string.Empty;

        /// <summary>
        /// Kept as a field so that after a successful run the plain close handler can be detached
        /// by reference; an anonymous lambda could not be removed with -=.
        /// </summary>
        private EventHandler? _cerrarHandler;

        /// <summary>
        /// The three step panels share the origin (0,0) and the size 560x580, so together they fill
        /// the client area, and only MostrarPaso decides which one is seen.
        /// </summary>
        private Panel pnlPaso1    = new Panel();
        private Panel pnlPaso2    = new Panel();
        private Panel pnlPaso3    = new Panel();

        private Label    lblAviso1    = new Label();
        private Label    lblAviso2    = new Label();
        private Label    lblAviso3    = new Label();
        private Label    lblConfirmLabel = new Label();
        private TextBox  txtConfirmar    = new TextBox();
        private Button   btnSiguiente1   = new Button();
        private Button   btnCancelar1    = new Button();

        private Label    lblSecAdmin  = new Label();
        private Panel    pnlInfoAdmin = new Panel();
        private Label    lblIconoAdmin  = new Label();
        private Label    lblNombreAdmin = new Label();
        private Label    lblEmailAdmin  = new Label();
        /// <summary>
        /// These two radios share pnlAdminRadios and the category radios share pnlCatRadios;
        /// WinForms groups radio buttons by parent container, so the separate panels keep the admin
        /// choice and the category choice independent.
        /// </summary>
        private RadioButton rbManAdmin    = new RadioButton();
        private RadioButton rbRecAdmin    = new RadioButton();
        private Panel    pnlNuevoAdmin    = new Panel();
        private Label    lblNNombre   = new Label();
        private TextBox  txtNNombre   = new TextBox();
        private Label    lblNEmail    = new Label();
        private TextBox  txtNEmail    = new TextBox();
        private Label    lblNPass     = new Label();
        private TextBox  txtNPass     = new TextBox();
        private Label    lblNPassConf = new Label();
        private TextBox  txtNPassConf = new TextBox();

        private Label    lblSep        = new Label();
        private Label    lblSecCat     = new Label();
        private Label    lblContadorCat = new Label();
        private RadioButton rbCatRespetar = new RadioButton();
        private RadioButton rbCatEstandar = new RadioButton();
        private RadioButton rbCatReemplazar = new RadioButton();
        private Label    lblAvisoCat   = new Label();
        private Button   btnEjecutar   = new Button();
        private Button   btnCancelar2  = new Button();

        private Label    lblResultadoIcon  = new Label();
        private Label    lblResultadoTexto = new Label();
        private Button   btnCerrar3        = new Button();

        /// <summary>
        /// Order matters: InitializeComponent sets base form properties that ConstruirUI then
        /// overrides. CargarEstadoActual must run after ConstruirPaso2 has wired the CheckedChanged
        /// handlers, so that forcing Recrear also reveals the new-admin fields. MostrarPaso(1) then
        /// hides steps 2 and 3, which are visible by default.
        /// </summary>
        public FormInicializacionBD(Usuario usuario, Ambito ambito)
        {
            _usuario = usuario;
            _ambito  = ambito;
            InitializeComponent();
            ConstruirUI();
            CargarEstadoActual();
            MostrarPaso(1);
        }

        private void ConstruirUI()
        {
            Text          = T("Ini_Titulo");
            // Size is the outer window size, so the 620 height leaves room for the title bar and
            // borders around the 580-high client area that the panels fill.
            Size          = new Size(560, 620);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            ConstruirPaso1();
            ConstruirPaso2();
            ConstruirPaso3();

            // The panels overlap exactly, so what is shown depends on MostrarPaso toggling
            // Visible, not on z-order.
            Controls.AddRange(new Control[] { pnlPaso1, pnlPaso2, pnlPaso3 });
        }

        // ── PASO 1: AVISO + CONFIRMAR ─────────────────────────────────────

        private void ConstruirPaso1()
        {
            pnlPaso1.Location  = new Point(0, 0);
            pnlPaso1.Size      = new Size(560, 580);
            pnlPaso1.BackColor = ColorBlanco;

            // Kept as a local because it is never changed after construction.
            Label lblIcono1 = new Label { Text = "⚠️", Font = new Font("Arial", 36f), AutoSize = true, Location = new Point(220, 20) };

            lblAviso1.Text      = T("Ini_AvisoTitulo");
            lblAviso1.Font      = FuenteTitulo;
            lblAviso1.ForeColor = ColorRojoAlerta;
            lblAviso1.AutoSize  = false;
            lblAviso1.Size      = new Size(520, 32);
            lblAviso1.Location  = new Point(20, 90);
            lblAviso1.TextAlign = ContentAlignment.MiddleCenter;

            lblAviso2.Text      = T("Ini_AvisoDetalle");
            lblAviso2.Font      = FuenteBase;
            lblAviso2.ForeColor = ColorGrisTexto;
            lblAviso2.AutoSize  = false;
            lblAviso2.Size      = new Size(520, 80);
            lblAviso2.Location  = new Point(20, 134);
            lblAviso2.TextAlign = ContentAlignment.TopLeft;

            // Five translated lines joined with newlines; with AutoSize off, the fixed 520x110 box
            // clips longer translations instead of growing.
            lblAviso3.Text      = "  • " + T("Ini_BorraTodo1") + "\n" +
                                  "  • " + T("Ini_BorraTodo2") + "\n" +
                                  "  • " + T("Ini_BorraTodo3") + "\n" +
                                  "  • " + T("Ini_BorraTodo4") + "\n" +
                                  "  • " + T("Ini_BorraTodo5");
            lblAviso3.Font      = FuenteBase;
            lblAviso3.ForeColor = ColorRojoAlerta;
            lblAviso3.AutoSize  = false;
            lblAviso3.Size      = new Size(520, 110);
            lblAviso3.Location  = new Point(20, 220);

            lblConfirmLabel.Text      = T("Ini_EscribeConfirmar");
            lblConfirmLabel.Font      = FuenteSubtitulo;
            lblConfirmLabel.ForeColor = ColorVerdeHeader;
            lblConfirmLabel.AutoSize  = true;
            lblConfirmLabel.Location  = new Point(20, 350);

            txtConfirmar.Location    = new Point(20, 380);
            txtConfirmar.Size        = new Size(200, 32);
            txtConfirmar.Font        = FuenteSubtitulo;
            // The placeholder shows the same translated text that btnSiguiente1_Click compares
            // against, so the user sees the word to type.
            txtConfirmar.PlaceholderText = T("Rst_TextoConfirmar");
            // Input is uppercased as it is entered, and the check in btnSiguiente1_Click also
            // uppercases both sides, so letter case never causes a mismatch.
            txtConfirmar.CharacterCasing = CharacterCasing.Upper;

            btnSiguiente1.Text      = T("App_Siguiente") + " →";
            btnSiguiente1.Size      = new Size(150, 38);
            btnSiguiente1.Location  = new Point(280, 375);
            EstiloBotonPrincipal(btnSiguiente1);
            // Set after EstiloBotonPrincipal so the red wins over any colour that helper sets.
            btnSiguiente1.BackColor = ColorRojoAlerta;
            btnSiguiente1.UseVisualStyleBackColor = false;

            btnCancelar1.Text     = T("App_Cancelar");
            btnCancelar1.Size     = new Size(110, 38);
            btnCancelar1.Location = new Point(440, 375);
            EstiloBotonSecundario(btnCancelar1);
            btnCancelar1.UseVisualStyleBackColor = false;

            pnlPaso1.Controls.AddRange(new Control[]
            {
                lblIcono1, lblAviso1, lblAviso2, lblAviso3,
                lblConfirmLabel, txtConfirmar, btnSiguiente1, btnCancelar1
            });

            // Next only validates and switches to step 2; nothing is changed until the execute
            // button on step 2 is pressed.
            btnSiguiente1.Click += new EventHandler(btnSiguiente1_Click);
            btnCancelar1.Click  += (s, e) => Close();
        }

        // ── PASO 2: OPCIONES ──────────────────────────────────────────────

        private void ConstruirPaso2()
        {
            pnlPaso2.Location  = new Point(0, 0);
            pnlPaso2.Size      = new Size(560, 580);
            pnlPaso2.BackColor = ColorBlanco;

            // Running vertical cursor, traced: 16 for the admin heading, 50 for the info box, 110
            // for the radio panel, 310 for the separator, 326 for the category heading, 356 for
            // the counter, 382 for the category radios and 500 for the buttons, which end at 538
            // inside the 580-high panel.
            int y = 16;

            // ADMIN
            lblSecAdmin.Text      = "👤 " + T("Ini_SecAdmin");
            lblSecAdmin.Font      = FuenteSubtitulo;
            lblSecAdmin.ForeColor = ColorVerdeHeader;
            lblSecAdmin.AutoSize  = true;
            lblSecAdmin.Location  = new Point(20, y);
            y += 34;

            pnlInfoAdmin.Location  = new Point(20, y);
            pnlInfoAdmin.Size      = new Size(510, 52);
            pnlInfoAdmin.BackColor = ColorVerdeClaro;

            lblIconoAdmin.Text     = "🛡️";
            lblIconoAdmin.Font     = new Font("Arial", 18f);
            lblIconoAdmin.AutoSize = true;
            lblIconoAdmin.Location = new Point(8, 10);

            lblNombreAdmin.Font      = FuenteBase;
            lblNombreAdmin.ForeColor = ColorVerdeHeader;
            lblNombreAdmin.AutoSize  = true;
            lblNombreAdmin.Location  = new Point(44, 8);

            lblEmailAdmin.Font      = FuentePequena;
            lblEmailAdmin.ForeColor = ColorGrisTexto;
            lblEmailAdmin.AutoSize  = true;
            lblEmailAdmin.Location  = new Point(44, 30);

            pnlInfoAdmin.Controls.AddRange(new Control[] { lblIconoAdmin, lblNombreAdmin, lblEmailAdmin });
            // Steps past the 52-high info box plus an 8-pixel gap: 50 + 60 = 110.
            y += 60;

            // RadioButtons admin
            Panel pnlAdminRadios = new Panel
            {
                Location  = new Point(0, y),
                Size      = new Size(540, 200),
                BackColor = ColorBlanco
            };

            rbManAdmin.Text    = T("Ini_AdminMantener");
            rbManAdmin.Font    = FuenteBase;
            rbManAdmin.AutoSize = true;
            rbManAdmin.Location = new Point(20, 4);
            // Mantener is the default, but CargarEstadoActual disables it and checks Recrear when
            // the tenant has no admin.
            rbManAdmin.Checked  = true;

            rbRecAdmin.Text    = T("Ini_AdminRecrear");
            rbRecAdmin.Font    = FuenteBase;
            rbRecAdmin.AutoSize = true;
            rbRecAdmin.Location = new Point(20, 30);

            // Panel nuevo admin (visible con Recrear)
            pnlNuevoAdmin.Location  = new Point(20, 58);
            // Fits inside the 200-high radio panel: 58 + 134 = 192, with the two field rows at y 8
            // and 60 inside it.
            pnlNuevoAdmin.Size      = new Size(510, 134);
            pnlNuevoAdmin.BackColor = ColorGrisClaro;
            pnlNuevoAdmin.Visible   = false;

            // Two-column grid, with the left column at x 10 and the right at x 255; each label
            // sits 18 pixels above its text box, and the second row starts 52 pixels lower.
            int cy = 8; int cx = 10;
            lblNNombre.Text    = T("Adm_Nombre") + ":";
            lblNNombre.AutoSize = true;
            lblNNombre.Location = new Point(cx, cy);
            lblNNombre.Font     = FuentePequena;
            txtNNombre.Location = new Point(cx, cy + 18);
            txtNNombre.Size     = new Size(230, 26);
            txtNNombre.Font     = FuentePequena;

            lblNEmail.Text    = T("Adm_Email") + ":";
            lblNEmail.AutoSize = true;
            lblNEmail.Location = new Point(255, cy);
            lblNEmail.Font     = FuentePequena;
            txtNEmail.Location = new Point(255, cy + 18);
            txtNEmail.Size     = new Size(240, 26);
            txtNEmail.Font     = FuentePequena;

            cy += 52;
            lblNPass.Text    = T("Adm_Password") + ":";
            lblNPass.AutoSize = true;
            lblNPass.Location = new Point(cx, cy);
            lblNPass.Font     = FuentePequena;
            txtNPass.Location = new Point(cx, cy + 18);
            txtNPass.Size     = new Size(230, 26);
            txtNPass.Font     = FuentePequena;
            txtNPass.UseSystemPasswordChar = true;

            lblNPassConf.Text    = T("Adm_PasswordConfirm") + ":";
            lblNPassConf.AutoSize = true;
            lblNPassConf.Location = new Point(255, cy);
            lblNPassConf.Font     = FuentePequena;
            txtNPassConf.Location = new Point(255, cy + 18);
            txtNPassConf.Size     = new Size(240, 26);
            txtNPassConf.Font     = FuentePequena;
            txtNPassConf.UseSystemPasswordChar = true;

            pnlNuevoAdmin.Controls.AddRange(new Control[]
            {
                lblNNombre, txtNNombre, lblNEmail, txtNEmail,
                lblNPass, txtNPass, lblNPassConf, txtNPassConf
            });

            pnlAdminRadios.Controls.AddRange(new Control[]
            {
                rbManAdmin, rbRecAdmin, pnlNuevoAdmin
            });
            // Reserves the full 200-pixel height of the radio panel even while the new-admin
            // fields are hidden, so nothing below moves when Recrear is toggled.
            y += 200;

            // SEPARADOR
            lblSep.BorderStyle = BorderStyle.Fixed3D;
            lblSep.AutoSize    = false;
            lblSep.Size        = new Size(520, 2);
            lblSep.Location    = new Point(20, y);
            y += 16;

            // CATEGORIAS
            lblSecCat.Text      = "📂 " + T("Ini_SecCategorias");
            lblSecCat.Font      = FuenteSubtitulo;
            lblSecCat.ForeColor = ColorVerdeHeader;
            lblSecCat.AutoSize  = true;
            lblSecCat.Location  = new Point(20, y);
            y += 30;

            lblContadorCat.Font      = FuentePequena;
            lblContadorCat.ForeColor = ColorGrisTexto;
            lblContadorCat.AutoSize  = true;
            lblContadorCat.Location  = new Point(20, y);
            y += 26;

            Panel pnlCatRadios = new Panel
            {
                Location  = new Point(0, y),
                Size      = new Size(540, 110),
                BackColor = ColorBlanco
            };

            rbCatRespetar.Text     = T("Ini_CatRespetar");
            rbCatRespetar.Font     = FuenteBase;
            rbCatRespetar.AutoSize = true;
            rbCatRespetar.Location = new Point(20, 4);
            // Respetar is the default; when there are no categories, CargarEstadoActual disables
            // it and checks Estandar instead.
            rbCatRespetar.Checked  = true;

            rbCatEstandar.Text     = T("Ini_CatEstandar");
            rbCatEstandar.Font     = FuenteBase;
            rbCatEstandar.AutoSize = true;
            rbCatEstandar.Location = new Point(20, 30);

            rbCatReemplazar.Text     = T("Ini_CatReemplazar");
            rbCatReemplazar.Font     = FuenteBase;
            rbCatReemplazar.AutoSize = true;
            rbCatReemplazar.Location = new Point(20, 56);

            lblAvisoCat.Text      = "⚠️ " + T("Ini_AvisoCatReemplazar");
            lblAvisoCat.Font      = FuentePequena;
            lblAvisoCat.ForeColor = ColorNaranjaAviso;
            lblAvisoCat.AutoSize  = false;
            lblAvisoCat.Size      = new Size(500, 20);
            lblAvisoCat.Location  = new Point(20, 82);
            // Stays hidden until Reemplazar is checked, through the CheckedChanged handler wired
            // below.
            lblAvisoCat.Visible   = false;

            pnlCatRadios.Controls.AddRange(new Control[]
            {
                rbCatRespetar, rbCatEstandar, rbCatReemplazar, lblAvisoCat
            });
            y += 118;

            // BOTONES
            btnEjecutar.Text     = "⚡ " + T("Ini_Ejecutar");
            btnEjecutar.Size     = new Size(160, 38);
            btnEjecutar.Location = new Point(200, y);
            EstiloBotonPrincipal(btnEjecutar);
            btnEjecutar.BackColor = ColorRojoAlerta;
            btnEjecutar.UseVisualStyleBackColor = false;

            btnCancelar2.Text     = T("App_Cancelar");
            btnCancelar2.Size     = new Size(110, 38);
            btnCancelar2.Location = new Point(372, y);
            EstiloBotonSecundario(btnCancelar2);
            btnCancelar2.UseVisualStyleBackColor = false;

            pnlPaso2.Controls.AddRange(new Control[]
            {
                lblSecAdmin, pnlInfoAdmin, pnlAdminRadios,
                lblSep,
                lblSecCat, lblContadorCat, pnlCatRadios,
                btnEjecutar, btnCancelar2
            });

            // Mostrar/ocultar panel nuevo admin
            rbRecAdmin.CheckedChanged += (s, e) =>
                pnlNuevoAdmin.Visible = rbRecAdmin.Checked;

            // CheckedChanged fires on both check and uncheck, so choosing another category radio
            // hides the warning again.
            rbCatReemplazar.CheckedChanged += (s, e) =>
                lblAvisoCat.Visible = rbCatReemplazar.Checked;

            // Only this handler reaches the service; Cancel closes the dialog without any change.
            btnEjecutar.Click += new EventHandler(btnEjecutar_Click);
            btnCancelar2.Click += (s, e) => Close();
        }

        // ── PASO 3: RESULTADO ─────────────────────────────────────────────

        private void ConstruirPaso3()
        {
            pnlPaso3.Location  = new Point(0, 0);
            pnlPaso3.Size      = new Size(560, 580);
            pnlPaso3.BackColor = ColorBlanco;

            lblResultadoIcon.Font     = new Font("Arial", 48f);
            lblResultadoIcon.AutoSize = true;
            lblResultadoIcon.Location = new Point(230, 80);

            lblResultadoTexto.Font      = FuenteSubtitulo;
            lblResultadoTexto.ForeColor = ColorGrisTexto;
            lblResultadoTexto.AutoSize  = false;
            lblResultadoTexto.Size      = new Size(520, 120);
            lblResultadoTexto.Location  = new Point(20, 180);
            lblResultadoTexto.TextAlign = ContentAlignment.MiddleCenter;

            btnCerrar3.Text     = T("App_Cerrar");
            btnCerrar3.Size     = new Size(130, 38);
            btnCerrar3.Location = new Point(210, 340);
            EstiloBotonPrincipal(btnCerrar3);
            btnCerrar3.UseVisualStyleBackColor = false;

            pnlPaso3.Controls.AddRange(new Control[]
            {
                lblResultadoIcon, lblResultadoTexto, btnCerrar3
            });

            // Stored in _cerrarHandler so that a successful run can swap it for the restart
            // handler.
            _cerrarHandler = (s, e) => Close();
            btnCerrar3.Click += _cerrarHandler;
        }

        // ── LÓGICA ────────────────────────────────────────────────────────

        private void CargarEstadoActual()
        {
            // The admin is looked up per tenant while categories are counted per ambito, which
            // matches the two identifiers later passed to Reinicializar.
            Usuario? admin = InicializacionBDService.ObtenerAdmin(_usuario.IdTenant);
            if (admin != null)
            {
                lblNombreAdmin.Text = admin.Nombre;
                lblEmailAdmin.Text  = admin.Email;
                lblIconoAdmin.Text  = "🛡️";
            }
            else
            {
                lblNombreAdmin.Text = T("Ini_SinAdmin");
                lblEmailAdmin.Text  = string.Empty;
                lblIconoAdmin.Text  = "⚠️";
                // With no admin there is nothing to keep, so Mantener is locked out. Checking
                // Recrear fires its CheckedChanged handler, which shows the new-admin fields, and
                // btnEjecutar_Click then requires them.
                rbManAdmin.Enabled  = false;
                rbRecAdmin.Checked  = true;
            }

            int catCount = InicializacionBDService.ContarCategorias(_ambito.IdAmbito);
            // Example: a count of 12 is formatted into the first placeholder of Ini_ContadorCat,
            // while a count of 0 shows Ini_SinCategorias instead.
            lblContadorCat.Text = catCount > 0
                ? string.Format(T("Ini_ContadorCat"), catCount)
                : T("Ini_SinCategorias");

            // With zero categories Respetar has nothing to keep, so it is disabled and Estandar is
            // preselected.
            if (catCount == 0)
            {
                rbCatRespetar.Enabled = false;
                rbCatEstandar.Checked = true;
            }
        }

        /// <summary>
        /// Exactly one panel is visible for 1, 2 or 3, and any other value hides all three.
        /// </summary>
        private void MostrarPaso(int paso)
        {
            pnlPaso1.Visible = (paso == 1);
            pnlPaso2.Visible = (paso == 2);
            pnlPaso3.Visible = (paso == 3);
        }

        private void btnSiguiente1_Click(object sender, EventArgs e)
        {
            // The typed text is trimmed and uppercased and the expected translation is uppercased,
            // so surrounding spaces in the box and letter case never cause a mismatch.
            if (txtConfirmar.Text.Trim().ToUpper() != T("Rst_TextoConfirmar").ToUpper())
            {
                MostrarAviso(T("Rst_ErrorConfirmacion"), T("App_Aviso"));
                txtConfirmar.Focus();
                return;
            }

            // Checked only after the confirmation word is correct, and only a user whose Rol
            // equals 1 reaches step 2.
            if (_usuario.Rol != 1)
            {
                MostrarError(T("Ini_SoloAdmin"), T("App_Error"));
                return;
            }

            MostrarPaso(2);
        }

        private void btnEjecutar_Click(object sender, EventArgs e)
        {
            // Recrear is chosen whenever Mantener is not checked, including when
            // CargarEstadoActual disabled Mantener.
            _opAdmin = rbManAdmin.Checked
                ? InicializacionBDService.OpcionAdmin.Mantener
                : InicializacionBDService.OpcionAdmin.Recrear;

            // Three-way mapping of the category radios: Respetar keeps the existing categories,
            // Estandar loads the standard set, and any other state falls through to replacing the
            // existing ones with the standard set. Because Respetar may be disabled when there are
            // no categories, the fallback order matters.
            _opCat = rbCatRespetar.Checked
                ? InicializacionBDService.OpcionCategorias.Respetar
                : (rbCatEstandar.Checked
                    ? InicializacionBDService.OpcionCategorias.CargarEstandar
                    : InicializacionBDService.OpcionCategorias.ReemplazarConEstandar);

            // Validation applies only to Recrear; with Mantener the credential fields are passed
            // as they stand, normally their empty initial values.
            if (_opAdmin == InicializacionBDService.OpcionAdmin.Recrear)
            {
                // The confirmation box is left out here; the exact match below covers it, since
                // this check already ensures a non-blank password.
                if (string.IsNullOrWhiteSpace(txtNNombre.Text) ||
                    string.IsNullOrWhiteSpace(txtNEmail.Text)  ||
                    string.IsNullOrWhiteSpace(txtNPass.Text))
                {
                    MostrarAviso(T("Err_CampoObligatorio"), T("App_Aviso"));
                    return;
                }
                // Compared exactly and without trimming, so a trailing space in only one box
                // counts as a mismatch.
                if (txtNPass.Text != txtNPassConf.Text)
                {
                    MostrarAviso(T("Err_PasswordNoCoincide"), T("App_Aviso"));
                    txtNPassConf.Focus();
                    return;
                }
                // Name and email are trimmed, but the password is stored verbatim so any spaces
                // stay part of it.
                _nuevoNombre   = txtNNombre.Text.Trim();
                _nuevoEmail    = txtNEmail.Text.Trim();
                _nuevoPassword = txtNPass.Text;
            }

            // Disabled and relabelled while Reinicializar runs on the UI thread; the finally block
            // restores both.
            btnEjecutar.Enabled = false;
            btnEjecutar.Text = "⏳ " + T("Ini_Ejecutando");

            try
            {
                // Every option and all three credentials go in this single call, and the dialog
                // does no data work of its own.
                ResultadoOperacion res = InicializacionBDService.Reinicializar(
                    _usuario.IdTenant, _ambito.IdAmbito,
                    _opAdmin, _opCat,
                    _nuevoNombre, _nuevoEmail, _nuevoPassword);

                // Switches to step 3 before the outcome is written, on both success and failure,
                // so the execute button on step 2 is hidden after any call that returns.
                MostrarPaso(3);
                if (res.Exitoso)
                {
                    lblResultadoIcon.Text  = "✅";
                    lblResultadoTexto.Text = T("Ini_ExitoReiniciado");
                    lblResultadoTexto.ForeColor = ColorVerdePrincipal;
                    // Cambiar botón a "Cerrar sesion" y forzar reinicio de la app al cerrar
                    btnCerrar3.Text = T("Ini_CerrarSesion");
                    // With the plain close handler removed, after success the button runs only the
                    // restart handler.
                    btnCerrar3.Click -= _cerrarHandler;
                    // This handler is added once per successful run; the execute button sits on
                    // step 2, which is hidden by now, so a second run from this dialog is not
                    // reachable through the UI.
                    // Restart abre el nuevo proceso; bajo Mono su Exit no acaba el bucle de mensajes
                    // de Program.Main, así que este proceso termina aquí.
                    btnCerrar3.Click += (s, ev) => { Application.Restart(); Environment.Exit(0); };
                }
                else
                {
                    // On failure the plain close handler stays attached, and the service's message
                    // is shown as returned.
                    lblResultadoIcon.Text  = "❌";
                    lblResultadoTexto.Text = res.Mensaje;
                    lblResultadoTexto.ForeColor = ColorRojoAlerta;
                }
            }
            finally
            {
                // Runs even if Reinicializar throws; the exception is not caught here, so the
                // dialog stays on step 2 with the button usable again.
                btnEjecutar.Enabled = true;
                btnEjecutar.Text = "⚡ " + T("Ini_Ejecutar");
            }
        }

        /// <summary>
        /// Releases the components container when disposing, then lets the base form dispose its
        /// child controls, including the three step panels.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs first from the constructor, and ConstruirUI later replaces Size and Text, so this
        /// title and size are superseded while the auto-scale settings remain.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            SuspendLayout();
            AutoScaleDimensions = new SizeF(7f, 15f);
            AutoScaleMode       = AutoScaleMode.Font;
            ClientSize          = new Size(560, 580);
            FormBorderStyle     = FormBorderStyle.FixedDialog;
            MaximizeBox         = false;
            MinimizeBox         = false;
            Name                = "FormInicializacionBD";
            StartPosition       = FormStartPosition.CenterParent;
            Text                = "Inicializar datos";
            ResumeLayout(false);
        }
    }
}
