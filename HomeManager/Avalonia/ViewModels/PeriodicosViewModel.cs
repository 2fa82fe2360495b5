/*
 * Backs a list of recurring movements for the current scope, taken from the main window view
 * model. It loads them off the UI thread through PeriodicoService, keeps them in a private
 * collection and exposes a copy filtered by movement type. Nuevo and Editar open an editor view
 * model in Dialog, and the editor's callback clears Dialog and reloads the list. Other commands
 * deactivate the selected item or ask the service to generate pending entries. Cargando and
 * MensajeError report progress and failures to the view.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels
{
    public partial class PeriodicosViewModel : ViewModelBase
    {
        private readonly MainWindowViewModel _main;
        /// <summary>
        /// Full loaded set. Only CargarAsync refills it, and the view sees it through
        /// PeriodicosFiltrados rather than directly.
        /// </summary>
        private readonly ObservableCollection<MovimientoPeriodico> _todos = new();

        [ObservableProperty] private FiltroItem _tipoSeleccionado;
        [ObservableProperty][NotifyPropertyChangedFor(nameof(HaySeleccion))]
        private MovimientoPeriodico _periodicoSeleccionado;
        [ObservableProperty] private ViewModelBase _dialog;
        [ObservableProperty] private bool _cargando;
        [ObservableProperty] private string _mensajeError = string.Empty;

        public ObservableCollection<MovimientoPeriodico> PeriodicosFiltrados
        {
            get
            {
                // Builds a new collection on every read. A null filter or Id 0 (the all entry)
                // skips the Where, Id 1 keeps movements with TipoMovimiento 1, and Id 2 keeps
                // those with 2.
                IEnumerable<MovimientoPeriodico> q = _todos;
                if (TipoSeleccionado is not null && TipoSeleccionado.Id > 0)
                    q = q.Where(p => p.TipoMovimiento == TipoSeleccionado.Id);
                return new ObservableCollection<MovimientoPeriodico>(q);
            }
        }

        public bool HaySeleccion => PeriodicoSeleccionado is not null;
        public ObservableCollection<FiltroItem> Tipos { get; } = new();

        public PeriodicosViewModel(MainWindowViewModel main)
        {
            _main = main;
            // Filters are set up first so TipoSeleccionado has a value before loading starts. The
            // load is not awaited, and its failures end up in MensajeError.
            CargarFiltros();
            _ = CargarAsync();
        }

        private void CargarFiltros()
        {
            Tipos.Add(new FiltroItem(0, IdiomaHelper.T("Per_FiltroTodos")));
            Tipos.Add(new FiltroItem(1, IdiomaHelper.T("Mov_TipoGasto")));
            Tipos.Add(new FiltroItem(2, IdiomaHelper.T("Mov_TipoIngreso")));
            TipoSeleccionado = Tipos[0];
        }

        private async Task CargarAsync()
        {
            // Without a scope nothing is fetched and the current list stays as it is.
            if (_main.Ambito is null) return;
            MensajeError = string.Empty;
            Cargando = true;
            try
            {
                // The scope id is read here, on the calling thread, before the service call moves
                // to the thread pool.
                int ambito = _main.Ambito.IdAmbito;
                var lista = await Task.Run(() => PeriodicoService.ObtenerTodos(ambito));
                _todos.Clear();
                foreach (var p in lista) _todos.Add(p);
                // Needed because the filtered getter returns a separate copy, so changing _todos
                // alone does not refresh what the view shows.
                OnPropertyChanged(nameof(PeriodicosFiltrados));
            }
            catch (Exception ex) { MensajeError = ex.Message; }
            finally { Cargando = false; }
        }

        partial void OnTipoSeleccionadoChanged(FiltroItem value)
            => OnPropertyChanged(nameof(PeriodicosFiltrados));

        [RelayCommand]
        private void Nuevo()
        {
            // Passes no existing item, unlike Editar. The callback closes the dialog and reloads
            // the list when the editor invokes it.
            Dialog = new EditarPeriodicoViewModel(_main, null, () =>
            {
                Dialog = null;
                _ = CargarAsync();
            });
        }

        [RelayCommand]
        private void Editar()
        {
            if (PeriodicoSeleccionado is null) return;
            Dialog = new EditarPeriodicoViewModel(_main, PeriodicoSeleccionado, () =>
            {
                Dialog = null;
                _ = CargarAsync();
            });
        }

        [RelayCommand]
        private async Task Desactivar()
        {
            if (PeriodicoSeleccionado is null) return;
            // Exitoso in the service result decides between reloading and showing its Mensaje.
            var res = await Task.Run(() => PeriodicoService.Desactivar(PeriodicoSeleccionado.IdPeriodico));
            if (res.Exitoso) await CargarAsync();
            else MensajeError = res.Mensaje;
        }

        [RelayCommand]
        private async Task GenerarPendientes()
        {
            // Requires both a scope and a user, since the user supplies the tenant and user ids.
            if (_main.Ambito is null || _main.Usuario is null) return;
            Cargando = true;
            try
            {
                int ambito = _main.Ambito.IdAmbito;
                int tenant = _main.Usuario.IdTenant;
                int usuario = _main.Usuario.IdUsuario;
                await Task.Run(() => PeriodicoService.GenerarPendientes(ambito, tenant, usuario));
            }
            catch (Exception ex) { MensajeError = ex.Message; }
            finally { Cargando = false; }
        }
    }
}
