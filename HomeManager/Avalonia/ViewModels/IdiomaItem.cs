namespace HomeManager.Avalonia.ViewModels;

/// <summary>
/// Representa un idioma disponible en el selector de idioma.
/// </summary>
public sealed class IdiomaItem
{
    /// <summary>Código ISO del idioma (ej: "es", "en", "ca").</summary>
    public string Codigo { get; }

    /// <summary>Nombre nativo del idioma a mostrar (ej: "Castellano", "English").</summary>
    public string Nombre { get; }

    public IdiomaItem(string codigo, string nombre)
    {
        Codigo = codigo;
        Nombre = nombre;
    }

    /// <summary>
    /// The selector shows the native name because list items fall back to ToString.
    /// </summary>
    public override string ToString() => Nombre;
}
