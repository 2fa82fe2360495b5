namespace HomeManager.Models;

/// <summary>
/// Representa una instancia o cliente del sistema.
/// Mapea la tabla global Tenant.
/// </summary>
public class Tenant
{
    public int IdTenant { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public int Plan { get; set; }
    public int EstadoSuscripcion { get; set; }
    public DateTime FechaInicioPlan { get; set; }
    public DateTime? FechaFinPlan { get; set; }
    /// <summary>
    /// Limits are plain counts stored per tenant; nothing in this model enforces them.
    /// </summary>
    public int LimiteAmbitos { get; set; }
    public int LimiteUsuarios { get; set; }
    public int AlmacenamientoMB { get; set; }
    public string? ApiKey { get; set; }
    public DateTime FechaCreacion { get; set; }
    public bool Activo { get; set; }
}
