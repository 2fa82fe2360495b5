/*
 * Shows and edits the spending budgets of one scope for a chosen month, using a card list on the
 * left and an edit panel on the right. The constructor builds the controls, then loads the
 * categories and finally the budgets with their spent amounts from PresupuestoService. Clicking a
 * card sets _presupuestoSeleccionado and fills the panel with most fields locked, while the
 * new-budget button clears that field and unlocks every field. Saving creates or edits through the
 * service, and deleting calls Desactivar; the list is then reloaded for the month held in
 * _anioActual and _mesActual. The month arrows change those two fields and clear the selection.
 */
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager
{
    /// <summary>
    /// Builds every control in code; InitializeComponent only creates the components container.
    /// </summary>
    public class FormPresupuestos : FormBase
    {
        /// <summary>
        /// Current user; its tenant and user ids are written onto every budget this form saves.
        /// </summary>
        private readonly Usuario _usuario;
        /// <summary>
        /// Scope whose categories and budgets are listed; its IdAmbito filters both service queries
        /// and is stamped on saved budgets.
        /// </summary>
        private readonly Ambito _ambito;

        /// <summary>
        /// Budgets for the shown month as returned by ObtenerConGasto, with spent amount and
        /// percentage; replaced on each reload.
        /// </summary>
        private List<Presupuesto> _presupuestos = new();
        /// <summary>
        /// Categories offered in cmbCategoria, and the lookup that ObtenerNombreCategoria falls
        /// back on for card and header names.
        /// </summary>
        private List<Categoria> _categorias = new();
        /// <summary>
        /// Year and month of the list being shown, starting at today's date; the arrow buttons move
        /// them and new budgets default to them.
        /// </summary>
        private int _anioActual;
        private int _mesActual;
        /// <summary>
        /// Null while creating a new budget or when nothing is open; otherwise the budget whose
        /// values fill the edit panel, and it decides whether saving calls Crear or Editar.
        /// </summary>
        private Presupuesto? _presupuestoSeleccionado;

        /// <summary>
        /// Created in InitializeComponent and disposed in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer? components = null;

        // ── Controles ─────────────────────────────────────────
        private Panel pnlFiltros = new();
        private Button btnMesAnterior = new();
        private Label lblMesActual = new();
        private Button btnMesSiguiente = new();
        private Button btnNuevo = new();

        private Panel pnlIzquierdo = new();
        private Panel pnlLista = new();

        private Panel pnlDerecho = new();
        private Panel pnlSinSeleccion = new();
        private Label lblSinSeleccion = new();
        private Panel pnlDetalle = new();
        private Label lblSeccion = new();
        private Label lblCategoria = new();
        private ComboBox cmbCategoria = new();
        private Label lblImporte = new();
        private TextBox txtImporte = new();
        private Label lblPeriodo = new();
        private ComboBox cmbPeriodo = new();
        private Label lblMes = new();
        private ComboBox cmbMes = new();
        private Label lblAnio = new();
        private NumericUpDown nudAnio = new();
        private Panel pnlResumen = new();
        private Label lblResumenGastado = new();
        private Label lblResumenBarra = new();
        private Panel pnlBarraFondo = new();
        private Panel pnlBarraProgreso = new();
        private Label lblResumenEstado = new();
        private Button btnGuardar = new();
        private Button btnCancelar = new();
        private Button btnEliminar = new();

        // ── Combo item para categoría con indentación ─────────

        private class ComboCategItem
        {
            /// <summary>
            /// Wraps a category so the combo can show formatted text while saving still reads the
            /// category's id.
            /// </summary>
            public Categoria Categoria { get; }
            public ComboCategItem(Categoria cat) { Categoria = cat; }
            /// <summary>
            /// The combo shows this text: subcategories (those with a parent id) get four leading
            /// spaces, and an icon, if any, goes before the name with a space, so the names read
            /// like a tree.
            /// </summary>
            public override string ToString()
            {
                string ind = Categoria.IdCategoriaPadre != null ? "    " : "";
                string icono = string.IsNullOrEmpty(Categoria.Icono) ? "" : Categoria.Icono + " ";
                return ind + icono + Categoria.Nombre;
            }
        }

        // ── Constructor ───────────────────────────────────────

        public FormPresupuestos(Usuario usuario, Ambito ambito)
        {
            // Year and month must be set before ConstruirUI, because the month label and the month
            // and year controls read them; with both still at 0, building the DateTime or setting
            // nudAnio below its minimum of 2000 would throw.
            _usuario = usuario;
            _ambito = ambito;
            _anioActual = DateTime.Today.Year;
            _mesActual = DateTime.Today.Month;

            InitializeComponent();
            ConstruirUI();
            // Categories load before the budgets so that cards whose budget has no Categoria
            // object can still find a name in _categorias.
            CargarCategorias();
            CargarPresupuestos();
        }

        // ── Construcción de UI ────────────────────────────────

        private void ConstruirUI()
        {
            // Sizes and caption of the form; the three sections are built before being added.
            Text = T("Pre_Titulo");
            Size = new Size(960, 640);
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(800, 520);
            FormBorderStyle = FormBorderStyle.Sizable;

            ConstruirFiltros();
            ConstruirPanelIzquierdo();
            ConstruirPanelDerecho();

            // The Fill panel is added first and the Top panel last, so the Top and Left panels
            // dock first and the right panel fills only the space they leave.
            Controls.Add(pnlDerecho);
            Controls.Add(pnlIzquierdo);
            Controls.Add(pnlFiltros);
        }

        /// <summary>
        /// Top bar: previous arrow, month label, next arrow and new button laid out in a row from x
        /// = 8, each 8 pixels after the one before (8, 48, 236), with an extra gap before the new
        /// button at 286.
        /// </summary>
        private void ConstruirFiltros()
        {
            pnlFiltros.Dock = DockStyle.Top;
            pnlFiltros.Height = 52;
            pnlFiltros.BackColor = ColorGrisClaro;
            pnlFiltros.Padding = new Padding(8, 8, 8, 8);

            btnMesAnterior.Text = "◀";
            btnMesAnterior.Size = new Size(32, 32);
            btnMesAnterior.Location = new Point(8, 10);
            btnMesAnterior.FlatStyle = FlatStyle.Flat;
            btnMesAnterior.FlatAppearance.BorderSize = 0;
            btnMesAnterior.BackColor = ColorVerdePrincipal;
            btnMesAnterior.ForeColor = ColorBlanco;
            btnMesAnterior.Font = FuenteBase;
            btnMesAnterior.UseVisualStyleBackColor = false;

            lblMesActual.Text = ObtenerTextoMes();
            lblMesActual.Font = FuenteSubtitulo;
            lblMesActual.ForeColor = ColorVerdeHeader;
            lblMesActual.AutoSize = false;
            lblMesActual.Size = new Size(180, 32);
            lblMesActual.Location = new Point(48, 10);
            lblMesActual.TextAlign = ContentAlignment.MiddleCenter;

            btnMesSiguiente.Text = "▶";
            btnMesSiguiente.Size = new Size(32, 32);
            btnMesSiguiente.Location = new Point(236, 10);
            btnMesSiguiente.FlatStyle = FlatStyle.Flat;
            btnMesSiguiente.FlatAppearance.BorderSize = 0;
            btnMesSiguiente.BackColor = ColorVerdePrincipal;
            btnMesSiguiente.ForeColor = ColorBlanco;
            btnMesSiguiente.Font = FuenteBase;
            btnMesSiguiente.UseVisualStyleBackColor = false;

            btnNuevo.Text = T("Pre_Nuevo");
            btnNuevo.Size = new Size(160, 32);
            btnNuevo.Location = new Point(286, 10);
            EstiloBotonPrincipal(btnNuevo);
            btnNuevo.UseVisualStyleBackColor = false;

            pnlFiltros.Controls.AddRange(new Control[]
            {
                btnMesAnterior, lblMesActual, btnMesSiguiente, btnNuevo
            });

            btnMesAnterior.Click += btnMesAnterior_Click;
            btnMesSiguiente.Click += btnMesSiguiente_Click;
            btnNuevo.Click += btnNuevo_Click;
        }

        /// <summary>
        /// Left column of fixed width 420; pnlLista holds the cards and scrolls when they pass its
        /// height.
        /// </summary>
        private void ConstruirPanelIzquierdo()
        {
            pnlIzquierdo.Dock = DockStyle.Left;
            pnlIzquierdo.Width = 420;
            pnlIzquierdo.BackColor = ColorGrisClaro;

            pnlLista.Dock = DockStyle.Fill;
            pnlLista.BackColor = ColorGrisClaro;
            pnlLista.AutoScroll = true;
            pnlLista.Padding = new Padding(8);
            pnlIzquierdo.Controls.Add(pnlLista);
        }

        /// <summary>
        /// Two Fill panels share the right side and only one is visible at a time; MostrarDetalle
        /// switches them, starting with the placeholder.
        /// </summary>
        private void ConstruirPanelDerecho()
        {
            pnlDerecho.Dock = DockStyle.Fill;
            pnlDerecho.BackColor = ColorBlanco;

            // Panel "seleccione" placeholder
            pnlSinSeleccion.Dock = DockStyle.Fill;
            pnlSinSeleccion.BackColor = ColorBlanco;
            lblSinSeleccion.Text = "Selecciona un presupuesto\no crea uno nuevo.";
            lblSinSeleccion.Font = FuenteBase;
            lblSinSeleccion.ForeColor = Color.LightGray;
            lblSinSeleccion.TextAlign = ContentAlignment.MiddleCenter;
            lblSinSeleccion.Dock = DockStyle.Fill;
            pnlSinSeleccion.Controls.Add(lblSinSeleccion);

            // Panel detalle
            pnlDetalle.Dock = DockStyle.Fill;
            pnlDetalle.BackColor = ColorBlanco;
            pnlDetalle.AutoScroll = true;
            ConstruirCamposDetalle();

            pnlDerecho.Controls.Add(pnlDetalle);
            pnlDerecho.Controls.Add(pnlSinSeleccion);

            pnlDetalle.Visible = false;
            pnlSinSeleccion.Visible = true;
        }

        /// <summary>
        /// Lays the fields out top to bottom: each label sits at y, its control 22 pixels lower,
        /// and the next label 38 below the control. From y = 16 this puts the category label at 54,
        /// the amount box at 136, the year box at 316, the summary at 364 and the buttons at 460.
        /// </summary>
        private void ConstruirCamposDetalle()
        {
            int x = 20, y = 16, anchoCombo = 300;

            lblSeccion.Font = FuenteSubtitulo;
            lblSeccion.ForeColor = ColorVerdeHeader;
            lblSeccion.AutoSize = false;
            lblSeccion.Size = new Size(380, 28);
            lblSeccion.Location = new Point(x, y);
            y += 38;

            lblCategoria.Text = T("Pre_Categoria");
            lblCategoria.AutoSize = true;
            lblCategoria.Location = new Point(x, y); y += 22;
            cmbCategoria.Location = new Point(x, y);
            cmbCategoria.Size = new Size(anchoCombo, 28);
            cmbCategoria.DropDownStyle = ComboBoxStyle.DropDownList;
            y += 38;

            lblImporte.Text = T("Pre_Importe");
            lblImporte.AutoSize = true;
            lblImporte.Location = new Point(x, y); y += 22;
            txtImporte.Location = new Point(x, y);
            txtImporte.Size = new Size(140, 28);
            // The amount is read back later with decimal.TryParse, which follows the current
            // culture's number format.
            txtImporte.Text = "0,00";
            y += 38;

            lblPeriodo.Text = T("Pre_Periodo");
            lblPeriodo.AutoSize = true;
            lblPeriodo.Location = new Point(x, y); y += 22;
            cmbPeriodo.Location = new Point(x, y);
            cmbPeriodo.Size = new Size(160, 28);
            cmbPeriodo.DropDownStyle = ComboBoxStyle.DropDownList;
            // Item order matters: index 0, 1, 2 map to Periodo 1, 2, 3 on save (index + 1) and
            // back on load (Periodo - 1); ActualizarVisibilidadMes also treats index 2 as the one
            // with no month.
            cmbPeriodo.Items.AddRange(new object[] { T("Pre_PeriodoMensual"), T("Pre_PeriodoTrimestral"), T("Pre_PeriodoAnual") });
            cmbPeriodo.SelectedIndex = 0;
            y += 38;

            lblMes.Text = T("Pre_Mes");
            lblMes.AutoSize = true;
            lblMes.Location = new Point(x, y); y += 22;
            cmbMes.Location = new Point(x, y);
            cmbMes.Size = new Size(160, 28);
            cmbMes.DropDownStyle = ComboBoxStyle.DropDownList;
            // Month names come from a fixed year in the current culture, so index 0 is the first
            // month and the month number is index + 1.
            for (int m = 1; m <= 12; m++)
                cmbMes.Items.Add(new DateTime(2000, m, 1).ToString("MMMM"));
            cmbMes.SelectedIndex = _mesActual - 1;
            y += 38;

            lblAnio.Text = T("Pre_Anio");
            lblAnio.AutoSize = true;
            lblAnio.Location = new Point(x, y); y += 22;
            nudAnio.Location = new Point(x, y);
            nudAnio.Size = new Size(100, 28);
            // Setting Value outside 2000 to 2100 throws, so the current year and a loaded budget's
            // year must lie in this range.
            nudAnio.Minimum = 2000; nudAnio.Maximum = 2100;
            nudAnio.Value = _anioActual;
            nudAnio.Font = FuenteBase;
            y += 48;

            // Resumen de gasto actual
            pnlResumen.Location = new Point(x, y);
            pnlResumen.Size = new Size(anchoCombo, 80);
            pnlResumen.BackColor = ColorGrisClaro;
            pnlResumen.Visible = false;

            lblResumenGastado.AutoSize = true;
            lblResumenGastado.Font = FuentePequena;
            lblResumenGastado.ForeColor = ColorGrisTexto;
            lblResumenGastado.Location = new Point(8, 8);

            lblResumenBarra.Text = T("Pre_Gastado") + ":";
            lblResumenBarra.AutoSize = true;
            lblResumenBarra.Font = FuentePequena;
            lblResumenBarra.ForeColor = ColorGrisTexto;
            lblResumenBarra.Location = new Point(8, 28);

            pnlBarraFondo.Location = new Point(8, 44);
            // The track is the combo width minus 8 pixels of margin on each side, 284 pixels;
            // ActualizarResumen scales the fill against this width.
            pnlBarraFondo.Size = new Size(anchoCombo - 16, 14);
            pnlBarraFondo.BackColor = Color.LightGray;

            pnlBarraProgreso.Location = new Point(0, 0);
            pnlBarraProgreso.Size = new Size(0, 14);
            pnlBarraProgreso.BackColor = ColorVerdePrincipal;
            pnlBarraFondo.Controls.Add(pnlBarraProgreso);

            lblResumenEstado.AutoSize = true;
            // A separate bold font built from the small font for the status text.
            lblResumenEstado.Font = new Font(FuentePequena.FontFamily, FuentePequena.Size, FontStyle.Bold);
            lblResumenEstado.Location = new Point(8, 60);

            pnlResumen.Controls.AddRange(new Control[]
            { lblResumenGastado, lblResumenBarra, pnlBarraFondo, lblResumenEstado });
            y += 96;

            btnGuardar.Text = T("Pre_Guardar");
            btnGuardar.Size = new Size(110, 34);
            btnGuardar.Location = new Point(x, y);
            EstiloBotonPrincipal(btnGuardar);
            btnGuardar.UseVisualStyleBackColor = false;

            btnCancelar.Text = T("Pre_Cancelar");
            btnCancelar.Size = new Size(90, 34);
            btnCancelar.Location = new Point(x + 118, y);
            EstiloBotonSecundario(btnCancelar);
            btnCancelar.UseVisualStyleBackColor = false;

            btnEliminar.Text = T("Pre_Eliminar");
            btnEliminar.Size = new Size(110, 34);
            btnEliminar.Location = new Point(x, y + 42);
            EstiloBotonPeligro(btnEliminar);
            btnEliminar.UseVisualStyleBackColor = false;
            btnEliminar.Visible = false;

            pnlDetalle.Controls.AddRange(new Control[]
            {
                lblSeccion, lblCategoria, cmbCategoria,
                lblImporte, txtImporte,
                lblPeriodo, cmbPeriodo,
                lblMes, cmbMes,
                lblAnio, nudAnio,
                pnlResumen,
                btnGuardar, btnCancelar, btnEliminar
            });

            cmbPeriodo.SelectedIndexChanged += cmbPeriodo_SelectedIndexChanged;
            btnGuardar.Click += btnGuardar_Click;
            btnCancelar.Click += btnCancelar_Click;
            btnEliminar.Click += btnEliminar_Click;
        }

        // ── Carga de datos ────────────────────────────────────

        private void CargarCategorias()
        {
            // Keeps only categories whose Tipo is 1 or 3; the first one is preselected when the
            // list is not empty.
            _categorias = CategoriaService.ObtenerTodas(_ambito.IdAmbito)
                .Where(c => c.Tipo == 1 || c.Tipo == 3)
                .ToList();

            cmbCategoria.Items.Clear();
            foreach (var cat in _categorias)
                cmbCategoria.Items.Add(new ComboCategItem(cat));
            if (cmbCategoria.Items.Count > 0) cmbCategoria.SelectedIndex = 0;
        }

        /// <summary>
        /// Reloads the list for _anioActual and _mesActual and rebuilds every card; the month label
        /// is refreshed here too, because the arrow handlers call only this method.
        /// </summary>
        private void CargarPresupuestos()
        {
            lblMesActual.Text = ObtenerTextoMes();
            _presupuestos = PresupuestoService.ObtenerConGasto(_ambito.IdAmbito, _anioActual, _mesActual);
            pnlLista.Controls.Clear();

            // With no budgets for the month a grey message label takes the place of the cards.
            if (_presupuestos.Count == 0)
            {
                var lbl = new Label
                {
                    Text = T("Pre_SinPresupuestos"),
                    Font = FuenteBase,
                    ForeColor = Color.LightGray,
                    AutoSize = false,
                    Size = new Size(390, 60),
                    Location = new Point(8, 16),
                    TextAlign = ContentAlignment.MiddleCenter
                };
                pnlLista.Controls.Add(lbl);
                return;
            }

            // Cards are stacked 8 pixels apart: at 86 pixels high they land at y = 8, 102, 196 and
            // so on.
            int posY = 8;
            foreach (Presupuesto p in _presupuestos)
            {
                var card = CrearTarjetaPresupuesto(p, posY);
                pnlLista.Controls.Add(card);
                posY += card.Height + 8;
            }
        }

        /// <summary>
        /// Builds one clickable card: a colour strip, category name, period and status, spent and
        /// budget amounts, a percentage and a bar. Exceeded wins over warning, which wins over
        /// normal, for both the colour and the status text key.
        /// </summary>
        private Panel CrearTarjetaPresupuesto(Presupuesto p, int posY)
        {
            Color colorEstado = p.EstaExcedido ? ColorRojoAlerta
                               : p.EstaEnAviso ? ColorNaranjaAviso
                               : ColorVerdePrincipal;

            var card = new Panel
            {
                Location = new Point(8, posY),
                Size = new Size(392, 86),
                BackColor = ColorBlanco,
                Cursor = Cursors.Hand,
                Tag = p
            };

            var pnlSemaforo = new Panel
            {
                Dock = DockStyle.Left,
                Width = 6,
                BackColor = colorEstado
            };

            // Uses the category loaded with the budget when there is one, else the name looked up
            // in _categorias.
            string nombreCat = p.Categoria?.Nombre ?? ObtenerNombreCategoria(p.IdCategoria);

            var lblNombre = new Label
            {
                Text = nombreCat,
                Font = FuenteBase,
                ForeColor = ColorGrisTexto,
                AutoSize = false,
                Size = new Size(240, 20),
                Location = new Point(14, 8),
                TextAlign = ContentAlignment.MiddleLeft
            };

            var lblPeriodo = new Label
            {
                Text = p.PeriodoDescripcion + "  •  " + T("Pre_Estado_" + (p.EstaExcedido ? "Excedido" : p.EstaEnAviso ? "Aviso" : "Normal")),
                Font = FuentePequena,
                ForeColor = colorEstado,
                AutoSize = false,
                Size = new Size(360, 16),
                Location = new Point(14, 28),
                TextAlign = ContentAlignment.MiddleLeft
            };

            var lblImporte = new Label
            {
                Text = $"{p.ImporteGastado:N2} € / {p.Importe:N2} €",
                Font = FuentePequena,
                ForeColor = Color.Gray,
                AutoSize = false,
                Size = new Size(360, 16),
                Location = new Point(14, 44),
                TextAlign = ContentAlignment.MiddleLeft
            };

            // Mini barra de progreso
            var pnlBarFondo = new Panel
            {
                Location = new Point(14, 64),
                Size = new Size(368, 10),
                BackColor = Color.FromArgb(220, 220, 220)
            };
            // Bar width is the used percentage of 368 pixels, capped at 368: 50 percent gives 184,
            // and 150 percent gives 552, which is capped to 368. A budget of zero or less draws no
            // bar.
            int anchoBar = p.Importe > 0
                ? (int)Math.Min(368, 368 * p.PorcentajeUsado / 100)
                : 0;
            var pnlBarProg = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(anchoBar, 10),
                BackColor = colorEstado
            };
            pnlBarFondo.Controls.Add(pnlBarProg);

            var lblPct = new Label
            {
                Text = $"{p.PorcentajeUsado}%",
                Font = FuentePequena,
                ForeColor = colorEstado,
                AutoSize = false,
                Size = new Size(50, 16),
                Location = new Point(330, 44),
                TextAlign = ContentAlignment.MiddleRight
            };

            card.Controls.AddRange(new Control[] { pnlSemaforo, lblNombre, lblPeriodo, lblImporte, lblPct, pnlBarFondo });

            // The card's child controls cover most of its surface and take their own clicks, so
            // the handler is added to the card and to each control added to it.
            card.Click += (s, e) => SeleccionarPresupuesto(p);
            foreach (Control c in card.Controls) c.Click += (s, e) => SeleccionarPresupuesto(p);

            return card;
        }

        /// <summary>
        /// Returns the name from the loaded categories, or "#" plus the id (for example "#17") when
        /// the id is not among them.
        /// </summary>
        private string ObtenerNombreCategoria(int idCategoria)
        {
            return _categorias.FirstOrDefault(c => c.IdCategoria == idCategoria)?.Nombre ?? $"#{idCategoria}";
        }

        // ── Lógica UI ─────────────────────────────────────────

        private void MostrarDetalle(bool mostrar)
        {
            pnlDetalle.Visible = mostrar;
            pnlSinSeleccion.Visible = !mostrar;
        }

        /// <summary>
        /// Month and year as text in the current culture, shown between the arrows.
        /// </summary>
        private string ObtenerTextoMes()
        {
            var fecha = new DateTime(_anioActual, _mesActual, 1);
            return fecha.ToString("MMMM yyyy");
        }

        /// <summary>
        /// Only the annual period, index 2, hides the month; saving then stores month 0.
        /// </summary>
        private void ActualizarVisibilidadMes()
        {
            bool mostrarMes = cmbPeriodo.SelectedIndex < 2; // Mensual (0) o Trimestral (1)
            lblMes.Visible = mostrarMes;
            cmbMes.Visible = mostrarMes;
        }

        /// <summary>
        /// Fills the panel from an existing budget and locks everything but the amount.
        /// </summary>
        private void CargarEnFormulario(Presupuesto p)
        {
            lblSeccion.Text = ObtenerNombreCategoria(p.IdCategoria);

            // Clearing the selection first stops the category of an earlier budget from staying
            // selected when no item matches.
            cmbCategoria.SelectedIndex = -1;
            for (int i = 0; i < cmbCategoria.Items.Count; i++)
            {
                // If the budget's category is not in the filtered combo, the loop never matches.
                // The combo then stays without a selection, and saving keeps the budget's own
                // category.
                if (cmbCategoria.Items[i] is ComboCategItem ci && ci.Categoria.IdCategoria == p.IdCategoria)
                {
                    cmbCategoria.SelectedIndex = i;
                    break;
                }
            }
            cmbCategoria.Enabled = false; // No se puede cambiar la categoría en edición

            txtImporte.Text = p.Importe.ToString("N2");
            // A change of index raises SelectedIndexChanged, which updates the month's visibility
            // for the loaded period.
            cmbPeriodo.SelectedIndex = p.Periodo - 1;
            cmbPeriodo.Enabled = false;
            // Annual budgets are stored with month 0; Math.Max turns that into index 0 instead of
            // the invalid -1.
            cmbMes.SelectedIndex = Math.Max(0, p.Mes - 1);
            cmbMes.Enabled = false;
            nudAnio.Value = p.Anio;
            nudAnio.Enabled = false;

            // Resumen
            pnlResumen.Visible = true;
            ActualizarResumen(p);

            btnEliminar.Visible = true;
        }

        /// <summary>
        /// Writes spent and remaining amounts and sizes the bar against the 284-pixel track: 75
        /// percent gives 213 pixels, and anything over 100 fills the track. Colour and status
        /// follow the same order as the cards.
        /// </summary>
        private void ActualizarResumen(Presupuesto p)
        {
            lblResumenGastado.Text = $"{T("Pre_Gastado")}: {p.ImporteGastado:N2} €  {T("Pre_Disponible")}: {p.ImporteRestante:N2} €";

            int anchoBar = pnlBarraFondo.Width;
            int anchoProg = p.Importe > 0 ? (int)Math.Min(anchoBar, anchoBar * p.PorcentajeUsado / 100) : 0;
            pnlBarraProgreso.Width = anchoProg;

            Color c = p.EstaExcedido ? ColorRojoAlerta : p.EstaEnAviso ? ColorNaranjaAviso : ColorVerdePrincipal;
            pnlBarraProgreso.BackColor = c;
            lblResumenEstado.Text = p.EstaExcedido ? T("Pre_Estado_Excedido")
                                  : p.EstaEnAviso ? T("Pre_Estado_Aviso")
                                  : T("Pre_Estado_Normal");
            lblResumenEstado.ForeColor = c;
        }

        /// <summary>
        /// Resets the panel for a new budget, with defaults from the shown month and every field
        /// unlocked.
        /// </summary>
        private void LimpiarFormulario()
        {
            lblSeccion.Text = T("Pre_Nuevo");
            cmbCategoria.Enabled = true;
            if (cmbCategoria.Items.Count > 0) cmbCategoria.SelectedIndex = 0;
            txtImporte.Text = "0,00";
            cmbPeriodo.SelectedIndex = 0;
            cmbPeriodo.Enabled = true;
            cmbMes.SelectedIndex = _mesActual - 1;
            cmbMes.Enabled = true;
            nudAnio.Value = _anioActual;
            nudAnio.Enabled = true;
            pnlResumen.Visible = false;
            btnEliminar.Visible = false;
            // Called directly because setting the period index to 0 raises no change event when it
            // is already 0.
            ActualizarVisibilidadMes();
        }

        // ── Eventos ───────────────────────────────────────────

        private void SeleccionarPresupuesto(Presupuesto p)
        {
            _presupuestoSeleccionado = p;
            CargarEnFormulario(p);
            MostrarDetalle(true);
            txtImporte.Focus();
        }

        /// <summary>
        /// AddMonths handles the year change, so month 1 steps back to month 12 of the year before.
        /// The selection is cleared because the reloaded list no longer holds the open budget.
        /// </summary>
        private void btnMesAnterior_Click(object sender, EventArgs e)
        {
            var fecha = new DateTime(_anioActual, _mesActual, 1).AddMonths(-1);
            _anioActual = fecha.Year;
            _mesActual = fecha.Month;
            _presupuestoSeleccionado = null;
            MostrarDetalle(false);
            CargarPresupuestos();
        }

        private void btnMesSiguiente_Click(object sender, EventArgs e)
        {
            var fecha = new DateTime(_anioActual, _mesActual, 1).AddMonths(1);
            _anioActual = fecha.Year;
            _mesActual = fecha.Month;
            _presupuestoSeleccionado = null;
            MostrarDetalle(false);
            CargarPresupuestos();
        }

        /// <summary>
        /// Keeps the month field shown or hidden in step with the chosen period while the user
        /// edits.
        /// </summary>
        private void cmbPeriodo_SelectedIndexChanged(object sender, EventArgs e)
        {
            ActualizarVisibilidadMes();
        }

        /// <summary>
        /// A null selection makes the next save call Crear.
        /// </summary>
        private void btnNuevo_Click(object sender, EventArgs e)
        {
            _presupuestoSeleccionado = null;
            LimpiarFormulario();
            MostrarDetalle(true);
            txtImporte.Focus();
        }

        /// <summary>
        /// Checks the input, writes the form values onto either the selected budget or a new one,
        /// and calls Crear or Editar depending on whether one was selected.
        /// </summary>
        private void btnGuardar_Click(object sender, EventArgs e)
        {
            var catItem = cmbCategoria.SelectedItem as ComboCategItem;
            // A category is required only for a new budget; when editing, a missing combo item is
            // allowed.
            if (catItem == null && _presupuestoSeleccionado == null) { MostrarAviso(T("Err_CampoObligatorio"), T("App_Aviso")); cmbCategoria.Focus(); return; }
            // The amount must parse in the current culture and be greater than zero; text such as
            // "abc", "0" or "-5" is refused with a warning and the box gets focus.
            if (!decimal.TryParse(txtImporte.Text, out decimal importe) || importe <= 0) { MostrarAviso(T("Err_ImporteInvalido"), T("App_Aviso")); txtImporte.Focus(); return; }
            int periodo = cmbPeriodo.SelectedIndex + 1;
            int mes = cmbMes.SelectedIndex + 1;
            int anio = (int)nudAnio.Value;
            // An annual budget (period 3) is saved with month 0, whatever the hidden month combo
            // holds.
            if (periodo == 3) mes = 0;

            // When editing, the selected object itself is updated and passed to Editar.
            var presupuesto = _presupuestoSeleccionado ?? new Presupuesto();
            presupuesto.IdTenant = _usuario.IdTenant;
            presupuesto.IdAmbito = _ambito.IdAmbito;
            presupuesto.IdUsuario = _usuario.IdUsuario;
            // The combo's category wins; without a selected item the budget keeps its current
            // category.
            presupuesto.IdCategoria = catItem?.Categoria.IdCategoria ?? presupuesto.IdCategoria;
            presupuesto.Importe = importe;
            presupuesto.Periodo = periodo;
            presupuesto.Mes = mes;
            presupuesto.Anio = anio;

            var res = _presupuestoSeleccionado == null
                ? PresupuestoService.Crear(presupuesto)
                : PresupuestoService.Editar(presupuesto);

            // On failure the service message is shown and the panel stays open with what the user
            // typed.
            if (!res.Exitoso) { MostrarError(res.Mensaje, T("App_Error")); return; }

            MostrarExito(T("Pre_ExitoGuardado"), T("App_Nombre"));
            // After a save the panel closes and the list is reloaded, so the card shows the
            // amounts the service returns.
            _presupuestoSeleccionado = null;
            MostrarDetalle(false);
            CargarPresupuestos();
        }

        /// <summary>
        /// With a budget open, its values are reloaded into the fields, undoing unsaved edits; for
        /// a new budget the panel is closed.
        /// </summary>
        private void btnCancelar_Click(object sender, EventArgs e)
        {
            if (_presupuestoSeleccionado != null)
                CargarEnFormulario(_presupuestoSeleccionado);
            else
                MostrarDetalle(false);
        }

        /// <summary>
        /// Needs an open budget and the user's confirmation before calling Desactivar with its id;
        /// on success the panel closes and the list reloads.
        /// </summary>
        private void btnEliminar_Click(object sender, EventArgs e)
        {
            if (_presupuestoSeleccionado == null) return;
            if (!PedirConfirmacion(T("Pre_ConfirmarEliminar"), T("App_Aviso"))) return;

            var res = PresupuestoService.Desactivar(_presupuestoSeleccionado.IdPresupuesto);
            if (!res.Exitoso) { MostrarError(res.Mensaje, T("App_Error")); return; }

            MostrarExito(T("Pre_ExitoEliminado"), T("App_Nombre"));
            _presupuestoSeleccionado = null;
            MostrarDetalle(false);
            CargarPresupuestos();
        }

        // ── Infraestructura del formulario ────────────────────

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Only creates the container; all other controls are built in ConstruirUI.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
