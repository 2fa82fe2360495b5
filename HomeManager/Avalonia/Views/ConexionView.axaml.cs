/*
 * Avalonia user control whose constructor loads the layout from its paired XAML markup.
 */
namespace HomeManager.Avalonia.Views
{
    public partial class ConexionView : global::Avalonia.Controls.UserControl
    {
        public ConexionView()
        {
            InitializeComponent();
        }
    }
}
