/*
 * Pairs a month number with its display name, and ToString returns the name so lists can show it
 * directly.
 */
namespace HomeManager.Avalonia.ViewModels
{
    public class MesInforme
    {
        public int Numero { get; }
        public string Nombre { get; }
        public MesInforme(int numero, string nombre) { Numero = numero; Nombre = nombre; }
        public override string ToString() => Nombre;
    }
}
