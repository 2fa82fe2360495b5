/*
 * Drives a dialog that creates or edits a credit-card instalment plan. The constructor loads
 * accounts and categories for the current ambit, then fills the fields in one of three ways: from
 * an existing plan, from a fixed purchase movement, or by listing candidate movements for the
 * chosen account. Change handlers keep ImporteCuota and TasaInteresAnual in step through two
 * recalculation methods that share the _calculando flag, and in new mode they rebuild
 * PreviewCuotas. Guardar validates the fields, then edits or creates the plan through
 * FraccionamientoService on background tasks, adjusts instalment amounts to match the preview, and
 * finally calls _onCerrado.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Models;
using HomeManager.Services;
using Serilog;

namespace HomeManager.Avalonia.ViewModels;

public partial class EditarFraccionamientoViewModel : ViewModelBase
{
    private readonly MainWindowViewModel         _main;
    private readonly FraccionamientoCredito?     _original;       // existente si se edita
    private readonly Movimiento?                 _movimientoOrigenFijo; // prerellenado si se abre desde el calendario
    private readonly Action                      _onCerrado;
    /// <summary>
    /// Set while a recalculation writes ImporteCuota or TasaInteresAnual, so the change handlers
    /// fired by those writes return at once instead of recomputing the other value back in a loop.
    /// </summary>
    private bool _calculando = false; // guard anti-bucle entre cálculos
    /// <summary>
    /// Fixed at construction; it selects the edit branch in Guardar and stops RecalcularPreview
    /// from replacing the instalments loaded from the service.
    /// </summary>
    private readonly bool _esEdicion;

    public string Titulo => _original != null ? "Editar fraccionamiento" : "Nuevo fraccionamiento";

    // ── Cuenta (tarjeta de crédito) ───────────────────────────────────────────

    public ObservableCollection<Cuenta> CuentasCredito { get; } = [];

    /// <summary>
    /// Changing the account refreshes DisponibleFraccionamiento and, through
    /// OnCuentaSeleccionadaChanged, reloads the candidate movements.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisponibleFraccionamiento))]
    private Cuenta? _cuentaSeleccionada;


    // ── Movimiento de compra (modo nuevo sin mov origen) ──────────────────────

    /// <summary>Solo se muestra en modo nuevo cuando no viene forzado desde el calendario.</summary>
    public bool MostrarSelectorMovimiento => _movimientoOrigenFijo == null && _original == null;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ResumenIntereses))]
    private decimal _importeTotal;

    /// <summary>
    /// In Guardar the first selected item becomes IdMovimientoOrigen and the rest are marked with
    /// MarcarOrigenPublico.
    /// </summary>
    public ObservableCollection<MovimientoOrigenItem> MovimientosDisponibles { get; } = [];

    [ObservableProperty]
    private string _descripcion = string.Empty;

    // ── Configuración ─────────────────────────────────────────────────────────

    public ObservableCollection<FiltroItem> Categorias { get; } = [];
    /// <summary>
    /// The Id of the chosen item is saved as ModoCuota; Guardar falls back to 1 when nothing is
    /// selected, and RellenarDesdeOriginal falls back to the first item for an unknown id.
    /// </summary>
    public ObservableCollection<FiltroItem> ModosCuota { get; } =
    [
        new(1, "Cargo en tarjeta (normal)"),
        new(2, "Cargo agrupado mensual"),
        new(3, "Cargo independiente")
    ];

    /// <summary>
    /// Kept as decimal for the input control, but cast to int (truncating) when building the
    /// preview and when saving; Guardar requires at least 2.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ResumenIntereses))]
    private decimal _numCuotas = 3;

    /// <summary>
    /// Annual percentage: 10 means 10 % simple interest per year over the plan's months.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ResumenIntereses))]
    private decimal _tasaInteresAnual;

    /// <summary>
    /// Computed from the rate, or typed by hand, in which case the rate is derived from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ResumenIntereses))]
    private decimal _importeCuota;

    [ObservableProperty]
    private DateTimeOffset? _fechaPrimeraCuota = new DateTimeOffset(DateTime.Today.AddMonths(1));

    [ObservableProperty]
    private FiltroItem? _modoCuotaSeleccionado;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostrarFechaFinPromocion))]
    private bool _esPromocion;

    [ObservableProperty]
    private DateTimeOffset? _fechaFinPromocion;

    [ObservableProperty]
    private FiltroItem? _categoriaSeleccionada;

    /// <summary>Preview de cuotas calculadas (en modo nuevo) o existentes (en modo edición).</summary>
    public ObservableCollection<CuotaPreviewItem> PreviewCuotas { get; } = [];

    [ObservableProperty]
    private string _notas = string.Empty;

    public bool MostrarFechaFinPromocion => EsPromocion;

    /// <summary>Total de intereses que se pagarán (informativo).</summary>
    public string ResumenIntereses
    {
        get
        {
            // Stays empty until the total, the count and the instalment are all positive. Example:
            // 1200 € in 12 instalments of 110 € gives a total of 1320 € and 120 € of interest.
            if (ImporteTotal <= 0 || NumCuotas <= 0 || ImporteCuota <= 0) return string.Empty;
            var totalPagar   = ImporteCuota * NumCuotas;
            var totalIntereses = totalPagar - ImporteTotal;
            // Differences up to 0.005 count as no interest, so rounding such as 3 × 333.33 against
            // 1000 reads "Sin interés".
            var txt = totalIntereses > 0.005m
                ? $" · {totalIntereses:N2} € de interés"
                : " · Sin interés";
            return $"Total a pagar: {totalPagar:N2} €{txt}";
        }
    }

    // ── Límite del fraccionamiento ─────────────────────────────────────────────

    public string DisponibleFraccionamiento
    {
        get
        {
            if (CuentaSeleccionada == null) return string.Empty;
            var disponible = FraccionamientoService.DisponibleFraccionamiento(CuentaSeleccionada.IdCuenta);
            // The text is shown only for a selected account that has a fractioning limit.
            if (!CuentaSeleccionada.LimiteFraccionamiento.HasValue) return string.Empty;
            return $"Disponible: {disponible:N2} € de {CuentaSeleccionada.LimiteFraccionamiento:N2} €";
        }
    }

    [ObservableProperty]
    private string _mensajeError = string.Empty;

    [ObservableProperty]
    private bool _guardando;

    // ── Constructor ────────────────────────────────────────────────────────────

    public EditarFraccionamientoViewModel(
        MainWindowViewModel main,
        FraccionamientoCredito? original,
        Movimiento? movimientoOrigen,
        Action onCerrado)
    {
        // The dependencies are stored before CargarListas runs, because MostrarSelectorMovimiento
        // reads _movimientoOrigenFijo and _original inside the account-change handler.
        _main                 = main;
        _original             = original;
        _movimientoOrigenFijo = movimientoOrigen;
        _onCerrado            = onCerrado;
        _esEdicion = original != null;

        // Valores por defecto para nuevo fraccionamiento
        ModoCuotaSeleccionado = ModosCuota[0];   // Cargo normal en tarjeta por defecto
        // The lists must be loaded first so the lookups in RellenarDesdeOriginal and
        // PrerellenarDesdeMov can find the account and category. In the last branch, the call
        // reloads (clearing first) the candidates for the account picked in CargarListas.
        CargarListas();
        if (original != null)
            RellenarDesdeOriginal(original);
        else if (movimientoOrigen != null)
            PrerellenarDesdeMov(movimientoOrigen);
        else
            CargarMovimientosDisponibles(CuentaSeleccionada?.IdCuenta);
    }

    private void CargarListas()
    {
        // With no ambit, both selections stay null and Guardar rejects the form.
        if (_main.Ambito == null) return;
        foreach (var c in CuentaService.ObtenerTodas(_main.Ambito.IdAmbito, 4))
            CuentasCredito.Add(c);
        if (CuentasCredito.Count > 0) CuentaSeleccionada = CuentasCredito[0];

        foreach (var f in CategoriaService.ObtenerTodas(_main.Ambito.IdAmbito))
            Categorias.Add(new FiltroItem(f.IdCategoria, f.Nombre));
        if (Categorias.Count > 0) CategoriaSeleccionada = Categorias[0];
    }

    private void RellenarDesdeOriginal(FraccionamientoCredito f)
    {
        // Becomes null if the plan's account is not among the loaded ones.
        CuentaSeleccionada      = CuentasCredito.FirstOrDefault(c => c.IdCuenta == f.IdCuenta);
        Descripcion             = f.Descripcion;
        Notas                   = f.Notas ?? string.Empty;
        // Each of these assignments fires a change handler that recomputes the instalment from the
        // rate. RecalcularPreview returns early in edit mode, so the loaded preview is not
        // touched.
        ImporteTotal            = f.ImporteTotal;
        NumCuotas               = f.NumCuotas;
        TasaInteresAnual        = f.TasaInteresAnual;
        // Assigned after the rate. If it differs from the value just computed,
        // OnImporteCuotaChanged re-derives TasaInteresAnual from it, rounded to 4 decimals, so the
        // stored instalment wins.
        ImporteCuota            = f.ImporteCuota;
        FechaPrimeraCuota       = new DateTimeOffset(f.FechaPrimeraCuota);
        EsPromocion             = f.EsPromocion;
        FechaFinPromocion       = f.FechaFinPromocion.HasValue
                                    ? new DateTimeOffset(f.FechaFinPromocion.Value)
                                    : null;
        ModoCuotaSeleccionado   = ModosCuota.FirstOrDefault(m => m.Id == f.ModoCuota) ?? ModosCuota[0];
        CategoriaSeleccionada   = Categorias.FirstOrDefault(c => c.Id == f.IdCategoria)
                                  ?? (Categorias.Count > 0 ? Categorias[0] : null);

        // Cargar preview de cuotas existentes
        PreviewCuotas.Clear();
        // Existing instalments replace the preview. Numero is the card instalment number when it
        // is positive, otherwise the 1-based position; items with Estado 3 are flagged EsPagada
        // and skipped on save.
        var cuotas = FraccionamientoService.ObtenerCuotas(f.IdFraccionamiento);
        var idx = 0;
        foreach (var m in cuotas)
        {
            idx++;
            PreviewCuotas.Add(new CuotaPreviewItem { IdMovimiento = m.IdMovimiento, Numero = m.NumeroCuotaTarjeta > 0 ? m.NumeroCuotaTarjeta.Value : idx, FechaPrevista = m.FechaPrevista, Importe = m.Importe,
                EsPagada = m.Estado == 3 });
        }
    }

    private void PrerellenarDesdeMov(Movimiento mov)
    {
        // Falls back to the first account when the movement's account is not listed.
        CuentaSeleccionada = CuentasCredito.FirstOrDefault(c => c.IdCuenta == mov.IdCuenta)
                             ?? (CuentasCredito.Count > 0 ? CuentasCredito[0] : null);
        Descripcion  = mov.Descripcion;
        ImporteTotal = mov.Importe;
        // Makes sure the instalment and preview are computed even when assigning ImporteTotal
        // raised no change because the value was the same.
        RecalcularCuotaDesdeTasa();
    }

    private void CargarMovimientosDisponibles(int? idCuenta)
    {
        // Cleared first so that switching accounts replaces the list; a null account leaves it
        // empty.
        MovimientosDisponibles.Clear();
        if (!idCuenta.HasValue) return;
        var movs = FraccionamientoService.ObtenerMovimientosParaFraccionar(idCuenta.Value);
        foreach (var m in movs)
        {
            var texto = $"{m.Descripcion}  ({m.Importe:N2} €)  {m.FechaPrevista:dd/MM/yyyy}";
            MovimientosDisponibles.Add(new MovimientoOrigenItem { Id = m.IdMovimiento, Texto = texto });
        }
    }

    /// <summary>
    /// Simple interest: interest = total × rate/100 × months/12, spread evenly. Example: 1200 €, 12
    /// instalments at 10 % gives 120 € of interest and an instalment of 1320/12 = 110.00.
    /// </summary>
    private void RecalcularCuotaDesdeTasa()
    {
        // On reentry or non-positive inputs it returns without changes, so the previous instalment
        // and preview remain.
        if (_calculando || ImporteTotal <= 0 || NumCuotas <= 0) return;
        _calculando = true;
        try
        {
            if (TasaInteresAnual <= 0m)
            {
                // At zero rate, 1000 € over 3 gives 333.33; the lost cent shows up in
                // ResumenIntereses as no interest.
                ImporteCuota = Math.Round(ImporteTotal / NumCuotas, 2);
            }
            else
            {
                var n = NumCuotas;
                var intereses = ImporteTotal * (TasaInteresAnual / 100m) * (n / 12m);
                ImporteCuota = Math.Round((ImporteTotal + intereses) / NumCuotas, 2);
            }
            RecalcularPreview();
        }
        finally { _calculando = false; }
    }

    /// <summary>
    /// Inverse of RecalcularCuotaDesdeTasa: rate = (instalment × n − total) / total / (n/12) × 100.
    /// Example: 110 × 12 − 1200 = 120, and 120/1200/1 × 100 = 10.0000.
    /// </summary>
    private void RecalcularTasaDesdeCuota()
    {
        if (_calculando || ImporteTotal <= 0 || NumCuotas <= 0 || ImporteCuota <= 0) return;
        _calculando = true;
        try
        {
            var totalPagar = ImporteCuota * NumCuotas;
            var intereses  = totalPagar - ImporteTotal;
            if (intereses <= 0.005m)
            {
                // Interest within 0.005 is treated as rounding noise, not as a small positive
                // rate.
                TasaInteresAnual = 0m;
            }
            else
            {
                var n = NumCuotas;
                // This write fires OnTasaInteresAnualChanged, which exits because _calculando is
                // set, so the typed instalment is kept.
                TasaInteresAnual = Math.Round(intereses / ImporteTotal / (n / 12m) * 100m, 4);
            }
            RecalcularPreview();
        }
        finally { _calculando = false; }
    }

    private void RecalcularPreview()
    {
        // Returns before Clear, so in edit mode the instalments loaded in RellenarDesdeOriginal
        // remain.
        if (_esEdicion) return; // preview editable se gestiona aparte
        PreviewCuotas.Clear();
        if (NumCuotas <= 0 || ImporteCuota <= 0 || !FechaPrimeraCuota.HasValue) return;

        // Instalment i falls i−1 months after the first date; for example 31 Jan gives 31 Jan,
        // then the last day of Feb, then 31 Mar, because AddMonths clamps to the month's length.
        var fechaBase = FechaPrimeraCuota.Value.DateTime;
        for (var i = 1; i <= (int)NumCuotas; i++)
        {
            PreviewCuotas.Add(new CuotaPreviewItem
            {
                Numero        = i,
                FechaPrevista = fechaBase.AddMonths(i - 1),
                Importe       = ImporteCuota
            });
        }
    }

    // ── Reacciones a cambios de propiedades ───────────────────────────────────

    partial void OnCuentaSeleccionadaChanged(Cuenta? value)
    {
        // Candidates are only listed in new mode without a fixed movement; otherwise the list
        // stays empty.
        if (!MostrarSelectorMovimiento) return;
        CargarMovimientosDisponibles(value?.IdCuenta);
    }

    partial void OnImporteTotalChanged(decimal value) => RecalcularCuotaDesdeTasa();

    partial void OnNumCuotasChanged(decimal value) => RecalcularCuotaDesdeTasa();

    partial void OnTasaInteresAnualChanged(decimal value) => RecalcularCuotaDesdeTasa();

    partial void OnImporteCuotaChanged(decimal value)
    {
        // Skips changes made by RecalcularCuotaDesdeTasa itself; only user edits derive a new
        // rate.
        if (_calculando) return;
        RecalcularTasaDesdeCuota();
    }

    /// <summary>
    /// Ignored in edit mode by RecalcularPreview's own check.
    /// </summary>
    partial void OnFechaPrimeraCuotaChanged(DateTimeOffset? value) => RecalcularPreview();

    // ── Comandos ──────────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task Guardar()
    {
        // The checks run in order and only the first failure is shown; they return before
        // Guardando is set.
        MensajeError = string.Empty;
        if (string.IsNullOrWhiteSpace(Descripcion))                    { MensajeError = "La descripción es obligatoria."; return; }
        if (CuentaSeleccionada == null)                                { MensajeError = "Selecciona una tarjeta de crédito."; return; }
        if (CategoriaSeleccionada == null)                             { MensajeError = "Selecciona una categoría."; return; }
        if (ImporteTotal <= 0)                                         { MensajeError = "El importe total debe ser mayor que cero."; return; }
        if (NumCuotas < 2)                                             { MensajeError = "El mínimo son 2 cuotas."; return; }
        if (ImporteCuota <= 0)                                         { MensajeError = "El importe de cuota debe ser mayor que cero."; return; }

        // Guardando stays true across all the awaited service calls below; each call runs on the
        // thread pool and resumes here afterwards.
        Guardando = true;
        try
        {
            if (_esEdicion)
            {
                // Only category, description, notes, rate, instalment and promotion fields are
                // written back; account, total, count, first date and mode are shown but left as
                // loaded.
                _original!.IdCategoria      = CategoriaSeleccionada.Id;
                _original.Descripcion        = Descripcion.Trim();
                _original.Notas              = string.IsNullOrWhiteSpace(Notas) ? null : Notas.Trim();
                _original.TasaInteresAnual   = TasaInteresAnual;
                _original.ImporteCuota       = ImporteCuota;
                _original.EsPromocion        = EsPromocion;
                _original.FechaFinPromocion  = EsPromocion ? FechaFinPromocion?.DateTime : null;
                var res = await Task.Run(() => FraccionamientoService.Editar(_original, _main.Usuario.IdUsuario));
                // On failure the dialog stays open and no instalment is updated.
                if (!res.Exitoso) { MensajeError = res.Mensaje; return; }

                // Actualizar el importe de las cuotas pendientes
                foreach (var item in PreviewCuotas)
                {
                    // Sends the preview amount for each instalment that has a movement id and is
                    // not paid.
                    if (item.IdMovimiento <= 0 || item.EsPagada) continue;
                    await Task.Run(() => FraccionamientoService.ActualizarImporteCuota(item.IdMovimiento, item.Importe, _main.Usuario.IdUsuario));
                }
            }
            else
            {
                // When a fixed movement exists, the selector was never filled, so this list is
                // empty and the fixed movement is the origin.
                var idsSeleccionados = MovimientosDisponibles.Where(m => m.Seleccionado).Select(m => m.Id).ToList();
                var movOrigenId = _movimientoOrigenFijo?.IdMovimiento
                    ?? (idsSeleccionados.Count > 0 ? (int?)idsSeleccionados[0] : null);

                var nuevo = new FraccionamientoCredito
                {
                    IdTenant       = _main.Usuario.IdTenant,
                    IdAmbito       = _main.Ambito!.IdAmbito,
                    IdCuenta       = CuentaSeleccionada.IdCuenta,
                    IdCategoria    = CategoriaSeleccionada.Id,
                    Descripcion    = Descripcion.Trim(),
                    Notas          = string.IsNullOrWhiteSpace(Notas) ? null : Notas.Trim(),
                    ImporteTotal   = ImporteTotal,
                    NumCuotas      = (int)NumCuotas,
                    TasaInteresAnual = TasaInteresAnual,
                    ImporteCuota   = ImporteCuota,
                    FechaPrimeraCuota = FechaPrimeraCuota?.DateTime ?? DateTime.Today.AddMonths(1),
                    ModoCuota      = ModoCuotaSeleccionado?.Id ?? 1,
                    EsPromocion    = EsPromocion,
                    FechaFinPromocion = EsPromocion ? FechaFinPromocion?.DateTime : null,
                    IdMovimientoOrigen = movOrigenId
                };

                // IdGenerado from the result is the new plan's id, used by every step below.
                var resultado = await Task.Run(() => FraccionamientoService.Crear(nuevo, _main.Usuario.IdUsuario));
                if (!resultado.Exitoso) { MensajeError = resultado.Mensaje; return; }

                var idFrac = resultado.IdGenerado;

                // Marcar el resto de movimientos seleccionados como origen
                for (var i = 1; i < idsSeleccionados.Count; i++)
                {
                    // Starts at index 1 because the first selected id already went in as
                    // IdMovimientoOrigen.
                    var idMov = idsSeleccionados[i];
                    await Task.Run(() => FraccionamientoService.MarcarOrigenPublico(idMov, idFrac));
                }

                // Ajustar las cuotas generadas cuyo importe difiera del preview
                var cuotas = await Task.Run(() => FraccionamientoService.ObtenerCuotas(idFrac));
                // Pairs the generated instalments with the preview by position, up to the shorter
                // list, and rewrites only amounts differing by more than 0.001.
                for (var i = 0; i < PreviewCuotas.Count && i < cuotas.Count; i++)
                {
                    var preview = PreviewCuotas[i];
                    var mov     = cuotas[i];
                    if (Math.Abs(preview.Importe - mov.Importe) <= 0.001m) continue;
                    await Task.Run(() => FraccionamientoService.ActualizarImporteCuota(mov.IdMovimiento, preview.Importe, _main.Usuario.IdUsuario));
                }
            }

            // Reached only after every step succeeds; failures return early or land in the catch,
            // which logs and shows the message.
            _onCerrado();
        }
        catch (Exception ex) { Log.Error(ex, "[EditarFraccionamiento] Error en Guardar"); MensajeError = $"Error al guardar: {ex.Message}"; }
        finally { Guardando = false; }
    }

    /// <summary>
    /// Closes without saving anything.
    /// </summary>
    [RelayCommand]
    private void Cancelar() => _onCerrado();

    // ── Auxiliar LINQ sobre ObservableCollection ───────────────────────────────

    private T? FirstOrDefault<T>(ObservableCollection<T> col, Func<T, bool> pred)
    {
        // Linear scan that returns the first match, or default (null for reference types) when
        // nothing matches.
        foreach (var item in col)
            if (pred(item)) return item;
        return default;
    }
}
