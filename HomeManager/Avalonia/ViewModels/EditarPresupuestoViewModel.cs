/*
 * Backs a dialog that creates or edits a budget amount for one category, period, month and year
 * within the main window's current scope. The constructor loads the categories of that scope. It
 * then either copies a passed budget into the fields or sets defaults from the year and month it
 * was given. Guardar checks the category and the amount text, then builds a new budget or updates
 * the passed one on a background task. It runs the close callback only when the service reports
 * success, while Cancelar closes without saving.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Helpers;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels;

public partial class EditarPresupuestoViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;
    /// <summary>
    /// Null means the dialog creates a budget; otherwise this same instance is modified and sent to
    /// the service.
    /// </summary>
    private readonly Models.Presupuesto? _original;
    private readonly Action              _onCerrado;
    /// <summary>
    /// Year and month of the calling screen: defaults for a new budget, and the month fallback when
    /// none is selected at save time.
    /// </summary>
    private readonly int                 _anioContexto;
    private readonly int                 _mesContexto;

    public string Titulo => _original == null
        ? IdiomaHelper.T("Pre_NuevoTitulo")
        : IdiomaHelper.T("Pre_EditarTitulo");

    // ── Propiedades ───────────────────────────────────────────────────────

    [ObservableProperty] private string  _importe = "0,00";
    [ObservableProperty] private int     _anio;
    [ObservableProperty] private int     _mes  = 1;

    public ObservableCollection<FiltroItem> Categorias { get; } = [];
    [ObservableProperty] private FiltroItem? _categoriaSeleccionada;

    public ObservableCollection<FiltroItem> Periodos { get; } =
    [
        new(1, IdiomaHelper.T("Pre_PeriodoMensual")),
        new(2, IdiomaHelper.T("Pre_PeriodoTrimestral")),
        new(3, IdiomaHelper.T("Pre_PeriodoAnual")),
    ];
    [ObservableProperty] private FiltroItem? _periodoSeleccionado;

    public ObservableCollection<FiltroItem> Meses { get; } =
    [
        new(1, "Enero"), new(2, "Febrero"), new(3, "Marzo"), new(4, "Abril"),
        new(5, "Mayo"),  new(6, "Junio"),   new(7, "Julio"), new(8, "Agosto"),
        new(9, "Septiembre"), new(10, "Octubre"), new(11, "Noviembre"), new(12, "Diciembre")
    ];
    [ObservableProperty] private FiltroItem? _mesSeleccionado;

    [ObservableProperty] private bool   _guardando;
    [ObservableProperty] private string _mensajeError = string.Empty;

    // ── Constructor ───────────────────────────────────────────────────────

    public EditarPresupuestoViewModel(
        MainWindowViewModel main,
        Models.Presupuesto? presupuesto,
        int anioContexto,
        int mesContexto,
        Action onCerrado)
    {
        _main        = main;
        _original    = presupuesto;
        _onCerrado   = onCerrado;
        _anioContexto = anioContexto;
        _mesContexto  = mesContexto;

        // Categories must be loaded before the fields are filled, because both RellenarDesde and
        // InicializarDefectos pick the selected category from this list.
        CargarCategorias();

        if (presupuesto != null)
            RellenarDesde(presupuesto);
        else
            InicializarDefectos();
    }

    private void CargarCategorias()
    {
        // Without a scope the list stays empty, so no category can be selected and Guardar stops
        // with the category error.
        if (_main.Ambito == null) return;
        Categorias.Clear();
        foreach (var c in CategoriaService.ObtenerTodas(_main.Ambito.IdAmbito, 1))
        {
            Categorias.Add(new FiltroItem(c.IdCategoria, c.Nombre));
        }
    }

    private void InicializarDefectos()
    {
        Anio                 = _anioContexto;
        PeriodoSeleccionado  = Periodos[0];
        // A context month outside 1–12, e.g. 0 or 13, matches no item and falls back to January.
        MesSeleccionado      = Meses.FirstOrDefault(m => m.Id == _mesContexto) ?? Meses[0];
        CategoriaSeleccionada = Categorias.Count > 0 ? Categorias[0] : null;
    }

    private void RellenarDesde(Models.Presupuesto p)
    {
        // Two decimals in the current culture, e.g. 1234.5 shows as "1.234,50" where the culture
        // groups with dots; that text fails the invariant read and is accepted by the
        // current-culture retry in Guardar.
        Importe              = p.Importe.ToString("N2", CultureInfo.CurrentCulture);
        Anio                 = p.Anio;
        PeriodoSeleccionado  = Periodos.FirstOrDefault(x => x.Id == p.Periodo) ?? Periodos[0];
        MesSeleccionado      = Meses.FirstOrDefault(m => m.Id == p.Mes)         ?? Meses[0];
        // No fallback here: if the budget's category is not in the loaded list, the selection
        // stays null and saving is refused until one is chosen.
        CategoriaSeleccionada = Categorias.FirstOrDefault(c => c.Id == p.IdCategoria);
    }

    // ── Acciones ──────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task Guardar()
    {
        // Cleared first so an earlier error does not stay visible once the input is corrected.
        MensajeError = string.Empty;

        if (CategoriaSeleccionada == null)
        {
            MensajeError = IdiomaHelper.T("Pre_ErrorCategoria");
            return;
        }

        // Unless it is a whole amount grouped in thousands with the current culture's dot
        // separator, the text is first read with commas turned into dots under the invariant culture, so
        // "12,50" and "12.50" both give 12.50; a value that fails or is zero or negative is
        // retried as typed under the current culture, and only if both fail is the amount
        // rejected.
        if (EsEnteroAgrupadoConPunto(Importe) || !decimal.TryParse(
                Importe.Replace(',', '.'),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var importe) || importe <= 0)
        {
            // Reintentar con cultura actual
            if (!decimal.TryParse(Importe, NumberStyles.Number,
                    CultureInfo.CurrentCulture, out importe) || importe <= 0)
            {
                MensajeError = IdiomaHelper.T("Pre_ErrorImporte");
                return;
            }
        }

        // Stays true while the service call runs and is reset in finally even if the call throws.
        Guardando = true;
        try
        {
            ResultadoOperacion resultado;
            if (_original == null)
            {
                // When nothing is selected, the period falls back to 1 (the first entry, monthly)
                // and the month falls back to the context month.
                var nuevo = new Models.Presupuesto
                {
                    IdTenant      = _main.Usuario!.IdTenant,
                    IdAmbito      = _main.Ambito!.IdAmbito,
                    IdUsuario     = _main.Usuario.IdUsuario,
                    IdCategoria   = CategoriaSeleccionada.Id,
                    Importe       = importe,
                    Periodo       = PeriodoSeleccionado?.Id ?? 1,
                    Mes           = MesSeleccionado?.Id ?? _mesContexto,
                    Anio          = Anio,
                    Activo        = true,
                    FechaCreacion = DateTime.Now,
                };
                // The service call runs on a thread-pool task so the UI thread is not blocked
                // while saving.
                resultado = await Task.Run(() => PresupuestoService.Crear(nuevo));
            }
            else
            {
                // The passed budget is changed in place before the call, so the caller's instance
                // keeps these values even when Editar reports failure.
                _original.IdCategoria = CategoriaSeleccionada.Id;
                _original.Importe     = importe;
                _original.Periodo     = PeriodoSeleccionado?.Id ?? 1;
                _original.Mes         = MesSeleccionado?.Id ?? _mesContexto;
                _original.Anio        = Anio;
                resultado = await Task.Run(() => PresupuestoService.Editar(_original));
            }

            // On failure the dialog stays open and shows the service's message.
            if (resultado.Exitoso) _onCerrado();
            else MensajeError = resultado.Mensaje;
        }
        finally
        {
            Guardando = false;
        }
    }

    [RelayCommand]
    private void Cancelar() => _onCerrado();
}
