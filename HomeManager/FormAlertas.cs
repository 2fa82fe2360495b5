/*
 * Shows one user's alerts as a list of cards on the left and the details of one alert on the
 * right, where it can be viewed, created, edited, marked read or deactivated. On load, the
 * controls get translated text. If an ambito is given, AlertaService is asked to generate alerts
 * for it, and then the list is filled through the chosen filter. Every change goes through
 * AlertaService, then CargarAlertas rebuilds all cards and MostrarPanelVacio returns the right
 * side to its placeholder. The fields _alertaSeleccionada and _modoNuevo are shared by the
 * handlers and decide what Save, Cancel and Delete act on. The item order of the three combo boxes
 * is tied to the numbers stored in alerts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager
{
    /// <summary>
    /// Builds its controls in code through InitializeComponent, called from the constructor. All
    /// data loading waits for the Load event.
    /// </summary>
    public class FormAlertas : FormBase
    {
        /// <summary>
        /// Its IdUsuario keys every list query. It is stored on each saved alert, and it stands in
        /// for the tenant id when there is no ambito.
        /// </summary>
        private readonly Usuario _usuario;
        /// <summary>
        /// May be null. When set, it supplies IdTenant and IdAmbito for saved alerts and enables
        /// alert generation in FormAlertas_Load.
        /// </summary>
        private readonly Ambito? _ambito;
        /// <summary>
        /// The alert whose details are shown. It is null while the placeholder is shown and in new
        /// mode. It is the object from the load in which its card was built, so it does not follow
        /// later reloads.
        /// </summary>
        private Alerta? _alertaSeleccionada;
        /// <summary>
        /// Set by btnNueva_Click and cleared only by SeleccionarAlerta. MostrarPanelVacio leaves it
        /// as it is, so after saving or cancelling a new alert it stays true until a card is
        /// picked.
        /// </summary>
        private bool _modoNuevo = false;

        /// <summary>
        /// Nothing in this class adds to it, so Dispose only disposes it when it has been set.
        /// </summary>
        private System.ComponentModel.IContainer? components = null;

        private System.Windows.Forms.Panel pnlCabecera = null!;
        private System.Windows.Forms.Label lblTitulo = null!;
        private System.Windows.Forms.Button btnNueva = null!;
        private System.Windows.Forms.Button btnMarcarTodas = null!;
        private System.Windows.Forms.ComboBox cmbFiltro = null!;

        /// <summary>
        /// pnlLista inside pnlIzquierdo holds the cards. pnlDerecho holds pnlDetalle and
        /// pnlSinSeleccion, and the code keeps only one of them visible at a time.
        /// </summary>
        private System.Windows.Forms.Panel pnlContenido = null!;
        private System.Windows.Forms.Panel pnlIzquierdo = null!;
        private System.Windows.Forms.Panel pnlLista = null!;
        private System.Windows.Forms.Panel pnlDerecho = null!;
        private System.Windows.Forms.Panel pnlSinSeleccion = null!;
        private System.Windows.Forms.Label lblSinSeleccion = null!;
        private System.Windows.Forms.Panel pnlDetalle = null!;

        /// <summary>
        /// Editors of the detail panel. MostrarDetalle and btnNueva_Click switch them between
        /// read-only and editable.
        /// </summary>
        private System.Windows.Forms.Label lblTituloLabel = null!;
        private System.Windows.Forms.TextBox txtTituloAlerta = null!;
        private System.Windows.Forms.Label lblMensajeLabel = null!;
        private System.Windows.Forms.TextBox txtMensaje = null!;
        private System.Windows.Forms.Label lblTipoLabel = null!;
        private System.Windows.Forms.ComboBox cmbTipo = null!;
        private System.Windows.Forms.Label lblFechaAvisoLabel = null!;
        private System.Windows.Forms.DateTimePicker dtpFechaAviso = null!;
        private System.Windows.Forms.Label lblRepeticionLabel = null!;
        private System.Windows.Forms.ComboBox cmbRepeticion = null!;
        private System.Windows.Forms.Label lblInfoAutomatica = null!;

        /// <summary>
        /// The button bar sits inside pnlDetalle, so the buttons are hidden along with the detail
        /// panel.
        /// </summary>
        private System.Windows.Forms.Panel pnlBotones = null!;
        private System.Windows.Forms.Button btnGuardar = null!;
        private System.Windows.Forms.Button btnCancelar = null!;
        private System.Windows.Forms.Button btnEliminar = null!;
        private System.Windows.Forms.Label lblInfoAlertas = null!;

        /// <summary>
        /// Only stores the arguments and builds the controls. Texts, combo items and the alert list
        /// are filled in FormAlertas_Load.
        /// </summary>
        public FormAlertas(Usuario usuario, Ambito? ambito)
        {
            _usuario = usuario;
            _ambito = ambito;
            this.InitializeComponent();
        }

        /// <summary>
        /// The combo boxes must get their items here before CargarAlertas, MostrarDetalle or
        /// btnNueva_Click set a SelectedIndex on them.
        /// </summary>
        private void FormAlertas_Load(object sender, EventArgs e)
        {
            this.Text = FormBase.T("Alt_Titulo");
            this.lblTitulo.Text = FormBase.T("Alt_Titulo");
            this.btnNueva.Text = FormBase.T("Alt_Nueva");
            this.btnMarcarTodas.Text = FormBase.T("Alt_MarcarTodas");

            // The order of these items must match the case numbers in CargarAlertas: 0 all, 1
            // pending, 2 today.
            this.cmbFiltro.Items.Clear();
            this.cmbFiltro.Items.Add(FormBase.T("Alt_FiltroTodas"));
            this.cmbFiltro.Items.Add(FormBase.T("Alt_FiltroPendientes"));
            this.cmbFiltro.Items.Add(FormBase.T("Alt_FiltroHoy"));
            // Setting the index fires cmbFiltro_SelectedIndexChanged, because the handler is
            // attached in InitializeComponent. So the list loads once here, before the alerts are
            // generated below, and again at CargarAlertas further down.
            this.cmbFiltro.SelectedIndex = 1;

            // Each caption gets a colon appended to the translated text, replacing the Spanish
            // defaults set in InitializeComponent.
            this.lblTituloLabel.Text = FormBase.T("Alt_Titulo2") + ":";
            this.lblMensajeLabel.Text = FormBase.T("Alt_Mensaje") + ":";
            this.lblTipoLabel.Text = FormBase.T("Alt_Tipo") + ":";
            this.lblFechaAvisoLabel.Text = FormBase.T("Alt_FechaAviso") + ":";
            this.lblRepeticionLabel.Text = FormBase.T("Alt_Repeticion") + ":";

            // The item order maps to Alerta.Tipo as index + 1, so the first item is Tipo 1 and the
            // fifth is Tipo 5. MostrarDetalle and btnGuardar_Click both rely on this offset.
            this.cmbTipo.Items.Clear();
            this.cmbTipo.Items.Add(FormBase.T("Alt_TipoCumple"));
            this.cmbTipo.Items.Add(FormBase.T("Alt_TipoSanto"));
            this.cmbTipo.Items.Add(FormBase.T("Alt_TipoPago"));
            this.cmbTipo.Items.Add(FormBase.T("Alt_TipoSaldo"));
            this.cmbTipo.Items.Add(FormBase.T("Alt_TipoRecordatorio"));

            // The item index is stored as Alerta.Repeticion unchanged, so 0 is the first item and
            // 10 the last. Reordering these items changes the meaning of saved values.
            this.cmbRepeticion.Items.Clear();
            this.cmbRepeticion.Items.Add(FormBase.T("Alt_RepUnaVez"));
            this.cmbRepeticion.Items.Add(FormBase.T("Alt_RepDiaria"));
            this.cmbRepeticion.Items.Add(FormBase.T("Alt_RepSemanal"));
            this.cmbRepeticion.Items.Add(FormBase.T("Alt_RepQuincenal"));
            this.cmbRepeticion.Items.Add(FormBase.T("Alt_RepMensual"));
            this.cmbRepeticion.Items.Add(FormBase.T("Alt_RepBimestral"));
            this.cmbRepeticion.Items.Add(FormBase.T("Alt_RepTrimestral"));
            this.cmbRepeticion.Items.Add(FormBase.T("Alt_RepCuatrimestral"));
            this.cmbRepeticion.Items.Add(FormBase.T("Alt_RepSemestral"));
            this.cmbRepeticion.Items.Add(FormBase.T("Alt_RepAnual"));
            this.cmbRepeticion.Items.Add(FormBase.T("Alt_RepPersonalizada"));

            // The button captions set in InitializeComponent are replaced here with translated
            // ones.
            this.btnGuardar.Text = FormBase.T("App_Guardar");
            this.btnCancelar.Text = FormBase.T("App_Cancelar");
            this.btnEliminar.Text = FormBase.T("App_Eliminar");

            // Without an ambito nothing is generated, and the list shows only what already exists
            // for the user.
            if (_ambito != null)
                AlertaService.GenerarTodasLasAlertas(_ambito.IdTenant, _usuario.IdUsuario, _ambito.IdAmbito);

            // This second load picks up whatever the generation step just added, still under the
            // pending filter chosen above.
            this.CargarAlertas();
            // Makes sure the right side starts on the placeholder with no selection, whatever the
            // filter handler did before.
            this.MostrarPanelVacio();
            // Escape triggers btnCancelar, so it follows the same rules as a click on it.
            this.CancelButton = this.btnCancelar;
        }

        /// <summary>
        /// Rebuilds every card from the service on each call. Earlier cards and their handlers are
        /// discarded with Controls.Clear.
        /// </summary>
        private void CargarAlertas()
        {
            List<Alerta> alertas;
            // Read on each call, so every reload follows whatever filter is currently chosen.
            int filtro = this.cmbFiltro.SelectedIndex;

            // Any index outside 0 to 2, including -1 with no selection, falls back to all alerts.
            switch (filtro)
            {
                case 1:
                    alertas = AlertaService.ObtenerPendientes(_usuario.IdUsuario);
                    break;
                case 2:
                    alertas = AlertaService.ObtenerParaHoy(_usuario.IdUsuario);
                    break;
                case 0:
                default:
                    alertas = AlertaService.ObtenerTodas(_usuario.IdUsuario);
                    break;
            }

            // All earlier cards are removed before the new set is added, so stale alerts never
            // stay in the list.
            this.pnlLista.Controls.Clear();

            // With no alerts the list holds only this label and no card. ResaltarTarjeta skips it
            // because it is not a Panel.
            if (alertas.Count == 0)
            {
                // The label spans the list width minus 8 px on each side and is centred in a 60 px
                // band near the top.
                var lblVacio = new System.Windows.Forms.Label
                {
                    Text = FormBase.T("Alt_SinAlertas"),
                    Font = FormBase.FuentePequena,
                    ForeColor = FormBase.ColorGrisTexto,
                    AutoSize = false,
                    Size = new Size(this.pnlLista.Width - 16, 60),
                    Location = new Point(8, 16),
                    TextAlign = System.Drawing.ContentAlignment.MiddleCenter
                };
                this.pnlLista.Controls.Add(lblVacio);
                return;
            }

            // Cards stack top to bottom with a 6 px gap. For example, an 80 px card at y 4 puts
            // the next card at y 90.
            int yOffset = 4;
            // Cards appear in the order in which the service returns the alerts. The scroll range
            // grows through pnlLista.AutoScroll.
            foreach (var alerta in alertas)
            {
                var tarjeta = this.CrearTarjeta(alerta);
                tarjeta.Location = new Point(4, yOffset);
                this.pnlLista.Controls.Add(tarjeta);
                yOffset += tarjeta.Height + 6;
            }
        }

        /// <summary>
        /// Builds one clickable card for an alert. The card's Tag holds the alert, and
        /// ResaltarTarjeta reads it back from there.
        /// </summary>
        private System.Windows.Forms.Panel CrearTarjeta(Alerta a)
        {
            // The same colour drives the side bar and the status text, unless the alert is read.
            var color = this.ObtenerColorAlerta(a);
            // A non-null TipoReferencia is what marks an alert as automatic here, and in
            // MostrarDetalle.
            var esAutomatica = a.TipoReferencia != null;
            var yaLeida = a.Leida;

            // Cards without a message are 20 px shorter. The check button and the auto label are
            // placed from this height.
            int alturaTarjeta = string.IsNullOrEmpty(a.Mensaje) ? 80 : 100;

            // The card is 20 px narrower than the list, leaving room for the vertical scroll bar.
            // Its Tag is what ResaltarTarjeta reads.
            var tarjeta = new System.Windows.Forms.Panel
            {
                Size = new Size(this.pnlLista.Width - 20, alturaTarjeta),
                BackColor = yaLeida ? Color.FromArgb(248, 248, 248) : FormBase.ColorBlanco,
                Cursor = System.Windows.Forms.Cursors.Hand,
                Tag = a
            };

            // A 6 px strip docked on the left edge. It is grey for read alerts and the rule colour
            // otherwise.
            var barraColor = new System.Windows.Forms.Panel
            {
                Dock = System.Windows.Forms.DockStyle.Left,
                Width = 6,
                BackColor = yaLeida ? FormBase.ColorGrisTexto : color
            };

            // The glyph comes from the alert's IconoTipo and is drawn with an emoji font at 18
            // points.
            var lblIcono = new System.Windows.Forms.Label
            {
                Text = a.IconoTipo,
                Font = new Font("Segoe UI Emoji", 18F),
                Size = new Size(40, 40),
                Location = new Point(12, 12),
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                ForeColor = yaLeida ? Color.LightGray : Color.Black
            };

            // The title width leaves 200 px for the icon and the right-hand column. On a 380 px
            // card the title runs from x 58 to x 238, and the status column starts at x 262.
            var lblTitulo = new System.Windows.Forms.Label
            {
                Text = a.Titulo,
                Font = yaLeida ? FormBase.FuentePequena : new Font(FormBase.FuenteBase.FontFamily, FormBase.FuenteBase.Size, FontStyle.Bold),
                ForeColor = yaLeida ? FormBase.ColorGrisTexto : FormBase.ColorVerdeOscuro,
                AutoSize = false,
                Size = new Size(tarjeta.Width - 200, 20),
                Location = new Point(58, 10),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };

            // Stays null when the alert has no message. The null checks below decide whether it is
            // added and wired.
            System.Windows.Forms.Control lblMensaje = null!;
            if (!string.IsNullOrEmpty(a.Mensaje))
            {
                lblMensaje = new System.Windows.Forms.Label
                {
                    Text = a.Mensaje,
                    Font = FormBase.FuentePequena,
                    ForeColor = FormBase.ColorGrisTexto,
                    AutoSize = false,
                    Size = new Size(tarjeta.Width - 200, 34),
                    Location = new Point(58, 30),
                    TextAlign = System.Drawing.ContentAlignment.TopLeft
                };
            }

            // The status and the date share a 110 px column that ends 8 px from the card's right
            // edge.
            var lblEstado = new System.Windows.Forms.Label
            {
                Text = this.ObtenerTextoEstado(a),
                Font = new Font(FormBase.FuentePequena.FontFamily, FormBase.FuentePequena.Size, FontStyle.Bold),
                ForeColor = yaLeida ? Color.LightGray : color,
                AutoSize = false,
                Size = new Size(110, 20),
                Location = new Point(tarjeta.Width - 118, 10),
                TextAlign = System.Drawing.ContentAlignment.MiddleRight
            };

            // Unlike the status text, this always shows the full date and time, whether or not the
            // alert is read.
            var lblFecha = new System.Windows.Forms.Label
            {
                Text = a.FechaAviso.ToString("dd/MM/yyyy HH:mm"),
                Font = FormBase.FuentePequena,
                ForeColor = Color.LightGray,
                AutoSize = false,
                Size = new Size(110, 16),
                Location = new Point(tarjeta.Width - 118, 30),
                TextAlign = System.Drawing.ContentAlignment.MiddleRight
            };

            // Read alerts get no button, so they cannot be marked again from the card.
            System.Windows.Forms.Button btnLeida = null!;
            if (!yaLeida)
            {
                // The button carries the alert in its Tag, so BtnLeida_Click can find it without a
                // closure.
                btnLeida = new System.Windows.Forms.Button
                {
                    Text = "✓",
                    Size = new Size(28, 22),
                    Location = new Point(tarjeta.Width - 118, alturaTarjeta - 30),
                    FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                    BackColor = FormBase.ColorVerdePrincipal,
                    ForeColor = FormBase.ColorBlanco,
                    Font = FormBase.FuentePequena,
                    Cursor = System.Windows.Forms.Cursors.Hand,
                    Tag = a
                };
                btnLeida.FlatAppearance.BorderSize = 0;
                btnLeida.Click += this.BtnLeida_Click;
            }

            if (esAutomatica)
            {
                var lblAuto = new System.Windows.Forms.Label
                {
                    Text = "⚙ auto",
                    Font = new Font(FormBase.FuentePequena.FontFamily, FormBase.FuentePequena.Size - 1),
                    ForeColor = Color.LightGray,
                    AutoSize = false,
                    Size = new Size(60, 14),
                    Location = new Point(58, alturaTarjeta - 18),
                    TextAlign = System.Drawing.ContentAlignment.MiddleLeft
                };
                tarjeta.Controls.Add(lblAuto);
            }

            // Children are added after the optional auto label, so that label comes first in the
            // card's Controls collection.
            tarjeta.Controls.AddRange(new System.Windows.Forms.Control[] { barraColor, lblIcono, lblTitulo, lblEstado, lblFecha });
            if (lblMensaje != null) tarjeta.Controls.Add(lblMensaje);
            if (btnLeida != null) tarjeta.Controls.Add(btnLeida);

            // Clicks from buttons are ignored so that marking an alert read does not also select
            // it.
            System.EventHandler onClick = (s, e) =>
            {
                if (s is System.Windows.Forms.Button) return;
                this.SeleccionarAlerta(a);
            };

            // The colour bar and the auto label get no handler, so clicks on them select nothing.
            tarjeta.Click += onClick;
            lblIcono.Click += onClick;
            lblTitulo.Click += onClick;
            if (lblMensaje != null) lblMensaje.Click += onClick;
            lblEstado.Click += onClick;
            lblFecha.Click += onClick;

            return tarjeta;
        }

        /// <summary>
        /// The alert comes from the button's Tag. A sender that is not a button, or a Tag that is
        /// not an Alerta, does nothing.
        /// </summary>
        private void BtnLeida_Click(object? sender, EventArgs e)
        {
            // Pattern matching both checks the types and binds the button and the alert in one
            // step.
            if (!(sender is System.Windows.Forms.Button btn)) return;
            if (!(btn.Tag is Alerta alerta)) return;

            // The reload that follows shows the new read state, and with the pending filter the
            // card leaves the list.
            AlertaService.MarcarLeida(alerta.IdAlerta);
            // Reloading replaces every card, which drops any highlight.
            this.CargarAlertas();

            // If the alert just marked was the one being shown, the detail panel is closed.
            if (_alertaSeleccionada?.IdAlerta == alerta.IdAlerta)
                this.MostrarPanelVacio();
        }

        /// <summary>
        /// Leaving new mode here means a later save updates this alert instead of creating one.
        /// </summary>
        private void SeleccionarAlerta(Alerta a)
        {
            _alertaSeleccionada = a;
            _modoNuevo = false;
            this.MostrarDetalle(a);
            this.ResaltarTarjeta(a.IdAlerta);
        }

        /// <summary>
        /// Only manual alerts that are still unread can be edited. Automatic alerts, which have a
        /// TipoReferencia, and read alerts are shown read-only, but they can still be deleted.
        /// </summary>
        private void MostrarDetalle(Alerta a)
        {
            // The detail panel is shown before its fields are filled, so it also replaces the
            // placeholder when another alert was already shown.
            this.pnlSinSeleccion.Visible = false;
            this.pnlDetalle.Visible = true;

            this.txtTituloAlerta.Text = a.Titulo;
            this.txtMensaje.Text = a.Mensaje ?? string.Empty;
            // Tipo 1 selects the first item. A Tipo outside the list's range makes the assignment
            // throw.
            this.cmbTipo.SelectedIndex = a.Tipo - 1;
            this.dtpFechaAviso.Value = a.FechaAviso;
            // Repeticion is used directly as the index. A value of -1 clears the selection, and
            // any value outside -1 to 10 makes the assignment throw.
            this.cmbRepeticion.SelectedIndex = a.Repeticion;

            var esAutomatica = a.TipoReferencia != null;
            // For example, an unread manual alert is editable, while an automatic alert or any
            // read alert is not.
            var esEditable = !esAutomatica && !a.Leida;

            this.txtTituloAlerta.ReadOnly = !esEditable;
            this.txtMensaje.ReadOnly = !esEditable;
            this.cmbTipo.Enabled = esEditable;
            this.dtpFechaAviso.Enabled = esEditable;
            this.cmbRepeticion.Enabled = esEditable;

            // Delete is always shown here because btnNueva_Click hides it, and a selected alert
            // always has something to deactivate.
            this.btnGuardar.Visible = esEditable;
            this.lblInfoAutomatica.Visible = esAutomatica;
            this.lblInfoAutomatica.Text = esAutomatica ? "⚙ " + FormBase.T("Alt_AutomaticaInfo") : string.Empty;
            this.btnEliminar.Visible = true;
        }

        /// <summary>
        /// Also clears the selection. After this, Cancel and Delete do nothing until another alert
        /// is picked.
        /// </summary>
        private void MostrarPanelVacio()
        {
            // Hiding pnlDetalle also hides the button bar, so Save, Cancel and Delete become
            // unreachable by mouse.
            this.pnlSinSeleccion.Visible = true;
            this.pnlDetalle.Visible = false;
            _alertaSeleccionada = null;
        }

        /// <summary>
        /// Compares by IdAlerta rather than by reference, because the cards hold alert objects from
        /// the most recent load.
        /// </summary>
        private void ResaltarTarjeta(int idAlerta)
        {
            // Only panels whose Tag holds an Alerta are touched, so the empty-list label is
            // skipped.
            foreach (System.Windows.Forms.Control c in this.pnlLista.Controls)
            {
                if (!(c is System.Windows.Forms.Panel tarjeta)) continue;
                if (!(tarjeta.Tag is Alerta alerta)) continue;
                // The selected card turns light green. Every other card gets back the same read or
                // unread colour that CrearTarjeta gave it.
                tarjeta.BackColor = alerta.IdAlerta == idAlerta
                    ? Color.FromArgb(240, 248, 240)
                    : alerta.Leida
                        ? Color.FromArgb(248, 248, 248)
                        : FormBase.ColorBlanco;
            }
        }

        /// <summary>
        /// Index 4 is Tipo 5, the fifth type item. The date defaults to tomorrow at midnight, and
        /// the repetition to the first item.
        /// </summary>
        private void btnNueva_Click(object? sender, EventArgs e)
        {
            // Clearing the selection here is what makes Save create a new alert and Cancel go back
            // to the placeholder.
            _modoNuevo = true;
            _alertaSeleccionada = null;

            this.txtTituloAlerta.Text = string.Empty;
            this.txtMensaje.Text = string.Empty;
            this.cmbTipo.SelectedIndex = 4;
            this.dtpFechaAviso.Value = DateTime.Today.AddDays(1);
            this.cmbRepeticion.SelectedIndex = 0;

            this.txtTituloAlerta.ReadOnly = false;
            this.txtMensaje.ReadOnly = false;
            this.cmbTipo.Enabled = true;
            this.dtpFechaAviso.Enabled = true;
            this.cmbRepeticion.Enabled = true;
            this.btnGuardar.Visible = true;
            // A new alert has nothing to delete yet, so the button stays hidden until an existing
            // alert is selected.
            this.btnEliminar.Visible = false;
            this.lblInfoAutomatica.Visible = false;

            this.pnlSinSeleccion.Visible = false;
            this.pnlDetalle.Visible = true;
            // Focus goes to the title because it is the only field ValidarFormulario requires.
            this.txtTituloAlerta.Focus();
        }

        private void btnMarcarTodas_Click(object? sender, EventArgs e)
        {
            // On failure the list and selection stay as they were. On success both are reset.
            var resultado = AlertaService.MarcarTodasLeidas(_usuario.IdUsuario);
            // The message shown on failure comes from the service result, not from a translation
            // key.
            if (!resultado.Exitoso)
            {
                FormBase.MostrarError(resultado.Mensaje, FormBase.T("App_Error"));
                return;
            }

            FormBase.MostrarExito(FormBase.T("Alt_ExitoTodasLeidas"), FormBase.T("App_Exito"));
            this.CargarAlertas();
            this.MostrarPanelVacio();
        }

        /// <summary>
        /// Also fires once from FormAlertas_Load. The selection is dropped because the selected
        /// alert may not be in the new list.
        /// </summary>
        private void cmbFiltro_SelectedIndexChanged(object? sender, EventArgs e)
        {
            this.CargarAlertas();
            this.MostrarPanelVacio();
        }

        private void btnGuardar_Click(object? sender, EventArgs e)
        {
            // The alert built next gets IdAlerta 0 in new mode or when nothing is selected, and a
            // 0 is what sends it to Crear rather than Editar. Leida is reset to false and
            // FechaCreacion to now on every save, edits included.
            if (!this.ValidarFormulario()) return;

            // Without an ambito, the user's IdUsuario is used as IdTenant and IdAmbito stays null.
            // The message is stored as null when it is blank or only whitespace.
            var alerta = new Alerta
            {
                IdAlerta = _modoNuevo ? 0 : _alertaSeleccionada?.IdAlerta ?? 0,
                IdTenant = _ambito?.IdTenant ?? _usuario.IdUsuario,
                IdUsuario = _usuario.IdUsuario,
                IdAmbito = _ambito?.IdAmbito,
                Tipo = this.cmbTipo.SelectedIndex + 1,
                Titulo = this.txtTituloAlerta.Text.Trim(),
                Mensaje = string.IsNullOrWhiteSpace(this.txtMensaje.Text) ? null : this.txtMensaje.Text.Trim(),
                FechaAviso = this.dtpFechaAviso.Value,
                Repeticion = this.cmbRepeticion.SelectedIndex,
                Leida = false,
                Activa = true,
                FechaCreacion = DateTime.Now
            };

            // La alerta manual seleccionada se actualiza; en modo nuevo se crea
            var resultado = alerta.IdAlerta == 0
                ? AlertaService.Crear(alerta)
                : AlertaService.Editar(alerta);
            if (!resultado.Exitoso)
            {
                FormBase.MostrarError(resultado.Mensaje, FormBase.T("App_Error"));
                return;
            }

            // After success the list is rebuilt and the detail panel is closed, so the saved alert
            // must be picked again to be seen.
            FormBase.MostrarExito(FormBase.T("Alt_ExitoCreada"), FormBase.T("App_Exito"));
            this.CargarAlertas();
            this.MostrarPanelVacio();
        }

        /// <summary>
        /// In new mode this leaves the form. Otherwise it reloads the stored values of the selected
        /// alert, undoing unsaved edits.
        /// </summary>
        private void btnCancelar_Click(object? sender, EventArgs e)
        {
            // New mode with nothing saved has no stored values to restore, so the placeholder is
            // shown instead.
            if (_modoNuevo)
            {
                this.MostrarPanelVacio();
                return;
            }
            // With no selection and not in new mode, Cancel and Escape do nothing.
            if (_alertaSeleccionada != null)
                this.MostrarDetalle(_alertaSeleccionada);
        }

        private void btnEliminar_Click(object? sender, EventArgs e)
        {
            // Guards against Delete being reached with nothing selected, for example after
            // MostrarPanelVacio.
            if (_alertaSeleccionada == null) return;
            // Declining the confirmation leaves everything unchanged.
            if (!FormBase.PedirConfirmacion(FormBase.T("Alt_ConfirmarEliminar"), FormBase.T("App_Eliminar"))) return;

            // The alert is deactivated through the service rather than removed here. The list is
            // then reloaded through the current filter.
            var resultado = AlertaService.Desactivar(_alertaSeleccionada.IdAlerta);
            if (!resultado.Exitoso)
            {
                FormBase.MostrarError(resultado.Mensaje, FormBase.T("App_Error"));
                return;
            }

            FormBase.MostrarExito(FormBase.T("Alt_ExitoEliminada"), FormBase.T("App_Exito"));
            this.CargarAlertas();
            this.MostrarPanelVacio();
        }

        /// <summary>
        /// Only the title is required. A date before today shows a warning but still returns true,
        /// so saving goes ahead.
        /// </summary>
        private bool ValidarFormulario()
        {
            // A title of only spaces counts as empty. On save the title is trimmed, so what gets
            // stored is never blank.
            if (string.IsNullOrWhiteSpace(this.txtTituloAlerta.Text))
            {
                FormBase.MostrarError(FormBase.T("Err_CampoObligatorio") + ": " + FormBase.T("Alt_Titulo2"), FormBase.T("App_Error"));
                this.txtTituloAlerta.Focus();
                return false;
            }
            // The check compares with midnight today, so any time earlier today passes without a
            // warning. At 15:00, an alert set for 08:00 today is saved silently.
            if (this.dtpFechaAviso.Value < DateTime.Today)
            {
                FormBase.MostrarAviso("La fecha de aviso es anterior a hoy. ¿Deseas continuar?", FormBase.T("App_Aviso"));
            }
            return true;
        }

        /// <summary>
        /// The first matching rule wins, so a read alert is grey even if it is overdue. With no
        /// earlier match, an alert 2 days ahead is orange, one 5 days ahead is amber, and one 10
        /// days ahead is green.
        /// </summary>
        private Color ObtenerColorAlerta(Alerta a)
        {
            // Read alerts return grey before any date rule is checked.
            if (a.Leida) return FormBase.ColorGrisTexto;
            if (a.EstaVencida) return FormBase.ColorRojoAlerta;
            if (a.VenceHoy) return FormBase.ColorNaranjaAviso;
            // Today's alerts and those within three days share the orange colour, and only the
            // status text tells them apart.
            if (a.VenceEn(3)) return FormBase.ColorNaranjaAviso;
            if (a.VenceEn(7)) return Color.FromArgb(255, 193, 7);
            return FormBase.ColorVerdePrincipal;
        }

        /// <summary>
        /// Checked in the same order as ObtenerColorAlerta. The one-day case comes before the
        /// seven-day check, so 1 day reads as tomorrow and 4 days reads as "En 4d".
        /// </summary>
        private string ObtenerTextoEstado(Alerta a)
        {
            // Read alerts show a fixed label, while the other cases use translated text.
            if (a.Leida) return "✓ Leída";
            if (a.EstaVencida) return "✗ " + FormBase.T("Alt_Vencida");
            if (a.VenceHoy) return "● " + FormBase.T("Alt_Hoy");
            // An exact match on one remaining day is tested before the seven-day range, so that
            // case gets its own label.
            if (a.DiasRestantes == 1) return "◉ " + FormBase.T("Alt_Maniana");
            if (a.VenceEn(7)) return $"◎ En {a.DiasRestantes}d";
            // Beyond seven days the status shows only the date, without the time that lblFecha
            // adds.
            return a.FechaAviso.ToString("dd/MM/yyyy");
        }

        /// <summary>
        /// Disposes the components container when there is one, then lets the base class dispose
        /// the controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the whole control tree inside SuspendLayout and ResumeLayout. Fill-docked panels
        /// are added before their Top, Left or Bottom siblings, because WinForms docks the
        /// last-added control first, and so the header and left column claim their space before the
        /// Fill panels. The Spanish texts set here are defaults that FormAlertas_Load mostly
        /// replaces, although lblSinSeleccion keeps its text. Detail rows are 46 px apart, and the
        /// multiline message row takes 20 px more. The event handlers, including Load, are attached
        /// at the end.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlCabecera = new Panel();
            this.lblTitulo = new Label();
            this.btnNueva = new Button();
            this.btnMarcarTodas = new Button();
            this.cmbFiltro = new ComboBox();
            this.lblInfoAlertas = new Label();
            this.pnlContenido = new Panel();
            this.pnlIzquierdo = new Panel();
            this.pnlLista = new Panel();
            this.pnlDerecho = new Panel();
            this.pnlSinSeleccion = new Panel();
            this.lblSinSeleccion = new Label();
            this.pnlDetalle = new Panel();
            this.lblTituloLabel = new Label();
            this.txtTituloAlerta = new TextBox();
            this.lblMensajeLabel = new Label();
            this.txtMensaje = new TextBox();
            this.lblTipoLabel = new Label();
            this.cmbTipo = new ComboBox();
            this.lblFechaAvisoLabel = new Label();
            this.dtpFechaAviso = new DateTimePicker();
            this.lblRepeticionLabel = new Label();
            this.cmbRepeticion = new ComboBox();
            this.lblInfoAutomatica = new Label();
            this.pnlBotones = new Panel();
            this.btnGuardar = new Button();
            this.btnCancelar = new Button();
            this.btnEliminar = new Button();
            this.SuspendLayout();

            this.Text = "Alertas";
            this.Size = new Size(1050, 640);
            this.MinimumSize = new Size(860, 520);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;

            this.pnlCabecera.BackColor = FormBase.ColorVerdeOscuro;
            this.pnlCabecera.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlCabecera.Height = 56;

            this.lblTitulo.Text = "Alertas";
            this.lblTitulo.ForeColor = FormBase.ColorBlanco;
            this.lblTitulo.Font = FormBase.FuenteSubtitulo;
            this.lblTitulo.AutoSize = true;
            this.lblTitulo.Location = new Point(16, 16);

            this.btnNueva.Text = "+ Nuevo recordatorio";
            this.btnNueva.Size = new Size(168, 32);
            this.btnNueva.Location = new Point(180, 12);
            this.btnNueva.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnNueva.FlatAppearance.BorderSize = 1;
            this.btnNueva.BackColor = FormBase.ColorVerdePrincipal;
            this.btnNueva.ForeColor = FormBase.ColorBlanco;
            this.btnNueva.Font = FormBase.FuenteBoton;
            this.btnNueva.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnNueva.UseVisualStyleBackColor = false;

            this.btnMarcarTodas.Text = "Marcar todas leídas";
            this.btnMarcarTodas.Size = new Size(160, 32);
            this.btnMarcarTodas.Location = new Point(360, 12);
            this.btnMarcarTodas.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnMarcarTodas.FlatAppearance.BorderSize = 1;
            this.btnMarcarTodas.FlatAppearance.BorderColor = Color.FromArgb(100, 255, 255, 255);
            this.btnMarcarTodas.BackColor = FormBase.ColorVerdeOscuro;
            this.btnMarcarTodas.ForeColor = FormBase.ColorVerdeClaro;
            this.btnMarcarTodas.Font = FormBase.FuentePequena;
            this.btnMarcarTodas.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnMarcarTodas.UseVisualStyleBackColor = false;

            this.cmbFiltro.Location = new Point(540, 16);
            this.cmbFiltro.Size = new Size(170, 24);
            this.cmbFiltro.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbFiltro.Font = FormBase.FuentePequena;
            this.cmbFiltro.BackColor = FormBase.ColorVerdeOscuro;
            this.cmbFiltro.ForeColor = FormBase.ColorBlanco;

            this.lblInfoAlertas.Text = "ℹ " + FormBase.T("Alt_InfoComportamiento");
            this.lblInfoAlertas.Font = FormBase.FuentePequena;
            this.lblInfoAlertas.ForeColor = Color.FromArgb(180, 255, 255, 255);
            this.lblInfoAlertas.AutoSize = true;
            this.lblInfoAlertas.Location = new Point(730, 20);

            this.pnlCabecera.Controls.AddRange(new System.Windows.Forms.Control[]
            {
                this.lblTitulo, this.btnNueva, this.btnMarcarTodas, this.cmbFiltro, this.lblInfoAlertas
            });

            this.pnlContenido.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlContenido.BackColor = FormBase.ColorGrisClaro;
            this.pnlContenido.Padding = new Padding(8);

            this.pnlIzquierdo.Dock = System.Windows.Forms.DockStyle.Left;
            this.pnlIzquierdo.Width = 430;
            this.pnlIzquierdo.BackColor = FormBase.ColorGrisClaro;
            this.pnlIzquierdo.Padding = new Padding(0, 0, 8, 0);

            this.pnlLista.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlLista.AutoScroll = true;
            this.pnlLista.BackColor = FormBase.ColorGrisClaro;
            this.pnlLista.Padding = new Padding(4);
            this.pnlIzquierdo.Controls.Add(this.pnlLista);

            this.pnlDerecho.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlDerecho.BackColor = FormBase.ColorBlanco;
            this.pnlDerecho.Padding = new Padding(8, 0, 0, 0);

            this.pnlSinSeleccion.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlSinSeleccion.BackColor = FormBase.ColorBlanco;

            this.lblSinSeleccion.Text = "← Selecciona una alerta\no crea un nuevo recordatorio";
            this.lblSinSeleccion.Font = FormBase.FuenteSubtitulo;
            this.lblSinSeleccion.ForeColor = Color.LightGray;
            this.lblSinSeleccion.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblSinSeleccion.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlSinSeleccion.Controls.Add(this.lblSinSeleccion);

            this.pnlDetalle.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlDetalle.BackColor = FormBase.ColorBlanco;
            this.pnlDetalle.Visible = false;
            this.pnlDetalle.Padding = new Padding(20, 16, 20, 0);

            int lblW = 170, ctrlX = 170, ctrlW = 260, rowH = 46, yStart = 16;

            this.lblTituloLabel.Text = "Título:";
            this.lblTituloLabel.Font = FormBase.FuentePequena;
            this.lblTituloLabel.ForeColor = FormBase.ColorGrisTexto;
            this.lblTituloLabel.Location = new Point(20, yStart + 4);
            this.lblTituloLabel.Size = new Size(lblW - 28, 20);
            this.lblTituloLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;

            this.txtTituloAlerta.Location = new Point(ctrlX, yStart);
            this.txtTituloAlerta.Size = new Size(ctrlW, 26);
            this.txtTituloAlerta.Font = FormBase.FuenteBase;
            yStart += rowH;

            this.lblMensajeLabel.Text = "Mensaje:";
            this.lblMensajeLabel.Font = FormBase.FuentePequena;
            this.lblMensajeLabel.ForeColor = FormBase.ColorGrisTexto;
            this.lblMensajeLabel.Location = new Point(20, yStart + 4);
            this.lblMensajeLabel.Size = new Size(lblW - 28, 20);
            this.lblMensajeLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;

            this.txtMensaje.Location = new Point(ctrlX, yStart);
            this.txtMensaje.Size = new Size(ctrlW, 62);
            this.txtMensaje.Font = FormBase.FuenteBase;
            this.txtMensaje.Multiline = true;
            yStart += rowH + 20;

            this.lblTipoLabel.Text = "Tipo:";
            this.lblTipoLabel.Font = FormBase.FuentePequena;
            this.lblTipoLabel.ForeColor = FormBase.ColorGrisTexto;
            this.lblTipoLabel.Location = new Point(20, yStart + 4);
            this.lblTipoLabel.Size = new Size(lblW - 28, 20);
            this.lblTipoLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;

            this.cmbTipo.Location = new Point(ctrlX, yStart);
            this.cmbTipo.Size = new Size(220, 26);
            this.cmbTipo.Font = FormBase.FuenteBase;
            this.cmbTipo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            yStart += rowH;

            this.lblFechaAvisoLabel.Text = "Fecha aviso:";
            this.lblFechaAvisoLabel.Font = FormBase.FuentePequena;
            this.lblFechaAvisoLabel.ForeColor = FormBase.ColorGrisTexto;
            this.lblFechaAvisoLabel.Location = new Point(20, yStart + 4);
            this.lblFechaAvisoLabel.Size = new Size(lblW - 28, 20);
            this.lblFechaAvisoLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;

            this.dtpFechaAviso.Location = new Point(ctrlX, yStart);
            this.dtpFechaAviso.Size = new Size(200, 26);
            this.dtpFechaAviso.Font = FormBase.FuenteBase;
            this.dtpFechaAviso.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dtpFechaAviso.CustomFormat = "dd/MM/yyyy  HH:mm";
            this.dtpFechaAviso.ShowUpDown = false;
            yStart += rowH;

            this.lblRepeticionLabel.Text = "Repetición:";
            this.lblRepeticionLabel.Font = FormBase.FuentePequena;
            this.lblRepeticionLabel.ForeColor = FormBase.ColorGrisTexto;
            this.lblRepeticionLabel.Location = new Point(20, yStart + 4);
            this.lblRepeticionLabel.Size = new Size(lblW - 28, 20);
            this.lblRepeticionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;

            this.cmbRepeticion.Location = new Point(ctrlX, yStart);
            this.cmbRepeticion.Size = new Size(200, 26);
            this.cmbRepeticion.Font = FormBase.FuenteBase;
            this.cmbRepeticion.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            yStart += rowH + 10;

            this.lblInfoAutomatica.Text = string.Empty;
            this.lblInfoAutomatica.Font = FormBase.FuentePequena;
            this.lblInfoAutomatica.ForeColor = FormBase.ColorGrisTexto;
            this.lblInfoAutomatica.Location = new Point(20, yStart);
            this.lblInfoAutomatica.Size = new Size(lblW + ctrlW - 20, 30);
            this.lblInfoAutomatica.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblInfoAutomatica.Visible = false;

            this.pnlDetalle.Controls.AddRange(new System.Windows.Forms.Control[]
            {
                this.lblTituloLabel, this.txtTituloAlerta,
                this.lblMensajeLabel, this.txtMensaje,
                this.lblTipoLabel, this.cmbTipo,
                this.lblFechaAvisoLabel, this.dtpFechaAviso,
                this.lblRepeticionLabel, this.cmbRepeticion,
                this.lblInfoAutomatica
            });

            this.pnlBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlBotones.Height = 52;
            this.pnlBotones.BackColor = FormBase.ColorBlanco;

            this.btnGuardar.Text = "Guardar";
            this.btnGuardar.Size = new Size(110, 34);
            this.btnGuardar.Location = new Point(20, 8);
            this.btnGuardar.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnGuardar.FlatAppearance.BorderSize = 0;
            this.btnGuardar.BackColor = FormBase.ColorVerdePrincipal;
            this.btnGuardar.ForeColor = FormBase.ColorBlanco;
            this.btnGuardar.Font = new Font(FormBase.FuenteBase.FontFamily, 9.5f, FontStyle.Bold);
            this.btnGuardar.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnGuardar.Visible = false;
            this.btnGuardar.UseVisualStyleBackColor = false;

            this.btnCancelar.Text = "Cancelar";
            this.btnCancelar.Size = new Size(100, 34);
            this.btnCancelar.Location = new Point(138, 8);
            this.btnCancelar.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnCancelar.FlatAppearance.BorderSize = 1;
            this.btnCancelar.BackColor = Color.FromArgb(240, 240, 240);
            this.btnCancelar.ForeColor = FormBase.ColorGrisTexto;
            this.btnCancelar.Font = FormBase.FuenteBase;
            this.btnCancelar.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnCancelar.UseVisualStyleBackColor = false;

            this.btnEliminar.Text = "Eliminar";
            this.btnEliminar.Size = new Size(100, 34);
            this.btnEliminar.Location = new Point(380, 8);
            this.btnEliminar.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnEliminar.FlatAppearance.BorderSize = 0;
            this.btnEliminar.BackColor = FormBase.ColorRojoAlerta;
            this.btnEliminar.ForeColor = FormBase.ColorBlanco;
            this.btnEliminar.Font = FormBase.FuenteBase;
            this.btnEliminar.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnEliminar.Visible = false;
            this.btnEliminar.UseVisualStyleBackColor = false;

            this.pnlBotones.Controls.AddRange(new System.Windows.Forms.Control[]
            {
                this.btnGuardar, this.btnCancelar, this.btnEliminar
            });

            this.pnlDetalle.Controls.Add(this.pnlBotones);
            this.pnlDerecho.Controls.AddRange(new System.Windows.Forms.Control[] { this.pnlDetalle, this.pnlSinSeleccion });
            this.pnlContenido.Controls.AddRange(new System.Windows.Forms.Control[] { this.pnlDerecho, this.pnlIzquierdo });

            this.Controls.AddRange(new System.Windows.Forms.Control[] { this.pnlContenido, this.pnlCabecera });

            this.btnNueva.Click += new EventHandler(this.btnNueva_Click);
            this.btnMarcarTodas.Click += new EventHandler(this.btnMarcarTodas_Click);
            this.btnGuardar.Click += new EventHandler(this.btnGuardar_Click);
            this.btnCancelar.Click += new EventHandler(this.btnCancelar_Click);
            this.btnEliminar.Click += new EventHandler(this.btnEliminar_Click);
            this.cmbFiltro.SelectedIndexChanged += new EventHandler(this.cmbFiltro_SelectedIndexChanged);
            this.Load += new EventHandler(this.FormAlertas_Load);

            this.ResumeLayout(false);
        }
    }
}
