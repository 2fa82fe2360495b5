using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels;

/// <summary>Diálogo modal de creación / edición de un periódico.</summary>
public partial class EditarPeriodicoViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;
    private readonly MovimientoPeriodico? _original;
    private readonly Action _onCerrado;

    /// <summary>Título dinámico del diálogo (Nuevo / Editar periódico).</summary>
    public string Titulo => _original is null
        ? IdiomaHelper.T("Per_NuevoTitulo")
        : IdiomaHelper.T("Per_EditarTitulo");

    // ── Campos editables ──────────────────────────────────────────────
    [ObservableProperty] private string _nombre = string.Empty;
    [ObservableProperty] private string _descripcion = string.Empty;
    [ObservableProperty] private string _importeBase = "0,00";
    [ObservableProperty] private int _diaDelMes = 1;
    [ObservableProperty] private DateTime? _fechaInicio = DateTime.Today;
    [ObservableProperty] private DateTime? _fechaFin;
    [ObservableProperty] private int _diasAntelacionAviso = 7;

    // ── Selectores (usan FiltroItem como elemento visual de ComboBox) ─
    /// <summary>Tipos de movimiento disponibles (Gasto / Ingreso).</summary>
    public ObservableCollection<FiltroItem> Tipos { get; } = new()
    {
        new FiltroItem(1, IdiomaHelper.T("Mov_TipoGasto")),
        new FiltroItem(2, IdiomaHelper.T("Mov_TipoIngreso"))
    };

    /// <summary>Periodicidades disponibles.</summary>
    public ObservableCollection<FiltroItem> Periodicidades { get; } = new()
    {
        new FiltroItem(1, IdiomaHelper.T("Per_TipoMensual")),
        new FiltroItem(2, IdiomaHelper.T("Per_TipoTrimestral")),
        new FiltroItem(3, IdiomaHelper.T("Per_TipoSemestral")),
        new FiltroItem(4, IdiomaHelper.T("Per_TipoAnual"))
    };

    /// <summary>Cuentas del ámbito activo.</summary>
    public ObservableCollection<FiltroItem> Cuentas { get; } = new();

    /// <summary>Categorías del ámbito activo.</summary>
    public ObservableCollection<FiltroItem> Categorias { get; } = new();

    /// <summary>Selección actual de tipo de movimiento.</summary>
    [ObservableProperty] private FiltroItem? _tipoSeleccionado;

    /// <summary>Selección actual de periodicidad.</summary>
    [ObservableProperty] private FiltroItem? _periodicidadSeleccionada;

    /// <summary>Selección actual de cuenta.</summary>
    [ObservableProperty] private FiltroItem? _cuentaSeleccionada;

    /// <summary>Selección actual de categoría.</summary>
    [ObservableProperty] private FiltroItem? _categoriaSeleccionada;

    // ── Estado de la vista ────────────────────────────────────────────
    [ObservableProperty] private string _mensajeError = string.Empty;
    [ObservableProperty] private bool _guardando;

    /// <summary>Diálogo inline activo (NuevaCuenta / NuevaCategoria). Null = sin diálogo.</summary>
    [ObservableProperty]
    private ViewModelBase? _inlineDialog;

    // ── Constructor ───────────────────────────────────────────────────
    public EditarPeriodicoViewModel(MainWindowViewModel main,
                                    MovimientoPeriodico? periodico,
                                    Action onCerrado)
    {
        _main = main;
        _original = periodico;
        _onCerrado = onCerrado;

        // Lists are loaded before filling the fields, because RellenarDesde and
        // InicializarDefectos pick the selected items from these collections.
        CargarCuentas();
        CargarCategorias();

        if (periodico is not null)
            RellenarDesde(periodico);
        else
            InicializarDefectos();

        // A new periodic item has no id yet, so documents are linked with id 0.
        Documentos = new DocumentosViewModel(TipoEntidadDocumento.Periodico,
                                             periodico?.IdPeriodico ?? 0);
    }
    /// <summary>Documentos vinculados al periódico (o entidad temporal si es nuevo).</summary>
    public DocumentosViewModel Documentos { get; }

    // ── Carga de listas ───────────────────────────────────────────────

    /// <summary>Recarga la lista de cuentas desde base de datos y actualiza el ComboBox.</summary>
    private void CargarCuentas()
    {
        // With no active scope the list is left untouched, not cleared.
        if (_main.Ambito is null) return;
        Cuentas.Clear();

        var lista = CuentaService.ObtenerTodas(_main.Ambito.IdAmbito);

        foreach (var c in lista)
            Cuentas.Add(new FiltroItem(c.IdCuenta, c.NombreCorto));
    }

    /// <summary>Recarga la lista de categorías desde base de datos y actualiza el ComboBox.</summary>
    private void CargarCategorias()
    {
        if (_main.Ambito is null) return;
        Categorias.Clear();

        var lista = CategoriaService.ObtenerTodas(_main.Ambito.IdAmbito);

        foreach (var c in lista)
            Categorias.Add(new FiltroItem(c.IdCategoria, c.Nombre));
    }

    /// <summary>Inicializa los selectores con los primeros valores disponibles.</summary>
    private void InicializarDefectos()
    {
        TipoSeleccionado = Tipos.First();
        PeriodicidadSeleccionada = Periodicidades.First();
        // With no accounts or categories the selector stays empty; Guardar then stores 0 as the
        // id.
        CuentaSeleccionada = Cuentas.Count > 0 ? Cuentas.First() : null;
        CategoriaSeleccionada = Categorias.Count > 0 ? Categorias.First() : null;
    }

    /// <summary>Rellena todos los campos del formulario a partir de un periódico existente.</summary>
    private void RellenarDesde(MovimientoPeriodico p)
    {
        Nombre = p.Nombre;
        Descripcion = p.Descripcion ?? string.Empty;
        // The amount is shown with the current culture's "N2" format, which Guardar can read back
        // through its second, culture-aware parse.
        ImporteBase = p.ImporteBase.ToString("N2", CultureInfo.CurrentCulture);
        DiaDelMes = p.DiaDelMes;
        FechaInicio = p.FechaInicio;
        FechaFin = p.FechaFin;
        DiasAntelacionAviso = p.DiasAntelacionAviso;

        // An unknown stored type or periodicity falls back to the first option (Gasto / Mensual).
        // Account and category have no fallback: a missing id leaves them null, which Guardar
        // saves as 0.
        TipoSeleccionado = Tipos.FirstOrDefault(t => t.Id == p.TipoMovimiento) ?? Tipos[0];
        PeriodicidadSeleccionada = Periodicidades.FirstOrDefault(x => x.Id == p.TipoPeriodicidad) ?? Periodicidades[0];
        CuentaSeleccionada = Cuentas.FirstOrDefault(c => c.Id == p.IdCuenta);
        CategoriaSeleccionada = Categorias.FirstOrDefault(c => c.Id == p.IdCategoria);
    }

    // ── Comandos ──────────────────────────────────────────────────────

    /// <summary>Guarda o actualiza el periódico.</summary>
    [RelayCommand]
    private async Task Guardar()
    {
        // Any previous error is cleared so that only the first failing check is shown.
        MensajeError = string.Empty;

        if (string.IsNullOrWhiteSpace(Nombre))
        {
            MensajeError = IdiomaHelper.T("Per_ErrorNombre");
            return;
        }

        // Two parses in order: comma is first turned into a dot and read as invariant, so "12,50"
        // gives 12.50; if that fails or gives zero or less, the raw text is read in the current
        // culture. Invariant with NumberStyles.Number accepts dots as thousands separators, so
        // "1.234,56" becomes "1.234.56" and fails the first pass, then succeeds in a culture where
        // "." groups thousands; a whole amount grouped that way, like "1.000", goes straight to
        // the current culture. Only an amount greater than zero passes.
        if (EsEnteroAgrupadoConPunto(ImporteBase) || !decimal.TryParse(ImporteBase.Replace(',', '.'),
               NumberStyles.Number, CultureInfo.InvariantCulture, out decimal importe) || importe <= 0)
            if (!decimal.TryParse(ImporteBase,
                   NumberStyles.Number, CultureInfo.CurrentCulture, out importe) || importe <= 0)
            {
                MensajeError = IdiomaHelper.T("Per_ErrorImporte");
                return;
            }

        if (!FechaInicio.HasValue)
        {
            MensajeError = IdiomaHelper.T("Per_ErrorFechaInicio");
            return;
        }

        // Guardando stays true for the whole save and is reset in finally, even if the service
        // throws.
        Guardando = true;
        try
        {
            ResultadoOperacion r;

            if (_original is null)
            {
                var nuevo = new MovimientoPeriodico
                {
                    IdTenant = _main.Usuario.IdTenant,
                    IdAmbito = _main.Ambito.IdAmbito,
                    IdUsuario = _main.Usuario.IdUsuario,
                    Nombre = Nombre.Trim(),
                    Descripcion = string.IsNullOrWhiteSpace(Descripcion) ? null : Descripcion.Trim(),
                    TipoMovimiento = TipoSeleccionado?.Id ?? 1,
                    IdCategoria = CategoriaSeleccionada?.Id ?? 0,
                    IdCuenta = CuentaSeleccionada?.Id ?? 0,
                    ImporteBase = importe,
                    TipoPeriodicidad = PeriodicidadSeleccionada?.Id ?? 1,
                    DiaDelMes = DiaDelMes,
                    FechaInicio = FechaInicio.Value,
                    FechaFin = FechaFin,
                    DiasAntelacionAviso = DiasAntelacionAviso,
                    FechaCreacion = DateTime.Now
                };
                // The service call runs off the UI thread; the await returns here before the
                // dialog is closed or the error is shown.
                r = await Task.Run(() => PeriodicoService.Crear(nuevo));
            }
            else
            {
                // In edit mode the fields are written onto the object that was passed in before
                // saving, so the caller's instance keeps these values even if Editar fails.
                _original.Nombre = Nombre.Trim();
                _original.Descripcion = string.IsNullOrWhiteSpace(Descripcion) ? null : Descripcion.Trim();
                _original.TipoMovimiento = TipoSeleccionado?.Id ?? 1;
                _original.IdCategoria = CategoriaSeleccionada?.Id ?? 0;
                _original.IdCuenta = CuentaSeleccionada?.Id ?? 0;
                _original.ImporteBase = importe;
                _original.TipoPeriodicidad = PeriodicidadSeleccionada?.Id ?? 1;
                _original.DiaDelMes = DiaDelMes;
                _original.FechaInicio = FechaInicio.Value;
                _original.FechaFin = FechaFin;
                _original.DiasAntelacionAviso = DiasAntelacionAviso;
                r = await Task.Run(() => PeriodicoService.Editar(_original));
            }

            // The dialog closes only on success; otherwise it stays open with the service message.
            if (r.Exitoso) { _onCerrado(); }
            else MensajeError = r.Mensaje;
        }
        finally { Guardando = false; }
    }

    /// <summary>Cancela y cierra sin guardar.</summary>
    [RelayCommand]
    private void Cancelar() => _onCerrado();

    /// <summary>Abre inline EditarCuenta para crear una cuenta sin salir del wizard.</summary>
    [RelayCommand]
    private void AbrirNuevaCuenta()
    {
        // The current ids are captured before opening the inline dialog so that, on close, the
        // first id not in this set is taken as the newly created account. If nothing was created
        // (cancelled), no id is new and the selection stays as it was.
        var idsAntes = Cuentas.Select(c => c.Id).ToHashSet();

        InlineDialog = new EditarCuentaViewModel(_main, null, () =>
        {
            // Reloading clears and refills Cuentas, so the previous selection object is no longer
            // in the list; a new selection is only made when a new account is found.
            CargarCuentas();
            var nueva = Cuentas.FirstOrDefault(c => !idsAntes.Contains(c.Id));
            if (nueva != null) CuentaSeleccionada = nueva;
            // Clearing InlineDialog closes the inline form and returns to this dialog.
            InlineDialog = null;
        });
    }

    /// <summary>Abre inline EditarCategoria para crear una categoría sin salir del wizard.</summary>
    [RelayCommand]
    private void AbrirNuevaCategoria()
    {
        // Same snapshot of ids as for accounts: the first category absent from this set after
        // reloading is selected; cancelling leaves the selection unchanged.
        var idsAntes = Categorias.Select(c => c.Id).ToHashSet();

        InlineDialog = new EditarCategoriaViewModel(_main, null, () =>
        {
            CargarCategorias();
            var nueva = Categorias.FirstOrDefault(c => !idsAntes.Contains(c.Id));
            if (nueva != null) CategoriaSeleccionada = nueva;
            InlineDialog = null;
        });
    }
}
