/*
 * Models a savings goal. It stores a target amount, a current amount and the start, target and
 * achieved dates, and derives progress, the amount left, days left, the daily saving needed and
 * localized status texts from them. Every derived value is recomputed on each read from the stored
 * fields and DateTime.Today, so the results change from one day to the next without any call. All
 * user-facing text goes through IdiomaHelper.T resource keys.
 */
using HomeManager.Helpers;

namespace HomeManager.Models;

/// <summary>
/// Representa un objetivo de ahorro o logro local. 
/// Controla el importe actual versus el objetivo y estima los días necesarios para cumplirse.
/// </summary>
public class Meta
{
    public int IdMeta { get; set; }
    public int IdTenant { get; set; }
    public int IdAmbito { get; set; }
    public int IdUsuario { get; set; }

    public string Nombre { get; set; } = string.Empty;
    public string? Descripcion { get; set; }

    public decimal ImporteObjetivo { get; set; }
    public decimal ImporteActual { get; set; }

    public DateTime FechaInicio { get; set; }
    public DateTime? FechaObjetivo { get; set; }
    public DateTime? FechaConseguida { get; set; }

    public int Estado { get; set; }

    public string? Color { get; set; }
    public string? Icono { get; set; }
    public string? RutaImagen { get; set; }

    public bool Activo { get; set; }
    public DateTime FechaCreacion { get; set; }

    /// <summary>
    /// Only codes 1 to 4 have their own text. Any other stored value, including 0, shows the
    /// generic unknown text.
    /// </summary>
    public string EstadoDescripcion => Estado switch
    {
        1 => IdiomaHelper.T("Meta_EstadoProgreso"),
        2 => IdiomaHelper.T("Meta_EstadoConseguida"),
        3 => IdiomaHelper.T("Meta_EstadoAbandonada"),
        4 => IdiomaHelper.T("Meta_EstadoPausada"),
        _ => IdiomaHelper.T("App_Desconocido")
    };

    /// <summary>
    /// Clamped at zero, so going past the target gives 0 rather than a negative amount. For
    /// example, a current amount of 1200 against a target of 1000 gives 0.
    /// </summary>
    public decimal ImporteRestante => Math.Max(0m, ImporteObjetivo - ImporteActual);

    /// <summary>
    /// A target of zero or less returns 0 and avoids dividing by zero. For example, 250 of 1000
    /// gives 25.0, and 1200 of 1000 gives 120, which is capped at 100.
    /// </summary>
    public decimal PorcentajeConseguido => ImporteObjetivo > 0
        ? Math.Min(100m, Math.Round((ImporteActual / ImporteObjetivo) * 100m, 1))
        : 0m;

    /// <summary>
    /// Compares amounts only and ignores Estado. A goal marked abandoned still counts as achieved
    /// once the amount reaches the target.
    /// </summary>
    public bool EstaConseguida => ImporteActual >= ImporteObjetivo;

    public bool EstaEnProgreso => Estado == 1;

    /// <summary>
    /// TimeSpan.Days truncates, and past dates clamp to 0. So "due today" and "overdue" both give
    /// 0, and DiasRestantesDescripcion has to check EstaVencida first. AhorroDiarioNecesario
    /// divides by this value: 300 left over 30 days gives 10.00 a day, and 0 days gives the whole
    /// remaining amount.
    /// </summary>
    public int? DiasRestantes => FechaObjetivo.HasValue
        ? Math.Max(0, (FechaObjetivo.Value - DateTime.Today).Days)
        : null;

    /// <summary>
    /// Uses a strict comparison with midnight today, so a goal due today is not yet overdue. An
    /// achieved goal is never overdue.
    /// </summary>
    public bool EstaVencida => FechaObjetivo.HasValue && 
                               FechaObjetivo.Value < DateTime.Today && 
                               !EstaConseguida;

    /// <summary>
    /// Calcula cuánto dinero tendrías que ahorrar cada día para cumplir la meta exactamente en la fecha objetivo.
    /// </summary>
    public decimal AhorroDiarioNecesario => !FechaObjetivo.HasValue
        ? 0m
        : (DiasRestantes == 0 || DiasRestantes == null)
            ? ImporteRestante
            : Math.Round(ImporteRestante / DiasRestantes.Value, 2);

    /// <summary>
    /// The percentage comes already rounded to one decimal by PorcentajeConseguido. The N2 amounts
    /// follow the current culture.
    /// </summary>
    public string ResumenFormateado => $"{ImporteActual:N2}€ de {ImporteObjetivo:N2}€ " +
                                       $"({PorcentajeConseguido}%)";

    public string DiasRestantesDescripcion
    {
        get
        {
            // Achievement is checked first, so a goal that was reached after its date shows as
            // achieved, not overdue.
            if (EstaConseguida) return IdiomaHelper.T("Meta_DiasConseguida");
            if (FechaObjetivo == null) return IdiomaHelper.T("Meta_SinFecha");
            // This must come before the switch, because DiasRestantes clamps past dates to 0 and
            // would otherwise read as "today".
            if (EstaVencida) return IdiomaHelper.T("Meta_DiasVencida");

            // A FechaObjetivo value is known to exist here. For example, 5 days left formats the
            // Meta_DiasRestantes pattern with 5.
            return DiasRestantes switch
            {
                0 => IdiomaHelper.T("Meta_DiasHoy"),
                1 => IdiomaHelper.T("Meta_DiasManiana"),
                _ => string.Format(IdiomaHelper.T("Meta_DiasRestantes"), DiasRestantes)
            };
        }
    }

    // Navegación
    public Ambito? Ambito { get; set; }
    /// <summary>
    /// None of the computed members read the navigation objects, so they work whether or not these
    /// are loaded.
    /// </summary>
    public Usuario? Usuario { get; set; }
}
