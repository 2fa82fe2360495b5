namespace HomeManager.Models;

/// <summary>
/// Representa un pago individual dentro de un plan de pagos personalizado.
/// </summary>
public class PlanPagoPeriodico
{
    public int IdPlan { get; set; }
    public int IdPeriodico { get; set; }

    public int Mes { get; set; }
    /// <summary>
    /// Day is stored as given; nothing here checks that it exists in the chosen month.
    /// </summary>
    public int Dia { get; set; }
    public decimal Importe { get; set; }

    /// <summary>
    /// Month names are fixed Spanish text, not translated through IdiomaHelper; values outside 1 to
    /// 12 show "-".
    /// </summary>
    public string MesDescripcion => Mes switch
    {
        1 => "Enero",
        2 => "Febrero",
        3 => "Marzo",
        4 => "Abril",
        5 => "Mayo",
        6 => "Junio",
        7 => "Julio",
        8 => "Agosto",
        9 => "Septiembre",
        10 => "Octubre",
        11 => "Noviembre",
        12 => "Diciembre",
        _ => "-"
    };
}
