/*
 * View model carrying only a read-only page name, set once by its constructor.
 */
namespace HomeManager.Avalonia.ViewModels
{
    public class PlaceholderViewModel : ViewModelBase
    {
        public string NombrePagina { get; }
        public PlaceholderViewModel(string nombrePagina) => NombrePagina = nombrePagina;
    }
}
