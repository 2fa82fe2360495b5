using System.Globalization;
using System.Resources;

namespace HomeManager.Helpers;

/// <summary>
/// Gestión de cultura e internacionalización
/// </summary>
public static class IdiomaHelper
{
    /// <summary>
    /// Created lazily by Obtener if Inicializar was never called.
    /// </summary>
    private static ResourceManager? _resourceManager;

    /// <summary>
    /// Idiomas disponibles en la aplicación
    /// </summary>
    public static List<(string codigo, string nombre)> IdiomasDisponibles => new()
    {
        ("es-ES", "Español"),
        ("en-US", "English"),
        ("fr-FR", "Français"),
        ("de-DE", "Deutsch")
    };

    /// <summary>
    /// Idioma actual de la aplicación
    /// </summary>
    public static string IdiomaActual => Thread.CurrentThread.CurrentUICulture.Name;

    /// <summary>
    /// Inicializa el gestor de recursos de textos
    /// </summary>
    public static void Inicializar()
    {
        _resourceManager = new ResourceManager(
            "HomeManager.Resources.Textos",
            typeof(IdiomaHelper).Assembly);
    }

    /// <summary>
    /// Cambia el idioma de la aplicación
    /// </summary>
    public static void CambiarIdioma(string codigoIdioma)
    {
        var cultura = new CultureInfo(codigoIdioma);
        // Both cultures are set so number and date formatting follow the interface language, but
        // only on the calling thread.
        Thread.CurrentThread.CurrentCulture = cultura;
        Thread.CurrentThread.CurrentUICulture = cultura;
    }

    /// <summary>
    /// Obtiene un texto traducido por su clave
    /// </summary>
    public static string Obtener(string clave)
    {
        if (_resourceManager == null) Inicializar();
        try
        {
            // GetString returns null for a missing key; the en-US retry and then the key itself
            // make the lookup always return some text.
            var texto = _resourceManager!.GetString(clave,
                Thread.CurrentThread.CurrentUICulture);

            // Si no hay traducción, intentar con inglés
            if (string.IsNullOrEmpty(texto))
                texto = _resourceManager!.GetString(clave,
                    new CultureInfo("en-US"));

            return texto ?? clave;
        }
        catch
        {
            return clave;
        }
    }

    /// <summary>
    /// Alias corto de Obtener
    /// </summary>
    public static string T(string clave) => Obtener(clave);
}
