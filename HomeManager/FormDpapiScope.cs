/*
 * Asks which data protection scope should encrypt a password and reports the choice. The
 * constructor loads localized texts through T and starts on the per-account option with the
 * warning hidden. Both radio buttons share one handler that shows the warning only while the
 * all-users option is checked. Accept turns the selection into ScopeElegido and closes with OK.
 * Cancel closes with Cancel and leaves ScopeElegido at its default, CurrentUser.
 */
using System.Windows.Forms;
using System.Security.Cryptography;

namespace HomeManager
{
    /// <summary>Ventana que pregunta si la clave se cifra solo para esta cuenta o para todos los usuarios de la maquina.</summary>
    public partial class FormDpapiScope : FormBase
    {
        /// <summary>
        /// Set only by Accept, so callers should read it only after an OK result.
        /// </summary>
        public DataProtectionScope ScopeElegido { get; private set; }

        public FormDpapiScope()
        {
            InitializeComponent();
            CargarTextos();
            lblAviso.Visible = false;
            rbSoloYo.Checked = true;
        }

        private void CargarTextos()
        {
            Text = T("Con_DpapiTitulo");
            lblTitulo.Text = "🔒 " + T("Con_DpapiTitulo");
            rbSoloYo.Text = T("Con_DpapiSoloYo");
            lblSoloYoDesc.Text = T("Con_DpapiSoloYoDesc");
            rbTodos.Text = T("Con_DpapiTodos");
            lblTodosDesc.Text = T("Con_DpapiTodosDesc");
            lblAviso.Text = "⚠ " + T("Con_DpapiAviso");
            btnAceptar.Text = T("App_Aceptar");
            btnCancelar.Text = T("App_Cancelar");
        }

        private void rbAlcance_CheckedChanged(object? sender, System.EventArgs e)
        {
            // Both radio buttons raise this handler when their state flips. Reading rbTodos
            // directly gives the same result whichever button fired it.
            lblAviso.Visible = rbTodos.Checked;
        }

        private void btnAceptar_Click(object? sender, System.EventArgs e)
        {
            // LocalMachine lets any account on this PC decrypt the data. Every other selection
            // maps to CurrentUser.
            ScopeElegido = rbTodos.Checked ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCancelar_Click(object? sender, System.EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}
