using Avalonia.Controls;

namespace HomeManager.Avalonia.Views
{
    // Vista del formulario de ámbito
    public partial class EditarAmbitoView : UserControl
    {
        public EditarAmbitoView()
        {
            // Loads the AXAML layout; its bindings expect an EditarAmbitoViewModel DataContext.
            InitializeComponent();
        }
    }
}
