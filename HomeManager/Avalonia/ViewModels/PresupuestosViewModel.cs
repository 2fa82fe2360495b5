/*
 * Backs the monthly budget list for the current scope. Anio and Mes choose the month, and
 * CargarAsync fetches that month's budgets with their spending from PresupuestoService on the
 * thread pool. It then fills each budget's Categoria through CategoriaService before replacing the
 * private collection. A filter can narrow the shown copy to exceeded budgets, and the month
 * commands step Mes with year rollover and reload. Nuevo and Editar put an editor for the shown
 * month in Dialog, and Desactivar deactivates the selected budget.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels
{
    public partial class PresupuestosViewModel : ViewModelBase
    {
        private readonly MainWindowViewModel _main;
        private readonly ObservableCollection<Presupuesto> _todos = new();

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TextoMes))]
        private int _anio;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TextoMes))]
        private int _mes;
        [ObservableProperty] private FiltroItem _filtroSeleccionado;
        [ObservableProperty][NotifyPropertyChangedFor(nameof(HaySeleccion))]
        private Presupuesto _presupuestoSeleccionado;
        [ObservableProperty] private ViewModelBase _dialog;
        [ObservableProperty] private bool _cargando;
        [ObservableProperty] private string _mensajeError = string.Empty;

        public string TextoMes
        {
            get
            {
                // Uses day 1 of the shown month, formatted as full month name and year in the
                // current culture and then upper-cased. Anio and Mes both notify this property
                // when they change.
                var fecha = new DateTime(Anio, Mes, 1);
                return fecha.ToString("MMMM yyyy", CultureInfo.CurrentCulture).ToUpperInvariant();
            }
        }

        public ObservableCollection<Presupuesto> PresupuestosFiltrados
        {
            get
            {
                IEnumerable<Presupuesto> q = _todos;
                // Id 1 keeps only budgets with EstaExcedido, while Id 0 or a null filter keeps
                // all. A new collection is built on each read.
                if (FiltroSeleccionado?.Id == 1) q = q.Where(p => p.EstaExcedido);
                return new ObservableCollection<Presupuesto>(q);
            }
        }
        public bool HaySeleccion => PresupuestoSeleccionado is not null;
        public ObservableCollection<FiltroItem> Filtros { get; } = new();

        public PresupuestosViewModel(MainWindowViewModel main)
        {
            _main = main;
            // Fields are set directly, without change notification, so the first load uses today's
            // month.
            _anio = DateTime.Today.Year;
            _mes = DateTime.Today.Month;
            Filtros.Add(new FiltroItem(0, IdiomaHelper.T("Pre_FiltroTodos")));
            Filtros.Add(new FiltroItem(1, IdiomaHelper.T("Pre_FiltroExcedidos")));
            FiltroSeleccionado = Filtros[0];
            _ = CargarAsync();
        }

        private async Task CargarAsync()
        {
            if (_main.Ambito is null) return;
            MensajeError = string.Empty;
            Cargando = true;
            try
            {
                int ambito = _main.Ambito.IdAmbito;
                // Year and month are copied before the background call, so the query uses the
                // month that was shown when loading started.
                int anio = Anio;
                int mes = Mes;
                var lista = await Task.Run(() => PresupuestoService.ObtenerConGasto(ambito, anio, mes));
                // La consulta sólo trae IdCategoria: la columna Categoría muestra Categoria.Nombre.
                await Task.Run(() => lista.ForEach(p => p.Categoria = CategoriaService.ObtenerPorId(p.IdCategoria)));
                _todos.Clear();
                foreach (var p in lista) _todos.Add(p);
                // Raised by hand because the filtered list is a copy and does not track _todos.
                OnPropertyChanged(nameof(PresupuestosFiltrados));
            }
            catch (Exception ex) { MensajeError = ex.Message; }
            finally { Cargando = false; }
        }

        [RelayCommand]
        private async Task MesAnterior()
        {
            // Month 1 becomes month 12 of the previous year; any other month is just decremented.
            // The list then reloads for the new month.
            if (Mes == 1) { Mes = 12; Anio--; } else Mes--;
            await CargarAsync();
        }

        [RelayCommand]
        private async Task MesSiguiente()
        {
            // Month 12 rolls over to month 1 of the next year; any other month is just
            // incremented.
            if (Mes == 12) { Mes = 1; Anio++; } else Mes++;
            await CargarAsync();
        }

        partial void OnFiltroSeleccionadoChanged(FiltroItem value)
            => OnPropertyChanged(nameof(PresupuestosFiltrados));

        [RelayCommand]
        private void Nuevo()
        {
            // The editor receives the shown Anio and Mes along with no existing budget.
            Dialog = new EditarPresupuestoViewModel(_main, null, Anio, Mes, () =>
            {
                Dialog = null;
                _ = CargarAsync();
            });
        }

        [RelayCommand]
        private void Editar()
        {
            if (PresupuestoSeleccionado is null) return;
            Dialog = new EditarPresupuestoViewModel(_main, PresupuestoSeleccionado, Anio, Mes, () =>
            {
                Dialog = null;
                _ = CargarAsync();
            });
        }

        [RelayCommand]
        private async Task Desactivar()
        {
            if (PresupuestoSeleccionado is null) return;
            // On success the list reloads; otherwise the service's Mensaje is shown.
            var res = await Task.Run(() => PresupuestoService.Desactivar(PresupuestoSeleccionado.IdPresupuesto));
            if (res.Exitoso) await CargarAsync();
            else MensajeError = res.Mensaje;
        }
    }
}
