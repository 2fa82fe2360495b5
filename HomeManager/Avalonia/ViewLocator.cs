/*
 * Avalonia data template that shows any ViewModelBase object by building the view whose type name
 * matches its own.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using HomeManager.Avalonia.ViewModels;

namespace HomeManager.Avalonia;

/// <summary>
/// Muestra cada view model con la vista de su nombre:
/// HomeManager.Avalonia.ViewModels.XViewModel → HomeManager.Avalonia.Views.XView.
/// </summary>
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null) return null;

        // Replace also turns ViewModels into Views in the namespace. Type.GetType without an
        // assembly name looks only in this assembly and the core library.
        var nombre = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var tipo = Type.GetType(nombre);
        return tipo != null
            ? (Control)Activator.CreateInstance(tipo)!
            : new TextBlock { Text = "Vista no encontrada: " + nombre };
    }

    public bool Match(object? data) => data is ViewModelBase;
}
