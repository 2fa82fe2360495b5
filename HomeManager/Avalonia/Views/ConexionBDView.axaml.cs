/*
 * Avalonia user control whose constructor only loads its paired markup layout.
 */
using Avalonia.Controls;

namespace HomeManager.Avalonia.Views
{
    public partial class ConexionBDView : UserControl
    {
        public ConexionBDView()
        {
            this.InitializeComponent();
        }
    }
}
