/*
 * Models a single income or expense entry. A numeric code for type, status, payment method and
 * periodicity is mapped to localized text and boolean helpers. The amount gets its sign and its
 * "+"/"-" display from the type. Overdue status and days to due are worked out against
 * DateTime.Today. Self-references through IdMovimientoPadre and MovimientosHijos link a recurring
 * parent to the entries generated from it.
 */
using HomeManager.Helpers;

namespace HomeManager.Models;

/// <summary>
/// Representa un movimiento financiero (ingreso o gasto).
/// Mapea exactamente a la tabla Movimiento.
/// </summary>
public class Movimiento
{
    public int IdMovimiento { get; set; }
    public int IdTenant { get; set; }
    public int IdAmbito { get; set; }
    public int IdCuenta { get; set; }
    public int IdCategoria { get; set; }
    public int IdUsuario { get; set; }

    /// <summary>
    /// 1 means expense and 2 means income. Only 1 makes the amount negative in ImporteConSigno and
    /// ImporteFormateado.
    /// </summary>
    public int Tipo { get; set; }
    public decimal Importe { get; set; }
    public string Descripcion { get; set; } = string.Empty;
    public string? Notas { get; set; }
    public int? MetodoPago { get; set; }
    /// <summary>
    /// 1 is forecast, 2 is pending, 3 is confirmed and 4 is cancelled. Only 3 and 4 stop the entry
    /// from counting as overdue.
    /// </summary>
    public int Estado { get; set; }

    public DateTime FechaPrevista { get; set; }
    public DateTime? FechaConfirmacion { get; set; }

    /// <summary>
    /// 0 means a one-off entry, and any positive value makes EsPeriodico true. Code 10 is the
    /// custom option; the other codes are the fixed intervals listed in PeriodicidadDescripcion.
    /// </summary>
    public int Periodicidad { get; set; }
    /// <summary>
    /// A value here makes EsHijo true.
    /// </summary>
    public int? IdMovimientoPadre { get; set; }
    public bool EsPlantilla { get; set; }
    public int? IntervaloDias { get; set; }
    public int? DiaSemana { get; set; }
    public int? DiaDelMes { get; set; }
    public DateTime? FechaFinRepeticion { get; set; }

    public string? RutaDocumento { get; set; }
    public DateTime FechaCreacion { get; set; }

    public int? IdMeta { get; set; }
    public int? IdMovimientoPeriodico { get; set; }
    public int? IdFraccionamiento { get; set; }
    public int? IdCierre { get; set; }
    public bool PospuestoSiguienteCiclo { get; set; }

    // Propiedades de Tarjeta de Crédito
    public bool EsCuotaTarjeta { get; set; }
    public int? TotalCuotasTarjeta { get; set; }
    public int? NumeroCuotaTarjeta { get; set; }
    public bool EsSistema { get; set; }

    // Propiedades descriptivas de solo lectura
    public string TipoDescripcion => Tipo switch
    {
        1 => IdiomaHelper.T("Mov_TipoGasto"),
        2 => IdiomaHelper.T("Mov_TipoIngreso"),
        _ => IdiomaHelper.T("App_Desconocido")
    };

    public string EstadoDescripcion => Estado switch
    {
        1 => IdiomaHelper.T("Mov_EstadoPrevisto"),
        2 => IdiomaHelper.T("Mov_EstadoPendiente"),
        3 => IdiomaHelper.T("Mov_EstadoConfirmado"),
        4 => IdiomaHelper.T("Mov_EstadoAnulado"),
        _ => IdiomaHelper.T("App_Desconocido")
    };

    /// <summary>
    /// A null MetodoPago and any unknown code both fall to the "not specified" text.
    /// </summary>
    public string MetodoPagoDescripcion => MetodoPago switch
    {
        1 => IdiomaHelper.T("Mov_MetDomiciliacion"),
        2 => IdiomaHelper.T("Mov_MetDebito"),
        3 => IdiomaHelper.T("Mov_MetCredito"),
        4 => IdiomaHelper.T("Mov_MetTransferencia"),
        5 => IdiomaHelper.T("Mov_MetEfectivo"),
        6 => IdiomaHelper.T("Mov_MetBizum"),
        7 => IdiomaHelper.T("Mov_MetCheque"),
        8 => IdiomaHelper.T("Mov_MetOtro"),
        _ => IdiomaHelper.T("Mov_MetNoEspecificado")
    };

    public string PeriodicidadDescripcion => Periodicidad switch
    {
        0 => IdiomaHelper.T("Mov_PeriUnico"),
        1 => IdiomaHelper.T("Mov_PeriDiario"),
        2 => IdiomaHelper.T("Mov_PeriSemanal"),
        3 => IdiomaHelper.T("Mov_PeriQuincenal"),
        4 => IdiomaHelper.T("Mov_PeriMensual"),
        5 => IdiomaHelper.T("Mov_PeriBimestral"),
        6 => IdiomaHelper.T("Mov_PeriTrimestral"),
        7 => IdiomaHelper.T("Mov_PeriCuatrimestral"),
        8 => IdiomaHelper.T("Mov_PeriSemestral"),
        9 => IdiomaHelper.T("Mov_PeriAnual"),
        10 => IdiomaHelper.T("Mov_PeriPersonalizada"),
        _ => IdiomaHelper.T("App_Desconocido")
    };

    // Helpers de estado
    public bool EsGasto => Tipo == 1;
    public bool EsIngreso => Tipo == 2;
    public bool EstaConfirmado => Estado == 3;
    public bool EstaAnulado => Estado == 4;
    public bool EsPendiente => Estado == 2;
    public bool EsPrevisto => Estado == 1;
    public bool EsPeriodico => Periodicidad > 0;
    public bool EsHijo => IdMovimientoPadre.HasValue;
    public bool TieneMeta => IdMeta.HasValue;

    /// <summary>
    /// Signs the amount from Tipo: an expense of 50 gives -50. Income, and any unknown type, keeps
    /// the stored value unchanged.
    /// </summary>
    public decimal ImporteConSigno => EsGasto ? -Importe : Importe;

    /// <summary>
    /// Any type other than expense gets a "+" prefix. If a negative amount were stored, it would
    /// print with both signs.
    /// </summary>
    public string ImporteFormateado => EsGasto ? $"-{Importe:N2} €" : $"+{Importe:N2} €";

    /// <summary>
    /// Only forecast or pending entries, or ones with an unknown status, dated strictly before
    /// today count as overdue. An entry dated today does not.
    /// </summary>
    public bool EstaVencido => !EstaConfirmado && !EstaAnulado && FechaPrevista < DateTime.Today;

    /// <summary>
    /// Negative once the date has passed: an entry due two days ago gives -2. Confirmed or
    /// cancelled entries give 0, the same as an entry due today.
    /// </summary>
    public int DiasParaVencer => EstaConfirmado || EstaAnulado 
        ? 0 
        : (FechaPrevista - DateTime.Today).Days;

    // Propiedades de navegación
    public Cuenta? Cuenta { get; set; }
    public Categoria? Categoria { get; set; }
    public Usuario? Usuario { get; set; }
    public Movimiento? MovimientoPadre { get; set; }
    public Meta? Meta { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can add children without a null check.
    /// </summary>
    public List<Movimiento> MovimientosHijos { get; set; } = [];
}
