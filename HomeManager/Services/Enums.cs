/*
 * Enumerations for recurrence periods, movement states and kinds, and backup file formats.
 */
namespace HomeManager.Services
{
    public enum Periodicidad
    {
        Unico, Diario, Semanal, Quincenal, Mensual, Bimestral, Trimestral, Cuatrimestral, Semestral, Anual, Personalizada
    }

    public enum EstadoMovimiento
    {
        /// <summary>
        /// Numbering starts at 1, so a default zero value matches no named state.
        /// </summary>
        Previsto = 1, Pendiente, Confirmado, Anulado
    }

    public enum TipoMovimiento
    {
        Gasto = 1, Ingreso
    }

    public enum FormatoBackup
    {
        Json, Sql, Csv
    }
}
