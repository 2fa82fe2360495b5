using Avalonia.Controls;
using Avalonia.Input;
using HomeManager.Avalonia.ViewModels;

namespace HomeManager.Avalonia.Views;

public partial class AmbitosView : UserControl
{
    public AmbitosView()
    {
        InitializeComponent();
    }

    private void OnRowDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Does nothing unless the DataContext is an AmbitosViewModel; otherwise it runs that view
        // model's EditarCommand with a null parameter.
        if (DataContext is AmbitosViewModel vm)
            vm.EditarCommand.Execute(null);
    }
}
