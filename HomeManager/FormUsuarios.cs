/*
 * Lists the users of the session user's tenant as clickable cards on the left and edits one of
 * them on the right, in either create or edit mode. Load translates the captions and builds the
 * cards. Clicking a card sets _usuarioSeleccionado and fills the detail panel, while btnNuevo
 * clears the selection and sets _modoNuevo. Save validates the fields, then calls UsuarioService
 * to create the user, or to update it and optionally change its password. It then reloads the
 * cards and either clears the panel or reselects the edited user. Role combo indexes map to role
 * numbers with an offset that depends on whether the session user has role 1.
 */
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager;

/// <summary>
/// Gestión de usuarios del tenant activo.
/// </summary>
public partial class FormUsuarios : FormBase
{
    /// <summary>
    /// Captions set by the designer are overwritten with translated texts when the form loads, not
    /// here.
    /// </summary>
    public FormUsuarios(Usuario usuarioSesion)
    {
        _usuarioSesion = usuarioSesion;
        InitializeComponent();
        Load += FormUsuarios_Load;
    }

    /// <summary>
    /// Logged-in user. Its tenant scopes the list, its id marks its own card and blocks self-edits,
    /// and its role decides which roles can be assigned.
    /// </summary>
    private readonly Usuario _usuarioSesion;
    /// <summary>
    /// User shown in the detail panel; null while the empty panel is up or a new user is being
    /// created.
    /// </summary>
    private Usuario? _usuarioSeleccionado;
    /// <summary>
    /// True from btnNuevo until a card is selected. It chooses create or update on save and makes
    /// the password required.
    /// </summary>
    private bool _modoNuevo = false;
    /// <summary>
    /// Mirrors whether pnlPassword is showing. Validation and the edit save only look at the
    /// password boxes while it is true.
    /// </summary>
    private bool _panelPasswordVisible = false;

    /// <summary>
    /// Replaces every caption with its translation, then starts with the password section hidden,
    /// the cards built and no user selected. The three role items added here are rebuilt each time
    /// a user is shown or created.
    /// </summary>
    private void FormUsuarios_Load(object? sender, EventArgs e)
    {
        Text = T("Usr_Titulo");
        lblTitulo.Text = T("Usr_Titulo");
        btnNuevo.Text = T("Usr_Nuevo");
        lblNombreLabel.Text = T("Usr_Nombre") + ":";
        lblEmailLabel.Text = T("Usr_Email") + ":";
        lblRolLabel.Text = T("Usr_Rol") + ":";
        lblFechaNacLabel.Text = T("Usr_FechaNacimiento") + ":";
        lblActivoLabel.Text = T("Usr_Activo") + ":";

        cmbRol.Items.Clear();
        cmbRol.Items.Add(T("Usr_RolAdmin"));
        cmbRol.Items.Add(T("Usr_RolAdulto"));
        cmbRol.Items.Add(T("Usr_RolMenor"));

        lblSeccionPassword.Text = T("Usr_SeccionPassword");
        lblPasswordLabel.Text = T("Usr_Password") + ":";
        lblPasswordConfLabel.Text = T("Adm_PasswordConfirmar") + ":";
        lblPasswordActualLabel.Text = T("Usr_PasswordActual") + ":";
        btnTogglePassword.Text = T("Usr_MostrarPassword");

        btnGuardar.Text = T("App_Guardar");
        btnCancelar.Text = T("App_Cancelar");
        btnEliminar.Text = T("App_Eliminar");

        OcultarSeccionPassword();
        CargarUsuarios();
        MostrarPanelVacio();
    }

    /// <summary>
    /// Carga la lista de usuarios del tenant como tarjetas.
    /// </summary>
    private void CargarUsuarios()
    {
        var usuarios = UsuarioService.ObtenerTodos(_usuarioSesion.IdTenant);
        pnlLista.Controls.Clear();

        // Cards are stacked by hand from the top with a 6-pixel gap, and pnlLista's AutoScroll
        // adds a scrollbar when they overflow. Clearing first makes repeated calls replace the
        // list rather than append to it.
        int y = 4;
        foreach (var u in usuarios)
        {
            var tarjeta = CrearTarjeta(u);
            tarjeta.Location = new Point(4, y);
            pnlLista.Controls.Add(tarjeta);
            y += tarjeta.Height + 6;
        }
    }

    /// <summary>
    /// Crea una tarjeta visual para un usuario de la lista.
    /// </summary>
    private Panel CrearTarjeta(Usuario u)
    {
        // The session user's own card gets an extra translated suffix after the name.
        bool esSesion = u.IdUsuario == _usuarioSesion.IdUsuario;

        // Role 1 is red, role 2 green and any other value orange. The same color paints the side
        // bar, the avatar and the role text.
        Color colorRol = u.Rol switch
        {
            1 => ColorRojoAlerta,
            2 => ColorVerdePrincipal,
            _ => ColorNaranjaAviso
        };

        // Width is read from pnlLista when the card is built and no anchor is set, so cards keep
        // that width afterwards. Tag holds the user so ResaltarTarjeta can find the card again.
        var tarjeta = new Panel
        {
            Size = new Size(pnlLista.Width - 20, 76),
            BackColor = ColorBlanco,
            Cursor = Cursors.Hand,
            Tag = u
        };

        // Barra lateral de color según rol
        var barraColor = new Panel
        {
            Dock = DockStyle.Left,
            Width = 6,
            BackColor = colorRol
        };

        // Avatar con iniciales
        var avatar = new Label
        {
            Text = ObtenerIniciales(u.Nombre),
            Font = new Font(FuenteBase.FontFamily, 13F, FontStyle.Bold),
            ForeColor = ColorBlanco,
            BackColor = colorRol,
            Size = new Size(42, 42),
            Location = new Point(14, 16),
            TextAlign = ContentAlignment.MiddleCenter
        };

        // Name and email labels take the card width minus 200 pixels. This leaves room on the
        // right for the 100-pixel role and age labels placed at Width - 110.
        var lblNombre = new Label
        {
            Text = u.Nombre + (esSesion ? T("Usr_TuSesion") : string.Empty),
            Font = new Font(FuenteBase.FontFamily, FuenteBase.Size, FontStyle.Bold),
            ForeColor = ColorVerdeOscuro,
            AutoSize = false,
            Size = new Size(tarjeta.Width - 200, 20),
            Location = new Point(64, 12),
            TextAlign = ContentAlignment.MiddleLeft
        };

        var lblEmail = new Label
        {
            Text = u.Email,
            Font = FuentePequena,
            ForeColor = ColorGrisTexto,
            AutoSize = false,
            Size = new Size(tarjeta.Width - 200, 16),
            Location = new Point(64, 32),
            TextAlign = ContentAlignment.MiddleLeft
        };

        var lblRol = new Label
        {
            Text = u.RolDescripcion,
            Font = new Font(FuentePequena.FontFamily, FuentePequena.Size, FontStyle.Bold),
            ForeColor = colorRol,
            AutoSize = false,
            Size = new Size(100, 20),
            Location = new Point(tarjeta.Width - 110, 14),
            TextAlign = ContentAlignment.MiddleRight
        };

        // Age text only appears when a birth date is stored; otherwise the label is blank.
        string infoExtra = u.FechaNacimiento.HasValue ? $"{u.Edad} {T("Usr_Anios")}" : string.Empty;
        var lblExtra = new Label
        {
            Text = infoExtra,
            Font = FuentePequena,
            ForeColor = Color.LightGray,
            AutoSize = false,
            Size = new Size(100, 16),
            Location = new Point(tarjeta.Width - 110, 36),
            TextAlign = ContentAlignment.MiddleRight
        };

        tarjeta.Controls.AddRange([barraColor, avatar, lblNombre, lblEmail, lblRol, lblExtra]);

        // In WinForms a child label receives its own clicks instead of passing them to the card.
        // The same handler is therefore attached to the card and to each direct child.
        void SeleccionarTarjeta(object? s, EventArgs e) => SeleccionarUsuario(u);
        tarjeta.Click += SeleccionarTarjeta;
        foreach (Control ctrl in tarjeta.Controls)
            ctrl.Click += SeleccionarTarjeta;

        return tarjeta;
    }

    /// <summary>
    /// Selecciona un usuario y muestra su información en el panel derecho.
    /// </summary>
    private void SeleccionarUsuario(Usuario u)
    {
        // Selecting leaves create mode before filling the panel, so a later save updates this
        // user.
        _usuarioSeleccionado = u;
        _modoNuevo = false;
        MostrarDetalle(u);
        ResaltarTarjeta(u.IdUsuario);
    }

    /// <summary>
    /// Muestra los datos del usuario en el panel de detalle.
    /// </summary>
    private void MostrarDetalle(Usuario u)
    {
        pnlSinSeleccion.Visible = false;
        pnlDetalle.Visible = true;

        txtNombre.Text = u.Nombre;
        txtEmail.Text = u.Email;
        chkActivo.Checked = u.Activo;

        chkFechaNac.Checked = u.FechaNacimiento.HasValue;
        dtpFechaNac.Enabled = u.FechaNacimiento.HasValue;
        // Without a birth date the picker is still set to 30 years before today, so it starts
        // there if the checkbox is ticked later.
        dtpFechaNac.Value = u.FechaNacimiento ?? DateTime.Today.AddYears(-30);

        bool esSesion = u.IdUsuario == _usuarioSesion.IdUsuario;
        // The user with id 1 is handled like the session user: its role and active state cannot be
        // changed and it cannot be deactivated.
        bool esSuperAdmin = u.IdUsuario == 1;
        bool soyAdmin = _usuarioSesion.Rol == 1;

        // The combo is rebuilt for each user. With three items index = Rol - 1; without the admin
        // item index = Rol - 2. So a role-2 user lands at index 0, and a role-1 user seen by a
        // non-admin gives -1, which leaves the combo with no selection; that case is also locked
        // below.
        cmbRol.Items.Clear();
        // Sólo un admin puede asignar el rol Administrador
        if (soyAdmin)
        {
            cmbRol.Items.Add(T("Usr_RolAdmin"));
            cmbRol.Items.Add(T("Usr_RolAdulto"));
            cmbRol.Items.Add(T("Usr_RolMenor"));
            cmbRol.SelectedIndex = u.Rol - 1;
        }
        else
        {
            cmbRol.Items.Add(T("Usr_RolAdulto"));
            cmbRol.Items.Add(T("Usr_RolMenor"));
            cmbRol.SelectedIndex = u.Rol - 2;
        }

        // Role is locked for self, for id 1, and for an administrator viewed by a non-admin. The
        // active box and the deactivate button are locked only for self and id 1.
        bool bloquearCambios = esSesion || esSuperAdmin || (u.Rol == 1 && !soyAdmin);
        cmbRol.Enabled = !bloquearCambios;
        chkActivo.Enabled = !esSesion && !esSuperAdmin;
        btnEliminar.Visible = !esSesion && !esSuperAdmin;

        // Editing always starts with the password panel collapsed; the toggle button reveals it.
        btnTogglePassword.Visible = true;
        OcultarSeccionPassword();
        btnGuardar.Visible = true;
    }

    /// <summary>
    /// Muestra el panel vacío (sin selección).
    /// </summary>
    private void MostrarPanelVacio()
    {
        // Both panels fill pnlDerecho, so their visibility decides which one shows.
        pnlSinSeleccion.Visible = true;
        pnlDetalle.Visible = false;
        _usuarioSeleccionado = null;
    }

    /// <summary>
    /// Resalta la tarjeta seleccionada en la lista.
    /// </summary>
    private void ResaltarTarjeta(int idUsuario)
    {
        // Tints the card whose Tag user has this id and resets every other card to white, so at
        // most one card stays highlighted.
        foreach (Control ctrl in pnlLista.Controls)
        {
            if (ctrl is Panel tarjeta && tarjeta.Tag is Usuario u)
            {
                tarjeta.BackColor = u.IdUsuario == idUsuario
                    ? Color.FromArgb(240, 248, 240)
                    : ColorBlanco;
            }
        }
    }

    private void btnNuevo_Click(object? sender, EventArgs e)
    {
        // New users start active with no birth date, and the picker defaults to 30 years before
        // today.
        _modoNuevo = true;
        _usuarioSeleccionado = null;

        txtNombre.Text = string.Empty;
        txtEmail.Text = string.Empty;
        chkActivo.Checked = true;
        chkActivo.Enabled = true;
        chkFechaNac.Checked = false;
        dtpFechaNac.Enabled = false;
        dtpFechaNac.Value = DateTime.Today.AddYears(-30);

        // Both branches preselect the adult item: index 1 in the three-item list and index 0 in
        // the two-item list. Both map back to role 2 on save.
        cmbRol.Items.Clear();
        // Incluir Administrador solo si el usuario en sesión es Administrador
        if (_usuarioSesion.Rol == 1)
        {
            cmbRol.Items.Add(T("Usr_RolAdmin"));
            cmbRol.Items.Add(T("Usr_RolAdulto"));
            cmbRol.Items.Add(T("Usr_RolMenor"));
            cmbRol.SelectedIndex = 1;
        }
        else
        {
            cmbRol.Items.Add(T("Usr_RolAdulto"));
            cmbRol.Items.Add(T("Usr_RolMenor"));
            cmbRol.SelectedIndex = 0;
        }
        cmbRol.Enabled = true;

        // Create mode shows the password boxes directly, without the current-password field, and
        // hides the toggle and deactivate buttons.
        MostrarSeccionPasswordNuevo();
        btnTogglePassword.Visible = false;
        btnEliminar.Visible = false;
        btnGuardar.Visible = true;

        pnlSinSeleccion.Visible = false;
        pnlDetalle.Visible = true;
        txtNombre.Focus();
    }

    private void btnTogglePassword_Click(object? sender, EventArgs e)
    {
        // Flips the flag, then opens the section in edit form (with the current password) or
        // closes it, updating the button caption to match.
        _panelPasswordVisible = !_panelPasswordVisible;
        if (_panelPasswordVisible)
        {
            MostrarSeccionPasswordEdicion();
            btnTogglePassword.Text = T("Usr_OcultarPassword");
        }
        else
        {
            OcultarSeccionPassword();
            btnTogglePassword.Text = T("Usr_MostrarPassword");
        }
    }

    private void MostrarSeccionPasswordNuevo()
    {
        // This method also sets _panelPasswordVisible, so validation checks that the confirmation
        // matches in create mode.
        lblPasswordActualLabel.Visible = false;
        txtPasswordActual.Text = string.Empty;
        txtPassword.Text = string.Empty;
        txtPasswordConf.Text = string.Empty;
        txtPasswordActual.Visible = false;

        lblPasswordLabel.Visible = true;
        lblPasswordLabel.Text = T("Usr_Password") + ":";
        txtPassword.Visible = true;
        lblPasswordConfLabel.Visible = true;
        txtPasswordConf.Visible = true;

        pnlPassword.Visible = true;
        _panelPasswordVisible = true;
    }

    private void MostrarSeccionPasswordEdicion()
    {
        lblPasswordActualLabel.Visible = true;
        txtPasswordActual.Visible = true;
        lblPasswordLabel.Visible = true;
        lblPasswordLabel.Text = T("Usr_NuevaPassword");
        txtPassword.Visible = true;
        lblPasswordConfLabel.Visible = true;
        txtPasswordConf.Visible = true;
        pnlPassword.Visible = true;
        _panelPasswordVisible = true;

        // The boxes are cleared on each opening, so text typed before the section was closed is
        // not sent.
        txtPasswordActual.Text = string.Empty;
        txtPassword.Text = string.Empty;
        txtPasswordConf.Text = string.Empty;
    }

    private void OcultarSeccionPassword()
    {
        // Only hides the panel. Any typed text stays in the boxes but is ignored, because the flag
        // is now false.
        pnlPassword.Visible = false;
        _panelPasswordVisible = false;
    }

    private void chkFechaNac_CheckedChanged(object? sender, EventArgs e)
    {
        // The picker is editable only while the checkbox is ticked. Save reads the checkbox to
        // choose between the picker's date and null.
        dtpFechaNac.Enabled = chkFechaNac.Checked;
    }

    private void btnGuardar_Click(object? sender, EventArgs e)
    {
        // Validation runs first and stops at the first invalid field.
        if (!ValidarFormulario()) return;

        if (_modoNuevo)
            GuardarNuevo();
        else
            GuardarEdicion();
    }

    private void GuardarNuevo()
    {
        // Converts the combo index back to a role number. With the admin item present, index 0..2
        // becomes role 1..3; otherwise index 0..1 becomes role 2..3.
        int rolSeleccionado = _usuarioSesion.Rol == 1
            ? cmbRol.SelectedIndex + 1
            : cmbRol.SelectedIndex + 2;

        // Only the date part of the picker is stored, and the new user is created active. The
        // password text goes to Crear separately from the user object.
        var nuevo = new Usuario
        {
            IdTenant = _usuarioSesion.IdTenant,
            Nombre = txtNombre.Text.Trim(),
            Email = txtEmail.Text.Trim(),
            Rol = rolSeleccionado,
            FechaNacimiento = chkFechaNac.Checked ? dtpFechaNac.Value.Date : null,
            Activo = true,
            FechaCreacion = DateTime.Now
        };

        var resultado = UsuarioService.Crear(nuevo, txtPassword.Text);
        if (!resultado.Exitoso)
        {
            MostrarError(resultado.Mensaje, T("App_Error"));
            return;
        }

        // On success the list is rebuilt and the panel cleared. On failure the method returns
        // first, so the form keeps the typed values for correction.
        MostrarExito(T("Usr_ExitoGuardado"), T("App_Exito"));
        CargarUsuarios();
        MostrarPanelVacio();
    }

    private void GuardarEdicion()
    {
        if (_usuarioSeleccionado == null) return;

        // Changes are written into the selected object before the service call. Role and active
        // state are copied only when the user is neither self nor id 1, matching the controls
        // disabled in MostrarDetalle.
        _usuarioSeleccionado.Nombre = txtNombre.Text.Trim();
        _usuarioSeleccionado.Email = txtEmail.Text.Trim();

        bool esSesion = _usuarioSeleccionado.IdUsuario == _usuarioSesion.IdUsuario;
        bool esSuperAdmin = _usuarioSeleccionado.IdUsuario == 1;
        bool soyAdmin = _usuarioSesion.Rol == 1;
        if (!esSesion && !esSuperAdmin)
        {
            _usuarioSeleccionado.Rol = soyAdmin ? cmbRol.SelectedIndex + 1 : cmbRol.SelectedIndex + 2;
            _usuarioSeleccionado.Activo = chkActivo.Checked;
        }

        _usuarioSeleccionado.FechaNacimiento = chkFechaNac.Checked ? dtpFechaNac.Value.Date : null;

        var resultado = UsuarioService.Actualizar(_usuarioSeleccionado);
        if (!resultado.Exitoso)
        {
            MostrarError(resultado.Mensaje, T("App_Error"));
            return;
        }

        // The password change runs only after the profile update succeeded, and only if the
        // section is open and a new password was typed. An empty new password leaves the password
        // unchanged.
        if (_panelPasswordVisible && !string.IsNullOrEmpty(txtPassword.Text))
        {
            var cambio = UsuarioService.CambiarPassword(
                _usuarioSeleccionado.IdUsuario,
                txtPasswordActual.Text,
                txtPassword.Text);
            if (!cambio.Exitoso)
            {
                MostrarError(cambio.Mensaje, T("App_Error"));
                return;
            }
        }

        MostrarExito(T("Usr_ExitoGuardado"), T("App_Exito"));
        CargarUsuarios();

        // CargarUsuarios rebuilt the cards and lost the highlight. The user is therefore read
        // again by id and reselected, which refreshes both the panel and the highlight.
        var actualizado = UsuarioService.ObtenerPorId(_usuarioSeleccionado.IdUsuario);
        if (actualizado is not null) SeleccionarUsuario(actualizado);
    }

    private void btnCancelar_Click(object? sender, EventArgs e)
    {
        // In create mode the panel is cleared. In edit mode the fields are refilled from the
        // selected user object, discarding typed text.
        if (_modoNuevo)
        {
            MostrarPanelVacio();
            return;
        }

        if (_usuarioSeleccionado != null)
            MostrarDetalle(_usuarioSeleccionado);
    }

    private void btnEliminar_Click(object? sender, EventArgs e)
    {
        if (_usuarioSeleccionado == null) return;

        // Deactivating oneself is refused before any confirmation is asked, even though the button
        // is hidden for the session user.
        if (_usuarioSeleccionado.IdUsuario == _usuarioSesion.IdUsuario)
        {
            MostrarAviso(T("Usr_ErrorDesactivarSesion"), T("App_Aviso"));
            return;
        }

        // The confirmation text is a format string with the user's name as its first argument.
        if (!PedirConfirmacion(string.Format(T("Usr_ConfirmarDesactivarNombre"), _usuarioSeleccionado.Nombre), T("App_Eliminar")))
            return;

        // Passes the session user's id along with the target's id and tenant.
        var resultado = UsuarioService.Desactivar(
            _usuarioSeleccionado.IdUsuario,
            _usuarioSeleccionado.IdTenant,
            _usuarioSesion.IdUsuario);

        if (!resultado.Exitoso)
        {
            MostrarError(resultado.Mensaje, T("App_Error"));
            return;
        }

        MostrarExito(T("Usr_ExitoDesactivado"), T("App_Exito"));
        CargarUsuarios();
        MostrarPanelVacio();
    }

    private bool ValidarFormulario()
    {
        // The email check only requires non-blank text containing '@'. The password is required
        // only in create mode. The match check applies whenever the section is open and a new
        // password was typed.
        if (string.IsNullOrWhiteSpace(txtNombre.Text))
        {
            MostrarError($"{T("Err_CampoObligatorio")}: {T("Usr_Nombre")}", T("App_Error"));
            txtNombre.Focus();
            return false;
        }
        if (string.IsNullOrWhiteSpace(txtEmail.Text) || !txtEmail.Text.Contains("@"))
        {
            MostrarError(T("Err_EmailInvalido"), T("App_Error"));
            txtEmail.Focus();
            return false;
        }
        if (_modoNuevo && string.IsNullOrEmpty(txtPassword.Text))
        {
            MostrarError($"{T("Err_CampoObligatorio")}: {T("Usr_Password")}", T("App_Error"));
            txtPassword.Focus();
            return false;
        }
        if (_panelPasswordVisible
            && !string.IsNullOrEmpty(txtPassword.Text)
            && txtPassword.Text != txtPasswordConf.Text)
        {
            MostrarError(T("Err_PasswordNoCoincide"), T("App_Error"));
            txtPasswordConf.Focus();
            return false;
        }
        return true;
    }

    private string ObtenerIniciales(string nombre)
    {
        // Uppercases the first letter of the first two words. For example, "casa verde azul" gives
        // "CV", "casa" gives "C", and an empty or blank name gives "?".
        var partes = nombre.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (partes.Length == 0) return "?";
        if (partes.Length == 1) return partes[0][..1].ToUpper();
        return (partes[0][..1] + partes[1][..1]).ToUpper();
    }
}
