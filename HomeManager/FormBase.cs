/*
 * Gives derived Windows Forms windows a shared look and Escape-key handling. The constructor,
 * skipped at design time, loads an optional icon, sets the base colour and font, and subscribes to
 * ControlAdded so each control added later is styled together with everything nested inside it. On
 * Escape, OnKeyDown clicks a cancel or close button if one is really visible; otherwise it closes
 * a modal form with Cancel. The static helpers for buttons, panels, labels and message boxes all
 * read the colour and font fields declared at the end, which every form shares.
 */
using System.ComponentModel;
using HomeManager.Helpers;
using Serilog;

namespace HomeManager;

public class FormBase : Form
{
    /// <summary>
    /// Shortcut so derived forms can look up text for a key through IdiomaHelper.T without
    /// qualifying it.
    /// </summary>
    protected static string T(string clave) => IdiomaHelper.T(clave);

    public FormBase()
    {
        // At design time the constructor returns here, so the designer skips the icon, the
        // colours, the key preview and the styling hook.
        if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            return;

        // Any failure while loading the icon is swallowed, so the form keeps its default icon and
        // construction goes on.
        try
        {
            // The icon is looked up in the application's base directory, not the current working
            // directory.
            var iconoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "homemanager.ico");
            if (File.Exists(iconoPath))
                Icon = new Icon(iconoPath);
        }
        catch { }

        BackColor = ColorBlanco;
        Font = FuenteBase;

        // KeyPreview lets the form receive key events before the focused control, so OnKeyDown
        // sees Escape from any field. The base constructor runs before a derived form's
        // constructor body, so controls added there also raise ControlAdded.
        KeyPreview = true;

        // Aplicar estilo a los controles que se añadan al formulario
        ControlAdded += OnControlAdded;
    }

    // Manejador de ESC
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // The base call comes first, so KeyDown subscribers still run for every key, including
        // Escape.
        base.OnKeyDown(e);
        if (e.KeyCode != Keys.Escape) return;

        // The search below looks through all nested controls, and btnCancelar takes precedence
        // over btnCerrar. A match that is not a Button becomes null through the as cast.
        Log.Debug("ESC pulsado en {Form}", GetType().Name);

        // Buscar un botón "cancelar" o, si no existe, uno "cerrar"
        var btnCancelar = Controls.Find("btnCancelar", true).FirstOrDefault() as Button
                       ?? Controls.Find("btnCerrar", true).FirstOrDefault() as Button;

        Log.Debug("btnCancelar encontrado: {Found}, Enabled: {Enabled}", btnCancelar != null, btnCancelar?.Enabled);

        if (btnCancelar != null && btnCancelar.Enabled)
        {
            // Verificar visibilidad real en el formulario
            bool padresVisibles = true;
            // A button's own Visible can be true while an ancestor is hidden, so each parent up to
            // the form is checked, and any hidden one blocks the click.
            var padre = btnCancelar.Parent;
            while (padre != null && padre != this)
            {
                Log.Debug("  Padre: {Padre}, Visible: {Visible}", padre.Name, padre.Visible);
                if (!padre.Visible) { padresVisibles = false; break; }
                padre = padre.Parent;
            }

            Log.Debug("padresVisibles: {PV}, btnVisible: {BV}", padresVisibles, btnCancelar.Visible);

            if (padresVisibles && btnCancelar.Visible)
            {
                // Marking the key handled and suppressed keeps the Escape from also reaching the
                // focused control once the button has acted.
                btnCancelar.PerformClick();
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
        }

        // Reached when no enabled, visible btnCancelar or btnCerrar exists, so a non-modal form
        // ignores Escape.
        Log.Debug("Modal: {Modal}", Modal);

        // Para formularios mostrados con ShowDialog(), cerrar con Cancel
        if (Modal)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }

    private void OnControlAdded(object? sender, ControlEventArgs e)
    {
        // The new control and its whole subtree are styled, because the styling method recurses
        // into children.
        AplicarEstilo(e.Control);
    }

    private void AplicarEstilo(Control? control)
    {
        if (control == null) return;

        // A TextBox or ComboBox gets its shared style, and a Panel gets no style of its own, but
        // the loop after the switch still visits the children of every control. Any other control
        // type, such as Button, is left unchanged itself.
        switch (control)
        {
            case TextBox txt:
                EstiloTextBox(txt);
                break;
            case ComboBox cmb:
                EstiloComboBox(cmb);
                break;
            case Panel:
                break;
            case Label lbl:
                // Labels sitting on any of the three green backgrounds keep their own colour and
                // font, for example a title inside an EstiloPanelCabecera header. A label with no
                // parent gives null, which matches none of the three, so it is styled.
                var parentColor = lbl.Parent?.BackColor;
                if (parentColor != ColorVerdeHeader
                    && parentColor != ColorVerdeOscuro
                    && parentColor != ColorVerdePrincipal)
                {
                    lbl.ForeColor = ColorGrisTexto;
                    lbl.Font = FuenteBase;
                }
                break;
        }

        foreach (Control child in control.Controls)
            AplicarEstilo(child);
    }

    // ==================== ESTILOS REUTILIZABLES ====================

    public static void EstiloBotonPrincipal(Button btn)
    {
        // Each call adds another pair of hover handlers, so styling the same button twice attaches
        // them twice. Each pair sets the same colours.
        btn.BackColor = ColorVerdePrincipal;
        btn.ForeColor = ColorBlanco;
        btn.Font = FuenteBoton;
        btn.FlatStyle = FlatStyle.Flat;
        btn.FlatAppearance.BorderSize = 0;
        btn.Cursor = Cursors.Hand;
        btn.Height = 38;
        btn.MouseEnter += (s, e) => btn.BackColor = ColorVerdeOscuro;
        btn.MouseLeave += (s, e) => btn.BackColor = ColorVerdePrincipal;
    }

    public static void EstiloBotonSecundario(Button btn)
    {
        btn.BackColor = ColorGrisClaro;
        btn.ForeColor = ColorGrisTexto;
        btn.Font = FuenteBoton;
        btn.FlatStyle = FlatStyle.Flat;
        // Unlike the primary and danger buttons, the secondary button gets a one-pixel border and
        // no hover handlers.
        btn.FlatAppearance.BorderColor = Color.LightGray;
        btn.FlatAppearance.BorderSize = 1;
        btn.Cursor = Cursors.Hand;
        btn.Height = 38;
    }

    public static void EstiloBotonPeligro(Button btn)
    {
        btn.BackColor = ColorRojoAlerta;
        btn.ForeColor = ColorBlanco;
        btn.Font = FuenteBoton;
        btn.FlatStyle = FlatStyle.Flat;
        btn.FlatAppearance.BorderSize = 0;
        btn.Cursor = Cursors.Hand;
        btn.Height = 38;
        // On hover the button switches to a fixed ARGB value rather than one of the shared colour
        // fields.
        btn.MouseEnter += (s, e) => btn.BackColor = Color.FromArgb(183, 28, 28);
        btn.MouseLeave += (s, e) => btn.BackColor = ColorRojoAlerta;
    }

    public static void EstiloTextBox(TextBox txt)
    {
        txt.BorderStyle = BorderStyle.FixedSingle;
        txt.BackColor = ColorBlanco;
        txt.ForeColor = ColorGrisTexto;
        txt.Font = FuenteBase;
        txt.Height = 28;
    }

    public static void EstiloComboBox(ComboBox cmb)
    {
        cmb.BackColor = ColorBlanco;
        cmb.ForeColor = ColorGrisTexto;
        cmb.Font = FuenteBase;
        cmb.FlatStyle = FlatStyle.Flat;
    }

    /// <summary>
    /// Estilo de panel de cabecera verde.
    /// </summary>
    public static void EstiloPanelCabecera(Panel pnl)
    {
        // Docking to the top makes the panel span the full width of its parent, at a fixed height
        // of 70.
        pnl.BackColor = ColorVerdeHeader;
        pnl.Dock = DockStyle.Top;
        pnl.Height = 70;
    }

    /// <summary>
    /// Estilo de label de título.
    /// </summary>
    public static void EstiloLabelTitulo(Label lbl)
    {
        lbl.ForeColor = ColorBlanco;
        lbl.Font = FuenteTitulo;
        lbl.AutoSize = true;
        // AutoSize sizes the label to its text, and the position is fixed at (20, 20) within its
        // parent.
        lbl.Location = new Point(20, 20);
    }

    /// <summary>
    /// Estilo de label de sección.
    /// </summary>
    public static void EstiloLabelSeccion(Label lbl)
    {
        lbl.ForeColor = ColorVerdeHeader;
        lbl.Font = FuenteSubtitulo;
        lbl.AutoSize = true;
    }

    /// <summary>
    /// Muestra un MessageBox de error.
    /// </summary>
    public static void MostrarError(string mensaje, string titulo = "Error")
    {
        // No owner window is passed, and the call blocks until the user presses OK.
        MessageBox.Show(mensaje, titulo, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// Muestra un MessageBox de éxito.
    /// </summary>
    public static void MostrarExito(string mensaje, string titulo = "Operación completada")
    {
        MessageBox.Show(mensaje, titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Muestra un MessageBox de aviso (advertencia amarilla).
    /// </summary>
    public static void MostrarAviso(string mensaje, string titulo = "Aviso")
    {
        MessageBox.Show(mensaje, titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Muestra un MessageBox de pregunta Sí/No y retorna true si eligió Sí.
    /// </summary>
    public static bool PedirConfirmacion(string mensaje, string titulo = "¿Estás seguro?")
    {
        // Only a Yes answer returns true; any other result counts as a refusal.
        return MessageBox.Show(mensaje, titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question)
            == DialogResult.Yes;
    }

    // ==================== COLORES Y FUENTES ====================

    public static readonly Color ColorVerdePrincipal = ColorTranslator.FromHtml("#2E9E6B");
    public static readonly Color ColorVerdeOscuro = ColorTranslator.FromHtml("#1A7A4F");
    public static readonly Color ColorVerdeClaro = ColorTranslator.FromHtml("#E8F5EE");
    public static readonly Color ColorVerdeHeader = ColorTranslator.FromHtml("#1A5C3A");
    public static readonly Color ColorGrisClaro = ColorTranslator.FromHtml("#F5F5F5");
    public static readonly Color ColorGrisTexto = ColorTranslator.FromHtml("#333333");
    public static readonly Color ColorRojoAlerta = ColorTranslator.FromHtml("#E53935");
    public static readonly Color ColorNaranjaAviso = ColorTranslator.FromHtml("#FB8C00");
    /// <summary>
    /// Static readonly fields are initialised before any static member or constructor uses them, so
    /// the constructor and helpers can read these.
    /// </summary>
    public static readonly Color ColorBlanco = Color.White;

    /// <summary>
    /// Each font is created once for the process and assigned to every control that the helpers or
    /// the automatic styling touch.
    /// </summary>
    public static readonly Font FuenteBase = new Font("Arial", 10f, FontStyle.Regular);
    public static readonly Font FuenteTitulo = new Font("Arial", 14f, FontStyle.Bold);
    public static readonly Font FuenteSubtitulo = new Font("Arial", 11f, FontStyle.Bold);
    public static readonly Font FuenteBoton = new Font("Arial", 9f, FontStyle.Bold);
    public static readonly Font FuentePequena = new Font("Arial", 8f, FontStyle.Regular);
}
