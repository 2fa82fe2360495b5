/*
 * Builds a two-tab window for making and restoring backups, hands each action to BackupService,
 * and reports the outcome in message boxes. The constructor creates every control first, then
 * fills them from the stored BackupConfig and from the list of ambitos passed in. The full-backup
 * and full-restore sections are built, wired and refreshed only when the user's Rol equals 1; the
 * personal sections and the retention settings are always present. Each long operation reads its
 * inputs from the controls on the UI thread and runs the service call on a pool thread through
 * Task.Run. Progress text is sent back to one shared label, and MostrarProgreso keeps the action
 * buttons disabled until the call ends.
 */
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager.Forms;

public class FormBackup : FormBase
{
    private System.ComponentModel.IContainer? components;
    /// <summary>
    /// Starts as a default instance and is replaced by the loaded one in CargarConfig. The
    /// retention button changes two of its fields in place and writes the whole object back, so any
    /// other field keeps the value it had when loaded.
    /// </summary>
    private BackupConfig _config = new();

    // ── Pestañas ──────────────────────────────────────────────────────────────
    private TabControl tabControl = new();
    private TabPage tabBackup = new();
    private TabPage tabRestaurar = new();

    // ── Backup tab — Sección 1: Copia completa (solo rol 1) ──────────────────
    private GroupBox grpCompleto = new();
    /// <summary>
    /// The role-1 controls are created by their field initializers for every user. Code that refers
    /// to them never meets null, even when their group is never added to the window.
    /// </summary>
    private CheckBox chkIncluirFicherosC = new();
    private Button btnCarpetaCompleto = new();
    private TextBox txtCarpetaCompleto = new();
    private Button btnEjecutarCompleto = new();
    private Label lblUltimoCompleto = new();

    // ── Backup tab — Sección 2: Copia personal ─────────────────────────────────
    private GroupBox grpPersonal = new();
    /// <summary>
    /// Items are added in the same order as _ambitos, so a checked index is also an index into that
    /// list; BtnEjecutarPersonal_Click relies on this to turn checks into ambito IDs.
    /// </summary>
    private CheckedListBox clbAmbitos = new();
    private Label lblFormato = new();
    /// <summary>
    /// The three format radio buttons share grpPersonal as their parent, so checking one unchecks
    /// the others. JSON starts checked.
    /// </summary>
    private RadioButton rdoJson = new();
    private RadioButton rdoSql = new();
    private RadioButton rdoCsv = new();
    private CheckBox chkIncluirFicherosP = new();
    private Button btnCarpetaPersonal = new();
    private TextBox txtCarpetaPersonal = new();
    private Button btnEjecutarPersonal = new();
    private Label lblUltimoPersonal = new();

    // ── Backup tab — Sección 3: Retención ─────────────────────────────────────
    private GroupBox grpRetencion = new();
    private Label lblMaxCopias = new();
    /// <summary>
    /// The range 0–999 is set in ConstruirTabBackup. CargarConfig later writes the stored MaxCopias
    /// here, and that value has to fall inside the range.
    /// </summary>
    private NumericUpDown nudMaxCopias = new();
    private Label lblDiasMaximos = new();
    /// <summary>
    /// The range is 0–3650, and the label beside it shows that 0 means no age limit.
    /// </summary>
    private NumericUpDown nudDiasMaximos = new();
    private Button btnGuardarRetencion = new();

    // ── Restaurar tab ─────────────────────────────────────────────────────────
    private GroupBox grpRestCompleto = new();
    private Button btnSelBackupCompleto = new();
    private TextBox txtBackupCompleto = new();
    private CheckBox chkRestFicherosC = new();
    /// <summary>
    /// A full restore goes ahead only when this box holds exactly RESTAURAR after trimming.
    /// </summary>
    private TextBox txtConfirmarRest = new();
    private Label lblConfirmarRest = new();
    private Button btnRestaurarCompleto = new();

    private GroupBox grpRestPersonal = new();
    private Button btnSelBackupPersonal = new();
    private TextBox txtBackupPersonal = new();
    private CheckBox chkRestFicherosP = new();
    private Button btnRestaurarPersonal = new();

    // ── Progreso ──────────────────────────────────────────────────────────────
    private ProgressBar prgProgreso = new();
    /// <summary>
    /// Shared by all four operations: each handler's Progress callback writes the latest message
    /// here.
    /// </summary>
    private Label lblProgreso = new();

    private readonly Usuario _usuario;
    /// <summary>
    /// The order of this list must match the items in clbAmbitos, because checked indices are
    /// mapped back into it by position.
    /// </summary>
    private readonly List<Ambito> _ambitos;

    /// <summary>
    /// Build order matters: InitializeComponent creates the components container, ConstruirUI
    /// creates and places the controls, and only then are values loaded into them.
    /// </summary>
    public FormBackup(Usuario usuario, List<Ambito> ambitos)
    {
        _usuario = usuario;
        _ambitos = ambitos;
        InitializeComponent();
        ConstruirUI();
        // This has to follow ConstruirUI. The NumericUpDown maximums are raised to 999 and 3650
        // only there, and the default maximum of 100 would reject a larger stored value.
        CargarConfig();
        // Every ambito starts checked, so by default a personal backup covers all of them.
        CargarAmbitos();
    }

    private void ConstruirUI()
    {
        // Replaces the Text and size that InitializeComponent set. MinimumSize keeps the anchored
        // tab control from shrinking below a usable size.
        Text = T("Bak_Titulo");
        Size = new(820, 680);
        MinimumSize = new(700, 580);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        BackColor = ColorGrisClaro;

        var lblTitulo = new Label
        {
            Text = T("Bak_Titulo"),
            Font = FuenteTitulo,
            ForeColor = ColorVerdeHeader,
            AutoSize = true,
            Location = new(16, 12)
        };

        tabControl.Location = new(16, 46);
        tabControl.Size = new(770, 550);
        // Anchored on all four sides, so the tabs grow and shrink with the window. The panels
        // inside each tab scroll when their content overflows.
        tabControl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        tabControl.Font = FuenteBase;

        // Both tab captions reuse translated keys with an icon in front.
        tabBackup.Text = "💾 " + T("Bak_Titulo");
        tabRestaurar.Text = "🔄 " + T("Bak_SeccionRestaurar");

        ConstruirTabBackup();
        ConstruirTabRestaurar();

        tabControl.TabPages.Add(tabBackup);
        tabControl.TabPages.Add(tabRestaurar);

        // Both tab pages are fully populated before the tab control is added to the form.
        Controls.AddRange([lblTitulo, tabControl]);
    }

    // ── Pestaña Copia de seguridad ────────────────────────────────────────────
    private void ConstruirTabBackup()
    {
        // Each tab gets one auto-scrolling panel. Groups are stacked vertically using the running
        // offset y.
        var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new(8) };
        // y is the top of the next group. Each group adds its height plus a 12-pixel gap.
        int y = 8;

        // Sección 1: Copia completa (solo rol 1)
        if (_usuario.Rol == 1)
        {
            // Only Rol 1 gets this group and its click handlers. For any other user y stays at 8,
            // and the personal group moves to the top of the tab.
            grpCompleto.Text = T("Bak_SeccionCompleto");
            grpCompleto.Font = FuenteSubtitulo;
            grpCompleto.ForeColor = ColorVerdeOscuro;
            grpCompleto.Location = new(8, y);
            grpCompleto.Size = new(740, 130);

            var lblCarpeta = new Label
            {
                Text = T("Bak_CarpetaDestino") + ":",
                Font = FuenteBase,
                ForeColor = ColorGrisTexto,
                Location = new(12, 28),
                AutoSize = true
            };

            txtCarpetaCompleto.Location = new(12, 50);
            txtCarpetaCompleto.Size = new(560, 26);
            txtCarpetaCompleto.Font = FuenteBase;
            // Read-only, so the path can only come from the folder dialog or from the stored
            // configuration.
            txtCarpetaCompleto.ReadOnly = true;
            txtCarpetaCompleto.BackColor = ColorBlanco;

            btnCarpetaCompleto.Text = "📁 " + T("Bak_SeleccionarCarpeta");
            btnCarpetaCompleto.Location = new(580, 48);
            btnCarpetaCompleto.Size = new(148, 28);
            btnCarpetaCompleto.Font = FuentePequena;
            btnCarpetaCompleto.BackColor = ColorVerdeOscuro;
            btnCarpetaCompleto.ForeColor = ColorBlanco;
            btnCarpetaCompleto.FlatStyle = FlatStyle.Flat;
            btnCarpetaCompleto.FlatAppearance.BorderSize = 0;
            btnCarpetaCompleto.Cursor = Cursors.Hand;

            chkIncluirFicherosC.Text = T("Bak_IncluirFicheros");
            chkIncluirFicherosC.Font = FuenteBase;
            chkIncluirFicherosC.ForeColor = ColorGrisTexto;
            chkIncluirFicherosC.Location = new(12, 84);
            chkIncluirFicherosC.AutoSize = true;
            // Files are included in a full backup unless the user unchecks this box.
            chkIncluirFicherosC.Checked = true;

            btnEjecutarCompleto.Text = "💾 " + T("Bak_TipoCompleto");
            btnEjecutarCompleto.Location = new(430, 80);
            btnEjecutarCompleto.Size = new(298, 34);
            btnEjecutarCompleto.Font = FuenteBoton;
            btnEjecutarCompleto.BackColor = ColorVerdePrincipal;
            btnEjecutarCompleto.ForeColor = ColorBlanco;
            btnEjecutarCompleto.FlatStyle = FlatStyle.Flat;
            btnEjecutarCompleto.FlatAppearance.BorderSize = 0;
            btnEjecutarCompleto.Cursor = Cursors.Hand;

            lblUltimoCompleto.Text = T("Bak_UltimaCopia") + ": —";
            lblUltimoCompleto.Font = FuentePequena;
            lblUltimoCompleto.ForeColor = Color.Gray;
            lblUltimoCompleto.Location = new(12, 112);
            lblUltimoCompleto.AutoSize = true;

            grpCompleto.Controls.AddRange([
                lblCarpeta, txtCarpetaCompleto, btnCarpetaCompleto,
                chkIncluirFicherosC, btnEjecutarCompleto, lblUltimoCompleto
            ]);
            panel.Controls.Add(grpCompleto);
            // Here y becomes 8 + 130 + 12 = 150, so the personal group starts below this one.
            y += grpCompleto.Height + 12;

            // These handlers are attached only inside the role-1 branch, so for other users the
            // full-backup actions have no way to be triggered.
            btnCarpetaCompleto.Click += BtnCarpetaCompleto_Click;
            btnEjecutarCompleto.Click += BtnEjecutarCompleto_Click;
        }

        // Sección 2: Copia personal
        grpPersonal.Text = T("Bak_SeccionPersonal");
        grpPersonal.Font = FuenteSubtitulo;
        grpPersonal.ForeColor = ColorVerdeOscuro;
        grpPersonal.Location = new(8, y);
        grpPersonal.Size = new(740, 292);

        var lblAmbitos = new Label
        {
            Text = T("Bak_Ambitos") + ":",
            Font = FuenteBase,
            ForeColor = ColorGrisTexto,
            Location = new(12, 28),
            AutoSize = true
        };

        clbAmbitos.Location = new(12, 50);
        clbAmbitos.Size = new(220, 90);
        clbAmbitos.Font = FuenteBase;
        // CheckOnClick toggles an item with a single click instead of select-then-click.
        clbAmbitos.CheckOnClick = true;

        lblFormato.Text = T("Bak_Formato") + ":";
        lblFormato.Font = FuenteBase;
        lblFormato.ForeColor = ColorGrisTexto;
        lblFormato.Location = new(248, 28);
        lblFormato.AutoSize = true;

        rdoJson.Text = T("Bak_FormatoJson");
        rdoJson.Font = FuenteBase;
        rdoJson.ForeColor = ColorGrisTexto;
        rdoJson.Location = new(248, 50);
        rdoJson.AutoSize = true;
        // JSON is both the initial choice and the fallback when neither SQL nor CSV is checked.
        rdoJson.Checked = true;

        rdoSql.Text = T("Bak_FormatoSql");
        rdoSql.Font = FuenteBase;
        rdoSql.ForeColor = ColorGrisTexto;
        rdoSql.Location = new(248, 74);
        rdoSql.AutoSize = true;

        rdoCsv.Text = T("Bak_FormatoCsv");
        rdoCsv.Font = FuenteBase;
        rdoCsv.ForeColor = ColorGrisTexto;
        rdoCsv.Location = new(248, 98);
        rdoCsv.AutoSize = true;

        // The warning text is fixed in Spanish rather than taken from a translation key.
        var lblAvisoCsv = new Label
        {
            Text = "⚠ CSV: solo exportación, no restaurable",
            Font = FuentePequena,
            ForeColor = ColorNaranjaAviso,
            Location = new(248, 122),
            AutoSize = true
        };

        chkIncluirFicherosP.Text = T("Bak_IncluirFicheros");
        chkIncluirFicherosP.Font = FuenteBase;
        chkIncluirFicherosP.ForeColor = ColorGrisTexto;
        chkIncluirFicherosP.Location = new(12, 150);
        chkIncluirFicherosP.AutoSize = true;
        chkIncluirFicherosP.Checked = true;

        var lblCarpetaP = new Label
        {
            Text = T("Bak_CarpetaDestino") + ":",
            Font = FuenteBase,
            ForeColor = ColorGrisTexto,
            Location = new(12, 175),
            AutoSize = true
        };

        txtCarpetaPersonal.Location = new(12, 196);
        txtCarpetaPersonal.Size = new(490, 26);
        txtCarpetaPersonal.Font = FuenteBase;
        txtCarpetaPersonal.ReadOnly = true;
        // Read-only like the full-backup path, so BtnEjecutarPersonal_Click only ever sees a
        // dialog-chosen or stored folder, or an empty string.
        txtCarpetaPersonal.BackColor = ColorBlanco;

        btnCarpetaPersonal.Text = "📁 " + T("Bak_SeleccionarCarpeta");
        btnCarpetaPersonal.Location = new(510, 194);
        btnCarpetaPersonal.Size = new(218, 28);
        btnCarpetaPersonal.Font = FuentePequena;
        btnCarpetaPersonal.BackColor = ColorVerdeOscuro;
        btnCarpetaPersonal.ForeColor = ColorBlanco;
        btnCarpetaPersonal.FlatStyle = FlatStyle.Flat;
        btnCarpetaPersonal.FlatAppearance.BorderSize = 0;
        btnCarpetaPersonal.Cursor = Cursors.Hand;

        btnEjecutarPersonal.Text = "💾 " + T("Bak_TipoPersonal");
        btnEjecutarPersonal.Location = new(12, 230);
        btnEjecutarPersonal.Size = new(716, 32);
        btnEjecutarPersonal.Font = FuenteBoton;
        btnEjecutarPersonal.BackColor = ColorVerdePrincipal;
        btnEjecutarPersonal.ForeColor = ColorBlanco;
        btnEjecutarPersonal.FlatStyle = FlatStyle.Flat;
        btnEjecutarPersonal.FlatAppearance.BorderSize = 0;
        btnEjecutarPersonal.Cursor = Cursors.Hand;

        lblUltimoPersonal.Text = T("Bak_UltimaCopia") + ": —";
        lblUltimoPersonal.Font = FuentePequena;
        lblUltimoPersonal.ForeColor = Color.Gray;
        lblUltimoPersonal.Location = new(12, 268);
        lblUltimoPersonal.AutoSize = true;

        grpPersonal.Controls.AddRange([
            lblAmbitos, clbAmbitos, lblFormato, rdoJson, rdoSql, rdoCsv, lblAvisoCsv,
            chkIncluirFicherosP, lblCarpetaP, txtCarpetaPersonal, btnCarpetaPersonal,
            btnEjecutarPersonal, lblUltimoPersonal
        ]);
        panel.Controls.Add(grpPersonal);
        // With the role-1 group present, y goes from 150 to 150 + 292 + 12 = 454. Without it, y
        // goes from 8 to 8 + 292 + 12 = 312, and the retention group sits there.
        y += grpPersonal.Height + 12;

        btnCarpetaPersonal.Click += BtnCarpetaPersonal_Click;
        btnEjecutarPersonal.Click += BtnEjecutarPersonal_Click;

        // Sección 3: Retención
        grpRetencion.Text = "Política de retención";
        grpRetencion.Font = FuenteBase;
        grpRetencion.ForeColor = ColorVerdeOscuro;
        grpRetencion.Location = new(8, y);
        grpRetencion.Size = new(740, 78);

        lblMaxCopias.Text = T("Bak_MaxCopias") + ":";
        lblMaxCopias.Font = FuenteBase;
        lblMaxCopias.ForeColor = ColorGrisTexto;
        lblMaxCopias.Location = new(12, 28);
        lblMaxCopias.AutoSize = true;

        nudMaxCopias.Location = new(160, 24);
        nudMaxCopias.Size = new(70, 26);
        nudMaxCopias.Font = FuenteBase;
        // A minimum of 0 lets the user enter zero copies. What zero means is decided by
        // BackupService, not by this form.
        nudMaxCopias.Minimum = 0;
        nudMaxCopias.Maximum = 999;
        nudMaxCopias.Value = 10;

        lblDiasMaximos.Text = T("Bak_DiasMaximos") + ":";
        lblDiasMaximos.Font = FuenteBase;
        lblDiasMaximos.ForeColor = ColorGrisTexto;
        lblDiasMaximos.Location = new(260, 28);
        lblDiasMaximos.AutoSize = true;

        nudDiasMaximos.Location = new(430, 24);
        nudDiasMaximos.Size = new(70, 26);
        nudDiasMaximos.Font = FuenteBase;
        nudDiasMaximos.Minimum = 0;
        nudDiasMaximos.Maximum = 3650;
        nudDiasMaximos.Value = 0;

        var lblSinLimite = new Label
        {
            Text = "(0 = sin límite)",
            Font = FuentePequena,
            ForeColor = Color.Gray,
            Location = new(508, 28),
            AutoSize = true
        };

        btnGuardarRetencion.Text = "💾 Guardar";
        btnGuardarRetencion.Location = new(626, 22);
        btnGuardarRetencion.Size = new(102, 28);
        btnGuardarRetencion.Font = FuentePequena;
        btnGuardarRetencion.BackColor = ColorVerdeOscuro;
        btnGuardarRetencion.ForeColor = ColorBlanco;
        btnGuardarRetencion.FlatStyle = FlatStyle.Flat;
        btnGuardarRetencion.FlatAppearance.BorderSize = 0;
        btnGuardarRetencion.Cursor = Cursors.Hand;

        grpRetencion.Controls.AddRange([lblMaxCopias, nudMaxCopias, lblDiasMaximos, nudDiasMaximos, lblSinLimite, btnGuardarRetencion]);
        panel.Controls.Add(grpRetencion);

        // Retention is saved only through this button. Changing the spinners alone stores nothing.
        btnGuardarRetencion.Click += BtnGuardarRetencion_Click;

        tabBackup.Controls.Add(panel);
    }

    // ── Pestaña Restaurar ─────────────────────────────────────────────────────
    private void ConstruirTabRestaurar()
    {
        // Same layout scheme as the backup tab: one scrolling panel with groups stacked by y.
        var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new(8) };
        int y = 8;

        // Sección: Restaurar copia completa (solo rol 1)
        if (_usuario.Rol == 1)
        {
            grpRestCompleto.Text = T("Bak_RestaurarCompleto");
            grpRestCompleto.Font = FuenteSubtitulo;
            // Red is used throughout this group to mark the destructive full restore.
            grpRestCompleto.ForeColor = ColorRojoAlerta;
            grpRestCompleto.Location = new(8, y);
            grpRestCompleto.Size = new(740, 204);

            var lblAtencionComp = new Label
            {
                Text = "⚠ ATENCIÓN: Esta acción reemplazará TODOS los datos actuales.",
                Font = FuenteBase,
                ForeColor = ColorRojoAlerta,
                Location = new(12, 28),
                AutoSize = true
            };

            var lblBackupC = new Label
            {
                Text = T("Bak_SeleccionarBackup") + ":",
                Font = FuenteBase,
                ForeColor = ColorGrisTexto,
                Location = new(12, 54),
                AutoSize = true
            };

            txtBackupCompleto.Location = new(12, 74);
            txtBackupCompleto.Size = new(490, 26);
            txtBackupCompleto.Font = FuenteBase;
            txtBackupCompleto.ReadOnly = true;
            txtBackupCompleto.BackColor = ColorBlanco;

            btnSelBackupCompleto.Text = "📁 " + T("Bak_SeleccionarBackup");
            btnSelBackupCompleto.Location = new(510, 72);
            btnSelBackupCompleto.Size = new(218, 28);
            btnSelBackupCompleto.Font = FuentePequena;
            btnSelBackupCompleto.BackColor = ColorVerdeOscuro;
            btnSelBackupCompleto.ForeColor = ColorBlanco;
            btnSelBackupCompleto.FlatStyle = FlatStyle.Flat;
            btnSelBackupCompleto.FlatAppearance.BorderSize = 0;
            btnSelBackupCompleto.Cursor = Cursors.Hand;

            chkRestFicherosC.Text = T("Bak_RestaurarFicheros");
            chkRestFicherosC.Font = FuenteBase;
            chkRestFicherosC.ForeColor = ColorGrisTexto;
            chkRestFicherosC.Location = new(12, 168);
            chkRestFicherosC.AutoSize = true;

            lblConfirmarRest.Text = T("Bak_ConfirmarRestaurar") + ":";
            lblConfirmarRest.Font = FuenteBase;
            lblConfirmarRest.ForeColor = ColorRojoAlerta;
            lblConfirmarRest.Location = new(12, 108);
            lblConfirmarRest.Size = new(716, 20);
            lblConfirmarRest.AutoSize = false;

            txtConfirmarRest.Location = new(12, 132);
            txtConfirmarRest.Size = new(200, 26);
            txtConfirmarRest.Font = FuenteBase;
            // The placeholder is only a visual hint. Text stays empty until the user types, so the
            // confirmation check still fails on an untouched box.
            txtConfirmarRest.PlaceholderText = "RESTAURAR";

            btnRestaurarCompleto.Text = "🔄 " + T("Bak_RestaurarCompleto");
            btnRestaurarCompleto.Location = new(220, 130);
            btnRestaurarCompleto.Size = new(508, 30);
            btnRestaurarCompleto.Font = FuentePequena;
            btnRestaurarCompleto.BackColor = ColorRojoAlerta;
            btnRestaurarCompleto.ForeColor = ColorBlanco;
            btnRestaurarCompleto.FlatStyle = FlatStyle.Flat;
            btnRestaurarCompleto.FlatAppearance.BorderSize = 0;
            btnRestaurarCompleto.Cursor = Cursors.Hand;

            grpRestCompleto.Controls.AddRange([
                lblAtencionComp, lblBackupC, txtBackupCompleto, btnSelBackupCompleto,
                chkRestFicherosC, lblConfirmarRest, txtConfirmarRest, btnRestaurarCompleto
            ]);
            panel.Controls.Add(grpRestCompleto);
            // With the role-1 group, y becomes 8 + 204 + 12 = 224.
            y += grpRestCompleto.Height + 12;

            btnSelBackupCompleto.Click += BtnSelBackupCompleto_Click;
            btnRestaurarCompleto.Click += BtnRestaurarCompleto_Click;
        }

        // Sección: Restaurar copia personal
        grpRestPersonal.Text = T("Bak_RestaurarPersonal");
        grpRestPersonal.Font = FuenteSubtitulo;
        grpRestPersonal.ForeColor = ColorVerdeOscuro;
        grpRestPersonal.Location = new(8, y);
        grpRestPersonal.Size = new(740, 176);

        // This note is fixed Spanish text. The format of a personal backup is not chosen on this
        // tab.
        var lblInfoP = new Label
        {
            Text = "ℹ El formato (JSON/SQL) se detecta automáticamente.",
            Font = FuentePequena,
            ForeColor = Color.Gray,
            Location = new(12, 28),
            AutoSize = true
        };

        var lblBackupP = new Label
        {
            Text = T("Bak_SeleccionarBackup") + ":",
            Font = FuenteBase,
            ForeColor = ColorGrisTexto,
            Location = new(12, 54),
            AutoSize = true
        };

        txtBackupPersonal.Location = new(12, 74);
        txtBackupPersonal.Size = new(490, 26);
        txtBackupPersonal.Font = FuenteBase;
        txtBackupPersonal.ReadOnly = true;
        txtBackupPersonal.BackColor = ColorBlanco;

        btnSelBackupPersonal.Text = "📁 " + T("Bak_SeleccionarBackup");
        btnSelBackupPersonal.Location = new(510, 72);
        btnSelBackupPersonal.Size = new(218, 28);
        btnSelBackupPersonal.Font = FuentePequena;
        btnSelBackupPersonal.BackColor = ColorVerdeOscuro;
        btnSelBackupPersonal.ForeColor = ColorBlanco;
        btnSelBackupPersonal.FlatStyle = FlatStyle.Flat;
        btnSelBackupPersonal.FlatAppearance.BorderSize = 0;
        btnSelBackupPersonal.Cursor = Cursors.Hand;

        chkRestFicherosP.Text = T("Bak_RestaurarFicheros");
        chkRestFicherosP.Font = FuenteBase;
        chkRestFicherosP.ForeColor = ColorGrisTexto;
        chkRestFicherosP.Location = new(12, 108);
        chkRestFicherosP.AutoSize = true;

        btnRestaurarPersonal.Text = "🔄 " + T("Bak_RestaurarPersonal");
        btnRestaurarPersonal.Location = new(12, 132);
        btnRestaurarPersonal.Size = new(716, 32);
        btnRestaurarPersonal.Font = FuenteBoton;
        btnRestaurarPersonal.BackColor = ColorVerdePrincipal;
        btnRestaurarPersonal.ForeColor = ColorBlanco;
        btnRestaurarPersonal.FlatStyle = FlatStyle.Flat;
        btnRestaurarPersonal.FlatAppearance.BorderSize = 0;
        btnRestaurarPersonal.Cursor = Cursors.Hand;

        grpRestPersonal.Controls.AddRange([
            lblInfoP, lblBackupP, txtBackupPersonal, btnSelBackupPersonal,
            chkRestFicherosP, btnRestaurarPersonal
        ]);
        panel.Controls.Add(grpRestPersonal);
        // With the role-1 group, y goes from 224 to 224 + 176 + 12 = 412, so the bar sits at 412
        // and its label at 438. Without it, they sit at 196 and 222.
        y += grpRestPersonal.Height + 12;

        btnSelBackupPersonal.Click += BtnSelBackupPersonal_Click;
        btnRestaurarPersonal.Click += BtnRestaurarPersonal_Click;

        // Barra de progreso + label
        prgProgreso.Location = new(8, y);
        prgProgreso.Size = new(740, 20);
        // Marquee style animates without a value, so progress is shown only through the text in
        // lblProgreso.
        prgProgreso.Style = ProgressBarStyle.Marquee;
        prgProgreso.Visible = false;

        lblProgreso.Location = new(8, y + 26);
        lblProgreso.Size = new(740, 20);
        lblProgreso.Font = FuentePequena;
        lblProgreso.ForeColor = ColorVerdePrincipal;
        lblProgreso.Visible = false;

        // The bar and label are added only to the restore tab's panel. MostrarProgreso also shows
        // them while a backup runs.
        panel.Controls.Add(prgProgreso);
        panel.Controls.Add(lblProgreso);

        tabRestaurar.Controls.Add(panel);
    }

    // ── Lógica ────────────────────────────────────────────────────────────────

    private void CargarConfig()
    {
        // Replaces the default _config with whatever BackupService loads. Stored folders are
        // copied into the read-only path boxes only when they are non-empty.
        _config = BackupService.CargarConfig();
        if (!string.IsNullOrEmpty(_config.UltimaCarpetaAdmin))
            txtCarpetaCompleto.Text = _config.UltimaCarpetaAdmin;
        if (!string.IsNullOrEmpty(_config.UltimaCarpetaUsuario))
            txtCarpetaPersonal.Text = _config.UltimaCarpetaUsuario;

        // The stored values must lie within 0–999 and 0–3650. Otherwise setting Value throws
        // ArgumentOutOfRangeException, and because this runs inside the constructor, the form
        // would fail to open.
        nudMaxCopias.Value = _config.MaxCopias;
        nudDiasMaximos.Value = _config.DiasMaximos;
        ActualizarUltimaCopia();
    }

    private void CargarAmbitos()
    {
        // Clearing first lets this be called again without duplicating items. Each name is added
        // already checked.
        clbAmbitos.Items.Clear();
        foreach (var a in _ambitos)
            clbAmbitos.Items.Add(a.Nombre, true);
    }

    private void ActualizarUltimaCopia()
    {
        // The full-backup label is refreshed only for Rol 1, the only role whose window contains
        // it.
        if (_usuario.Rol == 1)
        {
            // A missing timestamp shows the translated "never done" text. Otherwise it shows
            // day/month/year with a 24-hour clock.
            lblUltimoCompleto.Text = T("Bak_UltimaCopia") + ": " +
                (_config.UltimoBackupCompleto.HasValue
                    ? _config.UltimoBackupCompleto.Value.ToString("dd/MM/yyyy HH:mm")
                    : T("Bak_NuncaRealizada"));
        }
        lblUltimoPersonal.Text = T("Bak_UltimaCopia") + ": " +
            (_config.UltimoBackupPersonal.HasValue
                ? _config.UltimoBackupPersonal.Value.ToString("dd/MM/yyyy HH:mm")
                : T("Bak_NuncaRealizada"));
    }

    private void BtnCarpetaCompleto_Click(object? s, EventArgs e)
    {
        // The dialog opens at a folder taken from the configuration. If the user cancels, null
        // comes back and the existing text stays unchanged.
        var ruta = SeleccionarCarpeta(_config.CarpetaAdminEfectiva);
        if (ruta != null) txtCarpetaCompleto.Text = ruta;
    }

    private void BtnCarpetaPersonal_Click(object? s, EventArgs e)
    {
        var ruta = SeleccionarCarpeta(_config.CarpetaUsuarioEfectiva);
        if (ruta != null) txtCarpetaPersonal.Text = ruta;
    }

    private void BtnSelBackupCompleto_Click(object? s, EventArgs e)
    {
        // Restore sources are chosen as folders as well. The restore handlers then check that the
        // chosen folder still exists with Directory.Exists.
        var ruta = SeleccionarCarpeta(_config.CarpetaAdminEfectiva);
        if (ruta != null) txtBackupCompleto.Text = ruta;
    }

    private void BtnSelBackupPersonal_Click(object? s, EventArgs e)
    {
        var ruta = SeleccionarCarpeta(_config.CarpetaUsuarioEfectiva);
        if (ruta != null) txtBackupPersonal.Text = ruta;
    }

    /// <summary>
    /// Shared by all four pick buttons. It returns the selected path on OK and null on any other
    /// result.
    /// </summary>
    private string? SeleccionarCarpeta(string carpetaInicial)
    {
        using var fbd = new FolderBrowserDialog
        {
            Description = T("Bak_CarpetaDestino"),
            SelectedPath = carpetaInicial,
            ShowNewFolderButton = true
        };
        // Shown modally with this form as owner. The using declaration disposes the dialog when
        // the method returns.
        return fbd.ShowDialog(this) == DialogResult.OK ? fbd.SelectedPath : null;
    }

    private async void BtnEjecutarCompleto_Click(object? s, EventArgs e)
    {
        // An empty path means no folder was ever chosen or stored, so the backup does not start.
        if (string.IsNullOrEmpty(txtCarpetaCompleto.Text))
        {
            MostrarAviso(T("Bak_SinCarpeta"), T("App_Aviso"));
            return;
        }

        // This is called before the try block so the finally clause always has a matching call
        // that re-enables the buttons.
        MostrarProgreso(true);
        try
        {
            // The Progress object is created on the UI thread, so its callback runs on that thread
            // even when the backup reports from a pool thread. That makes it allowed to write to
            // the label. DoEvents then lets pending window messages run so the new text is
            // painted.
            var progreso = new Progress<string>(msg =>
            {
                lblProgreso.Text = msg;
                Application.DoEvents();
            });

            // The folder text and checkbox state are read here on the UI thread, before the
            // lambda runs on a pool thread. The buttons are disabled by MostrarProgreso, but the
            // checkbox itself stays enabled.
            var carpeta = txtCarpetaCompleto.Text;
            var incluirFicheros = chkIncluirFicherosC.Checked;
            // Task.Run moves the blocking service call off the UI thread. An exception thrown
            // inside it is re-thrown at this await and lands in the catch below.
            var ruta = await Task.Run(() =>
                BackupService.EjecutarBackupCompleto(carpeta, incluirFicheros, progreso));

            ActualizarUltimaCopia();
            // The message includes the path BackupService returned, so the user can see where the
            // copy was written.
            MostrarExito(T("Bak_BackupOk") + "\n" + T("Bak_Guardado") + ":\n" + ruta);
        }
        catch (Exception ex)
        {
            // Any failure shows the translated prefix followed by the exception message. The
            // finally clause still re-enables the buttons.
            MostrarError(T("Bak_BackupError") + "\n" + ex.Message);
        }
        finally { MostrarProgreso(false); }
    }

    private async void BtnEjecutarPersonal_Click(object? s, EventArgs e)
    {
        if (string.IsNullOrEmpty(txtCarpetaPersonal.Text))
        {
            MostrarAviso(T("Bak_SinCarpeta"), T("App_Aviso"));
            return;
        }

        var idsAmbitos = new List<int>();
        // Checked indices are turned into IDs by position. For example, with three ambitos and the
        // second one unchecked, CheckedIndices holds 0 and 2, so the IDs of _ambitos[0] and
        // _ambitos[2] are sent.
        for (int i = 0; i < clbAmbitos.CheckedIndices.Count; i++)
        {
            int idx = clbAmbitos.CheckedIndices[i];
            // An index beyond the end of _ambitos is skipped instead of throwing.
            if (idx < _ambitos.Count) idsAmbitos.Add(_ambitos[idx].IdAmbito);
        }

        // Nothing checked, or nothing that maps to a known ambito, stops the backup before any
        // progress UI appears.
        if (idsAmbitos.Count == 0)
        {
            MostrarAviso(T("Bak_SinAmbitos"), T("App_Aviso"));
            return;
        }

        // SQL wins if checked, then CSV; otherwise the format is JSON.
        var formato = rdoSql.Checked ? FormatoBackup.Sql :
                      rdoCsv.Checked ? FormatoBackup.Csv : FormatoBackup.Json;

        MostrarProgreso(true);
        try
        {
            var progreso = new Progress<string>(msg =>
            {
                lblProgreso.Text = msg;
                Application.DoEvents();
            });

            var carpeta = txtCarpetaPersonal.Text;
            var incluirFicheros = chkIncluirFicherosP.Checked;
            var ruta = await Task.Run(() =>
                BackupService.EjecutarBackupPersonal(_usuario, idsAmbitos, carpeta, formato, incluirFicheros, progreso));

            ActualizarUltimaCopia();
            MostrarExito(T("Bak_BackupOk") + "\n" + T("Bak_Guardado") + ":\n" + ruta);
        }
        catch (Exception ex)
        {
            MostrarError(T("Bak_BackupError") + "\n" + ex.Message);
        }
        finally { MostrarProgreso(false); }
    }

    private async void BtnRestaurarCompleto_Click(object? s, EventArgs e)
    {
        // The folder must be chosen and must still exist on disk. A folder removed since it was
        // picked is caught here.
        if (string.IsNullOrEmpty(txtBackupCompleto.Text) || !Directory.Exists(txtBackupCompleto.Text))
        {
            MostrarAviso(T("Bak_SinBackupSeleccionado"), T("App_Aviso"));
            return;
        }

        // The comparison is ordinal and case-sensitive after trimming. So " RESTAURAR " passes,
        // while "Restaurar" fails and puts focus back in the box.
        if (txtConfirmarRest.Text.Trim() != "RESTAURAR")
        {
            MostrarError(T("Bak_TextoConfirmacionIncorrecto"));
            txtConfirmarRest.Focus();
            return;
        }

        // The yes/no dialog is a third gate after the path check and the typed word. Declining
        // exits without touching the progress UI.
        if (!PedirConfirmacion(T("Bak_RestaurarCompleto"), T("App_Aviso"))) return;

        MostrarProgreso(true);
        try
        {
            var progreso = new Progress<string>(msg =>
            {
                lblProgreso.Text = msg;
                Application.DoEvents();
            });

            var carpeta = txtBackupCompleto.Text;
            var restaurarFicheros = chkRestFicherosC.Checked;
            await Task.Run(() =>
                BackupService.RestaurarBackupCompleto(carpeta, restaurarFicheros, progreso));

            // The confirmation text is cleared only after a successful restore, so the next
            // restore needs the word typed again. After a failure the text is kept.
            txtConfirmarRest.Clear();
            MostrarExito(T("Bak_RestaurarOk"));
        }
        catch (Exception ex)
        {
            MostrarError(T("Bak_RestaurarError") + "\n" + ex.Message);
        }
        finally { MostrarProgreso(false); }
    }

    private async void BtnRestaurarPersonal_Click(object? s, EventArgs e)
    {
        if (string.IsNullOrEmpty(txtBackupPersonal.Text) || !Directory.Exists(txtBackupPersonal.Text))
        {
            MostrarAviso(T("Bak_SinBackupSeleccionado"), T("App_Aviso"));
            return;
        }

        // A personal restore asks only for the yes/no confirmation; it has no typed confirmation
        // word.
        if (!PedirConfirmacion(T("Bak_RestaurarPersonal"), T("App_Aviso"))) return;

        MostrarProgreso(true);
        try
        {
            var progreso = new Progress<string>(msg =>
            {
                lblProgreso.Text = msg;
                Application.DoEvents();
            });

            var carpeta = txtBackupPersonal.Text;
            var restaurarFicheros = chkRestFicherosP.Checked;
            // The restore returns no value, so the success message carries no path.
            await Task.Run(() =>
                BackupService.RestaurarBackupPersonal(carpeta, restaurarFicheros, progreso));

            MostrarExito(T("Bak_RestaurarOk"));
        }
        catch (NotSupportedException ex)
        {
            // A NotSupportedException is shown with its own message alone, without the generic
            // restore-error prefix. It must stay before the general catch to be reached.
            MostrarError(ex.Message);
        }
        catch (Exception ex)
        {
            MostrarError(T("Bak_RestaurarError") + "\n" + ex.Message);
        }
        finally { MostrarProgreso(false); }
    }

    /// <summary>
    /// Copies the two spinner values into _config and saves the whole configuration, including
    /// fields loaded earlier and not shown as editable here.
    /// </summary>
    private void BtnGuardarRetencion_Click(object? s, EventArgs e)
    {
        // The spinners have no decimal places configured, so their decimal values hold whole
        // numbers and the casts lose nothing.
        _config.MaxCopias = (int)nudMaxCopias.Value;
        _config.DiasMaximos = (int)nudDiasMaximos.Value;
        BackupService.GuardarConfig(_config);
        MostrarExito(T("App_Exito"));
    }

    /// <summary>
    /// Shows or hides the progress UI and inverts the enabled state of every action button. The
    /// folder-pick buttons, checkboxes and text boxes are left alone.
    /// </summary>
    private void MostrarProgreso(bool visible)
    {
        prgProgreso.Visible = visible;
        lblProgreso.Visible = visible;
        // The full-backup and full-restore buttons are toggled only for Rol 1, matching where they
        // were added to the window.
        if (_usuario.Rol == 1)
        {
            btnEjecutarCompleto.Enabled = !visible;
            btnRestaurarCompleto.Enabled = !visible;
        }
        btnEjecutarPersonal.Enabled = !visible;
        btnRestaurarPersonal.Enabled = !visible;
    }

    protected override void Dispose(bool disposing)
    {
        // The components container is disposed only on an explicit dispose, not when called from a
        // finalizer. The base class then releases the rest of the form.
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Sets initial form properties and creates the components container. ConstruirUI later
    /// replaces the Text and size set here.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(780, 620);
        Text = "Copia de seguridad";
    }
}
