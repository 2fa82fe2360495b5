/*
 * Settings dialog for one signed-in user. On Load it fills texts and fixed option lists, shows the
 * connection, system and update parts only when the role is 1, then calls CargarValoresBD to
 * select stored values. Saving maps each selection back to a stored key and writes them all in one
 * call to ConfiguracionAppService.GuardarConfiguracionCompleta, then may rename the tenant and
 * switch the language. The order is required: InitializeComponent creates the controls, Load fills
 * the item lists before CargarValoresBD selects items in them, and the language handler is
 * attached last. _cambioIdiomaDetectado carries state from the language combo to the save handler.
 */
using HomeManager.Repositories;
using HomeManager.Helpers;
using HomeManager.Services;

namespace HomeManager;

/// <summary>
/// Settings window. Per-user values (language, font size) and per-family values (currency, formats,
/// alerts) are read and saved through ConfiguracionAppService. The connection and system sections
/// only work for administrators.
/// </summary>
public class FormConfiguracion : FormBase
{
    /// <summary>
    /// Supplies the tenant id and user id that scope every read and write in this form. Its Rol
    /// decides both the admin-only sections and whether the family name is saved.
    /// </summary>
    private readonly HomeManager.Models.Usuario _usuario;
    /// <summary>
    /// Set only by cmbIdioma_SelectedIndexChanged and read by btnGuardar_Click. It stays false if
    /// the user never changes the language, because the handler is attached after the initial
    /// selection.
    /// </summary>
    private bool _cambioIdiomaDetectado = false;

    private System.ComponentModel.IContainer? components;
    /// <summary>
    /// Every control below is created and placed in InitializeComponent. Load and CargarValoresBD
    /// only change texts, items, visibility and values.
    /// </summary>
    private System.Windows.Forms.Panel pnlCabecera;
    private System.Windows.Forms.Label lblTitulo;
    private System.Windows.Forms.Button btnCerrar;
    private System.Windows.Forms.Panel pnlScroll;
    private System.Windows.Forms.Label lblSecApariencia;
    private System.Windows.Forms.Panel pnlApariencia;
    private System.Windows.Forms.Label lblIdiomaLabel;
    private System.Windows.Forms.ComboBox cmbIdioma;
    private System.Windows.Forms.Label lblAvisoIdioma;
    private System.Windows.Forms.Label lblFuenteLabel;
    private System.Windows.Forms.ComboBox cmbFuente;
    private System.Windows.Forms.Label lblSecRegional;
    private System.Windows.Forms.Panel pnlRegional;
    private System.Windows.Forms.Label lblMonedaLabel;
    private System.Windows.Forms.ComboBox cmbMoneda;
    private System.Windows.Forms.Label lblSimboloLabel;
    private System.Windows.Forms.TextBox txtSimbolo;
    private System.Windows.Forms.Label lblFormatoFechaLabel;
    private System.Windows.Forms.ComboBox cmbFormatoFecha;
    private System.Windows.Forms.Label lblFormatoNumLabel;
    private System.Windows.Forms.ComboBox cmbFormatoNum;
    private System.Windows.Forms.Label lblPrimerDiaLabel;
    private System.Windows.Forms.ComboBox cmbPrimerDia;
    private System.Windows.Forms.Label lblSecAlertas;
    private System.Windows.Forms.Panel pnlAlertas;
    private System.Windows.Forms.Label lblDiasGarantiaLabel;
    private System.Windows.Forms.NumericUpDown nudDiasGarantia;
    private System.Windows.Forms.Label lblDiasSufijoGarantia;
    private System.Windows.Forms.Label lblDiasDeudaLabel;
    private System.Windows.Forms.NumericUpDown nudDiasDeuda;
    private System.Windows.Forms.Label lblDiasSufijoDeuda;
    private System.Windows.Forms.Label lblDiasTarjetaLabel;
    private System.Windows.Forms.NumericUpDown nudDiasTarjeta;
    private System.Windows.Forms.Label lblDiasSufijoTarjeta;
    private System.Windows.Forms.Label lblPctPresupuestoLabel;
    private System.Windows.Forms.NumericUpDown nudPctPresupuesto;
    private System.Windows.Forms.Label lblPctSufijo;
    private System.Windows.Forms.Label lblSecTenant;
    private System.Windows.Forms.Panel pnlTenant;
    private System.Windows.Forms.Label lblNombreFamiliaLabel;
    private System.Windows.Forms.TextBox txtNombreFamilia;
    private System.Windows.Forms.Label lblNumMiembrosLabel;
    private System.Windows.Forms.Label lblNumMiembrosValor;
    private System.Windows.Forms.Label lblFechaCreacionLabel;
    private System.Windows.Forms.Label lblFechaCreacionValor;
    private System.Windows.Forms.Label lblSecConexion;
    private System.Windows.Forms.Panel pnlConexion;
    private System.Windows.Forms.Label lblMotorLabel;
    private System.Windows.Forms.Label lblMotorValor;
    private System.Windows.Forms.Label lblRutaBDLabel;
    private System.Windows.Forms.Label lblRutaBDValor;
    private System.Windows.Forms.Label lblAbrirConexionLabel;
    private System.Windows.Forms.Button btnAbrirConexion;
    private System.Windows.Forms.Label lblSecSistema;
    private System.Windows.Forms.Panel pnlSistema;
    private System.Windows.Forms.Label lblRutaDatosLabel;
    private System.Windows.Forms.Label lblRutaDatosValor;
    private System.Windows.Forms.Button btnAbrirCarpeta;
    private System.Windows.Forms.Label lblVersionLabel;
    private System.Windows.Forms.Label lblVersionValor;
    private System.Windows.Forms.Label lblUpdateLabel;
    private System.Windows.Forms.Label lblUpdateResultado;
    private System.Windows.Forms.Button btnComprobarUpdate;
    private System.Windows.Forms.Button btnDescargarUpdate;
    private System.Windows.Forms.Panel pnlPie;
    private System.Windows.Forms.Button btnGuardar;

    /// <summary>
    /// The user is only stored here. It is not used until Load, so InitializeComponent does not
    /// depend on it.
    /// </summary>
    public FormConfiguracion(HomeManager.Models.Usuario usuario)
    {
        _usuario = usuario;
        InitializeComponent();
        // Texts and stored values are applied in Load, not here, so that InitializeComponent has
        // already created every control they touch.
        Load += FormConfiguracion_Load;
    }

    /// <summary>
    /// Item lists must be filled before CargarValoresBD runs, because it selects entries by index
    /// or by IndexOf in these lists.
    /// </summary>
    private void FormConfiguracion_Load(object? sender, EventArgs e)
    {
        // The window caption and the header label come from the same key, replacing the Spanish
        // defaults set in InitializeComponent.
        Text = T("Cfg_Titulo");
        lblTitulo.Text = T("Cfg_Titulo");
        // Icons are added outside T(), so the translated strings hold plain text only.
        btnGuardar.Text = "💾 " + T("Cfg_Guardar");
        btnCerrar.Text = "✕";
        lblSecApariencia.Text = "🎨 " + T("Cfg_SecApariencia");
        lblSecRegional.Text = "🌍 " + T("Cfg_SecRegional");
        lblSecAlertas.Text = "🔔 " + T("Cfg_SecAlertas");
        lblSecTenant.Text = "🏠 " + T("Cfg_SecTenant");
        lblSecConexion.Text = "🗄️ " + T("Cfg_SecConexion");
        lblSecSistema.Text = "⚙️ " + T("Cfg_SecSistema");

        // ── Apariencia ──────────────────────────────────────────────
        lblIdiomaLabel.Text = T("Cfg_Idioma") + ":";
        lblFuenteLabel.Text = T("Cfg_TamañoFuente") + ":";

        // Only display names go into the list. Its positions must match IdiomasDisponibles,
        // because CargarValoresBD and btnGuardar_Click convert between index and language code
        // through that list.
        cmbIdioma.Items.Clear();
        foreach (var (_, nombre) in IdiomaHelper.IdiomasDisponibles)
            cmbIdioma.Items.Add(nombre);

        // ── Regional ────────────────────────────────────────────────
        lblMonedaLabel.Text = T("Cfg_Moneda") + ":";
        lblSimboloLabel.Text = T("Cfg_SimboloMoneda") + ":";
        lblFormatoFechaLabel.Text = T("Cfg_FormatoFecha") + ":";
        lblFormatoNumLabel.Text = T("Cfg_FormatoNumero") + ":";
        lblPrimerDiaLabel.Text = T("Cfg_PrimerDiaSemana") + ":";

        // Unlike the other lists, saving stores the item text itself. Index 0 (Euro) is the
        // fallback for any stored text that is not in this list.
        cmbMoneda.Items.Clear();
        cmbMoneda.Items.Add("Euro (€)");
        cmbMoneda.Items.Add("Dólar ($)");
        cmbMoneda.Items.Add("Libra (£)");
        cmbMoneda.Items.Add("Franco suizo (Fr)");
        cmbMoneda.Items.Add("Yen (¥)");
        cmbMoneda.Items.Add("Otra");

        // These are .NET custom date format strings, and they are saved exactly as listed.
        cmbFormatoFecha.Items.Clear();
        cmbFormatoFecha.Items.Add("dd/MM/yyyy");
        cmbFormatoFecha.Items.Add("MM/dd/yyyy");
        cmbFormatoFecha.Items.Add("yyyy-MM-dd");
        cmbFormatoFecha.Items.Add("dd.MM.yyyy");

        // Positions 0, 1 and 2 must match both switch expressions, in CargarValoresBD and
        // btnGuardar_Click. The descriptive text after the sample is never stored.
        cmbFormatoNum.Items.Clear();
        cmbFormatoNum.Items.Add("1.234,56  (punto miles, coma dec.)");
        cmbFormatoNum.Items.Add("1,234.56  (coma miles, punto dec.)");
        cmbFormatoNum.Items.Add("1 234,56  (espacio miles, coma dec.)");

        // The texts are translated, but saving stores "Lunes" or "Domingo" based on the index, so
        // the stored value is the same in every language.
        cmbPrimerDia.Items.Clear();
        cmbPrimerDia.Items.Add(T("Cfg_Lunes"));
        cmbPrimerDia.Items.Add(T("Cfg_Domingo"));

        // Only the index is turned into a stored key, so these translated texts can change without
        // affecting saved data.
        cmbFuente.Items.Clear();
        cmbFuente.Items.Add(T("Cfg_TamañoFuentePeq"));
        cmbFuente.Items.Add(T("Cfg_TamañoFuenteNorm"));
        cmbFuente.Items.Add(T("Cfg_TamañoFuenteGrande"));

        // ── Alertas ─────────────────────────────────────────────────
        lblDiasGarantiaLabel.Text = T("Cfg_DiasAvisoGarantia") + ":";
        lblDiasDeudaLabel.Text = T("Cfg_DiasAvisoDeuda") + ":";
        lblDiasTarjetaLabel.Text = T("Cfg_DiasAvisoTarjeta") + ":";
        lblPctPresupuestoLabel.Text = T("Cfg_DiasAvisoPresupuesto") + ":";

        // ── Sección unidad familiar ──────────────────────────────────
        lblNombreFamiliaLabel.Text = T("Cfg_NombreFamilia") + ":";
        lblNumMiembrosLabel.Text = T("Cfg_NumMiembros") + ":";
        lblFechaCreacionLabel.Text = T("Cfg_FechaCreacion") + ":";

        // ── Secciones visibles solo para Admin ───────────────────────
        bool esAdmin = _usuario.Rol == 1;
        pnlConexion.Visible = esAdmin;
        pnlSistema.Visible = esAdmin;
        lblSecConexion.Visible = esAdmin;
        lblSecSistema.Visible = esAdmin;

        // The update button handlers are attached only in this branch. For non-admins the hidden
        // buttons have no click handlers.
        if (esAdmin)
        {
            btnAbrirConexion.Text = "🔌 " + T("Cfg_AbrirConexion");
            lblMotorLabel.Text = T("Cfg_MotorActual") + ":";
            lblRutaBDLabel.Text = T("Cfg_RutaBD") + ":";
            lblRutaDatosLabel.Text = T("Cfg_RutaDatos") + ":";
            btnAbrirCarpeta.Text = "📂 " + T("Cfg_AbrirCarpeta");
            lblVersionLabel.Text = T("Cfg_Version") + ":";

            // Cargar valores desde el fichero de conexión
            var config = ConfiguracionHelper.LeerJson<HomeManager.Repositories.ConexionConfig>(
                ConfiguracionHelper.RutaFicheroConexion);

            // A null result from LeerJson is shown the same way as a config with no engine set:
            // "SQLite" with an empty path.
            if (config != null)
            {
                // A missing engine defaults to "SQLite". The path shows the SQLite file if one is
                // set, otherwise the server.
                lblMotorValor.Text = config.Motor ?? "SQLite";
                lblRutaBDValor.Text = (config.EsSQLite ? config.RutaSQLite : config.Servidor) ?? string.Empty;
            }
            else
            {
                lblMotorValor.Text = "SQLite";
                lblRutaBDValor.Text = string.Empty;
            }

            // This is the same folder that btnAbrirCarpeta_Click opens in Explorer.
            lblRutaDatosValor.Text = ConfiguracionHelper.RutaBase;
            // Prefers the informational version, which can carry suffixes, and falls back to the
            // assembly version. "x.x.x" appears only if neither exists.
            lblVersionValor.Text = Attribute.GetCustomAttribute(
                System.Reflection.Assembly.GetExecutingAssembly(), typeof(System.Reflection.AssemblyInformationalVersionAttribute))
                is System.Reflection.AssemblyInformationalVersionAttribute attr
                    ? attr.InformationalVersion
                    : System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "x.x.x";
            // ── Actualizaciones ──────────────────────────────────────
            lblUpdateLabel.Text = T("Upd_Titulo");
            btnComprobarUpdate.Text = T("Upd_Comprobar");
            btnDescargarUpdate.Text = T("Upd_Descargar");
            // It stays hidden until MostrarResultadoUpdate reports a newer version.
            btnDescargarUpdate.Visible = false;

            // Si ya hay resultado en memoria, mostrarlo directamente
            var resultadoExistente = UpdateService.UltimoResultado;
            // Reuses the last check kept by UpdateService, so reopening the window shows the
            // result without another network call.
            if (resultadoExistente != null)
                MostrarResultadoUpdate(resultadoExistente);

            // An async lambda on a WinForms control. After the await, execution returns to the UI
            // thread, so the control updates below run on the thread that owns them.
            btnComprobarUpdate.Click += async (s, e) =>
            {
                // The button stays disabled while the check runs, so repeated clicks cannot start
                // overlapping checks.
                btnComprobarUpdate.Enabled = false;
                btnComprobarUpdate.Text = T("App_Cargando");
                var resultado = await UpdateService.ComprobarAsync();
                btnComprobarUpdate.Enabled = true;
                btnComprobarUpdate.Text = T("Upd_Comprobar");

                // A null result is shown as no connection, and the download button is hidden.
                if (resultado == null)
                {
                    lblUpdateResultado.Text = T("Upd_SinConexion");
                    lblUpdateResultado.ForeColor = ColorRojoAlerta;
                    lblUpdateResultado.Visible = true;
                    btnDescargarUpdate.Visible = false;
                }
                else
                {
                    MostrarResultadoUpdate(resultado);
                }
            };

            btnDescargarUpdate.Click += (s, e) =>
            {
                // Reads the URL from UpdateService's stored result at click time, not from the
                // result shown when the window opened.
                var url = UpdateService.UltimoResultado?.UrlDescarga;
                if (!string.IsNullOrEmpty(url))
                    UpdateService.AbrirDescarga(url);
            };
        }

        // Runs for every user, not only administrators. The tenant section and the appearance,
        // regional and alert values are loaded in all cases.
        CargarValoresBD();
        // Subscribed only after CargarValoresBD has set the initial selection. Otherwise that
        // programmatic change would raise the event and could show the restart warning before the
        // user has touched anything.
        cmbIdioma.SelectedIndexChanged += cmbIdioma_SelectedIndexChanged;
    }

    private void CargarValoresBD()
    {
        int idTenant = _usuario.IdTenant;
        int idUsuario = _usuario.IdUsuario;

        // ── Apariencia ──────────────────────────────────────────────
        var idioma = ConfiguracionAppService.ObtenerUsuario(idTenant, idUsuario, "Cfg_Idioma");
        // A stored code missing from IdiomasDisponibles, or no stored value at all, falls back to
        // the first language in the list.
        int idxIdioma = IdiomaHelper.IdiomasDisponibles.FindIndex(i => i.codigo == idioma);
        cmbIdioma.SelectedIndex = idxIdioma >= 0 ? idxIdioma : 0;

        var fuente = ConfiguracionAppService.ObtenerUsuario(idTenant, idUsuario, "Cfg_TamañoFuente");
        // These keys must match the ones written in btnGuardar_Click and the item order filled in
        // Load (small, normal, large). Any unknown value shows as normal.
        cmbFuente.SelectedIndex = fuente switch { "Pequeño" => 0, "Grande" => 2, _ => 1 };

        // ── Regional ────────────────────────────────────────────────
        var moneda = ConfiguracionAppService.ObtenerGlobal(idTenant, "Cfg_Moneda");
        // The stored currency is the full display text, for example "Euro (€)", because saving
        // writes SelectedItem. Renaming an item in Load makes older saved values fall back to the
        // first entry.
        int idxMoneda = cmbMoneda.Items.IndexOf(moneda);
        cmbMoneda.SelectedIndex = idxMoneda >= 0 ? idxMoneda : 0;

        // Shown exactly as stored. If the box is left empty, btnGuardar_Click derives a symbol at
        // save time.
        txtSimbolo.Text = ConfiguracionAppService.ObtenerGlobal(idTenant, "Cfg_SimboloMoneda");

        var fmtFecha = ConfiguracionAppService.ObtenerGlobal(idTenant, "Cfg_FormatoFecha");
        // Works the same way: the stored value is the format string itself, so the list items must
        // stay byte-for-byte identical.
        int idxFecha = cmbFormatoFecha.Items.IndexOf(fmtFecha);
        cmbFormatoFecha.SelectedIndex = idxFecha >= 0 ? idxFecha : 0;

        var fmtNum = ConfiguracionAppService.ObtenerGlobal(idTenant, "Cfg_FormatoNumero");
        // Must stay in step with the mapping in btnGuardar_Click. Anything unrecognised shows as
        // "1.234,56".
        cmbFormatoNum.SelectedIndex = fmtNum switch { "1,234.56" => 1, "1 234,56" => 2, _ => 0 };

        var primerDia = ConfiguracionAppService.ObtenerGlobal(idTenant, "Cfg_PrimerDiaSemana");
        // Only the literal "Domingo" selects Sunday; every other value means Monday.
        cmbPrimerDia.SelectedIndex = primerDia == "Domingo" ? 1 : 0;

        // ── Alertas ─────────────────────────────────────────────────
        nudDiasGarantia.Value = Math.Clamp(ConfiguracionAppService.ObtenerGlobalEntero(idTenant, "Cfg_DiasAvisoGarantia", 30), 1, 365);
        nudDiasDeuda.Value = Math.Clamp(ConfiguracionAppService.ObtenerGlobalEntero(idTenant, "Cfg_DiasAvisoDeuda", 7), 1, 90);
        nudDiasTarjeta.Value = Math.Clamp(ConfiguracionAppService.ObtenerGlobalEntero(idTenant, "Cfg_DiasAvisoTarjeta", 5), 1, 30);
        // The budget threshold is a percentage, 10..99, despite the "Dias" key. A stored 5 shows
        // as 10.
        nudPctPresupuesto.Value = Math.Clamp(ConfiguracionAppService.ObtenerGlobalEntero(idTenant, "Cfg_DiasAvisoPresupuesto", 80), 10, 99);

        // ── Info del sistema ─────────────────────────────────────────
        try
        {
            // One parameter dictionary is shared by the three queries below, which all filter by
            // the same tenant.
            var pF = new Dictionary<string, object?> { { "@id", _usuario.IdTenant } };

            // Reads the first row's Nombre. A DBNull is converted to an empty string by ToString.
            var tenant = DataProviderFactory.Instancia.EjecutarConsulta(
                "SELECT Nombre FROM Tenant WHERE IdTenant = @id;", pF);
            // With no tenant row, the name box stays empty. Saving then skips the rename, because
            // blank names are never written.
            if (tenant.Rows.Count > 0)
                txtNombreFamilia.Text = tenant.Rows[0]["Nombre"]?.ToString() ?? string.Empty;

            var numMiembros = DataProviderFactory.Instancia.EjecutarEscalar(
                "SELECT COUNT(*) FROM Usuario WHERE IdTenant = @id AND Activo = 1;", pF);
            // Convert.ToInt32 accepts whichever integer type the provider returns for COUNT(*),
            // for example a long.
            lblNumMiembrosValor.Text = Convert.ToInt32(numMiembros).ToString();

            // A second query on the same Tenant row, reusing the same @id parameter.
            var fechaCreacion = DataProviderFactory.Instancia.EjecutarConsulta(
                "SELECT FechaCreacion FROM Tenant WHERE IdTenant = @id;", pF);
            if (fechaCreacion.Rows.Count > 0)
            {
                var fechaStr = fechaCreacion.Rows[0]["FechaCreacion"]?.ToString();
                // An unparseable or missing date leaves the label blank. Only a failure that
                // throws inside the try turns it into "-".
                if (DateTime.TryParse(fechaStr, out var fecha))
                    lblFechaCreacionValor.Text = fecha.ToString("dd/MM/yyyy");
            }
        }
        catch
        {
            // Any error in the block above lands here. The family name keeps whatever was already
            // set.
            lblNumMiembrosValor.Text = "-";
            lblFechaCreacionValor.Text = "-";
        }
    }

    /// <summary>
    /// Fires on every selection change after Load. If IdiomaActual is not in the list, idxActual is
    /// -1, so any selection counts as a change. Example: the running language is at index 0 and the
    /// user picks index 1, so the flag becomes true.
    /// </summary>
    private void cmbIdioma_SelectedIndexChanged(object? sender, EventArgs e)
    {
        var idiomaActual = IdiomaHelper.IdiomaActual;
        int idxActual = IdiomaHelper.IdiomasDisponibles.FindIndex(i => i.codigo == idiomaActual);
        // Compares against the language in effect now, not the stored one. Picking the running
        // language again clears the flag and hides the warning.
        _cambioIdiomaDetectado = cmbIdioma.SelectedIndex != idxActual;
        lblAvisoIdioma.Visible = _cambioIdiomaDetectado;
    }

    private void btnGuardar_Click(object? sender, EventArgs e)
    {
        var idxIdioma = cmbIdioma.SelectedIndex;
        // SelectedIndex is -1 when nothing is selected; that case saves "es-ES".
        string idiomaCodigo = idxIdioma >= 0
            ? IdiomaHelper.IdiomasDisponibles[idxIdioma].codigo
            : "es-ES";

        // The reverse of the font mapping in CargarValoresBD. No selection (-1) saves "Normal".
        string fuenteKey = cmbFuente.SelectedIndex switch { 0 => "Pequeño", 2 => "Grande", _ => "Normal" };
        // The fallback is used only when nothing is selected. It matches the first list item
        // exactly, so it reloads as Euro.
        string moneda = cmbMoneda.SelectedItem?.ToString() ?? "Euro (€)";
        // The text box allows at most 5 characters. Trimming means a symbol made only of spaces
        // counts as empty.
        string simbolo = txtSimbolo.Text.Trim();
        // An empty symbol is taken from the currency name. Franc, yen and "Otra" contain none of
        // the three signs checked, so they end up with "€".
        if (string.IsNullOrEmpty(simbolo))
            simbolo = moneda.Contains("€") ? "€" :
                      moneda.Contains("$") ? "$" :
                      moneda.Contains("£") ? "£" : "€";
        // With no selection it saves the first listed format, which CargarValoresBD also uses for
        // unknown values.
        string fmtFecha = cmbFormatoFecha.SelectedItem?.ToString() ?? "dd/MM/yyyy";
        // Stores the bare sample ("1,234.56"), not the descriptive item text; CargarValoresBD maps
        // it back.
        string fmtNum = cmbFormatoNum.SelectedIndex switch { 1 => "1,234.56", 2 => "1 234,56", _ => "1.234,56" };
        // The stored value follows the index alone, whatever translated text is shown.
        string primerDia = cmbPrimerDia.SelectedIndex == 1 ? "Domingo" : "Lunes";

        try
        {
            // The spinner values are decimals cast to int. DecimalPlaces is never set, so it keeps
            // its default of 0 and the values are whole numbers within each spinner's bounds.
            ConfiguracionAppService.GuardarConfiguracionCompleta(
                _usuario.IdTenant, _usuario.IdUsuario,
                idioma: idiomaCodigo,
                tamanoFuente: fuenteKey,
                moneda: moneda,
                simbolo: simbolo,
                formatoFecha: fmtFecha,
                formatoNumero: fmtNum,
                primerDia: primerDia,
                diasGarantia: (int)nudDiasGarantia.Value,
                diasDeuda: (int)nudDiasDeuda.Value,
                diasTarjeta: (int)nudDiasTarjeta.Value,
                pctPresupuesto: (int)nudPctPresupuesto.Value);

            // Guardar nombre de familia si es Admin
            if (_usuario.Rol == 1 && !string.IsNullOrWhiteSpace(txtNombreFamilia.Text))
            {
                // Runs only for administrators with a non-blank name, after the settings save. If
                // this throws, the settings above are already stored.
                DataProviderFactory.Instancia.EjecutarComando(
                    "UPDATE Tenant SET Nombre = @nombre WHERE IdTenant = @id;",
                    new Dictionary<string, object?>
                    {
                        { "@nombre", txtNombreFamilia.Text.Trim() },
                        { "@id", _usuario.IdTenant }
                    });
            }

            // The language is switched only after both writes succeed. The restart notice follows
            // the success message because the change takes effect on restart.
            if (_cambioIdiomaDetectado)
                IdiomaHelper.CambiarIdioma(idiomaCodigo);

            // The success message is shown only if neither the settings save nor the tenant rename
            // threw an exception.
            MostrarExito(T("Cfg_ExitoGuardado"), T("App_Exito"));
            if (_cambioIdiomaDetectado)
                MostrarAviso(T("Cfg_Aviso_Reiniciar"), T("App_Aviso"));
        }
        catch (Exception ex)
        {
            // Any exception from the settings save or the rename ends here, and the language is
            // not switched. The prefix is fixed Spanish text followed by the exception message.
            MostrarError("Error al guardar la configuración: " + ex.Message, T("App_Error"));
        }
    }

    // ── Botón configurar conexión ─────────────────────────────────────
    private void btnAbrirConexion_Click(object? sender, EventArgs e)
    {
        // The using declaration disposes the dialog when this handler returns, after ShowDialog
        // has closed it.
        using var form = new FormConexion();
        // The dialog may rewrite the connection file, so it is read again afterwards. If reading
        // returns null, the old labels stay.
        form.ShowDialog(this);
        // Refrescar valores mostrados tras posible cambio de conexión
        var config = ConfiguracionHelper.LeerJson<HomeManager.Repositories.ConexionConfig>(
            ConfiguracionHelper.RutaFicheroConexion);
        if (config != null)
        {
            lblMotorValor.Text = config.Motor ?? "SQLite";
            lblRutaBDValor.Text = (config.EsSQLite ? config.RutaSQLite : config.Servidor) ?? string.Empty;
        }
    }

    // ── Botón abrir carpeta de datos ──────────────────────────────────
    private void btnAbrirCarpeta_Click(object? sender, EventArgs e)
    {
        // RutaBase is passed to explorer.exe as its only argument.
        try
        {
            // Any failure to start Explorer is reported instead of propagating out of the click
            // handler.
            System.Diagnostics.Process.Start("explorer.exe", ConfiguracionHelper.RutaBase);
        }
        catch (Exception ex)
        {
            MostrarError("No se pudo abrir la carpeta: " + ex.Message, T("App_Error"));
        }
    }

    /// <summary>
    /// Closes without saving. Changes are written only by btnGuardar_Click.
    /// </summary>
    private void btnCerrar_Click(object? sender, EventArgs e) => Close();

    /// <summary>
    /// Used in two places: in Load with the result kept by UpdateService, and after each successful
    /// check.
    /// </summary>
    private void MostrarResultadoUpdate(ResultadoUpdate resultado)
    {
        // Orange with the download button when a newer version exists, green without it otherwise.
        // Either way the label becomes visible.
        if (resultado.HayActualizacion)
        {
            // The first line holds the heading, version and date. The release notes follow on a
            // second line in the same label.
            lblUpdateResultado.Text =
                $"{T("Upd_Disponible")}: v{resultado.VersionDisponible} — {resultado.Fecha}\n{resultado.Notas}";
            lblUpdateResultado.ForeColor = ColorNaranjaAviso;
            btnDescargarUpdate.Visible = true;
        }
        else
        {
            lblUpdateResultado.Text = T("Upd_Actualizado");
            lblUpdateResultado.ForeColor = ColorVerdePrincipal;
            btnDescargarUpdate.Visible = false;
        }
        lblUpdateResultado.Visible = true;
    }

    protected override void Dispose(bool disposing)
    {
        // Only the designer container is disposed here; child controls are released by the base
        // Form.
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the layout in code. A running y offset stacks each section label and panel down
    /// pnlScroll, with a 10 px gap between sections. The connection and system headings are placed
    /// by hand instead of with AgregarSeccion, so their text stays empty until Load sets it for
    /// admins. The header and footer are added after pnlScroll, so they dock to their edges first
    /// and the Fill panel takes the space left over. SuspendLayout and ResumeLayout group the
    /// layout work for the whole build.
    /// </summary>
    private void InitializeComponent()
    {
        pnlCabecera = new System.Windows.Forms.Panel();
        lblTitulo = new System.Windows.Forms.Label();
        btnCerrar = new System.Windows.Forms.Button();
        pnlScroll = new System.Windows.Forms.Panel();

        // Apariencia
        lblSecApariencia = new System.Windows.Forms.Label();
        pnlApariencia = new System.Windows.Forms.Panel();
        lblIdiomaLabel = new System.Windows.Forms.Label();
        cmbIdioma = new System.Windows.Forms.ComboBox();
        lblAvisoIdioma = new System.Windows.Forms.Label();
        lblFuenteLabel = new System.Windows.Forms.Label();
        cmbFuente = new System.Windows.Forms.ComboBox();

        // Regional
        lblSecRegional = new System.Windows.Forms.Label();
        pnlRegional = new System.Windows.Forms.Panel();
        lblMonedaLabel = new System.Windows.Forms.Label();
        cmbMoneda = new System.Windows.Forms.ComboBox();
        lblSimboloLabel = new System.Windows.Forms.Label();
        txtSimbolo = new System.Windows.Forms.TextBox();
        lblFormatoFechaLabel = new System.Windows.Forms.Label();
        cmbFormatoFecha = new System.Windows.Forms.ComboBox();
        lblFormatoNumLabel = new System.Windows.Forms.Label();
        cmbFormatoNum = new System.Windows.Forms.ComboBox();
        lblPrimerDiaLabel = new System.Windows.Forms.Label();
        cmbPrimerDia = new System.Windows.Forms.ComboBox();

        // Alertas
        lblSecAlertas = new System.Windows.Forms.Label();
        pnlAlertas = new System.Windows.Forms.Panel();
        lblDiasGarantiaLabel = new System.Windows.Forms.Label();
        nudDiasGarantia = new System.Windows.Forms.NumericUpDown();
        lblDiasSufijoGarantia = new System.Windows.Forms.Label();
        lblDiasDeudaLabel = new System.Windows.Forms.Label();
        nudDiasDeuda = new System.Windows.Forms.NumericUpDown();
        lblDiasSufijoDeuda = new System.Windows.Forms.Label();
        lblDiasTarjetaLabel = new System.Windows.Forms.Label();
        nudDiasTarjeta = new System.Windows.Forms.NumericUpDown();
        lblDiasSufijoTarjeta = new System.Windows.Forms.Label();
        lblPctPresupuestoLabel = new System.Windows.Forms.Label();
        nudPctPresupuesto = new System.Windows.Forms.NumericUpDown();
        lblPctSufijo = new System.Windows.Forms.Label();
        // Tenant
        lblSecTenant = new System.Windows.Forms.Label();
        pnlTenant = new System.Windows.Forms.Panel();
        lblNombreFamiliaLabel = new System.Windows.Forms.Label();
        txtNombreFamilia = new System.Windows.Forms.TextBox();
        lblNumMiembrosLabel = new System.Windows.Forms.Label();
        lblNumMiembrosValor = new System.Windows.Forms.Label();
        lblFechaCreacionLabel = new System.Windows.Forms.Label();
        lblFechaCreacionValor = new System.Windows.Forms.Label();

        // Sistema
        lblSecConexion = new System.Windows.Forms.Label();
        pnlConexion = new System.Windows.Forms.Panel();
        lblMotorLabel = new System.Windows.Forms.Label();
        lblMotorValor = new System.Windows.Forms.Label();
        lblRutaBDLabel = new System.Windows.Forms.Label();
        lblRutaBDValor = new System.Windows.Forms.Label();
        lblAbrirConexionLabel = new System.Windows.Forms.Label();
        btnAbrirConexion = new System.Windows.Forms.Button();
        lblSecSistema = new System.Windows.Forms.Label();
        pnlSistema = new System.Windows.Forms.Panel();
        lblRutaDatosLabel = new System.Windows.Forms.Label();
        lblRutaDatosValor = new System.Windows.Forms.Label();
        btnAbrirCarpeta = new System.Windows.Forms.Button();
        lblVersionLabel = new System.Windows.Forms.Label();
        lblVersionValor = new System.Windows.Forms.Label();
        lblUpdateLabel = new System.Windows.Forms.Label();
        lblUpdateResultado = new System.Windows.Forms.Label();
        btnComprobarUpdate = new System.Windows.Forms.Button();
        btnDescargarUpdate = new System.Windows.Forms.Button();
        pnlPie = new System.Windows.Forms.Panel();
        btnGuardar = new System.Windows.Forms.Button();

        SuspendLayout();

        // ── Ventana ──────────────────────────────────────────────────
        Text = "Configuración";
        Size = new System.Drawing.Size(700, 750);
        MinimumSize = new System.Drawing.Size(700, 600);
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
        BackColor = ColorGrisClaro;

        // ── Cabecera ─────────────────────────────────────────────────
        pnlCabecera.Dock = System.Windows.Forms.DockStyle.Top;
        pnlCabecera.Height = 60;
        pnlCabecera.BackColor = ColorVerdePrincipal;
        pnlCabecera.Padding = new System.Windows.Forms.Padding(15, 0, 15, 0);

        lblTitulo.AutoSize = false;
        lblTitulo.Dock = System.Windows.Forms.DockStyle.Fill;
        lblTitulo.Font = FuenteTitulo;
        lblTitulo.ForeColor = ColorBlanco;
        lblTitulo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        lblTitulo.Text = "Configuración";

        btnCerrar.Size = new System.Drawing.Size(36, 36);
        btnCerrar.Dock = System.Windows.Forms.DockStyle.Right;
        btnCerrar.Text = "✕";
        btnCerrar.Font = FuenteBoton;
        btnCerrar.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        btnCerrar.FlatAppearance.BorderSize = 0;
        btnCerrar.BackColor = ColorVerdePrincipal;
        btnCerrar.ForeColor = ColorBlanco;
        btnCerrar.Cursor = System.Windows.Forms.Cursors.Hand;
        btnCerrar.Click += btnCerrar_Click;

        pnlCabecera.Controls.Add(lblTitulo);
        pnlCabecera.Controls.Add(btnCerrar);

        // ── Pie (botón guardar fijo al fondo) ─────────────────────────
        pnlPie.Dock = System.Windows.Forms.DockStyle.Bottom;
        pnlPie.Height = 60;
        pnlPie.BackColor = ColorBlanco;
        pnlPie.Padding = new System.Windows.Forms.Padding(15, 10, 15, 10);

        btnGuardar.Size = new System.Drawing.Size(180, 38);
        btnGuardar.Dock = System.Windows.Forms.DockStyle.Right;
        btnGuardar.Text = "💾 Guardar cambios";
        btnGuardar.Font = FuenteBoton;
        btnGuardar.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        btnGuardar.FlatAppearance.BorderSize = 0;
        btnGuardar.BackColor = ColorVerdePrincipal;
        btnGuardar.ForeColor = ColorBlanco;
        btnGuardar.Cursor = System.Windows.Forms.Cursors.Hand;
        btnGuardar.Click += btnGuardar_Click;

        pnlPie.Controls.Add(btnGuardar);

        // ── Panel scroll ─────────────────────────────────────────────
        pnlScroll.Dock = System.Windows.Forms.DockStyle.Fill;
        pnlScroll.AutoScroll = true;
        pnlScroll.Padding = new System.Windows.Forms.Padding(20, 15, 20, 15);
        pnlScroll.BackColor = ColorGrisClaro;

        int y = 0;

        // ── SECCIÓN APARIENCIA ────────────────────────────────────────
        y = AgregarSeccion(pnlScroll, lblSecApariencia, "🎨 Apariencia", y);

        pnlApariencia.Location = new System.Drawing.Point(0, y);
        pnlApariencia.Width = 640;
        pnlApariencia.Height = 90;
        pnlApariencia.BackColor = ColorBlanco;
        pnlApariencia.Padding = new System.Windows.Forms.Padding(15, 10, 15, 10);
        EstilarPanelSeccion(pnlApariencia);

        AgregarFila(pnlApariencia, lblIdiomaLabel, cmbIdioma, 10, 220);
        cmbIdioma.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        cmbIdioma.Width = 200;

        lblAvisoIdioma.AutoSize = false;
        lblAvisoIdioma.Size = new System.Drawing.Size(580, 18);
        lblAvisoIdioma.Location = new System.Drawing.Point(15, 36);
        lblAvisoIdioma.Font = FuentePequena;
        lblAvisoIdioma.ForeColor = ColorNaranjaAviso;
        lblAvisoIdioma.Text = "⚠ Se aplicará al reiniciar la aplicación";
        lblAvisoIdioma.Visible = false;
        pnlApariencia.Controls.Add(lblAvisoIdioma);

        AgregarFila(pnlApariencia, lblFuenteLabel, cmbFuente, 60, 220);
        cmbFuente.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        cmbFuente.Width = 160;

        pnlScroll.Controls.Add(pnlApariencia);
        y += pnlApariencia.Height + 10;

        // ── SECCIÓN REGIONAL ──────────────────────────────────────────
        y = AgregarSeccion(pnlScroll, lblSecRegional, "🌍 Regional", y);

        pnlRegional.Location = new System.Drawing.Point(0, y);
        pnlRegional.Width = 640;
        pnlRegional.Height = 215;
        pnlRegional.BackColor = ColorBlanco;
        EstilarPanelSeccion(pnlRegional);

        AgregarFila(pnlRegional, lblMonedaLabel, cmbMoneda, 10, 220);

        AgregarFila(pnlRegional, lblSimboloLabel, txtSimbolo, 48, 220);
        txtSimbolo.Width = 60;
        txtSimbolo.MaxLength = 5;

        AgregarFila(pnlRegional, lblFormatoFechaLabel, cmbFormatoFecha, 86, 220);
        cmbFormatoFecha.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        cmbFormatoFecha.Width = 200;

        AgregarFila(pnlRegional, lblFormatoNumLabel, cmbFormatoNum, 124, 220);
        cmbFormatoNum.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        cmbFormatoNum.Width = 280;

        AgregarFila(pnlRegional, lblPrimerDiaLabel, cmbPrimerDia, 162, 220);
        cmbPrimerDia.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        cmbPrimerDia.Width = 160;

        pnlScroll.Controls.Add(pnlRegional);
        y += pnlRegional.Height + 10;

        // ── SECCIÓN ALERTAS ───────────────────────────────────────────
        y = AgregarSeccion(pnlScroll, lblSecAlertas, "🔔 Alertas y avisos", y);

        pnlAlertas.Location = new System.Drawing.Point(0, y);
        pnlAlertas.Width = 640;
        pnlAlertas.Height = 158;
        pnlAlertas.BackColor = ColorBlanco;
        EstilarPanelSeccion(pnlAlertas);

        AgregarFilaNud(pnlAlertas, lblDiasGarantiaLabel, nudDiasGarantia, lblDiasSufijoGarantia, "días", 10, 220);
        nudDiasGarantia.Minimum = 1; nudDiasGarantia.Maximum = 365;

        AgregarFilaNud(pnlAlertas, lblDiasDeudaLabel, nudDiasDeuda, lblDiasSufijoDeuda, "días", 48, 220);
        nudDiasDeuda.Minimum = 1; nudDiasDeuda.Maximum = 90;

        AgregarFilaNud(pnlAlertas, lblDiasTarjetaLabel, nudDiasTarjeta, lblDiasSufijoTarjeta, "días", 86, 220);
        nudDiasTarjeta.Minimum = 1; nudDiasTarjeta.Maximum = 30;

        AgregarFilaNud(pnlAlertas, lblPctPresupuestoLabel, nudPctPresupuesto, lblPctSufijo, "%", 124, 220);
        nudPctPresupuesto.Minimum = 10; nudPctPresupuesto.Maximum = 99;

        pnlScroll.Controls.Add(pnlAlertas);
        y += pnlAlertas.Height + 10;

        // ── SECCIÓN UNIDAD FAMILIAR ───────────────────────────────────
        y = AgregarSeccion(pnlScroll, lblSecTenant, "🏠 Unidad familiar", y);

        pnlTenant.Location = new System.Drawing.Point(0, y);
        pnlTenant.Width = 640;
        pnlTenant.Height = 120;
        pnlTenant.BackColor = ColorBlanco;
        EstilarPanelSeccion(pnlTenant);

        AgregarFila(pnlTenant, lblNombreFamiliaLabel, txtNombreFamilia, 10, 220);
        txtNombreFamilia.Width = 280;
        txtNombreFamilia.MaxLength = 100;

        lblNumMiembrosLabel.AutoSize = false;
        lblNumMiembrosLabel.Size = new System.Drawing.Size(200, 22);
        lblNumMiembrosLabel.Location = new System.Drawing.Point(15, 48);
        lblNumMiembrosLabel.Font = FuenteBase;
        lblNumMiembrosLabel.ForeColor = ColorGrisTexto;
        lblNumMiembrosValor.AutoSize = false;
        lblNumMiembrosValor.Size = new System.Drawing.Size(200, 22);
        lblNumMiembrosValor.Location = new System.Drawing.Point(220, 48);
        lblNumMiembrosValor.Font = FuenteBase;
        lblNumMiembrosValor.ForeColor = ColorVerdePrincipal;
        pnlTenant.Controls.Add(lblNumMiembrosLabel);
        pnlTenant.Controls.Add(lblNumMiembrosValor);

        lblFechaCreacionLabel.AutoSize = false;
        lblFechaCreacionLabel.Size = new System.Drawing.Size(200, 22);
        lblFechaCreacionLabel.Location = new System.Drawing.Point(15, 84);
        lblFechaCreacionLabel.Font = FuenteBase;
        lblFechaCreacionLabel.ForeColor = ColorGrisTexto;
        lblFechaCreacionValor.AutoSize = false;
        lblFechaCreacionValor.Size = new System.Drawing.Size(200, 22);
        lblFechaCreacionValor.Location = new System.Drawing.Point(220, 84);
        lblFechaCreacionValor.Font = FuenteBase;
        lblFechaCreacionValor.ForeColor = ColorGrisTexto;
        pnlTenant.Controls.Add(lblFechaCreacionLabel);
        pnlTenant.Controls.Add(lblFechaCreacionValor);

        pnlScroll.Controls.Add(pnlTenant);
        y += pnlTenant.Height + 10;

        // ── SECCIÓN CONEXIÓN ──────────────────────────────────────────
        lblSecConexion.Location = new System.Drawing.Point(0, y);
        lblSecConexion.AutoSize = false;
        lblSecConexion.Size = new System.Drawing.Size(640, 28);
        lblSecConexion.Font = FuenteSubtitulo;
        lblSecConexion.ForeColor = ColorVerdeOscuro;
        pnlScroll.Controls.Add(lblSecConexion);
        y += 32;

        pnlConexion.Location = new System.Drawing.Point(0, y);
        pnlConexion.Width = 640;
        pnlConexion.Height = 100;
        pnlConexion.BackColor = ColorBlanco;
        EstilarPanelSeccion(pnlConexion);

        lblMotorLabel.AutoSize = false; lblMotorLabel.Size = new System.Drawing.Size(200, 22);
        lblMotorLabel.Location = new System.Drawing.Point(15, 10); lblMotorLabel.Font = FuenteBase; lblMotorLabel.ForeColor = ColorGrisTexto;
        lblMotorValor.AutoSize = false; lblMotorValor.Size = new System.Drawing.Size(300, 22);
        lblMotorValor.Location = new System.Drawing.Point(220, 10); lblMotorValor.Font = FuenteBase; lblMotorValor.ForeColor = ColorVerdePrincipal;
        pnlConexion.Controls.Add(lblMotorLabel); pnlConexion.Controls.Add(lblMotorValor);

        lblRutaBDLabel.AutoSize = false; lblRutaBDLabel.Size = new System.Drawing.Size(200, 22);
        lblRutaBDLabel.Location = new System.Drawing.Point(15, 38); lblRutaBDLabel.Font = FuenteBase; lblRutaBDLabel.ForeColor = ColorGrisTexto;
        lblRutaBDValor.AutoSize = false; lblRutaBDValor.Size = new System.Drawing.Size(400, 22);
        lblRutaBDValor.Location = new System.Drawing.Point(220, 38); lblRutaBDValor.Font = FuentePequena; lblRutaBDValor.ForeColor = ColorGrisTexto;
        pnlConexion.Controls.Add(lblRutaBDLabel); pnlConexion.Controls.Add(lblRutaBDValor);

        lblAbrirConexionLabel.Location = new System.Drawing.Point(15, 68);
        lblAbrirConexionLabel.AutoSize = true; lblAbrirConexionLabel.Visible = false;
        btnAbrirConexion.Size = new System.Drawing.Size(200, 26);
        btnAbrirConexion.Location = new System.Drawing.Point(220, 66);
        btnAbrirConexion.Text = "🔌 Configurar conexión";
        btnAbrirConexion.Font = FuentePequena;
        btnAbrirConexion.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        btnAbrirConexion.FlatAppearance.BorderColor = ColorVerdePrincipal;
        btnAbrirConexion.BackColor = ColorBlanco;
        btnAbrirConexion.ForeColor = ColorVerdePrincipal;
        btnAbrirConexion.Cursor = System.Windows.Forms.Cursors.Hand;
        btnAbrirConexion.Click += btnAbrirConexion_Click;
        pnlConexion.Controls.Add(lblAbrirConexionLabel);
        pnlConexion.Controls.Add(btnAbrirConexion);

        pnlScroll.Controls.Add(pnlConexion);
        y += pnlConexion.Height + 10;

        // ── SECCIÓN SISTEMA ───────────────────────────────────────────
        lblSecSistema.Location = new System.Drawing.Point(0, y);
        lblSecSistema.AutoSize = false;
        lblSecSistema.Size = new System.Drawing.Size(640, 28);
        lblSecSistema.Font = FuenteSubtitulo;
        lblSecSistema.ForeColor = ColorVerdeOscuro;
        pnlScroll.Controls.Add(lblSecSistema);
        y += 32;

        pnlSistema.Location = new System.Drawing.Point(0, y);
        pnlSistema.Width = 640;
        pnlSistema.Height = 230;
        pnlSistema.BackColor = ColorBlanco;
        EstilarPanelSeccion(pnlSistema);

        lblVersionLabel.AutoSize = false; lblVersionLabel.Size = new System.Drawing.Size(200, 22);
        lblVersionLabel.Location = new System.Drawing.Point(15, 10); lblVersionLabel.Font = FuenteBase; lblVersionLabel.ForeColor = ColorGrisTexto;
        lblVersionValor.AutoSize = false; lblVersionValor.Size = new System.Drawing.Size(200, 22);
        lblVersionValor.Location = new System.Drawing.Point(220, 10); lblVersionValor.Font = FuenteBase; lblVersionValor.ForeColor = ColorGrisTexto;
        pnlSistema.Controls.Add(lblVersionLabel); pnlSistema.Controls.Add(lblVersionValor);

        lblRutaDatosLabel.AutoSize = false; lblRutaDatosLabel.Size = new System.Drawing.Size(200, 22);
        lblRutaDatosLabel.Location = new System.Drawing.Point(15, 38); lblRutaDatosLabel.Font = FuenteBase; lblRutaDatosLabel.ForeColor = ColorGrisTexto;
        lblRutaDatosValor.AutoSize = false; lblRutaDatosValor.Size = new System.Drawing.Size(380, 22);
        lblRutaDatosValor.Location = new System.Drawing.Point(220, 38); lblRutaDatosValor.Font = FuentePequena; lblRutaDatosValor.ForeColor = ColorGrisTexto;
        pnlSistema.Controls.Add(lblRutaDatosLabel); pnlSistema.Controls.Add(lblRutaDatosValor);

        btnAbrirCarpeta.Size = new System.Drawing.Size(160, 26);
        btnAbrirCarpeta.Location = new System.Drawing.Point(220, 66);
        btnAbrirCarpeta.Text = "📂 Abrir carpeta";
        btnAbrirCarpeta.Font = FuentePequena;
        btnAbrirCarpeta.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        btnAbrirCarpeta.FlatAppearance.BorderColor = ColorVerdePrincipal;
        btnAbrirCarpeta.BackColor = ColorBlanco;
        btnAbrirCarpeta.ForeColor = ColorVerdePrincipal;
        btnAbrirCarpeta.Cursor = System.Windows.Forms.Cursors.Hand;
        btnAbrirCarpeta.Click += btnAbrirCarpeta_Click;
        pnlSistema.Controls.Add(btnAbrirCarpeta);

        // ── Actualizaciones ───────────────────────────────────────────
        lblUpdateLabel.AutoSize = false;
        lblUpdateLabel.Size = new System.Drawing.Size(580, 22);
        lblUpdateLabel.Location = new System.Drawing.Point(15, 102);
        lblUpdateLabel.Font = new System.Drawing.Font("Arial", 9, System.Drawing.FontStyle.Bold);
        lblUpdateLabel.ForeColor = ColorVerdeOscuro;
        lblUpdateLabel.Text = "── Actualizaciones ──────────────────";
        pnlSistema.Controls.Add(lblUpdateLabel);

        lblUpdateResultado.AutoSize = false;
        lblUpdateResultado.Size = new System.Drawing.Size(580, 38);
        lblUpdateResultado.Location = new System.Drawing.Point(15, 128);
        lblUpdateResultado.Font = FuentePequena;
        lblUpdateResultado.ForeColor = ColorGrisTexto;
        lblUpdateResultado.Text = string.Empty;
        lblUpdateResultado.Visible = false;
        pnlSistema.Controls.Add(lblUpdateResultado);

        btnComprobarUpdate.Size = new System.Drawing.Size(180, 28);
        btnComprobarUpdate.Location = new System.Drawing.Point(15, 170);
        btnComprobarUpdate.Text = "Buscar actualizaciones";
        btnComprobarUpdate.Font = FuentePequena;
        btnComprobarUpdate.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        btnComprobarUpdate.FlatAppearance.BorderColor = ColorVerdePrincipal;
        btnComprobarUpdate.BackColor = ColorBlanco;
        btnComprobarUpdate.ForeColor = ColorVerdePrincipal;
        btnComprobarUpdate.Cursor = System.Windows.Forms.Cursors.Hand;
        pnlSistema.Controls.Add(btnComprobarUpdate);

        btnDescargarUpdate.Size = new System.Drawing.Size(180, 28);
        btnDescargarUpdate.Location = new System.Drawing.Point(203, 170);
        btnDescargarUpdate.Text = "Descargar actualización";
        btnDescargarUpdate.Font = FuentePequena;
        btnDescargarUpdate.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        btnDescargarUpdate.FlatAppearance.BorderSize = 0;
        btnDescargarUpdate.BackColor = ColorVerdePrincipal;
        btnDescargarUpdate.ForeColor = ColorBlanco;
        btnDescargarUpdate.Cursor = System.Windows.Forms.Cursors.Hand;
        btnDescargarUpdate.Visible = false;
        pnlSistema.Controls.Add(btnDescargarUpdate);

        pnlScroll.Controls.Add(pnlSistema);

        // ── Ensamblar formulario ──────────────────────────────────────
        Controls.Add(pnlScroll);
        Controls.Add(pnlPie);
        Controls.Add(pnlCabecera);
        ResumeLayout(false);
    }

    // ── Helpers de diseño ─────────────────────────────────────────────

    private int AgregarSeccion(System.Windows.Forms.Panel contenedor,
        System.Windows.Forms.Label lbl, string texto, int y)
    {
        // AutoSize is turned off first, so the fixed 640 × 28 size set next is kept.
        lbl.AutoSize = false;
        lbl.Size = new System.Drawing.Size(640, 28);
        lbl.Location = new System.Drawing.Point(0, y);
        lbl.Font = FuenteSubtitulo;
        lbl.ForeColor = ColorVerdeOscuro;
        // Placeholder Spanish text. Load replaces it with the translated heading and icon.
        lbl.Text = texto;
        contenedor.Controls.Add(lbl);
        // The section label is 28 px tall, plus a 4 px gap before the panel that follows.
        return y + 32;
    }

    /// <summary>
    /// Positions are in the section panel's own coordinates. Callers space rows 38 px apart (10,
    /// 48, 86, 124, 162) and set width and drop-down style after this call.
    /// </summary>
    private void AgregarFila(System.Windows.Forms.Panel panel,
        System.Windows.Forms.Label lbl, System.Windows.Forms.Control ctrl, int top, int xCtrl)
    {
        lbl.AutoSize = false;
        // The label fills from the 15 px margin up to the control. With xCtrl 220, it is 205 px
        // wide.
        lbl.Size = new System.Drawing.Size(xCtrl - 15, 22);
        // Shifted 2 px down so the label text lines up with the 24 px-tall control beside it.
        lbl.Location = new System.Drawing.Point(15, top + 2);
        lbl.Font = FuenteBase;
        lbl.ForeColor = ColorGrisTexto;
        // The control starts at xCtrl, right where the label's width ends.
        ctrl.Location = new System.Drawing.Point(xCtrl, top);
        ctrl.Height = 24;
        panel.Controls.Add(lbl);
        panel.Controls.Add(ctrl);
    }

    /// <summary>
    /// Uses the same label geometry as AgregarFila but gives the spinner a fixed 70 px width and
    /// adds a unit suffix. Callers set Minimum and Maximum afterwards.
    /// </summary>
    private void AgregarFilaNud(System.Windows.Forms.Panel panel,
        System.Windows.Forms.Label lbl, System.Windows.Forms.NumericUpDown nud,
        System.Windows.Forms.Label sufijo, string textoSufijo, int top, int xCtrl)
    {
        lbl.AutoSize = false;
        lbl.Size = new System.Drawing.Size(xCtrl - 15, 22);
        lbl.Location = new System.Drawing.Point(15, top + 2);
        lbl.Font = FuenteBase;
        lbl.ForeColor = ColorGrisTexto;

        nud.Location = new System.Drawing.Point(xCtrl, top);
        nud.Width = 70;

        sufijo.AutoSize = true;
        // The suffix starts 6 px past the 70 px-wide spinner: 220 + 76 = 296.
        sufijo.Location = new System.Drawing.Point(xCtrl + 76, top + 3);
        sufijo.Font = FuentePequena;
        sufijo.ForeColor = ColorGrisTexto;
        sufijo.Text = textoSufijo;

        panel.Controls.Add(lbl);
        panel.Controls.Add(nud);
        panel.Controls.Add(sufijo);
    }

    /// <summary>
    /// Called on every section panel right after its position, size and colour are set.
    /// </summary>
    private void EstilarPanelSeccion(System.Windows.Forms.Panel panel)
    {
        // Replaces any padding set just before the call, so sections end up with vertical padding
        // only.
        panel.Padding = new System.Windows.Forms.Padding(0, 8, 0, 8);
    }
}
