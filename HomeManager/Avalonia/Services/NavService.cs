/*
 * Shows a page in the main window by assigning the given view model to its PaginaActual.
 */
using HomeManager.Avalonia.ViewModels;

namespace HomeManager.Avalonia.Services;

public class NavService
{
    private readonly MainWindowViewModel _main;

    public NavService(MainWindowViewModel main)
    {
        _main = main;
    }

    public void NavegarA(ViewModelBase destino)
    {
        _main.PaginaActual = destino;
    }
}
