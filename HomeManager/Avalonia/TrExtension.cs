using Avalonia.Markup.Xaml;
using Avalonia.Metadata;
using HomeManager.Helpers;

// Dos vistas escriben {Tr clave} sin prefijo: el espacio XAML por defecto también la encuentra.
[assembly: XmlnsDefinition("https://github.com/avaloniaui", "HomeManager.Avalonia")]
// Vistas cuyo prefijo sirve a la vez para Tr y para otras vistas (local:DocumentosView).
[assembly: XmlnsDefinition("urn:HomeManager.Avalonia", "HomeManager.Avalonia")]
[assembly: XmlnsDefinition("urn:HomeManager.Avalonia", "HomeManager.Avalonia.Views")]

namespace HomeManager.Avalonia;

/// <summary>
/// Extensión de marcado {Tr clave}: el texto traducido de la clave, IdiomaHelper.T(clave).
/// </summary>
public class TrExtension : MarkupExtension
{
    public TrExtension(string clave) => Clave = clave;

    public string Clave { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider) => IdiomaHelper.T(Clave);
}
