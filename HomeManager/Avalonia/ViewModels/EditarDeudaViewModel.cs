/*
 * Creates or edits a Deuda record and, only after a new one has been created, runs a two-step
 * wizard that can add linked cash movements. The constructor fills the text-based fields from an
 * existing debt or sets defaults. Guardar validates and parses them, then either updates the
 * original and closes through _onCerrado, or creates a new debt, remembers it and loads accounts
 * and categories. It then sets WizardPaso to 1. Step 1 may create a one-off Movimiento,
 * AvanzarAPeriodico swaps the category list and moves to step 2, and step 2 may create a monthly
 * MovimientoPeriodico before closing. Helper commands convert between annual rate and instalment
 * using the standard annuity formula.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Models;
using HomeManager.Helpers;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels;

public partial class EditarDeudaViewModel : ViewModelBase
{
    /// <summary>
    /// Supplies Usuario and Ambito, whose tenant, user and scope ids stamp every record created
    /// here.
    /// </summary>
    private readonly MainWindowViewModel _main;
    /// <summary>
    /// Null means create mode; otherwise Guardar writes the form values into this same instance and
    /// passes it to DeudaService.Editar.
    /// </summary>
    private readonly Deuda?   _original;
    /// <summary>
    /// Closes the view; called on cancel, after a successful edit, and at the end or skip of the
    /// wizard.
    /// </summary>
    private readonly Action   _onCerrado;

    // ── Campos editables ──────────────────────────────────────────────────────
    [ObservableProperty] private string _nombre          = string.Empty;
    [ObservableProperty] private string _descripcion     = string.Empty;
    /// <summary>
    /// Numeric fields are kept as text and parsed only in Guardar; the comma default parses as 0
    /// there, which the amount check rejects.
    /// </summary>
    [ObservableProperty] private string _importeTotal    = "0,00";
    [ObservableProperty] private string _tipoInteres     = "0,00";
    [ObservableProperty] private string _importeCuota    = string.Empty;
    [ObservableProperty] private string _numeroCuotas    = string.Empty;
    [ObservableProperty] private string _diaPago         = string.Empty;
    [ObservableProperty] private string _acreedor        = string.Empty;
    /// <summary>
    /// A null start date falls back to today both when saving and when dating the wizard's
    /// movements.
    /// </summary>
    [ObservableProperty] private DateTime? _fechaInicio  = DateTime.Today;
    [ObservableProperty] private DateTime? _fechaVencimiento;
    [ObservableProperty] private DateTime? _fechaLiquidacion;
    [ObservableProperty] private FiltroItem? _tipoSeleccionado;
    [ObservableProperty] private FiltroItem? _direccionSeleccionada;
    /// <summary>
    /// True only while a save is running; reset in a finally block so a thrown service error cannot
    /// leave it set.
    /// </summary>
    [ObservableProperty] private bool    _guardando;
    [ObservableProperty] private string  _mensajeError = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostrarFormulario))]
    [NotifyPropertyChangedFor(nameof(MostrarWizardInicial))]
    [NotifyPropertyChangedFor(nameof(MostrarWizardPeriodico))]
    private int _wizardPaso;           // 0=form, 1=mov.inicial, 2=periódico
    /// <summary>
    /// These three are set only after a successful create; the wizard commands and titles read
    /// them, and before that the direction is 0.
    /// </summary>
    private Deuda? _deudaGuardada;
    private decimal _importeGuardado;
    private int     _direccionGuardada;

    // ── Propiedades calculadas ────────────────────────────────────────────────
    public string Titulo => _original is not null
        ? IdiomaHelper.T("Deu_EditarTitulo")
        : IdiomaHelper.T("Deu_NuevoTitulo");

    public DocumentosViewModel Documentos { get; }

    /// <summary>
    /// Ids 1 to 5 are stored in Deuda.Tipo; an unknown stored id falls back to the first entry in
    /// RellenarDesde.
    /// </summary>
    public ObservableCollection<FiltroItem> Tipos { get; } =
    [
        new(1, "Préstamo personal"),
        new(2, "Hipoteca"),
        new(3, "Tarjeta crédito"),
        new(4, "Deuda informal"),
        new(5, "Otro")
    ];

    /// <summary>
    /// Id 2 is the direction that every wizard branch below treats as money lent; any other value
    /// is handled as a borrowed loan.
    /// </summary>
    public ObservableCollection<FiltroItem> Direcciones { get; } =
    [
        new(1, IdiomaHelper.T("Deu_DirPagar")),
        new(2, IdiomaHelper.T("Deu_DirCobrar"))
    ];

    // ── Wizard ────────────────────────────────────────────────────────────────
    public ObservableCollection<FiltroItem> WizardCuentas    { get; } = [];
    /// <summary>
    /// Shared by both steps; its contents are replaced when moving from step 1 to step 2.
    /// </summary>
    public ObservableCollection<FiltroItem> WizardCategorias { get; } = [];

    // Propiedades del paso 1 (movimiento inicial)
    [ObservableProperty] private string _wizardInitImporte = "0,00";
    [ObservableProperty] private FiltroItem? _wizardInitCuentaSeleccionada;
    [ObservableProperty] private FiltroItem? _wizardInitCategoriaSeleccionada;

    // Propiedades del paso 2 (periódico)
    [ObservableProperty] private string  _wizardPerImporte = "0,00";
    [ObservableProperty] private string  _wizardPerTin     = "0,00";
    [ObservableProperty] private string  _wizardPerMeses   = "12";
    [ObservableProperty] private string  _wizardPerDia     = "1";
    [ObservableProperty] private FiltroItem? _wizardPerCuentaSeleccionada;
    [ObservableProperty] private FiltroItem? _wizardPerCategoriaSeleccionada;
    [ObservableProperty] private string _wizardCalcResultado = string.Empty;
    /// <summary>
    /// Holds the step-2 category list built in CargarDatosWizard until AvanzarAPeriodico copies it
    /// into WizardCategorias.
    /// </summary>
    private List<FiltroItem> _categoriasPerItems = [];

    public bool MostrarFormulario        => WizardPaso == 0;
    public bool MostrarWizardInicial     => WizardPaso == 1;
    public bool MostrarWizardPeriodico   => WizardPaso == 2;
    /// <summary>
    /// Anything other than 2, including the initial 0, shows the borrowed-loan wording.
    /// </summary>
    public string TituloWizardInicial    => _direccionGuardada != 2
        ? "¿Registrar el ingreso del préstamo recibido?"
        : "¿Registrar el gasto del dinero prestado?";
    public string DescripcionWizardInicial => _direccionGuardada != 2
        ? "Se creará un movimiento de ingreso por el importe total del préstamo recibido."
        : "Se creará un movimiento de gasto por el importe total del dinero que prestaste.";
    public string TituloWizardPeriodico  => _direccionGuardada == 2
        ? "¿Crear cobro periódico de la cuota?"
        : "¿Crear pago periódico de la cuota?";

    // ─────────────────────────────────────────────────────────────────────────

    public EditarDeudaViewModel(MainWindowViewModel main, Deuda? deuda, Action onCerrado)
    {
        _main     = main;
        _original = deuda;
        _onCerrado = onCerrado;

        // Fields are filled before Documentos is created, so the form state is complete once the
        // constructor returns.
        if (deuda is not null)
            RellenarDesde(deuda);
        else
            InicializarDefectos();

        // A new debt has no id yet, so its documents view is bound to id 0.
        Documentos = new DocumentosViewModel(
            TipoEntidadDocumento.Deuda,
            deuda?.IdDeuda ?? 0);
    }

    private void InicializarDefectos()
    {
        TipoSeleccionado       = Tipos[0];
        DireccionSeleccionada  = Direcciones[0];
    }

    private void RellenarDesde(Deuda d)
    {
        Nombre      = d.Nombre;
        Descripcion = d.Descripcion ?? string.Empty;
        // N2 in the current culture can add grouping, e.g. 1234.5 in Spanish formatting gives
        // "1.234,50"; in Guardar the comma swap yields "1.234.50", the invariant parse fails and
        // the current-culture fallback recovers 1234.50.
        ImporteTotal = d.ImporteTotal.ToString("N2", CultureInfo.CurrentCulture);
        TipoInteres  = d.TipoInteres.ToString("N2", CultureInfo.CurrentCulture);
        ImporteCuota = d.ImporteCuota?.ToString("N2", CultureInfo.CurrentCulture) ?? string.Empty;
        NumeroCuotas = d.NumeroCuotas?.ToString()   ?? string.Empty;
        DiaPago      = d.DiaPago?.ToString()         ?? string.Empty;
        Acreedor     = d.Acreedor ?? string.Empty;
        FechaInicio       = d.FechaInicio;
        FechaVencimiento  = d.FechaVencimiento;
        FechaLiquidacion  = d.FechaLiquidacion;

        // Falls back to the first item when the stored id matches no entry.
        TipoSeleccionado = Tipos.FirstOrDefault(t => t.Id == d.Tipo) ?? Tipos[0];
        DireccionSeleccionada = Direcciones.FirstOrDefault(x => x.Id == d.Direccion) ?? Direcciones[0];
    }

    [RelayCommand]
    private async Task Guardar()
    {
        // Clears any earlier error so only the result of this attempt is shown.
        MensajeError = string.Empty;

        if (string.IsNullOrWhiteSpace(Nombre))
        {
            MensajeError = IdiomaHelper.T("Deu_ErrorNombre");
            return;
        }

        // Amounts are tried first with ',' turned into '.' under the invariant culture, so
        // "1234,56" parses as 1234.56 in any locale; the current culture is the fallback for
        // strings with grouping such as the N2 text produced by RellenarDesde, and for a whole
        // amount grouped with the culture's dots, like "1.000".
        string imStr = ImporteTotal.Replace(',', '.');
        // The amount must end up strictly positive, so the default text that parses as 0 is
        // rejected, whichever of the two parses produced it.
        if (EsEnteroAgrupadoConPunto(ImporteTotal) || !decimal.TryParse(imStr, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal importe) || importe <= 0)
        {
            if (!decimal.TryParse(ImporteTotal, NumberStyles.Number, CultureInfo.CurrentCulture, out importe) || importe <= 0)
            {
                MensajeError = IdiomaHelper.T("Deu_ErrorImporte");
                return;
            }
        }

        // The rate has no current-culture fallback; a failed parse leaves it at 0, and for rates
        // under 1000 the N2 text has no grouping, so "3,50" becomes 3.50.
        decimal.TryParse(TipoInteres.Replace(',', '.'), NumberStyles.Number,
            CultureInfo.InvariantCulture, out decimal interes);
        // An empty or unparseable instalment ends as 0, which is saved as null below.
        if (EsEnteroAgrupadoConPunto(ImporteCuota) || !decimal.TryParse(ImporteCuota.Replace(',', '.'), NumberStyles.Number,
            CultureInfo.InvariantCulture, out decimal cuota))
            decimal.TryParse(ImporteCuota, NumberStyles.Number,
                CultureInfo.CurrentCulture, out cuota);
        // Failed or non-positive counts and days become 0 and are saved as null; the day is not
        // range-checked here.
        int.TryParse(NumeroCuotas, out int numCuotas);
        int.TryParse(DiaPago, out int diaPago);

        Guardando = true;
        try
        {
            if (_original is null)
            {
                // Tipo and Direccion default to id 1 when nothing is selected; Usuario is
                // dereferenced with !, so a signed-in user is assumed.
                var nueva = new Deuda
                {
                    IdTenant    = _main.Usuario!.IdTenant,
                    IdAmbito    = _main.Ambito.IdAmbito,
                    IdUsuario   = _main.Usuario!.IdUsuario,
                    Nombre      = Nombre.Trim(),
                    Descripcion = string.IsNullOrWhiteSpace(Descripcion) ? null : Descripcion.Trim(),
                    Tipo        = TipoSeleccionado?.Id ?? 1,
                    Direccion   = DireccionSeleccionada?.Id ?? 1,
                    ImporteTotal = importe,
                    TipoInteres  = interes,
                    ImporteCuota = cuota > 0 ? cuota : null,
                    NumeroCuotas = numCuotas > 0 ? numCuotas : null,
                    DiaPago      = diaPago > 0 ? diaPago : null,
                    Acreedor     = string.IsNullOrWhiteSpace(Acreedor) ? null : Acreedor.Trim(),
                    FechaInicio      = FechaInicio ?? DateTime.Today,
                    FechaVencimiento = FechaVencimiento,
                    FechaLiquidacion = FechaLiquidacion,
                    Estado       = 1,
                    Activo       = true,
                    FechaCreacion = DateTime.Now
                };
                // The service call runs on a worker thread; its result object carries Exitoso and
                // Mensaje.
                var resCrear = await Task.Run(() => DeudaService.Crear(nueva));
                if (resCrear.Exitoso)
                {
                    // Keeps the created debt, amount and direction for the wizard steps, which
                    // cannot read them back from the form safely once the user edits it.
                    _deudaGuardada    = nueva;
                    _importeGuardado  = importe;
                    _direccionGuardada = nueva.Direccion;
                    // Notifica para que el título/descripción del wizard
                    // se actualicen con la dirección real del registro
                    OnPropertyChanged(nameof(TituloWizardInicial));
                    OnPropertyChanged(nameof(DescripcionWizardInicial));
                    OnPropertyChanged(nameof(TituloWizardPeriodico));
                    // Lists are loaded before WizardPaso changes, so step 1 appears with its
                    // choices already filled; optional values are passed as null when not
                    // positive.
                    await CargarDatosWizard(importe, cuota > 0 ? cuota : null, interes,
                        numCuotas > 0 ? numCuotas : null, diaPago > 0 ? diaPago : null);
                    WizardPaso = 1;
                    // Returns without closing, leaving the view open on the wizard.
                    return;
                }
                // On failure the form stays visible with the service message.
                MensajeError = resCrear.Mensaje;
            }
            else
            {
                // The original object is changed before the service call, so it holds the new
                // values even if Editar reports failure.
                _original.Nombre      = Nombre.Trim();
                _original.Descripcion = string.IsNullOrWhiteSpace(Descripcion) ? null : Descripcion.Trim();
                _original.Tipo        = TipoSeleccionado?.Id ?? 1;
                _original.Direccion   = DireccionSeleccionada?.Id ?? 1;
                _original.ImporteTotal = importe;
                _original.TipoInteres  = interes;
                _original.ImporteCuota = cuota > 0 ? cuota : null;
                _original.NumeroCuotas = numCuotas > 0 ? numCuotas : null;
                _original.DiaPago      = diaPago > 0 ? diaPago : null;
                _original.Acreedor     = string.IsNullOrWhiteSpace(Acreedor) ? null : Acreedor.Trim();
                _original.FechaInicio      = FechaInicio ?? DateTime.Today;
                _original.FechaVencimiento = FechaVencimiento;
                _original.FechaLiquidacion = FechaLiquidacion;

                var resEditar = await Task.Run(() => DeudaService.Editar(_original));
                // Editing closes at once; the wizard runs only for new debts.
                if (resEditar.Exitoso) { _onCerrado(); }
                else { MensajeError = resEditar.Mensaje; }
            }
        }
        finally
        {
            Guardando = false;
        }
    }

    // ── Carga datos para el wizard post-guardado ──────────────────────────────
    private async Task CargarDatosWizard(decimal principal, decimal? cuota, decimal tinAnual,
        int? meses, int? dia)
    {
        // Without a scope the lists stay as they were and the defaults below are not set.
        if (_main.Ambito is null) return;
        int idAmbito = _main.Ambito.IdAmbito;

        // Tipo de categoría para cada paso
        int tipoCatInit = _direccionGuardada == 2 ? 1 : 2;
        int tipoCatPer  = _direccionGuardada == 2 ? 2 : 1;

        // Both queries run off the calling thread; each list starts with an id 0 placeholder that
        // the confirm commands read as no selection.
        var (cuentas, catsInit, catsPer) = await Task.Run(() =>
        {
            var cs = new List<FiltroItem> { new(0, "— Sin cuenta —") };
            try
            {
                foreach (var c in CuentaService.ObtenerTodas(idAmbito)
                    .OrderBy(x => x.Nombre))
                    cs.Add(new FiltroItem(c.IdCuenta, c.NombreCorto));
            }
            catch { }

            var ciInit = new List<FiltroItem> { new(0, "— Sin categoría —") };
            var ciPer  = new List<FiltroItem> { new(0, "— Sin categoría —") };
            try
            {
                // Sorted once, then filtered twice; categories of type 3 appear in both lists.
                var cats = CategoriaService.ObtenerTodas(idAmbito).OrderBy(c => c.Nombre).ToList();
                foreach (var c in cats.Where(c =>
                    c.Tipo == tipoCatInit || c.Tipo == 3))
                    ciInit.Add(new FiltroItem(c.IdCategoria, c.Nombre));
                foreach (var c in cats.Where(c =>
                    c.Tipo == tipoCatPer || c.Tipo == 3))
                    ciPer.Add(new FiltroItem(c.IdCategoria, c.Nombre));
            }
            catch { }

            return (cs, ciInit, ciPer);
        });

        // The bound collections are filled after the awaited work, outside Task.Run.
        WizardCuentas.Clear();
        foreach (var c in cuentas) WizardCuentas.Add(c);

        WizardCategorias.Clear();
        foreach (var c in catsInit) WizardCategorias.Add(c);

        // Valores iniciales del paso 1
        WizardInitCuentaSeleccionada  = WizardCuentas.FirstOrDefault();
        WizardInitCategoriaSeleccionada = WizardCategorias.FirstOrDefault();
        WizardInitImporte             = principal.ToString("N2", CultureInfo.CurrentCulture);

        // Guardar categorías del paso 2 para el cambio posterior
        _categoriasPerItems = catsPer;

        // Valores del paso 2
        decimal cuotaFinal = cuota ?? CalcularCuotaDesdeTin(principal, tinAnual, meses ?? 12);
        WizardPerImporte = cuotaFinal.ToString("N2", CultureInfo.CurrentCulture);
        WizardPerTin     = tinAnual.ToString("N2", CultureInfo.CurrentCulture);
        WizardPerMeses   = (meses ?? 12).ToString();
        WizardPerDia     = (dia ?? 1).ToString();
        WizardPerCuentaSeleccionada = WizardCuentas.FirstOrDefault();
    }

    // Cambia la lista de categorías al pasar de pago inicial a periódico
    private void CargarCategoriasWizardPeriodico()
    {
        // The selection is reset to the placeholder after the swap.
        WizardCategorias.Clear();
        foreach (var c in _categoriasPerItems)
            WizardCategorias.Add(c);
        WizardPerCategoriaSeleccionada = WizardCategorias.FirstOrDefault();
    }

    [RelayCommand]
    private void Cancelar() => _onCerrado();

    [RelayCommand]
    private async Task ConfirmarMovimientoInicial()
    {
        // If no debt was saved or the session data is missing, step 1 is passed over instead of
        // failing.
        if (_deudaGuardada is null || _main.Ambito is null || _main.Usuario is null)
        { AvanzarAPeriodico(); return; }

        int idCuenta    = WizardInitCuentaSeleccionada?.Id    ?? 0;
        int idCategoria = WizardInitCategoriaSeleccionada?.Id ?? 0;

        // Both an account and a category other than the placeholder are required to create the
        // movement.
        if (idCuenta > 0 && idCategoria > 0)
        {
            string imStr = WizardInitImporte.Replace(',', '.');
            // Same two-stage parse as in Guardar: invariant with comma swapped, then current
            // culture.
            if (EsEnteroAgrupadoConPunto(WizardInitImporte) || !decimal.TryParse(imStr, NumberStyles.Number,
                    CultureInfo.InvariantCulture, out decimal importe) || importe <= 0)
                decimal.TryParse(WizardInitImporte, NumberStyles.Number,
                    CultureInfo.CurrentCulture, out importe);
            // Direction 2 gives movement type 1, otherwise 2, matching the category type loaded
            // for step 1.
            int tipoMov = _direccionGuardada == 2 ? 1 : 2;

            var mov = new Movimiento
            {
                IdTenant      = _main.Usuario!.IdTenant,
                IdAmbito      = _main.Ambito.IdAmbito,
                IdUsuario     = _main.Usuario!.IdUsuario,
                Descripcion   = _deudaGuardada.Nombre,
                Tipo          = tipoMov,
                Importe       = importe,
                FechaPrevista = FechaInicio ?? DateTime.Today,
                IdCuenta      = idCuenta,
                IdCategoria   = idCategoria,
                Estado        = 1,
                FechaCreacion = DateTime.Now
            };
            // Errors are swallowed so the wizard always advances to step 2.
            try { await Task.Run(() => MovimientoService.Crear(mov)); }
            catch { }
        }

        AvanzarAPeriodico();
    }

    [RelayCommand]
    private void OmitirMovimientoInicial() => AvanzarAPeriodico();

    private void AvanzarAPeriodico()
    {
        // Categories are swapped and the old calculation text cleared before the step change shows
        // the panel.
        CargarCategoriasWizardPeriodico();
        WizardCalcResultado = string.Empty;
        WizardPaso = 2;
    }

    [RelayCommand]
    private void CalcularCuota()
    {
        // Uses the amount saved with the debt, not the step-1 amount; e.g. 10000 at 6 over 12
        // months gives 860.66 and total interest 327.92.
        if (!decimal.TryParse(WizardPerTin.Replace(',', '.'), NumberStyles.Number,
            CultureInfo.InvariantCulture, out decimal tin)) return;
        if (!int.TryParse(WizardPerMeses, out int meses) || meses <= 0) return;

        decimal cuota = CalcularCuotaDesdeTin(_importeGuardado, tin, meses);
        WizardPerImporte    = cuota.ToString("N2", CultureInfo.CurrentCulture);
        WizardCalcResultado = $"Cuota calculada: {cuota:N2} €  (Total intereses: {cuota * meses - _importeGuardado:N2} €)";
    }

    [RelayCommand]
    private void CalcularTin()
    {
        // The instalment must be positive after either parse, otherwise the command does nothing.
        string imStr = WizardPerImporte.Replace(',', '.');
        if (EsEnteroAgrupadoConPunto(WizardPerImporte) || !decimal.TryParse(imStr, NumberStyles.Number,
            CultureInfo.InvariantCulture, out decimal cuota) || cuota <= 0)
        {
            if (!decimal.TryParse(WizardPerImporte, NumberStyles.Number,
                CultureInfo.CurrentCulture, out cuota) || cuota <= 0) return;
        }
        if (!int.TryParse(WizardPerMeses, out int meses) || meses <= 0) return;

        // Returns null for a non-positive saved amount, which is reported through the else branch.
        var tin = CalcularTinDesdeCuota(_importeGuardado, cuota, meses);
        if (tin.HasValue)
        {
            // Four decimals are kept so the rate round-trips closely through CalcularCuota.
            WizardPerTin        = tin.Value.ToString("N4", CultureInfo.CurrentCulture);
            WizardCalcResultado = $"TIN anual calculado: {tin.Value:N4} %";
        }
        else
        {
            WizardCalcResultado = "No se pudo calcular el TIN con los datos introducidos.";
        }
    }

    [RelayCommand]
    private async Task ConfirmarMovimientoPeriodico()
    {
        // Without a saved debt or session data, the wizard just closes.
        if (_deudaGuardada is null || _main.Ambito is null || _main.Usuario is null)
        { _onCerrado(); return; }

        int idCuenta    = WizardPerCuentaSeleccionada?.Id    ?? 0;
        int idCategoria = WizardPerCategoriaSeleccionada?.Id ?? 0;

        if (idCuenta > 0 && idCategoria > 0)
        {
            string imStr = WizardPerImporte.Replace(',', '.');
            if (EsEnteroAgrupadoConPunto(WizardPerImporte) || !decimal.TryParse(imStr, NumberStyles.Number,
                CultureInfo.InvariantCulture, out decimal importe) || importe <= 0)
                decimal.TryParse(WizardPerImporte, NumberStyles.Number,
                    CultureInfo.CurrentCulture, out importe);
            // Any day outside 1 to 31 or unparseable becomes 1.
            if (!int.TryParse(WizardPerDia, out int diaMes) || diaMes < 1 || diaMes > 31) diaMes = 1;

            // Cobro directa=2 (deuda cobrando) / Pago directa=1 (deuda pagando)
            int tipoMov = _direccionGuardada == 2 ? 2 : 1;

            // The end date is start plus the month count, e.g. 15 January plus 12 gives 15 January
            // next year; the due date is used only when the month text is not a positive number.
            DateTime? fin = null;
            if (int.TryParse(WizardPerMeses, out int mesesPer) && mesesPer > 0)
                fin = (FechaInicio ?? DateTime.Today).AddMonths(mesesPer);
            else if (FechaVencimiento.HasValue)
                fin = FechaVencimiento;

            var periodico = new MovimientoPeriodico
            {
                IdTenant            = _main.Usuario!.IdTenant,
                IdAmbito            = _main.Ambito.IdAmbito,
                IdUsuario           = _main.Usuario!.IdUsuario,
                Nombre              = (_direccionGuardada == 2 ? "Cobro" : "Pago") + ": " + _deudaGuardada.Nombre,
                IdCategoria         = idCategoria,
                IdCuenta            = idCuenta,
                TipoMovimiento      = tipoMov,
                ImporteBase         = importe,
                TipoPeriodicidad    = 1, // Mensual
                DiaDelMes           = diaMes,
                FechaInicio         = FechaInicio ?? DateTime.Today,
                FechaFin            = fin,
                DiasAntelacionAviso = 7,
                IdDeuda             = _deudaGuardada.IdDeuda
            };
            // Errors are swallowed and the view closes regardless.
            try { await Task.Run(() => PeriodicoService.Crear(periodico)); }
            catch { }
        }

        _onCerrado();
    }

    [RelayCommand]
    private void OmitirMovimientoPeriodico() => _onCerrado();

    // ── Cálculos financieros ──────────────────────────────────────────────────
    private static decimal CalcularCuotaDesdeTin(decimal principal, decimal tinAnual, int meses)
    {
        // With no months the whole principal is returned as a single payment.
        if (meses <= 0) return principal;
        // A zero or negative rate means an even split, e.g. 1000 over 3 gives 333.33.
        if (tinAnual <= 0) return Math.Round(principal / meses, 2);

        // Annual percent to monthly fraction; the annuity formula is evaluated in double because
        // decimal has no Pow.
        double r = (double)tinAnual / 12.0 / 100.0;
        double P = (double)principal;
        double n = meses;
        return Math.Round((decimal)(P * r / (1.0 - Math.Pow(1.0 + r, -n))), 2);
    }

    private static decimal? CalcularTinDesdeCuota(decimal principal, decimal cuota, int meses)
    {
        // Returns null for any non-positive input, which CalcularTin reports as a failed
        // calculation.
        if (meses <= 0 || cuota <= 0 || principal <= 0) return null;
        // Instalments that do not exceed the principal imply no interest, so 0 is returned.
        if (cuota * meses <= principal) return 0; // sin intereses

        // Bisección: buscar r mensual tal que cuota = P*r/(1-(1+r)^-n)
        double P = (double)principal;
        double C = (double)cuota;
        double n = meses;
        // The payment grows with r, so bisection over a monthly rate from 0 to 1 converges; a rate
        // above 100% a month would converge to the upper bound, about 1200% annual.
        double lo = 0.0, hi = 1.0;
        // 100 halvings shrink the interval below double precision.
        for (int i = 0; i < 100; i++)
        {
            double mid  = (lo + hi) / 2.0;
            double calc = P * mid / (1.0 - Math.Pow(1.0 + mid, -n));
            if (calc < C) lo = mid; else hi = mid;
        }
        // Monthly fraction back to annual percent, e.g. 10000 repaid at 860.66 over 12 months
        // gives about 6.0000.
        double tin = ((lo + hi) / 2.0) * 12.0 * 100.0;
        // NaN or infinity is turned into null instead of failing the decimal conversion.
        return double.IsNaN(tin) || double.IsInfinity(tin) ? null : Math.Round((decimal)tin, 4);
    }
}
