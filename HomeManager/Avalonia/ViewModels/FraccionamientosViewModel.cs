/*
 * Shows the list for the main window's current scope and lets the user act on the selected entry.
 * CargarAsync reads every entry for the scope on a background thread into _todos. The filtered
 * list and the totals are recomputed from _todos each time they are read. Choosing an entry loads
 * its installments into Cuotas. Each command either opens an editing dialog in Dialog or calls the
 * service directly, and on success it reloads the list, while a failure message goes to
 * MensajeError.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels;

public partial class FraccionamientosViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;

    public ObservableCollection<FiltroItem> Filtros { get; } =
    [
        new(0, "Activos"),
        new(1, "Todos"),
        new(2, "Completados")
    ];

    [ObservableProperty]
    private FiltroItem? _filtroSeleccionado;

    private readonly ObservableCollection<FraccionamientoCredito> _todos = [];

    /// <summary>
    /// Builds a new collection on every read, so views only see changes when PropertyChanged is
    /// raised for it by hand. Id 1 keeps every entry, 2 keeps completed ones, and any other id,
    /// including no selected filter, keeps active ones.
    /// </summary>
    public ObservableCollection<FraccionamientoCredito> FraccionamientosFiltrados =>
        new(_todos.Where(f => FiltroSeleccionado?.Id switch
        {
            1 => true,
            2 => f.EstaCompletado,
            _ => f.EstaActivo
        }));

    /// <summary>
    /// The count and both sums include active entries only.
    /// </summary>
    public int NumActivos => _todos.Count(f => f.EstaActivo);
    public decimal TotalPendiente => _todos.Where(f => f.EstaActivo).Sum(f => f.ImportePendiente);
    public decimal TotalCuotaMes => _todos.Where(f => f.EstaActivo).Sum(f => f.ImporteCuota);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HaySeleccion), nameof(PuedeEditar), nameof(PuedeFinalizar), nameof(PuedeCancelar))]
    private FraccionamientoCredito? _seleccionado;

    public ObservableCollection<Movimiento> Cuotas { get; } = [];

    /// <summary>
    /// Each installment load takes the next value, so a load that finishes after a newer one has
    /// started can tell that it is stale.
    /// </summary>
    private int _versionCuotas;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HayCuotaSeleccionada))]
    private Movimiento? _cuotaSeleccionada;

    [ObservableProperty]
    private ViewModelBase? _dialog;

    [ObservableProperty]
    private bool _cargando;

    [ObservableProperty]
    private string _mensajeError = string.Empty;

    public bool HaySeleccion => Seleccionado is not null;
    public bool PuedeEditar => Seleccionado?.EstaActivo == true;
    public bool PuedeFinalizar => Seleccionado?.EstaActivo == true;
    public bool PuedeCancelar => Seleccionado?.EstaActivo == true;
    /// <summary>
    /// True only when the selected installment has Estado 2.
    /// </summary>
    public bool HayCuotaSeleccionada => CuotaSeleccionada?.Estado == 2;

    public FraccionamientosViewModel(MainWindowViewModel main)
    {
        _main = main;
        FiltroSeleccionado = Filtros[0];
        // Fire-and-forget; CargarAsync catches its own errors into MensajeError.
        _ = CargarAsync();
    }

    private async Task CargarAsync()
    {
        // Without a scope nothing loads and the list keeps its previous contents.
        if (_main.Ambito is null) return;
        MensajeError = string.Empty;
        Cargando = true;
        try
        {
            int idAmbito = _main.Ambito.IdAmbito;
            // The id is copied to a local so the background query does not read _main.
            var lista = await Task.Run(() => FraccionamientoService.ObtenerTodos(idAmbito));
            _todos.Clear();
            foreach (var f in lista) _todos.Add(f);
            // These raises are required because the computed properties cannot observe changes to
            // _todos.
            OnPropertyChanged(nameof(FraccionamientosFiltrados));
            OnPropertyChanged(nameof(NumActivos));
            OnPropertyChanged(nameof(TotalPendiente));
            OnPropertyChanged(nameof(TotalCuotaMes));
        }
        catch (System.Exception ex)
        {
            MensajeError = ex.Message;
        }
        finally
        {
            Cargando = false;
        }
    }

    private async Task CargarCuotasAsync()
    {
        int version = ++_versionCuotas;
        // Clearing runs before the null check, so deselecting empties the installment list.
        Cuotas.Clear();
        CuotaSeleccionada = null;
        if (Seleccionado is null) return;
        int idFrac = Seleccionado.IdFraccionamiento;
        var lista = await Task.Run(() => FraccionamientoService.ObtenerCuotas(idFrac));
        // Example: select A (version 1), then B (version 2) before A's query returns; A's result
        // sees 1 != 2 and is dropped, so Cuotas holds only B's installments.
        if (version != _versionCuotas) return;
        foreach (var c in lista) Cuotas.Add(c);
    }

    [RelayCommand]
    private void Nuevo()
    {
        // The dialog's callback closes it and reloads the list.
        Dialog = new EditarFraccionamientoViewModel(_main, null, null, () =>
        {
            Dialog = null;
            _ = CargarAsync();
        });
    }

    [RelayCommand]
    private void Editar()
    {
        if (Seleccionado is null) return;
        Dialog = new EditarFraccionamientoViewModel(_main, Seleccionado, null, () =>
        {
            Dialog = null;
            _ = CargarAsync();
        });
    }

    [RelayCommand]
    private async Task MarcarCuotaPagada()
    {
        if (CuotaSeleccionada is null || Seleccionado is null) return;
        MensajeError = string.Empty;
        var res = await Task.Run(() => FraccionamientoService.MarcarCuotaPagada(
            CuotaSeleccionada.IdMovimiento, Seleccionado.IdFraccionamiento, _main.Usuario!.IdUsuario));
        // Success reloads the main list; failure leaves the data as is and shows the service
        // message.
        if (res.Exitoso)
            await CargarAsync();
        else
            MensajeError = res.Mensaje;
    }

    [RelayCommand]
    private async Task Finalizar()
    {
        if (Seleccionado is null) return;
        MensajeError = string.Empty;
        var categorias = CategoriaService.ObtenerTodas(_main.Ambito!.IdAmbito);
        // Uses the first category of the scope, or 1 when the scope has none.
        int idCat = categorias.Count > 0 ? categorias[0].IdCategoria : 1;
        Dialog = new FinalizarFraccionamientoViewModel(_main, Seleccionado, idCat, resultado =>
        {
            Dialog = null;
            // The dialog reports its own result; the list is reloaded only on success.
            if (!resultado.Exitoso)
                MensajeError = resultado.Mensaje;
            else
                _ = CargarAsync();
        });
    }

    [RelayCommand]
    private async Task Cancelar()
    {
        if (Seleccionado is null) return;
        MensajeError = string.Empty;
        var res = await Task.Run(() =>
            FraccionamientoService.Cancelar(Seleccionado.IdFraccionamiento, _main.Usuario!.IdUsuario));
        if (res.Exitoso)
            await CargarAsync();
        else
            MensajeError = res.Mensaje;
    }

    /// <summary>
    /// The filter only changes which entries are shown, so a notification is enough and no reload
    /// is needed.
    /// </summary>
    partial void OnFiltroSeleccionadoChanged(FiltroItem? value)
        => OnPropertyChanged(nameof(FraccionamientosFiltrados));

    /// <summary>
    /// Every selection change, including a change to null, restarts the installment load.
    /// </summary>
    partial void OnSeleccionadoChanged(FraccionamientoCredito? value)
        => _ = CargarCuotasAsync();
}
