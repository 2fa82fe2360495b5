namespace HomeManager.Models;

/// <summary>
/// Representa la sesión recordada en el equipo local (guardada en un fichero JSON, ConfiguracionHelper.RutaSesionLocal).
/// </summary>
public class SesionLocal
{
    public int IdTenant { get; set; }
    public int IdUsuario { get; set; }
    public int IdAmbito { get; set; }
    public DateTime UltimoLogin { get; set; }
    /// <summary>
    /// Stored alongside the ids so a remembered session can be tied to the Windows account that
    /// created it.
    /// </summary>
    public string UsuarioWindows { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
}
