using HomeManager.Models;

namespace HomeManager.Avalonia.ViewModels;

// Una línea de la lista de "Gestión de Créditos": un movimiento que da o
// quita dinero. Los importes y fechas ya vienen formateados para mostrarlos,
// siguiendo el mismo criterio que GastoItem.
public class MovimientoCreditoItem
{
    public int IdMovimiento { get; }
    public string Fecha { get; }
    public string Descripcion { get; }
    public string Importe { get; }
    public string Estado { get; }
    public bool EsDevolucion { get; }

    public MovimientoCreditoItem(Movimiento m, string moneda)
    {
        IdMovimiento = m.IdMovimiento;
        Fecha = m.FechaPrevista.ToString("dd/MM/yyyy");
        // Tipo 2 marks a refund; every other value is shown as a normal movement.
        EsDevolucion = m.Tipo == 2; // Devolucion

        // Igual que en GastoItem: las cuotas de TC se diferencian detrás de
        // su descripción ("Compra (2/12)").
        string desc = m.Descripcion;
        // The suffix needs both numbers; if either is missing the plain description is shown.
        if (m.EsCuotaTarjeta && m.NumeroCuotaTarjeta.HasValue && m.TotalCuotasTarjeta.HasValue)
            desc += $" ({m.NumeroCuotaTarjeta}/{m.TotalCuotasTarjeta})";

        if (EsDevolucion)
            desc = "↩ " + desc;
        Descripcion = desc;

        // Refunds get a leading minus, e.g. 1234.5 with "EUR" shows "-1,234.50 EUR" under a
        // culture that uses a comma as thousands separator; N2 follows the current culture.
        Importe = EsDevolucion ? $"-{m.Importe:N2} {moneda}" : $"{m.Importe:N2} {moneda}";
        Estado = m.EstadoDescripcion;
    }
}
