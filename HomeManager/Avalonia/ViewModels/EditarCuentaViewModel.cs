/*
 * Holds the state of a form that creates a new account or edits an existing one, then saves it
 * through CuentaService. The constructor picks a default type, loads the accounts that can be
 * linked, and copies an existing account into the form fields. The selected type drives the
 * Mostrar* flags, which decide which fields are shown and which are saved; fields that are hidden
 * are saved as null. Guardar checks the name and IBAN, turns the amount texts into decimals, and
 * builds a new Cuenta or changes the given one. It then runs the service call off the UI thread
 * and closes through the callback only when the call succeeds.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels;

public partial class EditarCuentaViewModel : ViewModelBase
{
    /// <summary>
    /// Gives the current user and ámbito; both are read when loading linkable accounts and when
    /// saving.
    /// </summary>
    private readonly MainWindowViewModel _main;
    /// <summary>
    /// Null means create mode. Otherwise this same instance is filled with the new values and
    /// passed to CuentaService.Editar.
    /// </summary>
    private readonly Cuenta? _cuentaOriginal;
    /// <summary>
    /// Called when the save succeeds and by Cancelar; the form never closes itself any other way.
    /// </summary>
    private readonly Action _onCerrado;

    // ── Campos de formulario ───────────────────────────────────────────────

    [ObservableProperty] private string _nombre = string.Empty;

    /// <summary>
    /// Changing the type raises change notifications for every visibility flag, so the view shows
    /// or hides sections without extra code.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EsTarjetaCredito))]
    [NotifyPropertyChangedFor(nameof(MostrarEntidad))]
    [NotifyPropertyChangedFor(nameof(MostrarIBAN))]
    [NotifyPropertyChangedFor(nameof(MostrarUltimosDigitos))]
    [NotifyPropertyChangedFor(nameof(MostrarCuentaVinculada))]
    [NotifyPropertyChangedFor(nameof(MostrarPrecioReferencia))]
    private FiltroItem? _tipoSeleccionado;

    /// <summary>
    /// The Ids 1 to 7 are compared with TipoCuenta values in the flags below. The first item is the
    /// default selection and the fallback when a stored type matches no Id.
    /// </summary>
    public ObservableCollection<FiltroItem> Tipos { get; } = new()
    {
        new FiltroItem(1, HomeManager.Helpers.IdiomaHelper.T("Cue_TipoCorriente")),
        new FiltroItem(2, HomeManager.Helpers.IdiomaHelper.T("Cue_TipoAhorro")),
        new FiltroItem(3, HomeManager.Helpers.IdiomaHelper.T("Cue_TipoDebito")),
        new FiltroItem(4, HomeManager.Helpers.IdiomaHelper.T("Cue_TipoCredito")),
        new FiltroItem(5, HomeManager.Helpers.IdiomaHelper.T("Cue_TipoEfectivo")),
        new FiltroItem(6, HomeManager.Helpers.IdiomaHelper.T("Cue_TipoCripto")),
        new FiltroItem(7, HomeManager.Helpers.IdiomaHelper.T("Cue_TipoOtra")),
    };

    [ObservableProperty] private string _entidad      = string.Empty;
    [ObservableProperty] private string _iban         = string.Empty;
    [ObservableProperty] private string _ultimosDigitos = string.Empty;
    /// <summary>
    /// Amounts are kept as text so they can be typed in either decimal style; Guardar turns them
    /// into decimals.
    /// </summary>
    [ObservableProperty] private string _saldoInicial  = "0,00";
    [ObservableProperty] private DateTime? _fechaSaldoInicial = DateTime.Today;
    [ObservableProperty] private string _moneda = "EUR";
    [ObservableProperty] private string _precioReferencia = string.Empty;

    // ── Campos de crédito (solo visibles si el tipo es Crédito) ───────────
    [ObservableProperty] private string _limiteCredito           = string.Empty;
    /// <summary>
    /// Stored as decimal for the form and cast to int on save, so 85.9 is saved as 85. Types other
    /// than credit always save 80.
    /// </summary>
    [ObservableProperty] private decimal _umbralAlertaCredito    = 80;
    [ObservableProperty] private string _limiteFraccionamiento   = string.Empty;

    /// <summary>
    /// Both preview texts depend on the closing day, because the payment date is worked out from
    /// the next closing date.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TextoProximoCierre))]
    [NotifyPropertyChangedFor(nameof(TextoProximoPago))]
    private decimal? _diaCierre;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TextoProximoPago))]
    private decimal? _diaPago;

    // ── Cuentas vinculables (corrientes y ahorro del mismo ámbito) ────────
    [ObservableProperty]
    private FiltroItem? _cuentaVinculadaSeleccionada;

    /// <summary>
    /// Index 0 is always the "Ninguna" item with Id 0, and it stands for no linked account.
    /// </summary>
    public ObservableCollection<FiltroItem> CuentasVinculables { get; } = new();

    // ── Estado ─────────────────────────────────────────────────────────────

    [ObservableProperty] private bool   _guardando;
    /// <summary>
    /// Cleared at the start of every save, so only the latest failure is shown.
    /// </summary>
    [ObservableProperty] private string _mensajeError = string.Empty;

    /// <summary>
    /// Read once the constructor has set _cuentaOriginal, which never changes after that.
    /// </summary>
    public string Titulo => _cuentaOriginal is null
        ? HomeManager.Helpers.IdiomaHelper.T("Cue_NuevaTitulo")
        : HomeManager.Helpers.IdiomaHelper.T("Cue_EditarTitulo");

    /// <summary>True si el tipo seleccionado es Crédito — controla la visibilidad de la sección.</summary>
    public bool EsTarjetaCredito =>
        TipoSeleccionado?.Id == (int)TipoCuenta.Credito;

    /// <summary>True si el tipo necesita campo Entidad (Corriente, Ahorro, Débito, Crédito, Otra).</summary>
    public bool MostrarEntidad =>
        TipoSeleccionado?.Id is (int)TipoCuenta.Corriente
                             or (int)TipoCuenta.Ahorro
                             or (int)TipoCuenta.Debito
                             or (int)TipoCuenta.Credito
                             or (int)TipoCuenta.Otra;

    /// <summary>True si el tipo necesita campo IBAN (Corriente, Ahorro, Otra).</summary>
    public bool MostrarIBAN =>
        TipoSeleccionado?.Id is (int)TipoCuenta.Corriente
                             or (int)TipoCuenta.Ahorro
                             or (int)TipoCuenta.Otra;

    /// <summary>True si el tipo necesita últimos dígitos (Débito, Crédito).</summary>
    public bool MostrarUltimosDigitos =>
        TipoSeleccionado?.Id is (int)TipoCuenta.Debito or (int)TipoCuenta.Credito;

    /// <summary>True si mostramos el selector de cuenta vinculada (Débito y Crédito).</summary>
    public bool MostrarCuentaVinculada =>
        TipoSeleccionado?.Id is (int)TipoCuenta.Debito or (int)TipoCuenta.Credito;

    /// <summary>True si mostramos el campo de precio de referencia (solo Cripto).</summary>
    public bool MostrarPrecioReferencia =>
        TipoSeleccionado?.Id == (int)TipoCuenta.Cripto;

    /// <summary>
    /// Empty unless the type is credit and the closing day is positive. Days above 31 are clamped
    /// to 31, which ProximaFechaCierre then clamps again to the month's length.
    /// </summary>
    public string TextoProximoCierre
    {
        get
        {
            if (!EsTarjetaCredito || DiaCierre is null or <= 0) return string.Empty;
            int dia = (int)Math.Clamp(DiaCierre.Value, 1, 31);
            return $"Próximo cierre: {ProximaFechaCierre(dia):dd/MM/yyyy}";
        }
    }

    public string TextoProximoPago
    {
        get
        {
            // Both days must be positive; if either is missing the preview stays empty.
            if (!EsTarjetaCredito || DiaCierre is null or <= 0
                || DiaPago is null or <= 0) return string.Empty;

            int diaCierre = (int)Math.Clamp(DiaCierre.Value, 1, 31);
            int diaPago   = (int)Math.Clamp(DiaPago.Value,   1, 31);

            var cierreActual = ProximaFechaCierre(diaCierre);
            // The payment always falls in the month after the next closing date, even when the
            // payment day is later than the closing day. Only the year and month of this value are
            // used, so a closing date on the 31st that rolls into a shorter month does not matter.
            var mesSiguiente = cierreActual.AddMonths(1);
            int diasMes      = DateTime.DaysInMonth(mesSiguiente.Year, mesSiguiente.Month);
            // The payment day is clamped to that month's length. For example, a payment day of 31
            // in a 30-day month gives the 30th.
            var proximoPago  = new DateTime(mesSiguiente.Year, mesSiguiente.Month,
                                            Math.Min(diaPago, diasMes));
            return $"Próximo pago: {proximoPago:dd/MM/yyyy}";
        }
    }

    /// <summary>
    /// Returns this month's closing date if it has not passed yet, otherwise next month's. For
    /// example, with dia 31 in a 28-day month, the closing date becomes the 28th.
    /// </summary>
    private static DateTime ProximaFechaCierre(int dia)
    {
        var hoy = DateTime.Today;
        int diasMesActual = DateTime.DaysInMonth(hoy.Year, hoy.Month);
        int diaActual     = Math.Min(dia, diasMesActual);
        var cierreHoy     = new DateTime(hoy.Year, hoy.Month, diaActual);

        // DateTime.Today has no time part, so a closing date of today counts as still upcoming. If
        // today is the 30th and dia is 15, the 15th has passed and next month's 15th is returned.
        if (cierreHoy >= hoy) return cierreHoy;

        var mesSig       = hoy.AddMonths(1);
        int diasMesSig   = DateTime.DaysInMonth(mesSig.Year, mesSig.Month);
        return new DateTime(mesSig.Year, mesSig.Month, Math.Min(dia, diasMesSig));
    }

    public EditarCuentaViewModel(MainWindowViewModel main, Cuenta? cuenta, Action onCerrado)
    {
        _main          = main;
        _cuentaOriginal = cuenta;
        _onCerrado     = onCerrado;

        // Selección por defecto
        TipoSeleccionado = Tipos[0];
        // Must run before RellenarDesdeCuenta, which looks up the linked account in this list.
        CargarCuentasVinculables();

        if (cuenta is not null)
            RellenarDesdeCuenta(cuenta);
    }

    /// <summary>
    /// Rebuilds the list of accounts that can be linked: the placeholder first, then current and
    /// savings accounts of the ámbito, sorted by Nombre and shown by NombreCorto.
    /// </summary>
    private void CargarCuentasVinculables()
    {
        CuentasVinculables.Clear();
        CuentasVinculables.Add(new FiltroItem(0, "— Ninguna —"));

        // With no ámbito selected, only the placeholder is offered.
        if (_main.Ambito is null) return;
        try
        {
            var corrientes = CuentaService.ObtenerTodas(_main.Ambito.IdAmbito, (int)TipoCuenta.Corriente);
            var ahorro     = CuentaService.ObtenerTodas(_main.Ambito.IdAmbito, (int)TipoCuenta.Ahorro);
            var todas      = corrientes.Concat(ahorro).OrderBy(c => c.Nombre);
            foreach (var cta in todas)
            {
                // The account being edited is left out, so it cannot be linked to itself.
                if (_cuentaOriginal is not null && cta.IdCuenta == _cuentaOriginal.IdCuenta) continue;
                CuentasVinculables.Add(new FiltroItem(cta.IdCuenta, cta.NombreCorto));
            }
        }
        catch { }
    }

    /// <summary>
    /// Copies a stored account into the form. Numbers are written as current-culture text with
    /// group separators; under a culture using comma decimals, 1234.5 becomes "1.234,50", which
    /// Guardar reads back through its current-culture fallback.
    /// </summary>
    private void RellenarDesdeCuenta(Cuenta c)
    {
        Nombre           = c.Nombre;
        TipoSeleccionado = Tipos.FirstOrDefault(t => t.Id == c.Tipo) ?? Tipos[0];
        Entidad       = c.Entidad        ?? string.Empty;
        Iban          = c.IBAN           ?? string.Empty;
        UltimosDigitos = c.UltimosDigitos ?? string.Empty;
        // Crypto balances keep eight decimals; all other amounts are shown with two.
        SaldoInicial  = c.SaldoInicial.ToString(c.EsCripto ? "N8" : "N2", CultureInfo.CurrentCulture);
        FechaSaldoInicial = c.FechaSaldoInicial;
        Moneda = c.Moneda;
        LimiteCredito         = c.LimiteCredito?.ToString("N2", CultureInfo.CurrentCulture) ?? string.Empty;
        UmbralAlertaCredito   = c.UmbralAlertaCredito;
        LimiteFraccionamiento = c.LimiteFraccionamiento?.ToString("N2", CultureInfo.CurrentCulture) ?? string.Empty;
        PrecioReferencia      = c.PrecioReferencia?.ToString("N2", CultureInfo.CurrentCulture) ?? string.Empty;
        // Days are held as decimal? in the form and turned back into int? when saving.
        DiaCierre             = c.DiaCierreCredito is null ? null : (decimal)c.DiaCierreCredito.Value;
        DiaPago               = c.DiaPagoCredito   is null ? null : (decimal)c.DiaPagoCredito.Value;
        // A linked Id that is no longer in the list falls back to the placeholder, which saves as
        // no link.
        if (c.IdCuentaVinculada is not null)
            CuentaVinculadaSeleccionada = CuentasVinculables.FirstOrDefault(
                v => v.Id == c.IdCuentaVinculada.Value) ?? CuentasVinculables[0];
        else
            CuentaVinculadaSeleccionada = CuentasVinculables[0];
    }

    /// <summary>
    /// Stops at the first failed check and shows its message. The service runs only after all the
    /// texts have been parsed.
    /// </summary>
    [RelayCommand]
    private async Task Guardar()
    {
        MensajeError = string.Empty;

        if (string.IsNullOrWhiteSpace(Nombre))
        {
            MensajeError = HomeManager.Helpers.IdiomaHelper.T("Cue_ErrorNombre");
            return;
        }

        // The IBAN is checked only when the field applies to the type and is not blank; a blank
        // IBAN saves as null.
        if (MostrarIBAN && !string.IsNullOrWhiteSpace(Iban) && !IbanHelper.EsValido(Iban))
        {
            MensajeError = HomeManager.Helpers.IdiomaHelper.T("Cue_ErrorIBANInvalido");
            return;
        }

        // Amounts are tried first with every comma turned into a dot under the invariant culture,
        // so "1234,56" and "1234.56" both parse. A grouped value like "1.234,56" becomes
        // "1.234.56", fails, and falls back to the current culture; so does a value grouped only
        // with the current culture's dot separator, like "1.234". If both fail on a text that is
        // not empty, the save stops with an error.
        if (EsEnteroAgrupadoConPunto(SaldoInicial) || !decimal.TryParse(SaldoInicial.Replace(',', '.'),
                NumberStyles.Number, CultureInfo.InvariantCulture, out var saldo))
        {
            // When the balance text is blank, both parses fail but no error is raised. TryParse
            // leaves saldo at 0, so a blank balance is saved as zero.
            if (!decimal.TryParse(SaldoInicial, NumberStyles.Number, CultureInfo.CurrentCulture, out saldo)
                && !string.IsNullOrWhiteSpace(SaldoInicial))
            {
                MensajeError = HomeManager.Helpers.IdiomaHelper.T("Err_ImporteInvalido");
                return;
            }
        }

        // Uses the same two-step parse as the balance, but only for text that is not blank. Text
        // that fails both parses leaves limite null, and the save goes on.
        decimal? limite = null;
        if (!string.IsNullOrWhiteSpace(LimiteCredito))
        {
            if (!EsEnteroAgrupadoConPunto(LimiteCredito) && decimal.TryParse(LimiteCredito.Replace(',', '.'),
                    NumberStyles.Number, CultureInfo.InvariantCulture, out var lim))
                limite = lim;
            else if (decimal.TryParse(LimiteCredito, NumberStyles.Number, CultureInfo.CurrentCulture, out var lim2))
                limite = lim2;
        }
        // Zero or null becomes null. Casting truncates, so 15.7 is saved as day 15.
        int? diaCierre = DiaCierre is > 0 ? (int)DiaCierre.Value : null;
        int? diaPago   = DiaPago   is > 0 ? (int)DiaPago.Value   : null;
        // The placeholder's Id 0 becomes null, and so does having no selection, as in create mode
        // before anything is chosen.
        int? cuentaVinculadaId = CuentaVinculadaSeleccionada?.Id is > 0
            ? CuentaVinculadaSeleccionada.Id : null;

        decimal? precioRef = null;
        if (!string.IsNullOrWhiteSpace(PrecioReferencia))
        {
            if (!EsEnteroAgrupadoConPunto(PrecioReferencia) && decimal.TryParse(PrecioReferencia.Replace(',', '.'),
                    NumberStyles.Number, CultureInfo.InvariantCulture, out var pr))
                precioRef = pr;
            else if (decimal.TryParse(PrecioReferencia, NumberStyles.Number, CultureInfo.CurrentCulture, out var pr2))
                precioRef = pr2;
        }

        decimal? limiteFrac = null;
        if (!string.IsNullOrWhiteSpace(LimiteFraccionamiento))
        {
            if (!EsEnteroAgrupadoConPunto(LimiteFraccionamiento) && decimal.TryParse(LimiteFraccionamiento.Replace(',', '.'),
                    NumberStyles.Number, CultureInfo.InvariantCulture, out var lf))
                limiteFrac = lf;
            else if (decimal.TryParse(LimiteFraccionamiento, NumberStyles.Number, CultureInfo.CurrentCulture, out var lf2))
                limiteFrac = lf2;
        }

        // The finally block resets this flag even if the service call throws.
        Guardando = true;
        try
        {
            ResultadoOperacion resultado;

            if (_cuentaOriginal is null)
            {
                // Create mode assumes a user and an ámbito are set. Fields hidden for the chosen
                // type are saved as null, so values typed before the type was changed are dropped.
                var cuenta = new Cuenta
                {
                    IdTenant          = _main.Usuario!.IdTenant,
                    IdAmbito          = _main.Ambito!.IdAmbito,
                    Nombre            = Nombre.Trim(),
                    Tipo              = TipoSeleccionado?.Id ?? (int)TipoCuenta.Corriente,
                    Entidad           = MostrarEntidad ? NullIfEmpty(Entidad) : null,
                    IBAN              = MostrarIBAN ? NullIfEmpty(Iban) : null,
                    UltimosDigitos    = MostrarUltimosDigitos ? NullIfEmpty(UltimosDigitos) : null,
                    SaldoInicial      = saldo,
                    FechaSaldoInicial = FechaSaldoInicial ?? DateTime.Today,
                    Moneda            = string.IsNullOrWhiteSpace(Moneda) ? "EUR" : Moneda.Trim().ToUpper(),
                    LimiteCredito           = EsTarjetaCredito ? limite : null,
                    DiaCierreCredito        = EsTarjetaCredito ? diaCierre : null,
                    DiaPagoCredito          = EsTarjetaCredito ? diaPago : null,
                    IdCuentaVinculada       = MostrarCuentaVinculada ? cuentaVinculadaId : null,
                    PrecioReferencia        = MostrarPrecioReferencia ? precioRef : null,
                    UmbralAlertaCredito     = EsTarjetaCredito ? (int)UmbralAlertaCredito : 80,
                    LimiteFraccionamiento   = EsTarjetaCredito ? limiteFrac : null,
                    EsCripto          = TipoSeleccionado?.Id == (int)TipoCuenta.Cripto,
                    Activo            = true,
                };
                // The service call runs on a worker thread; the code after the await continues on
                // the captured context.
                resultado = await Task.Run(() => CuentaService.Crear(cuenta, _main.Usuario.IdUsuario));
            }
            else
            {
                // Edit mode writes straight into the instance the caller passed in, before the
                // service call runs.
                _cuentaOriginal.Nombre            = Nombre.Trim();
                _cuentaOriginal.Tipo              = TipoSeleccionado?.Id ?? (int)TipoCuenta.Corriente;
                _cuentaOriginal.Entidad           = MostrarEntidad ? NullIfEmpty(Entidad) : null;
                _cuentaOriginal.IBAN              = MostrarIBAN ? NullIfEmpty(Iban) : null;
                _cuentaOriginal.UltimosDigitos    = MostrarUltimosDigitos ? NullIfEmpty(UltimosDigitos) : null;
                _cuentaOriginal.SaldoInicial      = saldo;
                _cuentaOriginal.FechaSaldoInicial = FechaSaldoInicial ?? DateTime.Today;
                // A blank currency falls back to "EUR"; any other value is trimmed and
                // upper-cased.
                _cuentaOriginal.Moneda            = string.IsNullOrWhiteSpace(Moneda) ? "EUR" : Moneda.Trim().ToUpper();
                _cuentaOriginal.LimiteCredito           = EsTarjetaCredito ? limite : null;
                _cuentaOriginal.DiaCierreCredito        = EsTarjetaCredito ? diaCierre : null;
                _cuentaOriginal.DiaPagoCredito          = EsTarjetaCredito ? diaPago : null;
                _cuentaOriginal.IdCuentaVinculada       = MostrarCuentaVinculada ? cuentaVinculadaId : null;
                _cuentaOriginal.PrecioReferencia        = MostrarPrecioReferencia ? precioRef : null;
                _cuentaOriginal.UmbralAlertaCredito     = EsTarjetaCredito ? (int)UmbralAlertaCredito : 80;
                _cuentaOriginal.LimiteFraccionamiento   = EsTarjetaCredito ? limiteFrac : null;
                _cuentaOriginal.EsCripto          = TipoSeleccionado?.Id == (int)TipoCuenta.Cripto;
                resultado = await Task.Run(() => CuentaService.Editar(_cuentaOriginal, _main.Usuario!.IdUsuario));
            }

            // On failure the form stays open and shows the service message, so the user can
            // correct it and try again.
            if (resultado.Exitoso)
                _onCerrado();
            else
                MensajeError = resultado.Mensaje;
        }
        finally
        {
            Guardando = false;
        }
    }

    /// <summary>
    /// Closes without saving. The form fields are copied to the account only in Guardar, so the
    /// account passed in is left unchanged.
    /// </summary>
    [RelayCommand]
    private void Cancelar() => _onCerrado();

    /// <summary>
    /// Blank text becomes null, and any other text is trimmed, so a value of spaces is never
    /// stored.
    /// </summary>
    private static string? NullIfEmpty(string s)
        => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
