// FormAmbitos.cs
// Gestión de ámbitos del tenant: lista + formulario de creación/edición

using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager;

/// <summary>
/// Shows the current user's tenant's ámbitos in an owner-drawn list on the left and a create/edit
/// form on the right. The constructor builds all controls and then loads the list from
/// AmbitoService.ObtenerTodos. Picking an item stores it in _ambitoSeleccionado and fills the form,
/// while the "new" button clears that field to null, and this null-or-not state decides whether
/// Save calls Crear or Actualizar. After a successful save or deactivation the list is reloaded and
/// the previous selection is restored by id. _ambitos and the list items are kept index-aligned,
/// and both the drawing and the selection handlers depend on that.
/// </summary>
public class FormAmbitos : FormBase
{
    private readonly Usuario _usuario;
    /// <summary>
    /// Must stay index-aligned with lstAmbitos.Items, because the drawing and selection handlers
    /// read it by list position.
    /// </summary>
    private List<Ambito> _ambitos = [];
    /// <summary>
    /// Null means create mode or no selection, and non-null means editing this instance;
    /// btnGuardar_Click and btnCancelar_Click branch on it.
    /// </summary>
    private Ambito? _ambitoSeleccionado = null;

    // -----------------------------------------------------------------------
    // Controles
    // -----------------------------------------------------------------------
    private System.ComponentModel.IContainer? components = null;

    // Panel izquierdo — lista
    private Panel pnlIzquierdo = new();
    private Label lblTitulo = new();
    private Button btnNuevo = new();
    private ListBox lstAmbitos = new();

    // Panel derecho — formulario
    private Panel pnlDerecho = new();
    private Label lblSeccion = new();
    private Label lblNombre = new();
    private TextBox txtNombre = new();
    private Label lblDescripcion = new();
    private TextBox txtDescripcion = new();
    private Label lblTipo = new();
    private ComboBox cmbTipo = new();
    private Label lblFechaCreacion = new();
    private Label lblFechaValor = new();
    private Button btnGuardar = new();
    private Button btnCancelar = new();
    private Button btnDesactivar = new();

    // Panel vacío (cuando no hay selección)
    private Panel pnlSinSeleccion = new();
    private Label lblSinSeleccion = new();

    // -----------------------------------------------------------------------
    // Constructor
    // -----------------------------------------------------------------------
    public FormAmbitos(Usuario usuario)
    {
        _usuario = usuario;

        // The controls must be built before CargarAmbitos fills lstAmbitos. At construction
        // _ambitoSeleccionado is null, so the load selects nothing.
        InitializeComponent();
        ConstruirUI();
        CargarAmbitos();
    }

    // -----------------------------------------------------------------------
    // Construcción de la interfaz
    // -----------------------------------------------------------------------
    private void ConstruirUI()
    {
        Text = T("Amb_Titulo");
        Size = new Size(800, 560);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(700, 480);
        FormBorderStyle = FormBorderStyle.FixedSingle;

        ConstruirPanelIzquierdo();
        ConstruirPanelDerecho();
        ConstruirPanelSinSeleccion();

        // WinForms docks controls in reverse z-order. Adding the Fill panel first lets the Left
        // panel claim its strip before pnlDerecho fills what remains.
        Controls.AddRange([pnlDerecho, pnlIzquierdo]);
    }

    // --- Panel izquierdo ---
    private void ConstruirPanelIzquierdo()
    {
        pnlIzquierdo.Dock = DockStyle.Left;
        pnlIzquierdo.Width = 260;
        pnlIzquierdo.BackColor = ColorGrisClaro;
        pnlIzquierdo.Padding = new Padding(12);

        lblTitulo.Text = T("Amb_Titulo");
        lblTitulo.Font = FuenteSubtitulo;
        lblTitulo.ForeColor = ColorVerdeHeader;
        lblTitulo.AutoSize = false;
        lblTitulo.Size = new Size(220, 28);
        lblTitulo.Location = new Point(12, 12);

        btnNuevo.Text = T("Amb_Nuevo");
        btnNuevo.Size = new Size(236, 36);
        btnNuevo.Location = new Point(12, 48);
        EstiloBotonPrincipal(btnNuevo);
        btnNuevo.UseVisualStyleBackColor = false;

        lstAmbitos.Location = new Point(12, 96);
        lstAmbitos.Size = new Size(236, 420);
        lstAmbitos.BorderStyle = BorderStyle.None;
        lstAmbitos.BackColor = ColorGrisClaro;
        lstAmbitos.Font = FuenteBase;
        lstAmbitos.ItemHeight = 36;
        // Items are painted by lstAmbitos_DrawItem from _ambitos. The name strings added in
        // CargarAmbitos only supply the item count; the 36 px height fits the two text lines drawn
        // per item.
        lstAmbitos.DrawMode = DrawMode.OwnerDrawFixed;
        lstAmbitos.SelectionMode = SelectionMode.One;

        pnlIzquierdo.Controls.AddRange([lblTitulo, btnNuevo, lstAmbitos]);

        btnNuevo.Click += btnNuevo_Click;
        lstAmbitos.SelectedIndexChanged += lstAmbitos_SelectedIndexChanged;
        lstAmbitos.DrawItem += lstAmbitos_DrawItem;
    }

    // --- Panel derecho: formulario ---
    private void ConstruirPanelDerecho()
    {
        pnlDerecho.Dock = DockStyle.Fill;
        pnlDerecho.BackColor = ColorBlanco;
        pnlDerecho.Padding = new Padding(24);

        // y is a running vertical cursor. lblSeccion sits at 24, lblNombre at 64, txtNombre at 86,
        // lblDescripcion at 130, lblTipo at 240, the date row at 306 and the buttons at 338.
        int y = 24;
        int left = 24;
        int w = 320;

        lblSeccion.Text = string.Empty;
        lblSeccion.Font = FuenteSubtitulo;
        lblSeccion.ForeColor = ColorVerdeHeader;
        lblSeccion.AutoSize = false;
        lblSeccion.Size = new Size(w, 28);
        lblSeccion.Location = new Point(left, y);
        y += 40;

        // Nombre
        lblNombre.Text = T("Amb_Nombre");
        lblNombre.AutoSize = true;
        lblNombre.Location = new Point(left, y);
        y += 22;
        txtNombre.Location = new Point(left, y);
        txtNombre.Size = new Size(w, 28);
        y += 44;

        // Descripción
        lblDescripcion.Text = T("Amb_Descripcion");
        lblDescripcion.AutoSize = true;
        lblDescripcion.Location = new Point(left, y);
        y += 22;
        txtDescripcion.Location = new Point(left, y);
        txtDescripcion.Size = new Size(w, 72);
        txtDescripcion.Multiline = true;
        txtDescripcion.ScrollBars = ScrollBars.Vertical;
        y += 88;

        // Tipo
        lblTipo.Text = T("Amb_Tipo");
        lblTipo.AutoSize = true;
        lblTipo.Location = new Point(left, y);
        y += 22;
        cmbTipo.Location = new Point(left, y);
        cmbTipo.Size = new Size(w, 28);
        cmbTipo.DropDownStyle = ComboBoxStyle.DropDownList;
        // The order is positional: index 0..2 maps to Tipo 1..3 through +1 on save and -1 on load,
        // so reordering these items changes which type gets stored.
        cmbTipo.Items.AddRange([T("Amb_TipoFamiliar"), T("Amb_TipoPersonal"), T("Amb_TipoInfantil")]);
        y += 44;

        // Fecha creación (solo lectura, visible en edición)
        lblFechaCreacion.Text = "Creado el:";
        lblFechaCreacion.AutoSize = true;
        lblFechaCreacion.Location = new Point(left, y);
        lblFechaCreacion.ForeColor = Color.Gray;
        lblFechaCreacion.Font = FuentePequena;
        lblFechaCreacion.Visible = false;

        lblFechaValor.Text = string.Empty;
        lblFechaValor.AutoSize = true;
        // Offset by 70 px so the date sits on the same row after the "Creado el:" caption.
        lblFechaValor.Location = new Point(left + 70, y);
        lblFechaValor.ForeColor = Color.Gray;
        lblFechaValor.Font = FuentePequena;
        lblFechaValor.Visible = false;
        y += 32;

        // Botones
        btnGuardar.Text = T("Amb_Guardar");
        btnGuardar.Size = new Size(120, 36);
        btnGuardar.Location = new Point(left, y);
        EstiloBotonPrincipal(btnGuardar);
        btnGuardar.UseVisualStyleBackColor = false;

        btnCancelar.Text = T("Amb_Cancelar");
        btnCancelar.Size = new Size(100, 36);
        btnCancelar.Location = new Point(left + 128, y);
        EstiloBotonSecundario(btnCancelar);
        btnCancelar.UseVisualStyleBackColor = false;

        btnDesactivar.Text = T("Amb_Desactivar");
        btnDesactivar.Size = new Size(120, 36);
        btnDesactivar.Location = new Point(left + 236, y);
        EstiloBotonPeligro(btnDesactivar);
        btnDesactivar.UseVisualStyleBackColor = false;
        // Hidden until an existing ámbito is loaded; CargarEnFormulario shows it and
        // LimpiarFormulario hides it.
        btnDesactivar.Visible = false;

        pnlDerecho.Controls.AddRange([
            lblSeccion,
            lblNombre, txtNombre,
            lblDescripcion, txtDescripcion,
            lblTipo, cmbTipo,
            lblFechaCreacion, lblFechaValor,
            btnGuardar, btnCancelar, btnDesactivar
        ]);

        // The form starts hidden so only the placeholder panel is visible until something is
        // selected or created.
        MostrarDetalle(false);

        btnGuardar.Click += btnGuardar_Click;
        btnCancelar.Click += btnCancelar_Click;
        btnDesactivar.Click += btnDesactivar_Click;
    }

    // --- Panel vacío ---
    private void ConstruirPanelSinSeleccion()
    {
        pnlSinSeleccion.Dock = DockStyle.Fill;
        pnlSinSeleccion.BackColor = ColorBlanco;

        lblSinSeleccion.Text = "Selecciona un ámbito de la lista\no crea uno nuevo.";
        lblSinSeleccion.Font = FuenteBase;
        lblSinSeleccion.ForeColor = Color.LightGray;
        lblSinSeleccion.TextAlign = ContentAlignment.MiddleCenter;
        lblSinSeleccion.Dock = DockStyle.Fill;

        pnlSinSeleccion.Controls.Add(lblSinSeleccion);
        // The placeholder is a fill-docked child of pnlDerecho brought to the front, so while
        // visible it covers the form, including the date labels and btnDesactivar that
        // MostrarDetalle does not toggle.
        pnlDerecho.Controls.Add(pnlSinSeleccion);
        pnlSinSeleccion.BringToFront();
    }

    // -----------------------------------------------------------------------
    // Carga de datos
    // -----------------------------------------------------------------------
    private void CargarAmbitos()
    {
        // The id is captured before _ambitos is replaced, because the old object cannot be matched
        // against the new list; -1 means nothing to restore. For example, if id 7 was selected,
        // the new list is searched for id 7, and setting SelectedIndex raises
        // SelectedIndexChanged, which rebinds _ambitoSeleccionado to the freshly loaded object. If
        // the id is gone, nothing is selected.
        int idSeleccionado = _ambitoSeleccionado?.IdAmbito ?? -1;

        _ambitos = AmbitoService.ObtenerTodos(_usuario.IdTenant);
        lstAmbitos.Items.Clear();

        foreach (var ambito in _ambitos)
            lstAmbitos.Items.Add(ambito.Nombre);

        // Restaurar selección si la había
        if (idSeleccionado > 0)
        {
            int idx = _ambitos.FindIndex(a => a.IdAmbito == idSeleccionado);
            if (idx >= 0) lstAmbitos.SelectedIndex = idx;
        }
    }

    // -----------------------------------------------------------------------
    // Gestión de la vista
    // -----------------------------------------------------------------------
    private void MostrarDetalle(bool mostrar)
    {
        // Only the placeholder and the shared form fields are switched; the date labels and
        // btnDesactivar are controlled by CargarEnFormulario and LimpiarFormulario.
        pnlSinSeleccion.Visible = !mostrar;
        lblSeccion.Visible = mostrar;
        lblNombre.Visible = mostrar;
        txtNombre.Visible = mostrar;
        lblDescripcion.Visible = mostrar;
        txtDescripcion.Visible = mostrar;
        lblTipo.Visible = mostrar;
        cmbTipo.Visible = mostrar;
        btnGuardar.Visible = mostrar;
        btnCancelar.Visible = mostrar;
    }

    private void CargarEnFormulario(Ambito ambito)
    {
        txtNombre.Text = ambito.Nombre;
        txtDescripcion.Text = ambito.Descripcion ?? string.Empty;
        // Converts the 1-based Tipo to the 0-based combo index, so Tipo 2 selects the second item.
        cmbTipo.SelectedIndex = ambito.Tipo - 1;

        lblFechaCreacion.Visible = true;
        // Shown as day/month/year, for example 05/03/2024.
        lblFechaValor.Text = ambito.FechaCreacion.ToString("dd/MM/yyyy");
        lblFechaValor.Visible = true;
        btnDesactivar.Visible = true;
    }

    private void LimpiarFormulario()
    {
        txtNombre.Text = string.Empty;
        txtDescripcion.Text = string.Empty;
        // A new ámbito defaults to the first combo item, which is saved as Tipo 1.
        cmbTipo.SelectedIndex = 0;
        lblFechaCreacion.Visible = false;
        lblFechaValor.Visible = false;
        btnDesactivar.Visible = false;
    }

    // -----------------------------------------------------------------------
    // Eventos
    // -----------------------------------------------------------------------
    private void lstAmbitos_DrawItem(object? sender, DrawItemEventArgs e)
    {
        // Skips index -1, which is drawn for an empty list, and any index outside _ambitos while
        // the items are being rebuilt.
        if (e.Index < 0 || e.Index >= _ambitos.Count) return;

        var ambito = _ambitos[e.Index];
        // Selected is a bit flag inside State, so it is tested with a mask.
        bool seleccionado = (e.State & DrawItemState.Selected) != 0;

        var bgColor = seleccionado ? ColorVerdePrincipal : ColorGrisClaro;
        e.Graphics.FillRectangle(new SolidBrush(bgColor), e.Bounds);

        // Icono por tipo (1 = familiar, 2 = personal, 3 = infantil)
        string icono = ambito.Tipo switch
        {
            1 => "🏠",
            2 => "👤",
            3 => "🧒",
            _ => "📁"
        };

        var textColor = seleccionado ? ColorBlanco : ColorGrisTexto;
        e.Graphics.DrawString(icono + "  " + ambito.Nombre, FuenteBase, new SolidBrush(textColor),
            new RectangleF(e.Bounds.X + 8, e.Bounds.Y + 4, e.Bounds.Width - 16, 20));

        // Semi-transparent white (alpha 200) keeps the subtitle readable but secondary on the
        // green selected background.
        var tipoColor = seleccionado ? Color.FromArgb(200, 255, 255, 255) : Color.Gray;
        // The second line is drawn at Y+20 and indented 32 px so it lines up under the name, past
        // the icon.
        e.Graphics.DrawString(ambito.TipoDescripcion, FuentePequena, new SolidBrush(tipoColor),
            new RectangleF(e.Bounds.X + 32, e.Bounds.Y + 20, e.Bounds.Width - 40, 14));
    }

    private void lstAmbitos_SelectedIndexChanged(object? sender, EventArgs e)
    {
        int idx = lstAmbitos.SelectedIndex;
        // Also fires with -1 when the selection is cleared (by btnNuevo or Items.Clear), and then
        // the current form contents are left untouched.
        if (idx < 0 || idx >= _ambitos.Count) return;

        _ambitoSeleccionado = _ambitos[idx];
        lblSeccion.Text = _ambitoSeleccionado.Nombre;
        CargarEnFormulario(_ambitoSeleccionado);
        MostrarDetalle(true);
    }

    private void btnNuevo_Click(object? sender, EventArgs e)
    {
        // The selection is cleared first; the resulting SelectedIndexChanged returns early at -1,
        // and setting the field to null afterwards switches Save to create mode.
        lstAmbitos.SelectedIndex = -1;
        _ambitoSeleccionado = null;
        lblSeccion.Text = T("Amb_Nuevo");
        LimpiarFormulario();
        MostrarDetalle(true);
        txtNombre.Focus();
    }

    private void btnGuardar_Click(object? sender, EventArgs e)
    {
        // Both required checks return before any service call and move focus to the offending
        // field.
        if (string.IsNullOrWhiteSpace(txtNombre.Text))
        {
            MostrarAviso(T("Err_CampoObligatorio"), T("App_Aviso"));
            txtNombre.Focus();
            return;
        }

        if (cmbTipo.SelectedIndex < 0)
        {
            MostrarAviso(T("Err_CampoObligatorio"), T("App_Aviso"));
            cmbTipo.Focus();
            return;
        }

        ResultadoOperacion resultado;

        // Null selection means create, otherwise update the selected instance.
        if (_ambitoSeleccionado == null)
        {
            // Tipo is the combo index +1 (for example "personal" at index 1 gives 2). A blank
            // description becomes null, and the current user is recorded as both creator and
            // owner.
            var nuevo = new Ambito
            {
                IdTenant     = _usuario.IdTenant,
                Nombre       = txtNombre.Text.Trim(),
                Descripcion  = string.IsNullOrWhiteSpace(txtDescripcion.Text) ? null : txtDescripcion.Text.Trim(),
                Tipo         = cmbTipo.SelectedIndex + 1,
                IdCreadoPor  = _usuario.IdUsuario,
                IdPropietario = _usuario.IdUsuario
            };
            resultado = AmbitoService.Crear(nuevo);
        }
        else
        {
            // The trimmed values are written onto the selected instance, which is then passed to
            // Actualizar together with the acting user's id.
            _ambitoSeleccionado.Nombre      = txtNombre.Text.Trim();
            _ambitoSeleccionado.Descripcion = string.IsNullOrWhiteSpace(txtDescripcion.Text) ? null : txtDescripcion.Text.Trim();
            _ambitoSeleccionado.Tipo        = cmbTipo.SelectedIndex + 1;
            resultado = AmbitoService.Actualizar(_ambitoSeleccionado, _usuario.IdUsuario);
        }

        // On failure the form keeps the user's input and the list is not reloaded; Mensaje is
        // assumed to be set when Exitoso is false.
        if (!resultado.Exitoso)
        {
            MostrarError(resultado.Mensaje!, T("App_Error"));
            return;
        }

        MostrarExito(T("Amb_ExitoGuardado"), T("App_Nombre"));
        // After an update the edited item is reselected by id. After a create _ambitoSeleccionado
        // is still null, so no item is reselected and the form keeps the entered values.
        CargarAmbitos();
    }

    private void btnCancelar_Click(object? sender, EventArgs e)
    {
        // When editing, this reverts the fields from the stored object. When creating, it hides
        // the form and clears the list selection.
        if (_ambitoSeleccionado != null)
        {
            CargarEnFormulario(_ambitoSeleccionado);
        }
        else
        {
            MostrarDetalle(false);
            lstAmbitos.SelectedIndex = -1;
        }
    }

    private void btnDesactivar_Click(object? sender, EventArgs e)
    {
        // The button is only shown for an existing ámbito, but the handler still guards against
        // null.
        if (_ambitoSeleccionado == null) return;

        if (!PedirConfirmacion(T("Amb_ConfirmarDesactivar"), T("App_Aviso")))
            return;

        // Deactivation is keyed by ámbito id together with the user's tenant and user id.
        var resultado = AmbitoService.Desactivar(_ambitoSeleccionado.IdAmbito, _usuario.IdTenant, _usuario.IdUsuario);

        if (!resultado.Exitoso)
        {
            MostrarError(resultado.Mensaje!, T("App_Error"));
            return;
        }

        MostrarExito(T("Amb_ExitoDesactivado"), T("App_Nombre"));
        // Cleared before reloading so CargarAmbitos finds no id to reselect and the form goes back
        // to the placeholder.
        _ambitoSeleccionado = null;
        MostrarDetalle(false);
        CargarAmbitos();
    }

    // -----------------------------------------------------------------------
    // Dispose
    // -----------------------------------------------------------------------
    protected override void Dispose(bool disposing)
    {
        // Only the components container is disposed here; the base form disposes its child
        // controls.
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
    }
}
