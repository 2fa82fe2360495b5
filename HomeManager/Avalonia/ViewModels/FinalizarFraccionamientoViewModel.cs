/*
 * View model for a dialog that closes an instalment plan and books any gap between what was paid
 * and the original amount as an adjustment. On creation it loads the categories for the current
 * scope and, in the background, sums the paid instalments to derive the difference. The user picks
 * an adjustment category and confirms, which runs the service's finalize call off the UI thread.
 * Both confirming and cancelling report back through the callback passed in.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels
{
    public partial class FinalizarFraccionamientoViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;
    private readonly HomeManager.Models.FraccionamientoCredito _fraccionamiento;
    /// <summary>
    /// Invoked with the result when the dialog ends, on confirm or cancel.
    /// </summary>
    private readonly Action<ResultadoOperacion> _onCerrado;

    public string DescripcionFrac    => _fraccionamiento.Descripcion;
    public decimal ImporteOriginal   => _fraccionamiento.ImporteTotal;

    [ObservableProperty] private decimal _totalPagado;

    /// <summary>Positivo = pagado más. Negativo = pagado menos.</summary>
    [ObservableProperty] private decimal _diferencia;

    [ObservableProperty] private FiltroItem? _categoriaAjusteSeleccionada;
    [ObservableProperty] private bool        _procesando;

    /// <summary>
    /// The 0.001 threshold means tiny residues count as balanced. For example, a difference of
    /// 0.0005 gives no adjustment.
    /// </summary>
    public bool HayAjuste    => Math.Abs(Diferencia) > 0.001m;
    public bool EsPerdida    => Diferencia > 0.001m;   // pagado más → GASTO
    public bool EsGanancia   => Diferencia < -0.001m;  // pagado menos → INGRESO

    public string TextoAjuste
    {
        get
        {
            if (!HayAjuste)
                return "No hay descuadre. Se finalizará sin ajuste.";
            if (EsPerdida)
                return $"Se pagaron {Diferencia:N2} € más que el precio original. " +
                       $"Se registrará un gasto de ajuste de {Diferencia:N2} €.";
            else
                return $"Se pagaron {Math.Abs(Diferencia):N2} € menos que el precio original. " +
                       $"Se registrará un ingreso de ajuste de {Math.Abs(Diferencia):N2} €.";
        }
    }

    public ObservableCollection<FiltroItem> Categorias { get; } = new();

    public FinalizarFraccionamientoViewModel(MainWindowViewModel main,
        HomeManager.Models.FraccionamientoCredito fraccionamiento,
        int idCategoriaDefault,
        Action<ResultadoOperacion> onCerrado)
    {
        _main          = main;
        _fraccionamiento = fraccionamiento;
        _onCerrado     = onCerrado;

        CargarCategorias(idCategoriaDefault);
        // Not awaited, so the totals stay at zero until the background query finishes.
        _ = CalcularAsync();
    }

    private void CargarCategorias(int idDefault)
    {
        if (_main.Ambito == null) return;
        var rows = CategoriaService.ObtenerTodas(_main.Ambito.IdAmbito);
        foreach (var c in rows)
            Categorias.Add(new FiltroItem(c.IdCategoria, c.Nombre));

        // Prefers the default category id and falls back to the first loaded category. If no scope
        // or no categories are loaded, nothing is selected.
        CategoriaAjusteSeleccionada = Categorias.Count > 0
            ? Categorias.FirstOrDefault(c => c.Id == idDefault) ?? Categorias[0]
            : null;
    }

    private async Task CalcularAsync()
    {
        var cuotas = await Task.Run(() =>
            FraccionamientoService.ObtenerCuotas(_fraccionamiento.IdFraccionamiento));

        decimal total = 0m;
        foreach (var q in cuotas)
            if (q.Estado == 3)
                total += q.Importe;

        TotalPagado = total;
        // For example, if 105 was paid against an original 100, Diferencia is 5, so EsPerdida is
        // true.
        Diferencia = TotalPagado - ImporteOriginal;

        // These computed properties read Diferencia, but setting it only raises its own change.
        // They must be announced explicitly for the view to refresh.
        OnPropertyChanged(nameof(HayAjuste));
        OnPropertyChanged(nameof(EsPerdida));
        OnPropertyChanged(nameof(EsGanancia));
        OnPropertyChanged(nameof(TextoAjuste));
    }

    [RelayCommand]
    private async Task Confirmar()
    {
        Procesando = true;
        try
        {
            // Falls back to the first category, or to id 1 when the list is empty.
            int idCat = CategoriaAjusteSeleccionada?.Id
                        ?? (Categorias.Count > 0 ? Categorias[0].Id : 1);

            var r = await Task.Run(() =>
                FraccionamientoService.Finalizar(
                    _fraccionamiento.IdFraccionamiento,
                    idCat,
                    _main.Usuario!.IdUsuario));

            _onCerrado(r);
        }
        finally { Procesando = false; }
    }

    [RelayCommand]
    private void CancelarDialog()
        => _onCerrado(ResultadoOperacion.Ok(string.Empty));
}
}
