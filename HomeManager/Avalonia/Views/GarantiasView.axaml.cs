/*
 * Loads the view's markup and turns a double-tap into a run of the edit command on its
 * GarantiasViewModel data context.
 */
using Avalonia.Controls;
using Avalonia.Input;
using HomeManager.Avalonia.ViewModels;

namespace HomeManager.Avalonia.Views
{
    public partial class GarantiasView : UserControl
    {
        public GarantiasView()
        {
            InitializeComponent(true);
        }

        private void OnRowDoubleTapped(object? sender, TappedEventArgs e)
        {
            // A null or non-matching DataContext is ignored; Execute receives null, so no tapped
            // item is passed.
            if (DataContext is GarantiasViewModel vm)
                vm.EditarCommand.Execute(null);
        }
    }
}
