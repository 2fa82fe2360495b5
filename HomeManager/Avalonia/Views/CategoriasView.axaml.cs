/*
 * Avalonia control code-behind that passes a row double-tap on to the view model's edit command.
 */
using Avalonia.Controls;
using Avalonia.Input;
using HomeManager.Avalonia.ViewModels;

namespace HomeManager.Avalonia.Views;

public partial class CategoriasView : UserControl
{
    public CategoriasView() => InitializeComponent();

    private void OnRowDoubleTapped(object? sender, TappedEventArgs e)
    {
        // The tap is ignored when DataContext is not a CategoriasViewModel.
        if (DataContext is CategoriasViewModel vm)
            vm.EditarCommand.Execute(null);
    }
}
