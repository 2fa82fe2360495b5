namespace HomeManager
{
    partial class FormUsuarios
    {
        private System.ComponentModel.IContainer? components = null;
        private Panel pnlCabecera = null!;
        private Label lblTitulo = null!;
        private Button btnNuevo = null!;
        private Panel pnlContenido = null!;
        private Panel pnlIzquierdo = null!;
        private Panel pnlLista = null!;
        private Panel pnlDerecho = null!;
        private Panel pnlSinSeleccion = null!;
        private Label lblSinSeleccion = null!;
        private Panel pnlDetalle = null!;
        private Label lblNombreLabel = null!;
        private TextBox txtNombre = null!;
        private Label lblEmailLabel = null!;
        private TextBox txtEmail = null!;
        private Label lblRolLabel = null!;
        private ComboBox cmbRol = null!;
        private Label lblActivoLabel = null!;
        private CheckBox chkActivo = null!;
        private Label lblFechaNacLabel = null!;
        private CheckBox chkFechaNac = null!;
        private DateTimePicker dtpFechaNac = null!;
        private Label lblSeccionPassword = null!;
        private Button btnTogglePassword = null!;
        private Panel pnlPassword = null!;
        private Label lblPasswordActualLabel = null!;
        private TextBox txtPasswordActual = null!;
        private Label lblPasswordLabel = null!;
        private TextBox txtPassword = null!;
        private Label lblPasswordConfLabel = null!;
        private TextBox txtPasswordConf = null!;
        private Panel pnlBotones = null!;
        private Button btnGuardar = null!;
        private Button btnCancelar = null!;
        private Button btnEliminar = null!;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components is not null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            pnlCabecera = new Panel();
            lblTitulo = new Label();
            btnNuevo = new Button();
            pnlContenido = new Panel();
            pnlIzquierdo = new Panel();
            pnlLista = new Panel();
            pnlDerecho = new Panel();
            pnlSinSeleccion = new Panel();
            lblSinSeleccion = new Label();
            pnlDetalle = new Panel();
            // Etiquetas
            lblNombreLabel = new Label();
            txtNombre = new TextBox();
            lblEmailLabel = new Label();
            txtEmail = new TextBox();
            lblRolLabel = new Label();
            cmbRol = new ComboBox();
            lblActivoLabel = new Label();
            chkActivo = new CheckBox();
            lblFechaNacLabel = new Label();
            chkFechaNac = new CheckBox();
            dtpFechaNac = new DateTimePicker();
            btnTogglePassword = new Button();
            pnlPassword = new Panel();
            lblPasswordActualLabel = new Label();
            txtPasswordActual = new TextBox();
            lblPasswordLabel = new Label();
            txtPassword = new TextBox();
            lblPasswordConfLabel = new Label();
            txtPasswordConf = new TextBox();
            lblSeccionPassword = new Label();
            pnlBotones = new Panel();
            btnGuardar = new Button();
            btnCancelar = new Button();
            btnEliminar = new Button();
            SuspendLayout();

            // ── FormUsuarios ───────────────────────────────────────
            Text = "Usuarios";
            Size = new Size(980, 620);
            MinimumSize = new Size(800, 500);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;

            // ── Cabecera ───────────────────────────────────────────
            pnlCabecera.BackColor = ColorVerdeOscuro;
            pnlCabecera.Dock = DockStyle.Top;
            pnlCabecera.Height = 56;

            lblTitulo.Text = "Usuarios";
            lblTitulo.ForeColor = ColorBlanco;
            lblTitulo.Font = FuenteSubtitulo;
            lblTitulo.AutoSize = true;
            lblTitulo.Location = new Point(16, 16);

            btnNuevo.Text = "+ Nuevo usuario";
            btnNuevo.Size = new Size(140, 32);
            btnNuevo.Location = new Point(180, 12);
            btnNuevo.FlatStyle = FlatStyle.Flat;
            btnNuevo.FlatAppearance.BorderSize = 1;
            btnNuevo.BackColor = ColorVerdePrincipal;
            btnNuevo.ForeColor = ColorBlanco;
            btnNuevo.Font = FuenteBoton;
            btnNuevo.Cursor = Cursors.Hand;
            btnNuevo.UseVisualStyleBackColor = false;
            btnNuevo.Click += btnNuevo_Click;

            pnlCabecera.Controls.AddRange([lblTitulo, btnNuevo]);

            // ── Contenido (split izq/der) ──────────────────────────
            pnlContenido.Dock = DockStyle.Fill;
            pnlContenido.BackColor = ColorGrisClaro;
            pnlContenido.Padding = new Padding(8);

            // Lista izquierda
            pnlIzquierdo.Dock = DockStyle.Left;
            pnlIzquierdo.Width = 360;
            pnlIzquierdo.BackColor = ColorGrisClaro;
            pnlIzquierdo.Padding = new Padding(0, 0, 8, 0);

            pnlLista.Dock = DockStyle.Fill;
            pnlLista.AutoScroll = true;
            pnlLista.BackColor = ColorGrisClaro;
            pnlLista.Padding = new Padding(4);

            pnlIzquierdo.Controls.Add(pnlLista);

            // Panel derecho
            pnlDerecho.Dock = DockStyle.Fill;
            pnlDerecho.BackColor = ColorBlanco;

            // Sin selección
            pnlSinSeleccion.Dock = DockStyle.Fill;
            pnlSinSeleccion.BackColor = ColorBlanco;

            lblSinSeleccion.Text = "← Selecciona un usuario\no crea uno nuevo";
            lblSinSeleccion.Font = FuenteSubtitulo;
            lblSinSeleccion.ForeColor = Color.LightGray;
            lblSinSeleccion.TextAlign = ContentAlignment.MiddleCenter;
            lblSinSeleccion.Dock = DockStyle.Fill;
            pnlSinSeleccion.Controls.Add(lblSinSeleccion);

            // ── Panel detalle ──────────────────────────────────────
            pnlDetalle.Dock = DockStyle.Fill;
            pnlDetalle.BackColor = ColorBlanco;
            pnlDetalle.Visible = false;
            pnlDetalle.AutoScroll = true;
            pnlDetalle.Padding = new Padding(24, 16, 24, 0);

            int x = 24;
            int lblW = 180;
            int inpW = 260;
            int rowH = 46;
            int y = 16;

            static void ConfigLbl(Label l, int fx, int fy, int fw)
            {
                l.Font = FuentePequena;
                l.ForeColor = ColorGrisTexto;
                l.Location = new Point(fx, fy + 4);
                l.Size = new Size(fw - fx - 8, 20);
                l.TextAlign = ContentAlignment.MiddleRight;
            }

            static void ConfigTxt(TextBox t, int fx, int fy, int fw)
            {
                t.Location = new Point(fx, fy);
                t.Size = new Size(fw, 26);
                t.Font = FuenteBase;
            }

            // Nombre
            lblNombreLabel.Text = "Nombre:";
            ConfigLbl(lblNombreLabel, x, y, lblW);
            ConfigTxt(txtNombre, lblW, y, inpW);
            y += rowH;

            // Email
            lblEmailLabel.Text = "Email:";
            ConfigLbl(lblEmailLabel, x, y, lblW);
            ConfigTxt(txtEmail, lblW, y, inpW);
            y += rowH;

            // Rol
            lblRolLabel.Text = "Rol:";
            ConfigLbl(lblRolLabel, x, y, lblW);
            cmbRol.Location = new Point(lblW, y);
            cmbRol.Size = new Size(200, 26);
            cmbRol.Font = FuenteBase;
            cmbRol.DropDownStyle = ComboBoxStyle.DropDownList;
            y += rowH;

            // Activo
            lblActivoLabel.Text = "Activo:";
            ConfigLbl(lblActivoLabel, x, y, lblW);
            chkActivo.Location = new Point(lblW, y + 2);
            chkActivo.Size = new Size(20, 20);
            chkActivo.Font = FuenteBase;
            y += rowH;

            // Fecha nacimiento
            lblFechaNacLabel.Text = "Fecha nacimiento:";
            ConfigLbl(lblFechaNacLabel, x, y, lblW);
            chkFechaNac.Location = new Point(lblW, y + 2);
            chkFechaNac.Size = new Size(20, 20);
            chkFechaNac.Font = FuenteBase;
            dtpFechaNac.Location = new Point(lblW + 28, y);
            dtpFechaNac.Size = new Size(160, 26);
            dtpFechaNac.Font = FuenteBase;
            dtpFechaNac.Format = DateTimePickerFormat.Short;
            dtpFechaNac.Enabled = false;
            y += rowH + 10;

            // Separador
            var lineaSep = new Label
            {
                Text = string.Empty,
                BorderStyle = BorderStyle.Fixed3D,
                Location = new Point(x, y),
                Size = new Size(inpW + lblW - x, 2)
            };
            y += 10;

            // Toggle contraseña
            btnTogglePassword.Text = "▼ Cambiar contraseña";
            btnTogglePassword.Location = new Point(lblW, y);
            btnTogglePassword.Size = new Size(200, 28);
            btnTogglePassword.FlatStyle = FlatStyle.Flat;
            btnTogglePassword.FlatAppearance.BorderSize = 1;
            btnTogglePassword.FlatAppearance.BorderColor = ColorGrisTexto;
            btnTogglePassword.BackColor = ColorBlanco;
            btnTogglePassword.ForeColor = ColorGrisTexto;
            btnTogglePassword.Font = FuentePequena;
            btnTogglePassword.Cursor = Cursors.Hand;
            btnTogglePassword.Visible = false;
            btnTogglePassword.UseVisualStyleBackColor = false;
            btnTogglePassword.Click += btnTogglePassword_Click;
            y += 38;

            // Panel password
            pnlPassword.Location = new Point(x, y);
            pnlPassword.Size = new Size(inpW + lblW - x, 148);
            pnlPassword.BackColor = Color.FromArgb(248, 252, 248);
            pnlPassword.Visible = false;

            // Campos password actual / nueva / confirmar
            int py = 8;
            int pw = 8;  // padding interior
            int pLblW = 160;
            int pInpW = 200;

            lblPasswordActualLabel.Text = "Contraseña actual:";
            lblPasswordActualLabel.Font = FuentePequena;
            lblPasswordActualLabel.ForeColor = ColorGrisTexto;
            lblPasswordActualLabel.Location = new Point(pw, py + 3);
            lblPasswordActualLabel.Size = new Size(pLblW - pw - 4, 20);
            lblPasswordActualLabel.TextAlign = ContentAlignment.MiddleRight;

            txtPasswordActual.Location = new Point(pLblW, py);
            txtPasswordActual.Size = new Size(pInpW, 24);
            txtPasswordActual.Font = FuenteBase;
            txtPasswordActual.PasswordChar = '●';

            py += 36;
            lblPasswordLabel.Text = "Nueva contraseña:";
            lblPasswordLabel.Font = FuentePequena;
            lblPasswordLabel.ForeColor = ColorGrisTexto;
            lblPasswordLabel.Location = new Point(pw, py + 3);
            lblPasswordLabel.Size = new Size(pLblW - pw - 4, 20);
            lblPasswordLabel.TextAlign = ContentAlignment.MiddleRight;

            txtPassword.Location = new Point(pLblW, py);
            txtPassword.Size = new Size(pInpW, 24);
            txtPassword.Font = FuenteBase;
            txtPassword.PasswordChar = '●';

            py += 36;
            lblPasswordConfLabel.Text = "Confirmar:";
            lblPasswordConfLabel.Font = FuentePequena;
            lblPasswordConfLabel.ForeColor = ColorGrisTexto;
            lblPasswordConfLabel.Location = new Point(pw, py + 3);
            lblPasswordConfLabel.Size = new Size(pLblW - pw - 4, 20);
            lblPasswordConfLabel.TextAlign = ContentAlignment.MiddleRight;

            txtPasswordConf.Location = new Point(pLblW, py);
            txtPasswordConf.Size = new Size(pInpW, 24);
            txtPasswordConf.Font = FuenteBase;
            txtPasswordConf.PasswordChar = '●';

            pnlPassword.Controls.AddRange([
                lblPasswordActualLabel, txtPasswordActual,
                lblPasswordLabel, txtPassword,
                lblPasswordConfLabel, txtPasswordConf
            ]);

            // Sección password label
            lblSeccionPassword.Text = "🔒 Contraseña";
            lblSeccionPassword.Font = FuentePequena;
            lblSeccionPassword.ForeColor = ColorGrisTexto;
            lblSeccionPassword.Location = new Point(x, y - 4);
            lblSeccionPassword.AutoSize = true;

            // ── Botones ────────────────────────────────────────────
            pnlBotones.Dock = DockStyle.Bottom;
            pnlBotones.Height = 52;
            pnlBotones.BackColor = ColorBlanco;

            btnGuardar.Text = "Guardar";
            btnGuardar.Size = new Size(110, 34);
            btnGuardar.Location = new Point(24, 8);
            btnGuardar.FlatStyle = FlatStyle.Flat;
            btnGuardar.FlatAppearance.BorderSize = 0;
            btnGuardar.BackColor = ColorVerdePrincipal;
            btnGuardar.ForeColor = ColorBlanco;
            btnGuardar.Font = new Font(FuenteBase.FontFamily, 9.5F, FontStyle.Bold);
            btnGuardar.Cursor = Cursors.Hand;
            btnGuardar.Visible = false;
            btnGuardar.UseVisualStyleBackColor = false;
            btnGuardar.Click += btnGuardar_Click;

            btnCancelar.Text = "Cancelar";
            btnCancelar.Size = new Size(100, 34);
            btnCancelar.Location = new Point(142, 8);
            btnCancelar.FlatStyle = FlatStyle.Flat;
            btnCancelar.FlatAppearance.BorderSize = 1;
            btnCancelar.BackColor = Color.FromArgb(240, 240, 240);
            btnCancelar.ForeColor = ColorGrisTexto;
            btnCancelar.Font = FuenteBase;
            btnCancelar.Cursor = Cursors.Hand;
            btnCancelar.UseVisualStyleBackColor = false;
            btnCancelar.Click += btnCancelar_Click;

            btnEliminar.Text = "Desactivar";
            btnEliminar.Size = new Size(100, 34);
            btnEliminar.Location = new Point(380, 8);
            btnEliminar.FlatStyle = FlatStyle.Flat;
            btnEliminar.FlatAppearance.BorderSize = 0;
            btnEliminar.BackColor = ColorRojoAlerta;
            btnEliminar.ForeColor = ColorBlanco;
            btnEliminar.Font = FuenteBase;
            btnEliminar.Cursor = Cursors.Hand;
            btnEliminar.Visible = false;
            btnEliminar.UseVisualStyleBackColor = false;
            btnEliminar.Click += btnEliminar_Click;

            pnlBotones.Controls.AddRange([btnGuardar, btnCancelar, btnEliminar]);

            // Componer pnlDetalle
            pnlDetalle.Controls.AddRange([
                lblNombreLabel, txtNombre,
                lblEmailLabel, txtEmail,
                lblRolLabel, cmbRol,
                lblActivoLabel, chkActivo,
                lblFechaNacLabel, chkFechaNac, dtpFechaNac,
                lineaSep,
                btnTogglePassword,
                pnlPassword,
                pnlBotones
            ]);

            pnlDerecho.Controls.AddRange([pnlDetalle, pnlSinSeleccion]);
            pnlContenido.Controls.AddRange([pnlDerecho, pnlIzquierdo]);
            Controls.AddRange([pnlContenido, pnlCabecera]);

            chkFechaNac.CheckedChanged += chkFechaNac_CheckedChanged;

            ResumeLayout(false);
        }
    }
}
