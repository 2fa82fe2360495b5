namespace HomeManager.Helpers;

/// <summary>
/// Utilidades para cálculos y formateos de fechas
/// </summary>
public static class FechaHelper
{
    /// <summary>
    /// Formatea una fecha a dd/MM/yyyy
    /// </summary>
    public static string Formatear(DateTime fecha)
        => fecha.ToString("dd/MM/yyyy");

    /// <summary>
    /// Formatea una fecha y hora a dd/MM/yyyy HH:mm
    /// </summary>
    public static string FormatearConHora(DateTime fecha)
        => fecha.ToString("dd/MM/yyyy HH:mm");

    /// <summary>
    /// Formatea solo el mes y año: mayo 2025
    /// </summary>
    public static string FormatearMesAnio(DateTime fecha)
        => fecha.ToString("MMMM yyyy");

    /// <summary>
    /// Devuelve el primer día del mes
    /// </summary>
    public static DateTime PrimerDiaMes(int anio, int mes)
        => new DateTime(anio, mes, 1);

    /// <summary>
    /// Devuelve el último día del mes
    /// </summary>
    public static DateTime UltimoDiaMes(int anio, int mes)
        => new DateTime(anio, mes, DateTime.DaysInMonth(anio, mes));

    /// <summary>
    /// Devuelve el primer día del mes actual
    /// </summary>
    public static DateTime PrimerDiaMesActual()
        => PrimerDiaMes(DateTime.Today.Year, DateTime.Today.Month);

    /// <summary>
    /// Devuelve el último día del mes actual
    /// </summary>
    public static DateTime UltimoDiaMesActual()
        => UltimoDiaMes(DateTime.Today.Year, DateTime.Today.Month);

    /// <summary>
    /// Calcula la próxima fecha según periodicidad y días de intervalo personalizados
    /// </summary>
    public static DateTime? ProximaFecha(DateTime fechaBase, int periodicidad, int? intervaloDias = null)
    {
        // The int is cast without checking, so values outside the enum fall to the default arm and
        // return null, the same as Unico.
        return (Services.Periodicidad)periodicidad switch
        {
            Services.Periodicidad.Unico => null,
            Services.Periodicidad.Diario => fechaBase.AddDays(1),
            Services.Periodicidad.Semanal => fechaBase.AddDays(7),
            Services.Periodicidad.Quincenal => fechaBase.AddDays(15),
            Services.Periodicidad.Mensual => fechaBase.AddMonths(1),
            Services.Periodicidad.Bimestral => fechaBase.AddMonths(2),
            Services.Periodicidad.Trimestral => fechaBase.AddMonths(3),
            Services.Periodicidad.Cuatrimestral => fechaBase.AddMonths(4),
            Services.Periodicidad.Semestral => fechaBase.AddMonths(6),
            Services.Periodicidad.Anual => fechaBase.AddYears(1),
            Services.Periodicidad.Personalizada => intervaloDias.HasValue
                ? fechaBase.AddDays(intervaloDias.Value)
                : (DateTime?)null,
            _ => null
        };
    }

    /// <summary>
    /// Comprueba si una fecha cae dentro del mes indicado
    /// </summary>
    public static bool EsDelMes(DateTime fecha, int anio, int mes)
        => fecha.Year == anio && fecha.Month == mes;

    /// <summary>
    /// Devuelve descripción legible de cuándo vence: "Hoy", "Mañana", "En X días"
    /// </summary>
    public static string DescripcionAmigable(DateTime fecha)
    {
        var hoy = DateTime.Today;
        // Both sides are taken at midnight, so the time of day never shifts the count; yesterday
        // at 23:59 is still -1.
        var diferencia = (fecha.Date - hoy).Days;

        return diferencia switch
        {
            < -1 => $"Hace {Math.Abs(diferencia)} días",
            -1 => "Ayer",
            0 => "Hoy",
            1 => "Mañana",
            _ when diferencia <= 7 => $"En {diferencia} días",
            _ => Formatear(fecha)
        };
    }

    /// <summary>
    /// Devuelve la lista de meses del año como pares (número, nombre)
    /// </summary>
    public static List<(int numero, string nombre)> MesesDelAnio()
    {
        // Names come from the current culture; the first letter is raised because some cultures
        // give month names in lower case.
        return Enumerable.Range(1, 12)
            .Select(m => (m, new DateTime(2000, m, 1).ToString("MMMM")))
            .Select(x => (x.Item1, char.ToUpper(x.Item2[0]) + x.Item2[1..]))
            .ToList();
    }
}
