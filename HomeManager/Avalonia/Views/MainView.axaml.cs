/*
 * Pressing the dimming backdrop closes the navigation panel by setting the view model's NavAbierto
 * to false.
 */
using Avalonia.Controls;
using Avalonia.Input;
using HomeManager.Avalonia.ViewModels;

namespace HomeManager.Avalonia.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
        // The handler is attached only when a Border named DimBackground exists.
        if (this.FindControl<Border>("DimBackground") is { } dim)
            dim.PointerPressed += OnDimPressed;
    }

    private void OnDimPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses do nothing unless the DataContext is a MainWindowViewModel.
        if (DataContext is MainWindowViewModel vm)
            vm.NavAbierto = false;
    }
}
