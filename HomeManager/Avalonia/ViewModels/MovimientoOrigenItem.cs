using CommunityToolkit.Mvvm.ComponentModel;

namespace HomeManager.Avalonia.ViewModels
{
    /// <summary>
    /// Item individual para los checkboxes de multi-seleccionar (web: checkboxesMultiseleccionar).
    /// </summary>
    public partial class MovimientoOrigenItem : ObservableObject
    {
        public int Id { get; init; }
        /// <summary>
        /// The generator emits a public Seleccionado property that raises PropertyChanged, so
        /// checkbox bindings stay in sync; Id and Texto are init-only and never notify.
        /// </summary>
        [ObservableProperty]
        private bool _seleccionado;
        public string Texto { get; init; } = string.Empty;
    }

}
