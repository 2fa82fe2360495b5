namespace HomeManager.Models;

/// <summary>
/// Representa el vínculo lógico entre el movimiento origen y destino.
/// Facilita el borrado inteligente de ambos lados de una transferencia.
/// </summary>
public class TransferenciaInterna
{
    public int IdTransferencia { get; set; }
    public int IdMovimientoOrigen { get; set; }
    public int IdMovimientoDestino { get; set; }
    public string? Notas { get; set; }
    public DateTime FechaCreacion { get; set; }

    // Propiedades diferenciadas en memoria (Navegación)
    public Movimiento? MovimientoOrigen { get; set; }
    public Movimiento? MovimientoDestino { get; set; }

    public string ResumenTransferencia
    {
        get
        {
            // Falls back to a generic label unless both movements and their accounts have been
            // loaded.
            if (MovimientoOrigen?.Cuenta == null || MovimientoDestino?.Cuenta == null)
                return "Transferencia interna";
            return $"{MovimientoOrigen.Cuenta.NombreCorto} → {MovimientoDestino.Cuenta.NombreCorto}";
        }
    }

    /// <summary>
    /// Amount and date come from the source movement only; without it the amount reads 0 and the
    /// date null.
    /// </summary>
    public decimal Importe => MovimientoOrigen?.Importe ?? 0.00m;
    public string ImporteFormateado => $"{Importe:N2} €";
    public DateTime? FechaTransferencia => MovimientoOrigen?.FechaPrevista;
}
