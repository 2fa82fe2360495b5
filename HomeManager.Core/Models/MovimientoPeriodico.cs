/*
 * Defines a recurring income or expense rule with a base amount, account, category, start and end
 * dates and a periodicity code. Code 5 means a payment plan whose individual month, day and amount
 * rows live in PlanPagos. Its codes are not the same as Movimiento.Periodicidad: here 1 is
 * monthly, whereas there monthly is 4.
 */
using HomeManager.Helpers;

namespace HomeManager.Models;

/// <summary>
/// Representa un movimiento recurrente.
/// Controla la generación automática de transacciones futuras.
/// </summary>
public class MovimientoPeriodico
{
    public int IdPeriodico { get; set; }
    public int IdTenant { get; set; }
    public int IdAmbito { get; set; }
    public int IdUsuario { get; set; }

    public string Nombre { get; set; } = string.Empty;
    public string? Descripcion { get; set; }

    public int IdCategoria { get; set; }
    public int IdCuenta { get; set; }
    public int TipoMovimiento { get; set; }
    public decimal ImporteBase { get; set; }

    /// <summary>
    /// Codes 1 to 4 are fixed intervals, and 5 marks a payment plan, which sets EsPlanPagos.
    /// </summary>
    public int TipoPeriodicidad { get; set; }
    public int DiaDelMes { get; set; }

    public DateTime FechaInicio { get; set; }
    public DateTime? FechaFin { get; set; }

    /// <summary>
    /// Defaults to 7 days of advance notice, and the rule starts active, for objects created in
    /// code.
    /// </summary>
    public int DiasAntelacionAviso { get; set; } = 7;
    public bool Activo { get; set; } = true;

    public DateTime FechaCreacion { get; set; }

    public int? IdDeuda { get; set; }

    public string TipoPeriodicidadDescripcion => TipoPeriodicidad switch
    {
        1 => IdiomaHelper.T("Per_TipoMensual"),
        2 => IdiomaHelper.T("Per_TipoTrimestral"),
        3 => IdiomaHelper.T("Per_TipoSemestral"),
        4 => IdiomaHelper.T("Per_TipoAnual"),
        5 => IdiomaHelper.T("Per_TipoPlanPagos"),
        _ => IdiomaHelper.T("App_Desconocido")
    };

    public string TipoMovimientoDescripcion => TipoMovimiento switch
    {
        1 => IdiomaHelper.T("Mov_TipoGasto"),
        2 => IdiomaHelper.T("Mov_TipoIngreso"),
        _ => IdiomaHelper.T("App_Desconocido")
    };

    /// <summary>
    /// Only 1 counts as an expense. Code 2 and any unknown value are treated as not an expense.
    /// </summary>
    public bool EsGasto => TipoMovimiento == 1;
    public bool EsPlanPagos => TipoPeriodicidad == 5;

    // Navegación
    public Categoria? Categoria { get; set; }
    public Cuenta? Cuenta { get; set; }
    /// <summary>
    /// Starts empty. It only has meaning when EsPlanPagos is true.
    /// </summary>
    public List<PlanPagoPeriodico> PlanPagos { get; set; } = [];
}
