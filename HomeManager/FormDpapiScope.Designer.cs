using System.Windows.Forms;
using System.Drawing;

namespace HomeManager
{
    public partial class FormDpapiScope
    {
        private System.ComponentModel.IContainer? components = null;
        private Panel pnlCabecera = null!;
        private Label lblTitulo = null!;
        private RadioButton rbSoloYo = null!;
        private Label lblSoloYoDesc = null!;
        private RadioButton rbTodos = null!;
        private Label lblTodosDesc = null!;
        private Label lblAviso = null!;
        private Button btnCancelar = null!;
        private Button btnAceptar = null!;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) { components.Dispose(); }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            pnlCabecera = new Panel();
            lblTitulo = new Label();
            rbSoloYo = new RadioButton();
            lblSoloYoDesc = new Label();
            rbTodos = new RadioButton();
            lblTodosDesc = new Label();
            lblAviso = new Label();
            btnCancelar = new Button();
            btnAceptar = new Button();
            SuspendLayout();

            // Form
            Text = "¿Cómo proteger la contraseña?";
            Size = new Size(480, 340);
            MinimumSize = new Size(480, 340);
            MaximumSize = new Size(480, 340);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = ColorGrisClaro;

            // Panel cabecera
            pnlCabecera.Dock = DockStyle.Top;
            pnlCabecera.Height = 52;
            pnlCabecera.BackColor = ColorVerdePrincipal;
            pnlCabecera.Padding = new Padding(16, 0, 0, 0);

            // Titulo
            lblTitulo.Dock = DockStyle.Fill;
            lblTitulo.Font = FuenteSubtitulo;
            lblTitulo.ForeColor = ColorBlanco;
            lblTitulo.TextAlign = ContentAlignment.MiddleLeft;
            lblTitulo.Text = "🔒 ¿Cómo proteger la contraseña?";
            pnlCabecera.Controls.Add(lblTitulo);

            // Opción 1
            rbSoloYo.Text = "Solo yo (más seguro)";
            rbSoloYo.Location = new Point(24, 70);
            rbSoloYo.Size = new Size(420, 22);
            rbSoloYo.Font = new Font(FuenteBase, FontStyle.Bold);
            rbSoloYo.ForeColor = ColorVerdeOscuro;
            rbSoloYo.Checked = true;
            rbSoloYo.CheckedChanged += rbAlcance_CheckedChanged;

            lblSoloYoDesc.Text = string.Empty;
            lblSoloYoDesc.Location = new Point(44, 95);
            lblSoloYoDesc.Size = new Size(400, 36);
            lblSoloYoDesc.Font = FuentePequena;
            lblSoloYoDesc.ForeColor = ColorGrisTexto;

            // Opción 2
            rbTodos.Text = "Todos los usuarios de este PC";
            rbTodos.Location = new Point(24, 148);
            rbTodos.Size = new Size(420, 22);
            rbTodos.Font = new Font(FuenteBase, FontStyle.Bold);
            rbTodos.ForeColor = ColorVerdeOscuro;
            rbTodos.CheckedChanged += rbAlcance_CheckedChanged;

            lblTodosDesc.Text = string.Empty;
            lblTodosDesc.Location = new Point(44, 173);
            lblTodosDesc.Size = new Size(400, 36);
            lblTodosDesc.Font = FuentePequena;
            lblTodosDesc.ForeColor = ColorGrisTexto;

            // Aviso
            lblAviso.Text = string.Empty;
            lblAviso.Location = new Point(24, 218);
            lblAviso.Size = new Size(420, 20);
            lblAviso.Font = FuentePequena;
            lblAviso.ForeColor = ColorNaranjaAviso;
            lblAviso.Visible = false;

            // Cancelar
            btnCancelar.Text = "Cancelar";
            btnCancelar.Size = new Size(110, 34);
            btnCancelar.Location = new Point(232, 258);
            btnCancelar.FlatStyle = FlatStyle.Flat;
            btnCancelar.FlatAppearance.BorderColor = ColorVerdePrincipal;
            btnCancelar.BackColor = ColorBlanco;
            btnCancelar.ForeColor = ColorVerdePrincipal;
            btnCancelar.Font = FuenteBoton;
            btnCancelar.Cursor = Cursors.Hand;
            btnCancelar.Click += btnCancelar_Click;

            // Aceptar
            btnAceptar.Text = "Aceptar";
            btnAceptar.Size = new Size(110, 34);
            btnAceptar.Location = new Point(352, 258);
            FormBase.EstiloBotonPrincipal(btnAceptar);
            btnAceptar.Click += btnAceptar_Click;

            AcceptButton = btnAceptar;
            CancelButton = btnCancelar;

            Controls.AddRange(new Control[] {
                pnlCabecera, rbSoloYo, lblSoloYoDesc, rbTodos, lblTodosDesc, lblAviso, btnCancelar, btnAceptar
            });

            ResumeLayout(false);
        }
    }
}
