namespace HomeManager.Services;

/// <summary>
/// Periodicidad de los movimientos económicos
/// </summary>
public enum Periodicidad
{
    /// <summary>
    /// These numbers are what FechaHelper.ProximaFecha casts from; renumbering would change every
    /// stored recurrence.
    /// </summary>
    Unico = 0,
    Diario = 1,
    Semanal = 2,
    Quincenal = 3,
    Mensual = 4,
    Bimestral = 5,
    Trimestral = 6,
    Cuatrimestral = 7,
    Semestral = 8,
    Anual = 9,
    Personalizada = 10
}

/// <summary>
/// Tipo de movimiento económico
/// </summary>
public enum TipoMovimiento
{
    /// <summary>
    /// Numbering starts at 1, so a zero value does not match any defined member.
    /// </summary>
    Gasto = 1,
    Ingreso = 2
}

/// <summary>
/// Estado de un movimiento económico
/// </summary>
public enum EstadoMovimiento
{
    Previsto = 1,
    Pendiente = 2,
    Confirmado = 3,
    Anulado = 4
}

/// <summary>
/// Formato de exportación para backup
/// </summary>
public enum FormatoBackup
{
    Json,
    Sql,
    Csv
}
