/*
 * Models a spending budget for one category and period. ImporteGastado is set from outside, and
 * the remaining amount, percentage used and status are derived from it. Warning starts at 80%
 * used, and exceeded means strictly over the budget.
 */
using HomeManager.Helpers;

namespace HomeManager.Models;

/// <summary>
/// Representa un presupuesto divisible por categoría y periodo.
/// Se calcula en vivo en base a los movimientos vigentes.
/// </summary>
public class Presupuesto
{
    public int IdPresupuesto { get; set; }
    public int IdTenant { get; set; }
    public int IdAmbito { get; set; }
    public int IdCategoria { get; set; }
    public int IdUsuario { get; set; }

    public decimal Importe { get; set; }
    public int Periodo { get; set; }
    public int Mes { get; set; }
    public int Anio { get; set; }

    public bool Activo { get; set; }
    public DateTime FechaCreacion { get; set; }

    /// <summary>
    /// Not computed here; whoever loads the budget must fill it, otherwise every derived value
    /// treats spending as 0.
    /// </summary>
    public decimal ImporteGastado { get; set; }

    public string PeriodoDescripcion => Periodo switch
    {
        1 => IdiomaHelper.T("Pre_PeriodoMensual"),
        2 => IdiomaHelper.T("Pre_PeriodoTrimestral"),
        3 => IdiomaHelper.T("Pre_PeriodoAnual"),
        _ => IdiomaHelper.T("App_Desconocido")
    };

    /// <summary>
    /// Unlike the goal model, this can go negative: spending 620 of 500 gives -120.
    /// </summary>
    public decimal ImporteRestante => Importe - ImporteGastado;

    /// <summary>
    /// Not capped: 620 of 500 gives 124.0. A budget of zero gives 0.
    /// </summary>
    public decimal PorcentajeUsado => Importe > 0 
        ? Math.Round((ImporteGastado / Importe) * 100m, 1) 
        : 0m;

    public bool EstaExcedido => ImporteGastado > Importe;

    /// <summary>
    /// Spending exactly the budget, 500 of 500, is 100% and still counts as a warning, because
    /// EstaExcedido needs strictly more.
    /// </summary>
    public bool EstaEnAviso => PorcentajeUsado >= 80m && !EstaExcedido;

    public string EstadoDescripcion
    {
        get
        {
            // Exceeded is tested before warning, so the status reflects the worst state.
            if (EstaExcedido) return IdiomaHelper.T("Pre_EstadoExcedido");
            if (EstaEnAviso) return IdiomaHelper.T("Pre_EstadoAviso");
            return IdiomaHelper.T("Pre_EstadoNormal");
        }
    }

    public string ResumenFormateado => $"{ImporteGastado:N2}€ de {Importe:N2}€ " +
                                       $"({PorcentajeUsado}%)";

    // Navegación
    public Categoria? Categoria { get; set; }
    public Ambito? Ambito { get; set; }
}
