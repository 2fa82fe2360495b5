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

/// <summary>
/// Tipo de cuenta (ver Cuenta.TipoDescripcion)
/// </summary>
public enum TipoCuenta
{
    Corriente = 1,
    Ahorro = 2,
    Debito = 3,
    Credito = 4,
    TarjetaCredito = 4,
    Efectivo = 5,
    Cripto = 6,
    Otra = 7
}

/// <summary>
/// Tipo de categoría
/// </summary>
public enum TipoCategoria
{
    Gasto = 1,
    Ingreso = 2,
    Ambos = 3
}

/// <summary>
/// Estado de un ciclo de tarjeta de crédito (CierreCredito.Estado, campo int)
/// </summary>
public static class EstadoCierre
{
    public const int Abierto = 0;
    public const int Cerrado = 1;
    public const int Pagado = 2;
}

/// <summary>
/// Rol de un usuario
/// </summary>
public enum RolUsuario
{
    Administrador = 1,
    Adulto = 2,
    Menor = 3
}
