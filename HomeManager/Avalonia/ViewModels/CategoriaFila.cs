/*
 * Wraps a Categoria as a list row and fixes the parent name and display text once, at
 * construction.
 */
using HomeManager.Models;

namespace HomeManager.Avalonia.ViewModels;

public sealed class CategoriaFila
{
    public Categoria Cat          { get; }
    public string    Icono        => Cat.Icono ?? string.Empty;
    public string    NombreDisplay { get; }
    public string    TipoDescripcion => Cat.TipoDescripcion;
    public string    NombrePadre  { get; }
    public bool      EsRaiz       => Cat.EsRaiz;

    public CategoriaFila(Categoria cat, bool vistaArbol)
    {
        Cat         = cat;
        NombrePadre = cat.CategoriaPadre?.Nombre ?? string.Empty;
        // In tree view a child named "Food" shows as "    └ Food"; roots and the flat view show
        // the plain name.
        NombreDisplay = vistaArbol && cat.CategoriaPadre != null
            ? "    └ " + cat.Nombre
            : cat.Nombre;
    }
}
