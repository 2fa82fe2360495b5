/*
 * Loads the current scope's categories on a background thread, links each child to its parent
 * object, and keeps them in a private list. CategoriasFiltradas builds a new collection from that
 * list on every read. It filters by the selected type and sorts either alphabetically or grouped
 * by parent. Changing the type filter or the view mode raises its change notification so the view
 * reads it again. The create, edit and deactivate commands each end with a reload, and create and
 * edit show their editor through Dialog until its callback clears it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Helpers;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels;

/// <summary>
/// Pantalla completa de Categorías con vista alfabética simple y
/// vista de árbol jerárquico, alternables con un botón.
/// </summary>
public partial class CategoriasViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;
    /// <summary>
    /// Cleared and refilled only by CargarCategoriasAsync; the view sees it only through
    /// CategoriasFiltradas.
    /// </summary>
    private readonly List<Models.Categoria> _todas = new();

    public ObservableCollection<FiltroItem> TiposFiltro { get; } = new();

    [ObservableProperty] private FiltroItem? _tipoSeleccionado;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CategoriasFiltradas), nameof(TextoVista))]
    private bool _vistaArbol;

    public string TextoVista => VistaArbol
        ? IdiomaHelper.T("Cat_VistaAlfa")
        : IdiomaHelper.T("Cat_VistaArbol");

    public ObservableCollection<CategoriaFila> CategoriasFiltradas
    {
        get
        {
            // An Id of zero or below means no filter; otherwise Tipo must match exactly, so filter
            // 1 leaves out categories whose Tipo is 3.
            var origen = TipoSeleccionado is null || TipoSeleccionado.Id <= 0
                ? _todas
                : _todas.Where(c => c.Tipo == TipoSeleccionado.Id);

            // The first sort key is the parent's name for children and the category's own name
            // otherwise, so a parent "Casa" and its child "Luz" both sort under "Casa". The empty
            // second key for roots puts "Casa" ahead of "Luz".
            if (VistaArbol)
            {
                // Agrupado: raíces con sus hijas debajo, ordenadas.
                return new ObservableCollection<CategoriaFila>(
                    origen.OrderBy(c => c.CategoriaPadre?.Nombre ?? c.Nombre)
                          .ThenBy(c => c.EsRaiz ? string.Empty : c.Nombre)
                          .Select(c => new CategoriaFila(c, vistaArbol: true)));
            }

            return new ObservableCollection<CategoriaFila>(
                origen.OrderBy(c => c.Nombre)
                      .Select(c => new CategoriaFila(c, vistaArbol: false)));
        }
    }

    [ObservableProperty][NotifyPropertyChangedFor(nameof(HaySeleccion))]
    private CategoriaFila? _categoriaSeleccionada;

    [ObservableProperty] private ViewModelBase? _dialog;
    [ObservableProperty] private bool _cargando;
    [ObservableProperty] private string _mensajeError = string.Empty;

    public bool HaySeleccion => CategoriaSeleccionada != null;

    public CategoriasViewModel(MainWindowViewModel main)
    {
        _main = main;
        CargarFiltros();
        // The load is not awaited; its errors are caught inside and shown through MensajeError.
        _ = CargarCategoriasAsync();
    }

    private void CargarFiltros()
    {
        TiposFiltro.Add(new FiltroItem(0, IdiomaHelper.T("App_Todos")));
        TiposFiltro.Add(new FiltroItem(1, IdiomaHelper.T("Cat_TipoGasto")));
        TiposFiltro.Add(new FiltroItem(2, IdiomaHelper.T("Cat_TipoIngreso")));
        TiposFiltro.Add(new FiltroItem(3, IdiomaHelper.T("Cat_TipoAmbos")));
        // This triggers a refresh while _todas is still empty.
        TipoSeleccionado = TiposFiltro[0];
    }

    partial void OnTipoSeleccionadoChanged(FiltroItem? value) => RefrescarFiltro();

    private async Task CargarCategoriasAsync()
    {
        // Without a scope nothing is loaded and the current list stays.
        if (_main.Ambito is null) return;
        MensajeError = string.Empty;
        Cargando = true;
        try
        {
            int idAmbito = _main.Ambito.IdAmbito;
            var lista = await Task.Run(() =>
                CategoriaService.ObtenerTodas(idAmbito, null));

            // Reconstruir la relación padre para poder mostrar el árbol
            // aunque ObtenerTodas sólo carga el id del padre.
            var porId = lista.ToDictionary(c => c.IdCategoria);
            // Parents missing from the loaded list leave CategoriaPadre unset. ToDictionary throws
            // on duplicate ids, and the catch turns that into MensajeError.
            foreach (var c in lista)
                if (c.IdCategoriaPadre is int pad && porId.TryGetValue(pad, out var padre))
                    c.CategoriaPadre = padre;

            // The list is replaced only after loading succeeds, so a failure keeps the previous
            // rows.
            _todas.Clear();
            foreach (var c in lista)
                _todas.Add(c);

            // _todas raises no events of its own, so this notification is what makes the view
            // rebuild its rows.
            RefrescarFiltro();
        }
        catch (Exception ex) { MensajeError = ex.Message; }
        finally { Cargando = false; }
    }

    private void RefrescarFiltro() => OnPropertyChanged(nameof(CategoriasFiltradas));

    [RelayCommand]
    private void ToggleVista() => VistaArbol = !VistaArbol;

    [RelayCommand]
    private void NuevaCategoria()
    {
        // A null category opens the editor for creation. Its callback closes the dialog and
        // reloads.
        Dialog = new EditarCategoriaViewModel(_main, null, () =>
        {
            Dialog = null;
            _ = CargarCategoriasAsync();
        });
    }

    [RelayCommand]
    private void Editar()
    {
        if (CategoriaSeleccionada == null) return;

        Dialog = new EditarCategoriaViewModel(
            _main,
            CategoriaSeleccionada.Cat,
            () =>
            {
                Dialog = null;
                _ = CargarCategoriasAsync();
            });
    }

    [RelayCommand]
    private async Task Desactivar()
    {
        // A user is required, but the scope may be null and is passed to the service as null.
        if (CategoriaSeleccionada == null || _main.Usuario is null) return;

        int idCategoria = CategoriaSeleccionada.Cat.IdCategoria;
        int idTenant = _main.Usuario.IdTenant;
        int idUsuario = _main.Usuario.IdUsuario;
        int? idAmbito = _main.Ambito?.IdAmbito;

        var resultado = await Task.Run(() =>
            CategoriaService.Desactivar(idCategoria, idTenant, idUsuario, idAmbito));

        // On failure the service's message is shown and the list is not reloaded.
        if (resultado.Exitoso)
            await CargarCategoriasAsync();
        else
            MensajeError = resultado.Mensaje;
    }
}
