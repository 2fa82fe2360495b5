/*
 * Shows one scope's savings goals as a list of clickable cards on the left and, on the right,
 * either a placeholder or an editor with a progress summary and state buttons. On load it
 * translates captions, fills the icon list and builds cards from MetaService.ObtenerTodas.
 * Clicking anywhere on a card calls SeleccionarMeta, which fills the editor and highlights that
 * card. The two fields _metaSeleccionada and _modoNuevo decide whether Guardar creates or edits
 * and what Cancelar restores. After each successful service call the list is rebuilt and the goal
 * is fetched again by id and reselected, so cards and editor both show the stored values.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager.Forms
{
    /// <summary>
    /// Text lookup (T), colours, fonts and the MostrarError, MostrarExito and PedirConfirmacion
    /// helpers are used here but not declared in this class, so they come from FormBase.
    /// </summary>
    public class FormMetas : FormBase
    {
        /// <summary>
        /// Set once in the constructor. _ambito.IdAmbito chooses which goals are listed, and both
        /// fields supply the tenant, scope and user ids written into every goal built by
        /// ConstruirMeta.
        /// </summary>
        private readonly Usuario _usuario;
        private readonly Ambito  _ambito;

        /// <summary>
        /// The goal whose values fill the editor. It is null while the placeholder shows and while
        /// a new goal is being typed. SeleccionarMeta sets it, and MostrarPanelVacio and
        /// btnNueva_Click clear it.
        /// </summary>
        private Meta? _metaSeleccionada;
        /// <summary>
        /// Set by btnNueva_Click and cleared only by SeleccionarMeta. While it is true, Guardar
        /// calls Crear instead of Editar, ConstruirMeta uses state 1, and Cancelar returns to the
        /// placeholder.
        /// </summary>
        private bool  _modoNuevo;

        private IContainer? components;

        /// <summary>
        /// A single font is shared by the icon label of every card. CargarMetas can then rebuild
        /// cards without creating a font per card, and Dispose releases it with the form.
        /// </summary>
        private readonly Font _fuenteIconoTarjeta = new Font("Segoe UI Emoji", 18f);

        // ── Cabecera ───────────────────────────────────────────────────────
        private Panel  pnlCabecera    = null!;
        private Label  lblTitulo      = null!;
        private Button btnNueva       = null!;

        // ── Panel principal (lista + detalle) ──────────────────────────────
        private Panel pnlContenido    = null!;
        private Panel pnlIzquierdo    = null!;   // Lista de metas
        private Panel pnlLista        = null!;   // Scroll de tarjetas

        /// <summary>
        /// pnlSinSeleccion and pnlDetalle fill the same area. MostrarDetalle, MostrarPanelVacio and
        /// btnNueva_Click each make exactly one of them visible.
        /// </summary>
        private Panel pnlSinSeleccion = null!;
        private Label lblSinSeleccion = null!;

        private Panel pnlDetalle      = null!;   // Detalle/Formulario
        private Panel pnlFormulario   = null!;   // Campos editables

        // ── Campos del formulario ─────────────────────────────────────────
        private Label          lblNombreLabel       = null!;
        private TextBox        txtNombre            = null!;
        private Label          lblDescLabel         = null!;
        private TextBox        txtDescripcion       = null!;
        private Label          lblObjetivoLabel     = null!;
        private TextBox        txtObjetivo          = null!;
        private Label          lblActualLabel       = null!;
        private TextBox        txtActual            = null!;
        private Label          lblFechaInicioLabel  = null!;
        private DateTimePicker dtpFechaInicio       = null!;
        private Label          lblFechaObjetivoLabel = null!;
        private CheckBox       chkSinFecha          = null!;
        private DateTimePicker dtpFechaObjetivo     = null!;
        private Label          lblIconoLabel        = null!;
        private ComboBox       cmbIcono             = null!;

        // ── Panel resumen (se rellena al seleccionar meta) ────────────────
        private Panel pnlResumen          = null!;
        /// <summary>
        /// ActualizarResumen fills these labels from a goal, and btnNueva_Click resets them to
        /// placeholders. The fill bar's width is a share of the background bar's width.
        /// </summary>
        private Label lblResumenProgreso  = null!;
        private Label lblResumenRestante  = null!;
        private Label lblResumenDias      = null!;
        private Label lblResumenAhorroDiario = null!;
        private Panel pnlBarraResumenFondo  = null!;
        private Panel pnlBarraResumenRelleno= null!;

        // ── Botones del detalle ───────────────────────────────────────────
        private Panel  pnlBotones           = null!;
        private Button btnGuardar           = null!;
        private Button btnCancelar          = null!;
        private Button btnEliminar          = null!;
        /// <summary>
        /// In the layout, btnReactivar sits at the same point as btnMarcarConseguida.
        /// MostrarDetalle never shows both, because Reactivar needs state 3 and the other two need
        /// state 1 or 4.
        /// </summary>
        private Button btnMarcarConseguida  = null!;
        private Button btnAbandonar         = null!;
        private Button btnReactivar         = null!;

        // ── Iconos disponibles ────────────────────────────────────────────
        private readonly string[] _iconos = new[]
        {
            "🏠", "🚗", "✈️", "🎓", "💍", "📱", "💻", "🏖️",
            "🎸", "🐾", "🏋️", "🌍", "💰", "🎯", "⭐", "🔑"
        };

        /// <summary>
        /// Only builds the controls. Captions and data are loaded by FormMetas_Load, which the
        /// layout code attaches to Load.
        /// </summary>
        public FormMetas(Usuario usuario, Ambito ambito)
        {
            InitializeComponent();
            _usuario = usuario;
            _ambito  = ambito;
        }

        private void FormMetas_Load(object? sender, EventArgs e)
        {
            Text = T("Meta_Titulo");
            lblTitulo.Text       = T("Meta_Titulo");
            btnNueva.Text        = "+ " + T("Meta_Nueva");

            lblNombreLabel.Text      = T("Meta_Nombre");
            lblDescLabel.Text        = T("Meta_Descripcion");
            lblObjetivoLabel.Text    = T("Meta_ImporteObjetivo");
            lblActualLabel.Text      = T("Meta_ImporteActual");
            lblFechaInicioLabel.Text = T("Meta_FechaInicio");
            lblFechaObjetivoLabel.Text = T("Meta_FechaObjetivo");
            lblIconoLabel.Text       = T("Meta_Icono");

            btnGuardar.Text          = T("App_Guardar");
            btnCancelar.Text         = T("App_Cancelar");
            btnEliminar.Text         = T("App_Eliminar");

            // The icons must be in the combo before any goal is selected. btnNueva_Click sets
            // SelectedIndex to 0, which throws on an empty combo.
            foreach (var icono in _iconos)
                cmbIcono.Items.Add(icono);

            CargarMetas();
            // The form starts with nothing selected, so the editor stays hidden until a card or
            // the new button is clicked.
            MostrarPanelVacio();
        }

        // ── Carga y renderizado de tarjetas de meta ────────────────────────
        private void CargarMetas()
        {
            // The loop runs backwards because disposing a child removes it from its parent's
            // collection, so a forward loop would skip every other card. Clear then empties
            // whatever is left.
            for (int i = pnlLista.Controls.Count - 1; i >= 0; i--)
                pnlLista.Controls[i].Dispose();
            pnlLista.Controls.Clear();
            var metas = MetaService.ObtenerTodas(_ambito.IdAmbito);

            // When there are no goals, a centred label fills the list instead of cards, and the
            // method returns early.
            if (metas.Count == 0)
            {
                var lblVacio = new Label
                {
                    Text      = T("Meta_SinMetas"),
                    ForeColor = ColorGrisTexto,
                    Font      = FuenteBase,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Dock      = DockStyle.Fill,
                    AutoSize  = false,
                };
                pnlLista.Controls.Add(lblVacio);
                return;
            }

            // Cards are stacked by hand with an 8-pixel gap. With 100-pixel cards the tops are 0,
            // 108, 216 and so on.
            int y = 0;
            foreach (var meta in metas)
            {
                var card = CrearTarjeta(meta);
                card.Top  = y;
                card.Left = 0;
                pnlLista.Controls.Add(card);
                y += card.Height + 8;
            }
        }

        /// <summary>
        /// The card's width is read once from the list's client width, minus 4. Tag keeps the Meta
        /// so ResaltarTarjeta can find the card by id. Name, progress and bar widths are card.Width
        /// - 130, which leaves the right side for the state badge and percentage.
        /// </summary>
        private Panel CrearTarjeta(Meta meta)
        {
            var estadoColor = ObtenerColorEstado(meta);

            var card = new Panel
            {
                Width     = pnlLista.ClientSize.Width - 4,
                Height    = 100,
                BackColor = ColorBlanco,
                Cursor    = Cursors.Hand,
                Tag       = meta,
            };

            // Barra lateral de color de estado
            var barraColor = new Panel
            {
                Left      = 0,
                Top       = 0,
                Width     = 6,
                Height    = 100,
                BackColor = estadoColor,
            };
            card.Controls.Add(barraColor);

            // Emoji del icono
            var lblIcono = new Label
            {
                Text      = string.IsNullOrEmpty(meta.Icono) ? "🎯" : meta.Icono,
                Left      = 14,
                Top       = 10,
                Width     = 36,
                Height    = 36,
                Font      = _fuenteIconoTarjeta,
                TextAlign = ContentAlignment.MiddleCenter,
            };
            card.Controls.Add(lblIcono);

            // Nombre
            var lblNombre = new Label
            {
                Text      = meta.Nombre,
                Left      = 56,
                Top       = 8,
                Width     = card.Width - 130,
                Height    = 20,
                Font      = FuenteSubtitulo,
                ForeColor = ColorVerdeOscuro,
            };
            card.Controls.Add(lblNombre);

            // Progreso texto
            var lblProgreso = new Label
            {
                Text      = $"{meta.ImporteActual:N0}€ " +
                            $"de {meta.ImporteObjetivo:N0}€",
                Left      = 56,
                Top       = 28,
                Width     = card.Width - 130,
                Height    = 16,
                Font      = FuenteBase,
                ForeColor = ColorGrisTexto,
            };
            card.Controls.Add(lblProgreso);

            // Barra de progreso
            var barFondo = new Panel
            {
                Left      = 56,
                Top       = 52,
                Width     = card.Width - 130,
                Height    = 10,
                BackColor = ColorGrisClaro,
            };
            card.Controls.Add(barFondo);

            // The fill width is the background width times the share achieved, capped at 1 and
            // truncated to an int. For a 286-pixel bar, 45% gives 128 pixels and 130% gives 286. A
            // result of 0 or less adds no fill panel at all.
            int rellenoW = (int)(barFondo.Width * Math.Min(1m, meta.PorcentajeConseguido / 100m));
            if (rellenoW > 0)
            {
                var barRelleno = new Panel
                {
                    Left      = 0,
                    Top       = 0,
                    Width     = rellenoW,
                    Height    = 10,
                    BackColor = estadoColor,
                };
                barFondo.Controls.Add(barRelleno);
            }

            // Unlike the bar, this text is not capped, so a goal past its target shows, for
            // example, "130%".
            var lblPorcentaje = new Label
            {
                Text      = $"{meta.PorcentajeConseguido:N0}%",
                Left      = card.Width - 68,
                Top       = 48,
                Width     = 60,
                Height    = 18,
                Font      = FuentePequena,
                ForeColor = estadoColor,
                TextAlign = ContentAlignment.MiddleRight,
            };
            card.Controls.Add(lblPorcentaje);

            // Días restantes / estado
            var lblDias = new Label
            {
                Text      = ObtenerTextoDias(meta),
                Left      = 56,
                Top       = 68,
                Width     = card.Width - 50,
                Height    = 16,
                Font      = FuentePequena,
                ForeColor = meta.EstaVencida ? ColorRojoAlerta : ColorGrisTexto,
            };
            card.Controls.Add(lblDias);

            // Badge de estado
            var lblEstado = new Label
            {
                Text      = meta.EstadoDescripcion,
                Left      = card.Width - 100,
                Top       = 8,
                Width     = 92,
                Height    = 18,
                Font      = FuentePequena,
                ForeColor = estadoColor,
                TextAlign = ContentAlignment.MiddleRight,
            };
            card.Controls.Add(lblEstado);

            // Click en TODOS los controles hijos (Label no propaga al Panel)
            RegistrarClickTarjeta(card, meta);

            return card;
        }

        /// <summary>Registra el click en un control y recursivamente en todos sus hijos.</summary>
        private void RegistrarClickTarjeta(Control control, Meta meta)
        {
            // Each control gets its own handler, including the fill panel nested in barFondo. The
            // handler is attached once when the card is built, so handlers never stack. The lambda
            // captures the Meta instance loaded for this card.
            control.Click += (s, e) => SeleccionarMeta(meta);
            foreach (Control hijo in control.Controls)
                RegistrarClickTarjeta(hijo, meta);
        }

        // ── Selección de meta ─────────────────────────────────────────────
        private void SeleccionarMeta(Meta meta)
        {
            // The fields are set before MostrarDetalle runs, so the button handlers act on this
            // goal and edit mode is on.
            _metaSeleccionada = meta;
            _modoNuevo        = false;
            MostrarDetalle(meta);

            // Resaltar tarjeta seleccionada
            ResaltarTarjeta(meta.IdMeta);
        }

        /// <summary>
        /// Cancelar also calls this to throw away typed changes. It reloads the fields from the
        /// Meta held in memory, not from the service.
        /// </summary>
        private void MostrarDetalle(Meta meta)
        {
            pnlSinSeleccion.Visible = false;
            pnlDetalle.Visible      = true;

            // Campos
            txtNombre.Text       = meta.Nombre;
            txtDescripcion.Text  = meta.Descripcion ?? "";
            txtObjetivo.Text     = meta.ImporteObjetivo.ToString("N2");
            txtActual.Text       = meta.ImporteActual.ToString("N2");
            dtpFechaInicio.Value = meta.FechaInicio;
            chkSinFecha.Checked  = !meta.FechaObjetivo.HasValue;
            // When there is no target date, the picker keeps its previous value. Changing
            // chkSinFecha.Checked raises chkSinFecha_CheckedChanged, which turns the picker on or
            // off.
            if (meta.FechaObjetivo.HasValue)
                dtpFechaObjetivo.Value = meta.FechaObjetivo.Value;
            cmbIcono.SelectedItem = string.IsNullOrEmpty(meta.Icono) ? "🎯" : meta.Icono;

            // Resumen
            ActualizarResumen(meta);

            // Botones según estado
            btnEliminar.Visible          = true;
            // States 1 and 4 show "achieved" and "abandon", state 3 shows "reactivate", and state
            // 2 shows none of these buttons.
            btnMarcarConseguida.Visible  = meta.Estado == 1 || meta.Estado == 4;
            btnAbandonar.Visible         = meta.Estado == 1 || meta.Estado == 4;
            btnReactivar.Visible         = meta.Estado == 3;

            // Si la meta ya está cerrada (conseguida/abandonada), los importes no se editan
            bool editable = meta.Estado == 1 || meta.Estado == 4;
            txtObjetivo.Enabled = editable;
            txtActual.Enabled   = editable;
        }

        /// <summary>
        /// Hides the editor and drops the selection. _modoNuevo is left as it is.
        /// </summary>
        private void MostrarPanelVacio()
        {
            pnlSinSeleccion.Visible = true;
            pnlDetalle.Visible      = false;
            _metaSeleccionada       = null;
        }

        /// <summary>
        /// The label shows the uncapped percentage with one decimal, while the bar uses the
        /// percentage capped at 100 and truncated. For 62.7% on a 456-pixel bar, 62 gives 456 *
        /// 0.62 = 282.72, so the fill is 282 pixels. The daily amount shows a dash when it is zero
        /// or less.
        /// </summary>
        private void ActualizarResumen(Meta meta)
        {
            lblResumenProgreso.Text    = $"{meta.PorcentajeConseguido:N1}%";
            lblResumenRestante.Text    = $"{meta.ImporteRestante:N2}€";
            lblResumenDias.Text        = ObtenerTextoDias(meta);
            lblResumenAhorroDiario.Text= meta.AhorroDiarioNecesario > 0
                ? $"{meta.AhorroDiarioNecesario:N2}€/día"
                : "—";

            int anchoFondo = pnlBarraResumenFondo.Width;
            int porciento  = (int)Math.Min(100, meta.PorcentajeConseguido);
            pnlBarraResumenRelleno.Width = (int)(anchoFondo * (porciento / 100.0));
            pnlBarraResumenRelleno.BackColor = ObtenerColorEstado(meta);
        }

        /// <summary>
        /// Cards are matched by IdMeta, not by reference, because callers often pass a fresh object
        /// from ObtenerPorId. The "no goals" label is skipped because it is not a Panel with a Meta
        /// tag.
        /// </summary>
        private void ResaltarTarjeta(int idMeta)
        {
            foreach (Control ctrl in pnlLista.Controls)
            {
                if (ctrl is Panel card && card.Tag is Meta m)
                {
                    card.BackColor = (m.IdMeta == idMeta)
                        ? Color.FromArgb(240, 248, 240)
                        : ColorBlanco;
                }
            }
        }

        // ── Botones del panel derecho ─────────────────────────────────────
        private void btnNueva_Click(object? sender, EventArgs e)
        {
            // Clears the selection and enters create mode. The highlight on any earlier card is
            // not reset here.
            _modoNuevo        = true;
            _metaSeleccionada = null;

            txtNombre.Text       = "";
            txtDescripcion.Text  = "";
            txtObjetivo.Text     = "0,00";
            txtActual.Text       = "0,00";
            dtpFechaInicio.Value = DateTime.Today;
            // Checking "no deadline" disables the target picker through its handler. The picker is
            // preset 12 months ahead, so unchecking the box gives a default date.
            chkSinFecha.Checked  = true;
            dtpFechaObjetivo.Value = DateTime.Today.AddMonths(12);
            cmbIcono.SelectedIndex = 0;

            lblResumenProgreso.Text     = "0%";
            lblResumenRestante.Text     = "—";
            lblResumenDias.Text         = "—";
            lblResumenAhorroDiario.Text = "—";
            // The summary is reset by hand because ActualizarResumen needs an existing Meta.
            pnlBarraResumenRelleno.Width= 0;

            // There is no stored goal yet, so delete and the state buttons are hidden, and both
            // amount fields are enabled even if the last goal shown was closed.
            btnEliminar.Visible         = false;
            btnMarcarConseguida.Visible = false;
            btnAbandonar.Visible        = false;
            btnReactivar.Visible        = false;
            txtObjetivo.Enabled         = true;
            txtActual.Enabled           = true;

            pnlSinSeleccion.Visible     = false;
            pnlDetalle.Visible          = true;

            txtNombre.Focus();
        }

        private void chkSinFecha_CheckedChanged(object? sender, EventArgs e)
        {
            dtpFechaObjetivo.Enabled      = !chkSinFecha.Checked;
            lblFechaObjetivoLabel.Enabled = !chkSinFecha.Checked;
        }

        private void btnGuardar_Click(object? sender, EventArgs e)
        {
            // ConstruirMeta ignores its parse results, so it must only run after this check has
            // passed.
            if (!ValidarFormulario()) return;

            var meta = ConstruirMeta();

            ResultadoOperacion resultado;
            if (_modoNuevo)
            {
                resultado = MetaService.Crear(meta);
            }
            else
            {
                // ConstruirMeta does not set IdMeta, so the id of the selected goal is copied in
                // before Editar.
                meta.IdMeta = _metaSeleccionada!.IdMeta;
                resultado   = MetaService.Editar(meta);
            }

            // On failure the service message is shown and the form keeps what the user typed.
            if (!resultado.Exitoso)
            {
                MostrarError(resultado.Mensaje, "Error");
                return;
            }

            MostrarExito(T("Meta_ExitoGuardada"), "Operación completada");
            CargarMetas();

            // A new goal is fetched by the id the service generated and selected, which also turns
            // off create mode. In create mode without a positive id, _metaSeleccionada is null, so
            // neither branch runs and the editor stays as typed.
            if (_modoNuevo && resultado.IdGenerado > 0)
            {
                var nuevaMeta = MetaService.ObtenerPorId(resultado.IdGenerado);
                if (nuevaMeta != null) SeleccionarMeta(nuevaMeta);
            }
            else if (_metaSeleccionada != null)
            {
                var actualizada = MetaService.ObtenerPorId(_metaSeleccionada.IdMeta);
                if (actualizada != null) SeleccionarMeta(actualizada);
            }
        }

        /// <summary>
        /// In create mode, cancelling returns to the placeholder. When editing, it reloads the
        /// selected goal's values.
        /// </summary>
        private void btnCancelar_Click(object? sender, EventArgs e)
        {
            if (_modoNuevo)
                MostrarPanelVacio();
            else if (_metaSeleccionada != null)
                MostrarDetalle(_metaSeleccionada);
        }

        private void btnEliminar_Click(object? sender, EventArgs e)
        {
            if (_metaSeleccionada == null) return;

            if (!PedirConfirmacion(T("Meta_ConfirmarEliminar"), "¿Estás seguro?"))
                return;

            // The goal is removed with Desactivar. On success the list is rebuilt and the
            // placeholder shown, since there is no longer a goal to display.
            var resultado = MetaService.Desactivar(_metaSeleccionada.IdMeta);
            if (!resultado.Exitoso)
            {
                MostrarError(resultado.Mensaje, "Error");
                return;
            }

            MostrarExito(T("Meta_ExitoEliminada"), "Operación completada");
            CargarMetas();
            MostrarPanelVacio();
        }

        private void btnMarcarConseguida_Click(object? sender, EventArgs e)
        {
            if (_metaSeleccionada == null) return;

            if (!PedirConfirmacion(T("Meta_ConfirmarConseguida"), "¿Estás seguro?"))
                return;

            var resultado = MetaService.MarcarConseguida(_metaSeleccionada.IdMeta);
            if (!resultado.Exitoso)
            {
                MostrarError(resultado.Mensaje, "Error");
                return;
            }

            MostrarExito(T("Meta_ExitoConseguida"), "Operación completada");
            CargarMetas();
            // The goal is fetched again so the editor, buttons and highlight reflect its new
            // state.
            var meta = MetaService.ObtenerPorId(_metaSeleccionada.IdMeta);
            if (meta != null) SeleccionarMeta(meta);
        }

        private void btnAbandonar_Click(object? sender, EventArgs e)
        {
            if (_metaSeleccionada == null) return;

            if (!PedirConfirmacion(T("Meta_ConfirmarAbandonar"), "¿Estás seguro?"))
                return;

            // State 3 is the value that ObtenerColorEstado and ObtenerTextoDias treat as
            // abandoned. Unlike MarcarConseguida, no success message follows.
            var resultado = MetaService.CambiarEstado(_metaSeleccionada.IdMeta, 3);
            if (!resultado.Exitoso)
            {
                MostrarError(resultado.Mensaje, "Error");
                return;
            }

            CargarMetas();
            var meta = MetaService.ObtenerPorId(_metaSeleccionada.IdMeta);
            if (meta != null) SeleccionarMeta(meta);
        }

        private void btnReactivar_Click(object? sender, EventArgs e)
        {
            if (_metaSeleccionada == null) return;

            // Sets the goal back to state 1 without asking for confirmation. Reselecting it
            // re-enables the amount fields and the state buttons.
            var resultado = MetaService.CambiarEstado(_metaSeleccionada.IdMeta, 1);
            if (!resultado.Exitoso)
            {
                MostrarError(resultado.Mensaje, "Error");
                return;
            }

            CargarMetas();
            var meta = MetaService.ObtenerPorId(_metaSeleccionada.IdMeta);
            if (meta != null) SeleccionarMeta(meta);
        }

        // ── Validación y construcción ──────────────────────────────────────
        private bool ValidarFormulario()
        {
            // Fields are checked in screen order. The first failure shows a message, focuses that
            // field and returns false.
            if (string.IsNullOrWhiteSpace(txtNombre.Text))
            {
                MostrarError($"{T("Err_CampoObligatorio")}: {T("Meta_Nombre")}", "Error");
                txtNombre.Focus();
                return false;
            }

            // decimal.TryParse uses the current culture with thousands separators allowed. Values
            // that MostrarDetalle wrote with the "N2" format therefore parse back. The target must
            // be greater than zero.
            if (!decimal.TryParse(txtObjetivo.Text, out decimal objetivo) || objetivo <= 0)
            {
                MostrarError($"{T("Err_ImporteInvalido")}: {T("Meta_ImporteObjetivo")}", "Error");
                txtObjetivo.Focus();
                return false;
            }

            // The saved amount may be zero and may be larger than the target, because only
            // negative values are rejected.
            if (!decimal.TryParse(txtActual.Text, out decimal actual) || actual < 0)
            {
                MostrarError($"{T("Err_ImporteInvalido")}: {T("Meta_ImporteActual")}", "Error");
                txtActual.Focus();
                return false;
            }

            // The deadline is compared only when it is enabled. The comparison uses the full
            // DateTime values, including any time of day the pickers hold.
            if (!chkSinFecha.Checked && dtpFechaObjetivo.Value < dtpFechaInicio.Value)
            {
                MostrarError(T("Err_FechaInvalida"), "Error");
                dtpFechaObjetivo.Focus();
                return false;
            }

            return true;
        }

        private Meta ConstruirMeta()
        {
            // Both parses are assumed to succeed because ValidarFormulario has run first. A failed
            // parse would quietly produce 0.
            decimal.TryParse(txtObjetivo.Text, out decimal objetivo);
            decimal.TryParse(txtActual.Text, out decimal actual);

            // When editing, the state is copied from the selected goal, so saving never changes
            // it. If no icon is selected, the default icon is used.
            return new Meta
            {
                IdTenant       = _usuario.IdTenant,
                IdAmbito       = _ambito.IdAmbito,
                IdUsuario      = _usuario.IdUsuario,
                Nombre         = txtNombre.Text.Trim(),
                Descripcion    = string.IsNullOrWhiteSpace(txtDescripcion.Text)
                                    ? null : txtDescripcion.Text.Trim(),
                ImporteObjetivo= objetivo,
                ImporteActual  = actual,
                FechaInicio    = dtpFechaInicio.Value,
                FechaObjetivo  = chkSinFecha.Checked ? (DateTime?)null : dtpFechaObjetivo.Value,
                Estado         = _modoNuevo ? 1 : _metaSeleccionada!.Estado,
                Icono          = cmbIcono.SelectedItem?.ToString() ?? "🎯",
            };
        }

        // ── Helpers de color y estado ──────────────────────────────────────
        private Color ObtenerColorEstado(Meta meta)
        {
            // The order of the checks matters: closed states come before the overdue check, and
            // overdue comes before the 80% check. An active, overdue goal at 85% is red; the same
            // goal before its deadline is orange; an achieved goal is green even if overdue.
            if (meta.Estado == 2) return ColorVerdePrincipal;       // Conseguida → verde
            if (meta.Estado == 3) return ColorGrisTexto;            // Abandonada → gris
            if (meta.EstaVencida)  return ColorRojoAlerta;          // Vencida → rojo
            if (meta.PorcentajeConseguido >= 80) return ColorNaranjaAviso; // Casi → naranja
            return ColorVerdePrincipal;                             // Activa → verde
        }

        private string ObtenerTextoDias(Meta meta)
        {
            // An achieved goal with no FechaConseguida shows nothing after the dash.
            if (meta.Estado == 2)
                return $"✓ {T("Meta_EstadoConseguida")} — {(meta.FechaConseguida?.ToShortDateString() ?? "")}";
            if (meta.Estado == 3)
                return T("Meta_EstadoAbandonada");
            if (!meta.FechaObjetivo.HasValue)
                return T("Meta_SinFechaLimite");
            if (meta.EstaVencida)
                return "⚠ Plazo vencido";
            // The translated text is a format string whose first placeholder receives
            // DiasRestantes.
            return string.Format(T("Meta_DiasRestantes"), meta.DiasRestantes);
        }

        /// <summary>
        /// The shared icon font is released after base.Dispose, which has already disposed the card
        /// labels that used it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
            if (disposing)
                _fuenteIconoTarjeta.Dispose();
        }

        // ── Diseño ─────────────────────────────────────────────────────────
        private void InitializeComponent()
        {
            pnlCabecera            = new Panel();
            lblTitulo              = new Label();
            btnNueva               = new Button();
            pnlContenido           = new Panel();
            pnlIzquierdo           = new Panel();
            pnlLista               = new Panel();
            pnlSinSeleccion        = new Panel();
            lblSinSeleccion        = new Label();
            pnlDetalle             = new Panel();
            pnlFormulario          = new Panel();
            lblNombreLabel         = new Label();
            txtNombre              = new TextBox();
            lblDescLabel           = new Label();
            txtDescripcion         = new TextBox();
            lblObjetivoLabel       = new Label();
            txtObjetivo            = new TextBox();
            lblActualLabel         = new Label();
            txtActual              = new TextBox();
            lblFechaInicioLabel    = new Label();
            dtpFechaInicio         = new DateTimePicker();
            lblFechaObjetivoLabel  = new Label();
            chkSinFecha            = new CheckBox();
            dtpFechaObjetivo       = new DateTimePicker();
            lblIconoLabel          = new Label();
            cmbIcono               = new ComboBox();
            pnlResumen             = new Panel();
            lblResumenProgreso     = new Label();
            lblResumenRestante     = new Label();
            lblResumenDias         = new Label();
            lblResumenAhorroDiario = new Label();
            pnlBarraResumenFondo   = new Panel();
            pnlBarraResumenRelleno = new Panel();
            btnMarcarConseguida    = new Button();
            btnAbandonar           = new Button();
            btnReactivar           = new Button();
            pnlBotones             = new Panel();
            btnGuardar             = new Button();
            btnCancelar            = new Button();
            btnEliminar            = new Button();

            pnlCabecera.SuspendLayout();
            pnlContenido.SuspendLayout();
            pnlIzquierdo.SuspendLayout();
            pnlDetalle.SuspendLayout();
            pnlResumen.SuspendLayout();
            pnlBotones.SuspendLayout();
            SuspendLayout();

            // ── Formulario ────────────────────────────────────────────────
            Text          = "Metas de ahorro";
            Size          = new Size(1100, 680);
            MinimumSize   = new Size(900, 580);
            StartPosition = FormStartPosition.CenterParent;
            BackColor     = Color.FromArgb(245, 248, 245);
            Font          = new Font("Segoe UI", 9f);
            Load         += FormMetas_Load;

            // ── Cabecera ──────────────────────────────────────────────────
            pnlCabecera.Dock      = DockStyle.Top;
            pnlCabecera.Height    = 56;
            pnlCabecera.BackColor = Color.FromArgb(34, 85, 34);
            pnlCabecera.Padding   = new Padding(16, 0, 16, 0);

            lblTitulo.AutoSize  = false;
            lblTitulo.Dock      = DockStyle.Left;
            lblTitulo.Width     = 320;
            lblTitulo.Text      = "Metas de ahorro";
            lblTitulo.Font      = new Font("Segoe UI", 14f, FontStyle.Bold);
            lblTitulo.ForeColor = Color.White;
            lblTitulo.TextAlign = ContentAlignment.MiddleLeft;

            btnNueva.AutoSize  = false;
            btnNueva.Size      = new Size(140, 32);
            btnNueva.Dock      = DockStyle.Right;
            btnNueva.Text      = "+ Nueva meta";
            btnNueva.Font      = new Font("Segoe UI", 9f, FontStyle.Bold);
            btnNueva.ForeColor = Color.White;
            btnNueva.BackColor = Color.FromArgb(56, 142, 60);
            btnNueva.FlatStyle = FlatStyle.Flat;
            btnNueva.FlatAppearance.BorderSize = 0;
            btnNueva.Cursor    = Cursors.Hand;
            btnNueva.Click    += btnNueva_Click;

            pnlCabecera.Controls.Add(lblTitulo);
            pnlCabecera.Controls.Add(btnNueva);

            // ── Contenido y lista ─────────────────────────────────────────
            pnlContenido.Dock    = DockStyle.Fill;
            pnlContenido.Padding = new Padding(8);

            pnlIzquierdo.Dock      = DockStyle.Left;
            pnlIzquierdo.Width     = 440;
            pnlIzquierdo.BackColor = Color.FromArgb(245, 248, 245);
            pnlIzquierdo.Padding   = new Padding(0, 0, 8, 0);

            pnlLista.Dock       = DockStyle.Fill;
            pnlLista.AutoScroll = true;
            pnlLista.BackColor  = Color.FromArgb(245, 248, 245);
            pnlLista.Padding    = new Padding(4, 4, 4, 4);
            pnlIzquierdo.Controls.Add(pnlLista);

            // ── Panel sin selección ───────────────────────────────────────
            pnlSinSeleccion.Dock      = DockStyle.Fill;
            pnlSinSeleccion.BackColor = Color.White;

            lblSinSeleccion.Text      = "← Selecciona una meta\no crea una nueva";
            lblSinSeleccion.Font      = new Font("Segoe UI", 11f);
            lblSinSeleccion.ForeColor = Color.FromArgb(150, 150, 150);
            lblSinSeleccion.TextAlign = ContentAlignment.MiddleCenter;
            lblSinSeleccion.Dock      = DockStyle.Fill;
            pnlSinSeleccion.Controls.Add(lblSinSeleccion);

            // ── Panel detalle ─────────────────────────────────────────────
            pnlDetalle.Dock       = DockStyle.Fill;
            pnlDetalle.BackColor  = Color.White;
            pnlDetalle.Padding    = new Padding(20, 16, 20, 12);
            pnlDetalle.Visible    = false;
            pnlDetalle.AutoScroll = true;

            pnlFormulario.AutoSize  = false;
            pnlFormulario.Width     = 480;
            pnlFormulario.Height    = 520;
            pnlFormulario.Location  = new Point(0, 0);
            pnlFormulario.BackColor = Color.White;

            int colEtiqueta = 0;
            int colCampo    = 160;
            int anchoCampo  = 280;
            int y           = 0;
            int salto       = 46;

            ConfigurarEtiqueta(lblNombreLabel, "Nombre", y);
            txtNombre.Location = new Point(colCampo, y);
            txtNombre.Size     = new Size(anchoCampo, 26);
            txtNombre.Font     = new Font("Segoe UI", 9.5f);
            y += salto;

            ConfigurarEtiqueta(lblDescLabel, "Descripción", y);
            txtDescripcion.Location  = new Point(colCampo, y);
            txtDescripcion.Size      = new Size(anchoCampo, 52);
            txtDescripcion.Multiline = true;
            txtDescripcion.Font      = new Font("Segoe UI", 9.5f);
            y += salto + 14;

            ConfigurarEtiqueta(lblObjetivoLabel, "Objetivo (€)", y);
            txtObjetivo.Location  = new Point(colCampo, y);
            txtObjetivo.Size      = new Size(130, 26);
            txtObjetivo.Font      = new Font("Segoe UI", 9.5f);
            txtObjetivo.TextAlign = HorizontalAlignment.Right;
            y += salto;

            ConfigurarEtiqueta(lblActualLabel, "Ahorrado (€)", y);
            txtActual.Location  = new Point(colCampo, y);
            txtActual.Size      = new Size(130, 26);
            txtActual.Font      = new Font("Segoe UI", 9.5f);
            txtActual.TextAlign = HorizontalAlignment.Right;
            y += salto;

            ConfigurarEtiqueta(lblFechaInicioLabel, "Fecha inicio", y);
            dtpFechaInicio.Location = new Point(colCampo, y);
            dtpFechaInicio.Size     = new Size(160, 26);
            dtpFechaInicio.Format   = DateTimePickerFormat.Short;
            y += salto;

            ConfigurarEtiqueta(lblFechaObjetivoLabel, "Fecha límite", y);
            chkSinFecha.Text     = "Sin fecha límite";
            chkSinFecha.Location = new Point(colCampo, y);
            chkSinFecha.Size     = new Size(140, 20);
            chkSinFecha.Font     = new Font("Segoe UI", 9f);
            chkSinFecha.CheckedChanged += chkSinFecha_CheckedChanged;
            dtpFechaObjetivo.Location = new Point(colCampo + 148, y);
            dtpFechaObjetivo.Size     = new Size(132, 26);
            dtpFechaObjetivo.Format   = DateTimePickerFormat.Short;
            y += salto;

            ConfigurarEtiqueta(lblIconoLabel, "Icono", y);
            cmbIcono.Location      = new Point(colCampo, y);
            cmbIcono.Size          = new Size(80, 26);
            cmbIcono.Font          = new Font("Segoe UI Emoji", 12f);
            cmbIcono.DropDownStyle = ComboBoxStyle.DropDownList;

            pnlFormulario.Controls.AddRange(new Control[]
            {
                lblNombreLabel, txtNombre, lblDescLabel, txtDescripcion,
                lblObjetivoLabel, txtObjetivo, lblActualLabel, txtActual,
                lblFechaInicioLabel, dtpFechaInicio, lblFechaObjetivoLabel,
                chkSinFecha, dtpFechaObjetivo, lblIconoLabel, cmbIcono
            });

            // ── Panel resumen ─────────────────────────────────────────────
            pnlResumen.Location  = new Point(0, 360);
            pnlResumen.Size      = new Size(480, 110);
            pnlResumen.BackColor = Color.FromArgb(245, 250, 245);

            pnlBarraResumenFondo.Location  = new Point(12, 12);
            pnlBarraResumenFondo.Size      = new Size(456, 12);
            pnlBarraResumenFondo.BackColor = Color.FromArgb(220, 230, 220);

            pnlBarraResumenRelleno.Location  = new Point(0, 0);
            pnlBarraResumenRelleno.Size      = new Size(0, 12);
            pnlBarraResumenRelleno.BackColor = Color.FromArgb(56, 142, 60);
            pnlBarraResumenFondo.Controls.Add(pnlBarraResumenRelleno);

            lblResumenProgreso.Location  = new Point(12, 30);
            lblResumenProgreso.Size      = new Size(110, 60);
            lblResumenProgreso.Text      = "0%";
            lblResumenProgreso.Font      = new Font("Segoe UI", 20f, FontStyle.Bold);
            lblResumenProgreso.ForeColor = Color.FromArgb(56, 142, 60);

            lblResumenRestante.Location  = new Point(130, 30);
            lblResumenRestante.Size      = new Size(100, 30);
            lblResumenRestante.Text      = "—";
            lblResumenRestante.Font      = new Font("Segoe UI", 10f);
            lblResumenRestante.ForeColor = Color.FromArgb(80, 80, 80);

            lblResumenDias.Location  = new Point(240, 30);
            lblResumenDias.Size      = new Size(120, 30);
            lblResumenDias.Text      = "—";
            lblResumenDias.Font      = new Font("Segoe UI", 9f);
            lblResumenDias.ForeColor = Color.FromArgb(100, 100, 100);

            lblResumenAhorroDiario.Location  = new Point(130, 60);
            lblResumenAhorroDiario.Size      = new Size(230, 24);
            lblResumenAhorroDiario.Text      = "—";
            lblResumenAhorroDiario.Font      = new Font("Segoe UI", 9f);
            lblResumenAhorroDiario.ForeColor = Color.FromArgb(100, 100, 100);

            pnlResumen.Controls.AddRange(new Control[]
            {
                pnlBarraResumenFondo, lblResumenProgreso, lblResumenRestante,
                lblResumenDias, lblResumenAhorroDiario
            });

            // ── Botones de estado ─────────────────────────────────────────
            ConfigurarBoton(btnMarcarConseguida, "✓ Conseguida", new Point(0, 478), new Size(148, 30),
                new Font("Segoe UI", 8.5f), Color.FromArgb(56, 142, 60), Color.White, btnMarcarConseguida_Click);

            ConfigurarBoton(btnAbandonar, "✗ Abandonar", new Point(156, 478), new Size(120, 30),
                new Font("Segoe UI", 8.5f), Color.FromArgb(198, 40, 40), Color.White, btnAbandonar_Click);

            ConfigurarBoton(btnReactivar, "↺ Reactivar", new Point(0, 478), new Size(120, 30),
                new Font("Segoe UI", 8.5f), Color.FromArgb(230, 119, 0), Color.White, btnReactivar_Click);
            btnReactivar.Visible = false;

            // ── Botones inferiores ────────────────────────────────────────
            pnlBotones.Dock      = DockStyle.Bottom;
            pnlBotones.Height    = 52;
            pnlBotones.BackColor = Color.White;
            pnlBotones.Padding   = new Padding(0, 8, 0, 0);

            ConfigurarBoton(btnGuardar, "Guardar", new Point(0, 8), new Size(110, 34),
                new Font("Segoe UI", 9.5f, FontStyle.Bold), Color.FromArgb(56, 142, 60), Color.White, btnGuardar_Click);

            ConfigurarBoton(btnCancelar, "Cancelar", new Point(118, 8), new Size(100, 34),
                new Font("Segoe UI", 9.5f), Color.FromArgb(240, 240, 240), Color.FromArgb(60, 60, 60), btnCancelar_Click);

            ConfigurarBoton(btnEliminar, "Eliminar", new Point(360, 8), new Size(100, 34),
                new Font("Segoe UI", 9.5f), Color.FromArgb(198, 40, 40), Color.White, btnEliminar_Click);
            btnEliminar.Visible = false;

            pnlBotones.Controls.AddRange(new Control[] { btnGuardar, btnCancelar, btnEliminar });
            pnlFormulario.Controls.AddRange(new Control[] { btnMarcarConseguida, btnAbandonar, btnReactivar });

            pnlDetalle.Controls.Add(pnlBotones);
            pnlDetalle.Controls.Add(pnlResumen);
            pnlDetalle.Controls.Add(pnlFormulario);

            // ── Panel derecho (sin selección / detalle) ───────────────────
            var pnlDerecho = new Panel
            {
                Dock      = DockStyle.Fill,
                BackColor = Color.White,
                Padding   = new Padding(8, 0, 0, 0),
            };
            pnlDerecho.Controls.Add(pnlSinSeleccion);
            pnlDerecho.Controls.Add(pnlDetalle);

            pnlContenido.Controls.Add(pnlDerecho);
            pnlContenido.Controls.Add(pnlIzquierdo);

            Controls.Add(pnlContenido);
            Controls.Add(pnlCabecera);

            pnlCabecera.ResumeLayout(false);
            pnlContenido.ResumeLayout(false);
            pnlIzquierdo.ResumeLayout(false);
            pnlDetalle.ResumeLayout(false);
            pnlResumen.ResumeLayout(false);
            pnlBotones.ResumeLayout(false);
            ResumeLayout(false);

            void ConfigurarEtiqueta(Label etiqueta, string texto, int top)
            {
                etiqueta.Text      = texto;
                etiqueta.Location  = new Point(colEtiqueta, top + 3);
                etiqueta.Size      = new Size(150, 20);
                etiqueta.Font      = new Font("Segoe UI", 9f);
                etiqueta.ForeColor = Color.FromArgb(80, 80, 80);
            }

            void ConfigurarBoton(Button boton, string texto, Point posicion, Size tamano,
                                 Font fuente, Color fondo, Color colorTexto, EventHandler alPulsar)
            {
                boton.Location  = posicion;
                boton.Size      = tamano;
                boton.Text      = texto;
                boton.Font      = fuente;
                boton.BackColor = fondo;
                boton.ForeColor = colorTexto;
                boton.FlatStyle = FlatStyle.Flat;
                boton.FlatAppearance.BorderSize = 0;
                boton.Cursor    = Cursors.Hand;
                boton.Click    += alPulsar;
            }
        }
    }
}
