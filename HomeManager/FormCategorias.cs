/*
 * Shows the categories of one scope as a tree on the left and an editor for the chosen category on
 * the right, with all controls built in code instead of by the designer. Category data comes from
 * CategoriaService, which returns both a root list (children in Hijas) and a flat list for each
 * scope id. _categoriaSeleccionada is the state that decides the editor's mode: set means edit an
 * existing category, null means create one. After a successful save, deactivation or
 * standard-category load, CargarCategorias rebuilds the tree and parent combo and reselects the
 * previously chosen id.
 */
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager
{
    public partial class FormCategorias : FormBase
    {
        /// <summary>
        /// Set once in the constructor; their tenant, user and scope ids are passed to every
        /// service call below.
        /// </summary>
        private readonly Usuario _usuario;
        private readonly Ambito _ambito;

        /// <summary>
        /// _arbol holds root categories whose children hang in Hijas and feeds the tree;
        /// _todasPlanas is the flat list that feeds the parent combo and ancestry lookups. Both are
        /// replaced on each reload.
        /// </summary>
        private List<Categoria> _arbol = new();
        private List<Categoria> _todasPlanas = new();
        /// <summary>
        /// Null means create mode: Guardar then calls Crear instead of Actualizar, Cancelar hides
        /// the editor, and Desactivar returns without doing anything.
        /// </summary>
        private Categoria? _categoriaSeleccionada;
        /// <summary>
        /// Remembers the category from which "new child" was started; the parent that is actually
        /// saved is read from cmbPadre, not from this field.
        /// </summary>
        private Categoria? _padreParaNueva;

        private readonly Panel pnlIzquierdo = new();
        private readonly Label lblTitulo = new();
        private readonly Button btnNueva = new();
        private readonly TreeView trvCategorias = new();

        private readonly Panel pnlDerecho = new();
        private readonly Panel pnlSinSeleccion = new();
        private readonly Label lblSinSeleccion = new();
        private readonly Button btnCargarPreestablecidas = new();

        private readonly Panel pnlDetalle = new();
        private readonly Label lblSeccion = new();
        private readonly Label lblNombre = new();
        private readonly TextBox txtNombre = new();
        private readonly Label lblDescripcion = new();
        private readonly TextBox txtDescripcion = new();
        private readonly Label lblTipo = new();
        private readonly ComboBox cmbTipo = new();
        private readonly Label lblPadre = new();
        private readonly ComboBox cmbPadre = new();
        private readonly Label lblIcono = new();
        private readonly TextBox txtIcono = new();
        private readonly Label lblOrden = new();
        private readonly NumericUpDown nudOrden = new();
        private readonly Label lblPreviewIcono = new();
        private readonly Button btnNuevaHija = new();
        private readonly Button btnGuardar = new();
        private readonly Button btnCancelar = new();
        private readonly Button btnDesactivar = new();

        /// <summary>
        /// Order matters: controls must exist before CargarCategorias fills the tree and combo.
        /// Load is hooked last, so the empty-scope prompt appears when the form is shown, not while
        /// it is being constructed.
        /// </summary>
        public FormCategorias(Usuario usuario, Ambito ambito)
        {
            _usuario = usuario;
            _ambito = ambito;
            InitializeComponent();
            ConstruirUI();
            CargarCategorias();
            Load += FormCategorias_Load;
        }

        private void FormCategorias_Load(object? sender, EventArgs e)
        {
            // No root categories means the scope has none at all, so the user is offered the
            // standard set.
            if (_arbol.Count == 0)
            {
                OfrecerCategoriasSiVacio();
            }
        }

        private void ConstruirUI()
        {
            Text = T("Cat_Titulo");
            Size = new Size(860, 600);
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(760, 520);
            FormBorderStyle = FormBorderStyle.FixedDialog;

            ConstruirPanelIzquierdo();
            ConstruirPanelDerecho();

            // The left panel is added last, so WinForms docks it first and the Fill panel only
            // gets the remaining width.
            Controls.Add(pnlDerecho);
            Controls.Add(pnlIzquierdo);
        }

        private void ConstruirPanelIzquierdo()
        {
            pnlIzquierdo.Dock = DockStyle.Left;
            // 280 wide with 12 px margins on both sides leaves the 256 px used by every child
            // below.
            pnlIzquierdo.Width = 280;
            pnlIzquierdo.BackColor = ColorGrisClaro;

            lblTitulo.Text = T("Cat_Titulo");
            lblTitulo.Font = FuenteSubtitulo;
            lblTitulo.ForeColor = ColorVerdeHeader;
            lblTitulo.AutoSize = false;
            lblTitulo.Size = new Size(256, 28);
            lblTitulo.Location = new Point(12, 12);

            btnNueva.Text = T("Cat_Nuevo");
            btnNueva.Size = new Size(256, 36);
            btnNueva.Location = new Point(12, 48);
            EstiloBotonPrincipal(btnNueva);
            btnNueva.UseVisualStyleBackColor = false;

            // Placed at 96, just under the button (48 + 36 = 84) plus a 12 px gap.
            trvCategorias.Location = new Point(12, 96);
            trvCategorias.Size = new Size(256, 460);
            trvCategorias.BorderStyle = BorderStyle.None;
            trvCategorias.BackColor = ColorGrisClaro;
            trvCategorias.Font = FuenteBase;
            trvCategorias.ShowLines = true;
            trvCategorias.ShowPlusMinus = true;
            trvCategorias.ShowRootLines = true;
            trvCategorias.FullRowSelect = true;
            // Keeps the selected node highlighted while focus is in the editor fields.
            trvCategorias.HideSelection = false;

            pnlIzquierdo.Controls.AddRange(new Control[] { lblTitulo, btnNueva, trvCategorias });

            btnNueva.Click += btnNueva_Click;
            trvCategorias.AfterSelect += trvCategorias_AfterSelect;
        }

        private void ConstruirPanelDerecho()
        {
            pnlDerecho.Dock = DockStyle.Fill;
            pnlDerecho.BackColor = ColorBlanco;

            pnlSinSeleccion.Dock = DockStyle.Fill;
            pnlSinSeleccion.BackColor = ColorBlanco;

            lblSinSeleccion.Text = T("Cat_SinSeleccion");
            lblSinSeleccion.Font = FuenteBase;
            lblSinSeleccion.ForeColor = Color.LightGray;
            lblSinSeleccion.TextAlign = ContentAlignment.MiddleCenter;
            lblSinSeleccion.Dock = DockStyle.Fill;

            btnCargarPreestablecidas.Text = T("Cat_CargarPreestablecidas");
            btnCargarPreestablecidas.Size = new Size(260, 36);
            btnCargarPreestablecidas.Visible = false;
            EstiloBotonSecundario(btnCargarPreestablecidas);
            // Runs the same confirm-and-load path that Load uses for an empty scope.
            btnCargarPreestablecidas.Click += (_, _) => OfrecerCategoriasSiVacio();

            // Re-centres the button on each resize, 32 px below the vertical middle so it sits
            // under the centred label; for a 580 px wide panel, X = (580 - 260) / 2 = 160.
            pnlSinSeleccion.Resize += (_, _) =>
            {
                btnCargarPreestablecidas.Location = new Point(
                    (pnlSinSeleccion.Width - btnCargarPreestablecidas.Width) / 2,
                    pnlSinSeleccion.Height / 2 + 32
                );
            };

            // Added before the full-size label, so the button stays in front of it in z-order and
            // remains clickable.
            pnlSinSeleccion.Controls.Add(btnCargarPreestablecidas);
            pnlSinSeleccion.Controls.Add(lblSinSeleccion);

            pnlDetalle.Dock = DockStyle.Fill;
            pnlDetalle.BackColor = ColorBlanco;
            pnlDetalle.AutoScroll = true;

            ConstruirCamposDetalle();

            // Both panels fill pnlDerecho and overlap; MostrarDetalle keeps exactly one of them
            // visible.
            pnlDerecho.Controls.Add(pnlDetalle);
            pnlDerecho.Controls.Add(pnlSinSeleccion);

            pnlDetalle.Visible = false;
            pnlSinSeleccion.Visible = true;
        }

        private void ConstruirCamposDetalle()
        {
            // y is a running cursor: each label advances it 22 px and each field 40 px (76 for the
            // multiline description), so the name label lands at 60, the name box at 82 and the
            // description label at 122.
            const int mx = 24;
            const int wField = 320;
            int y = 20;

            lblSeccion.Font = FuenteSubtitulo;
            lblSeccion.ForeColor = ColorVerdeHeader;
            lblSeccion.AutoSize = false;
            lblSeccion.Size = new Size(500, 28);
            lblSeccion.Location = new Point(mx, y);
            y += 40;

            lblNombre.Text = T("Cat_Nombre");
            lblNombre.AutoSize = true;
            lblNombre.Location = new Point(mx, y);
            y += 22;

            txtNombre.Location = new Point(mx, y);
            txtNombre.Size = new Size(wField, 28);
            y += 40;

            lblDescripcion.Text = T("Cat_Descripcion");
            lblDescripcion.AutoSize = true;
            lblDescripcion.Location = new Point(mx, y);
            y += 22;

            txtDescripcion.Location = new Point(mx, y);
            txtDescripcion.Size = new Size(wField, 60);
            txtDescripcion.Multiline = true;
            txtDescripcion.ScrollBars = ScrollBars.Vertical;
            y += 76;

            lblTipo.Text = T("Cat_Tipo");
            lblTipo.AutoSize = true;
            lblTipo.Location = new Point(mx, y);
            y += 22;

            cmbTipo.Location = new Point(mx, y);
            cmbTipo.Size = new Size(200, 28);
            cmbTipo.DropDownStyle = ComboBoxStyle.DropDownList;
            // Item order is tied to Categoria.Tipo: index i stands for Tipo i + 1, converted back
            // and forth in CargarEnFormulario and btnGuardar_Click.
            cmbTipo.Items.AddRange(new object[] { T("Cat_TipoGasto"), T("Cat_TipoIngreso"), T("Cat_TipoAmbos") });
            cmbTipo.SelectedIndex = 0;
            y += 40;

            lblPadre.Text = T("Cat_Padre");
            lblPadre.AutoSize = true;
            lblPadre.Location = new Point(mx, y);
            y += 22;

            cmbPadre.Location = new Point(mx, y);
            cmbPadre.Size = new Size(wField, 28);
            cmbPadre.DropDownStyle = ComboBoxStyle.DropDownList;
            y += 40;

            lblIcono.Text = T("Cat_Icono");
            lblIcono.AutoSize = true;
            lblIcono.Location = new Point(mx, y);
            y += 22;

            txtIcono.Location = new Point(mx, y);
            txtIcono.Size = new Size(80, 28);
            // MaxLength counts UTF-16 code units, so a single emoji outside the basic plane uses
            // two of the four.
            txtIcono.MaxLength = 4;

            lblPreviewIcono.Text = string.Empty;
            lblPreviewIcono.Font = new Font("Segoe UI Emoji", 18f);
            lblPreviewIcono.AutoSize = true;
            // Sits 10 px to the right of the 80 px icon box and 4 px higher so the 18 pt glyph
            // lines up with it.
            lblPreviewIcono.Location = new Point(mx + 90, y - 4);
            y += 40;

            lblOrden.Text = T("Cat_Orden");
            lblOrden.AutoSize = true;
            lblOrden.Location = new Point(mx, y);
            y += 22;

            nudOrden.Location = new Point(mx, y);
            nudOrden.Size = new Size(80, 28);
            nudOrden.Minimum = 0;
            nudOrden.Maximum = 999;
            nudOrden.Value = 0;
            y += 48;

            btnNuevaHija.Text = T("Cat_NuevaHija");
            btnNuevaHija.Size = new Size(140, 32);
            btnNuevaHija.Location = new Point(mx, y);
            EstiloBotonSecundario(btnNuevaHija);
            btnNuevaHija.UseVisualStyleBackColor = false;
            btnNuevaHija.Visible = false;
            y += 48;

            btnGuardar.Text = T("Cat_Guardar");
            btnGuardar.Size = new Size(120, 36);
            btnGuardar.Location = new Point(mx, y);
            EstiloBotonPrincipal(btnGuardar);
            btnGuardar.UseVisualStyleBackColor = false;

            btnCancelar.Text = T("Cat_Cancelar");
            btnCancelar.Size = new Size(100, 36);
            // Buttons are laid out in a row with 8 px gaps: Guardar spans 0-120, Cancelar starts
            // at 128 and spans 100, Desactivar starts at 236.
            btnCancelar.Location = new Point(mx + 128, y);
            EstiloBotonSecundario(btnCancelar);
            btnCancelar.UseVisualStyleBackColor = false;

            btnDesactivar.Text = T("Cat_Desactivar");
            btnDesactivar.Size = new Size(120, 36);
            btnDesactivar.Location = new Point(mx + 236, y);
            EstiloBotonPeligro(btnDesactivar);
            btnDesactivar.UseVisualStyleBackColor = false;
            btnDesactivar.Visible = false;

            pnlDetalle.Controls.AddRange(new Control[]
            {
                lblSeccion, lblNombre, txtNombre, lblDescripcion, txtDescripcion,
                lblTipo, cmbTipo, lblPadre, cmbPadre,
                lblIcono, txtIcono, lblPreviewIcono,
                lblOrden, nudOrden,
                btnNuevaHija, btnGuardar, btnCancelar, btnDesactivar
            });

            // Also fires when CargarEnFormulario sets the text, so the preview follows loaded
            // categories too.
            txtIcono.TextChanged += (_, _) => lblPreviewIcono.Text = txtIcono.Text;
            btnNuevaHija.Click += btnNuevaHija_Click;
            btnGuardar.Click += btnGuardar_Click;
            btnCancelar.Click += btnCancelar_Click;
            btnDesactivar.Click += btnDesactivar_Click;
        }

        /// <summary>
        /// Captures the selected id before reloading, because the reload replaces every Categoria
        /// object; -1 means nothing is selected, and only positive ids are looked up again.
        /// </summary>
        private void CargarCategorias()
        {
            int idSeleccionado = _categoriaSeleccionada?.IdCategoria ?? -1;

            _arbol = CategoriaService.ObtenerArbol(_ambito.IdAmbito);
            _todasPlanas = CategoriaService.ObtenerTodas(_ambito.IdAmbito);

            // Suppresses redraw while the tree is cleared and rebuilt, then repaints once at
            // EndUpdate.
            trvCategorias.BeginUpdate();
            trvCategorias.Nodes.Clear();
            foreach (Categoria cat in _arbol)
                trvCategorias.Nodes.Add(CrearNodo(cat));
            trvCategorias.ExpandAll();
            trvCategorias.EndUpdate();

            // Resets the combo to the full list; if a node is reselected, AfterSelect rebuilds it
            // again with that category excluded.
            CargarComboPadre(null);

            if (idSeleccionado > 0)
                SeleccionarNodoPorId(trvCategorias.Nodes, idSeleccionado);

            // The preset button is shown only while the scope has no root categories.
            btnCargarPreestablecidas.Visible = _arbol.Count == 0;
        }

        /// <summary>
        /// Does nothing unless the user confirms. On failure the error is shown and the tree is
        /// left as it was; on success the reload also hides the preset button once categories
        /// exist.
        /// </summary>
        private void OfrecerCategoriasSiVacio()
        {
            if (!PedirConfirmacion(T("Cat_OfrecerEstructura"), T("Cat_Titulo")))
                return;

            ResultadoOperacion resultado = InicializacionBDService.CargarCategoriasEstandar(
                _usuario.IdTenant, _ambito.IdAmbito, false, _usuario.IdUsuario);

            if (!resultado.Exitoso)
            {
                MostrarError(resultado.Mensaje, T("App_Error"));
                return;
            }

            MostrarExito(T("Cat_EstructuraCargada"), T("App_Nombre"));
            CargarCategorias();
        }

        /// <summary>
        /// Builds the node text as icon, name and a type arrow: a Tipo 1 category named "Luz"
        /// without an icon becomes "Luz ↑" in red, Tipo 2 gets "↓" in green, and any other type
        /// gets no arrow and grey text. Tag keeps the Categoria for selection and id lookup, and
        /// children are added by recursing through Hijas.
        /// </summary>
        private TreeNode CrearNodo(Categoria cat)
        {
            string iconoTexto = string.IsNullOrEmpty(cat.Icono) ? "" : cat.Icono + " ";
            string sufijo = cat.Tipo switch { 1 => " ↑", 2 => " ↓", _ => "" };
            var nodo = new TreeNode(iconoTexto + cat.Nombre + sufijo) { Tag = cat };
            nodo.ForeColor = cat.Tipo switch
            {
                1 => ColorRojoAlerta,
                2 => ColorVerdePrincipal,
                _ => ColorGrisTexto
            };

            foreach (Categoria hija in cat.Hijas)
                nodo.Nodes.Add(CrearNodo(hija));

            return nodo;
        }

        /// <summary>
        /// Index 0 is always the "no parent" entry. When excluir is given, that category and all of
        /// its descendants are left out, so it cannot be made its own ancestor and form a cycle.
        /// </summary>
        private void CargarComboPadre(Categoria? excluir)
        {
            cmbPadre.Items.Clear();
            cmbPadre.Items.Add(T("Cat_SinPadre"));
            foreach (Categoria cat in _todasPlanas)
            {
                if (excluir != null && (cat.IdCategoria == excluir.IdCategoria || EsDescendiente(cat, excluir.IdCategoria)))
                    continue;
                cmbPadre.Items.Add(new ComboCategoriaItem(cat));
            }
            cmbPadre.SelectedIndex = 0;
        }

        /// <summary>
        /// Walks parent ids upward through _todasPlanas. With C under B under A, EsDescendiente(C,
        /// A) sees B ≠ A, finds B, then sees B's parent equals A and returns true. It returns false
        /// at a root, or when a parent id is missing from the flat list.
        /// </summary>
        private bool EsDescendiente(Categoria cat, int idPosibleAncestro)
        {
            if (cat.IdCategoriaPadre == null) return false;
            if (cat.IdCategoriaPadre == idPosibleAncestro) return true;
            Categoria? padre = _todasPlanas.Find(c => c.IdCategoria == cat.IdCategoriaPadre);
            return padre != null && EsDescendiente(padre, idPosibleAncestro);
        }

        /// <summary>
        /// Depth-first search over each node and its children. Setting SelectedNode raises
        /// AfterSelect, which refills the editor with the freshly loaded object.
        /// </summary>
        private void SeleccionarNodoPorId(TreeNodeCollection nodos, int idCategoria)
        {
            foreach (TreeNode nodo in nodos)
            {
                if (nodo.Tag is Categoria cat && cat.IdCategoria == idCategoria)
                {
                    trvCategorias.SelectedNode = nodo;
                    return;
                }
                SeleccionarNodoPorId(nodo.Nodes, idCategoria);
            }
        }

        private void MostrarDetalle(bool mostrar)
        {
            pnlDetalle.Visible = mostrar;
            pnlSinSeleccion.Visible = !mostrar;
        }

        /// <summary>
        /// Tipo is expected to be 1 to 3 (combo index = Tipo - 1), and Orden is expected to be
        /// within nudOrden's 0 to 999 range.
        /// </summary>
        private void CargarEnFormulario(Categoria cat)
        {
            txtNombre.Text = cat.Nombre;
            txtDescripcion.Text = cat.Descripcion ?? string.Empty;
            cmbTipo.SelectedIndex = cat.Tipo - 1;
            txtIcono.Text = cat.Icono ?? string.Empty;
            nudOrden.Value = cat.Orden;

            CargarComboPadre(cat);
            if (cat.IdCategoriaPadre != null)
            {
                // Starts at 1 to skip the "no parent" entry; if the parent is not in the list, the
                // selection stays at index 0 as set by CargarComboPadre.
                for (int i = 1; i < cmbPadre.Items.Count; i++)
                {
                    if (cmbPadre.Items[i] is ComboCategoriaItem item &&
                        item.Categoria.IdCategoria == cat.IdCategoriaPadre)
                    {
                        cmbPadre.SelectedIndex = i;
                        break;
                    }
                }
            }
            else
            {
                cmbPadre.SelectedIndex = 0;
            }

            btnDesactivar.Visible = true;
            btnNuevaHija.Visible = true;
        }

        /// <summary>
        /// Does not touch cmbPadre, so callers set the parent selection themselves, either before
        /// or after calling this.
        /// </summary>
        private void LimpiarFormulario()
        {
            txtNombre.Text = string.Empty;
            txtDescripcion.Text = string.Empty;
            cmbTipo.SelectedIndex = 0;
            txtIcono.Text = string.Empty;
            nudOrden.Value = 0;
            lblPreviewIcono.Text = string.Empty;
            btnDesactivar.Visible = false;
            btnNuevaHija.Visible = false;
        }

        private void trvCategorias_AfterSelect(object? sender, TreeViewEventArgs e)
        {
            // Ignores nodes without a Categoria in Tag. Selecting a node also abandons any pending
            // new-child mode.
            if (e.Node?.Tag is not Categoria cat) return;
            _categoriaSeleccionada = cat;
            _padreParaNueva = null;
            lblSeccion.Text = cat.Nombre;
            CargarEnFormulario(cat);
            MostrarDetalle(true);
        }

        private void btnNueva_Click(object? sender, EventArgs e)
        {
            // Clears the tree selection and the selected category so Guardar will create; the
            // parent defaults to none.
            trvCategorias.SelectedNode = null;
            _categoriaSeleccionada = null;
            _padreParaNueva = null;
            CargarComboPadre(null);
            cmbPadre.SelectedIndex = 0;
            lblSeccion.Text = T("Cat_Nueva");
            LimpiarFormulario();
            MostrarDetalle(true);
            txtNombre.Focus();
        }

        private void btnNuevaHija_Click(object? sender, EventArgs e)
        {
            // Moves the selected category into _padreParaNueva and clears the selection, so saving
            // creates a new category. The combo is unfiltered here and the parent is preselected
            // before LimpiarFormulario, which leaves cmbPadre unchanged.
            _padreParaNueva = _categoriaSeleccionada;
            _categoriaSeleccionada = null;
            CargarComboPadre(null);
            if (_padreParaNueva != null)
            {
                for (int i = 1; i < cmbPadre.Items.Count; i++)
                {
                    if (cmbPadre.Items[i] is ComboCategoriaItem item &&
                        item.Categoria.IdCategoria == _padreParaNueva.IdCategoria)
                    {
                        cmbPadre.SelectedIndex = i;
                        break;
                    }
                }
            }
            lblSeccion.Text = T("Cat_NuevaHija");
            LimpiarFormulario();
            btnNuevaHija.Visible = false;
            btnDesactivar.Visible = false;
            MostrarDetalle(true);
            txtNombre.Focus();
        }

        private void btnGuardar_Click(object? sender, EventArgs e)
        {
            // Only the name is mandatory; empty description and icon are stored as null.
            if (string.IsNullOrWhiteSpace(txtNombre.Text))
            {
                MostrarAviso(T("Err_CampoObligatorio"), T("App_Aviso"));
                txtNombre.Focus();
                return;
            }

            int? idPadre = null;
            if (cmbPadre.SelectedIndex > 0 && cmbPadre.SelectedItem is ComboCategoriaItem itemPadre)
                idPadre = itemPadre.Categoria.IdCategoria;

            // In edit mode the selected instance is modified in place; in create mode a new
            // Categoria is filled instead.
            var cat = _categoriaSeleccionada ?? new Categoria();
            cat.IdTenant = _usuario.IdTenant;
            cat.IdAmbito = _ambito.IdAmbito;
            cat.Nombre = txtNombre.Text.Trim();
            cat.Descripcion = string.IsNullOrWhiteSpace(txtDescripcion.Text) ? null : txtDescripcion.Text.Trim();
            // Combo index 0, 1 or 2 becomes Tipo 1, 2 or 3.
            cat.Tipo = cmbTipo.SelectedIndex + 1;
            cat.IdCategoriaPadre = idPadre;
            cat.Icono = string.IsNullOrWhiteSpace(txtIcono.Text) ? null : txtIcono.Text.Trim();
            cat.Orden = (int)nudOrden.Value;

            ResultadoOperacion resultado = _categoriaSeleccionada == null
                ? CategoriaService.Crear(cat, _usuario.IdUsuario)
                : CategoriaService.Actualizar(cat, _usuario.IdUsuario);

            if (!resultado.Exitoso)
            {
                MostrarError(resultado.Mensaje, T("App_Error"));
                return;
            }

            MostrarExito(T("Cat_ExitoGuardado"), T("App_Nombre"));
            // After a create, the editor is hidden and nothing is reselected, since the selection
            // is null. After an update, the reload reselects the edited id and refreshes the form.
            if (_categoriaSeleccionada == null)
            {
                _padreParaNueva = null;
                MostrarDetalle(false);
            }
            CargarCategorias();
        }

        /// <summary>
        /// In edit mode, discards edits by reloading the stored category's values; in create mode,
        /// closes the editor and clears the tree selection.
        /// </summary>
        private void btnCancelar_Click(object? sender, EventArgs e)
        {
            if (_categoriaSeleccionada != null)
            {
                CargarEnFormulario(_categoriaSeleccionada);
            }
            else
            {
                MostrarDetalle(false);
                trvCategorias.SelectedNode = null;
            }
        }

        private void btnDesactivar_Click(object? sender, EventArgs e)
        {
            // The button is hidden in create mode; this also covers a call with nothing selected.
            if (_categoriaSeleccionada == null) return;

            if (!PedirConfirmacion(T("Cat_ConfirmarDesactivar"), T("App_Aviso")))
                return;

            ResultadoOperacion resultado = CategoriaService.Desactivar(
                _categoriaSeleccionada.IdCategoria,
                _usuario.IdTenant,
                _usuario.IdUsuario,
                _ambito.IdAmbito
            );

            if (!resultado.Exitoso)
            {
                MostrarError(resultado.Mensaje, T("App_Error"));
                return;
            }

            MostrarExito(T("Cat_ExitoDesactivada"), T("App_Nombre"));
            // The selection is cleared before the reload so the deactivated id is not searched for
            // again.
            _categoriaSeleccionada = null;
            MostrarDetalle(false);
            CargarCategorias();
        }

        /// <summary>
        /// Wraps a Categoria for cmbPadre, which displays ToString(). Any category that has a
        /// parent gets the same four-space indent whatever its depth, and items keep the order of
        /// _todasPlanas.
        /// </summary>
        private class ComboCategoriaItem
        {
            public Categoria Categoria { get; }
            public ComboCategoriaItem(Categoria cat) => Categoria = cat;
            public override string ToString()
            {
                string icono = string.IsNullOrEmpty(Categoria.Icono) ? "" : Categoria.Icono + " ";
                string sangria = Categoria.IdCategoriaPadre != null ? "    " : "";
                return sangria + icono + Categoria.Nombre;
            }
        }
    }
}
