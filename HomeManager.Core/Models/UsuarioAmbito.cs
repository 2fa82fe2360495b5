/*
 * Links a user to a scope with an access level. The permission flags come from that level.
 */
namespace HomeManager.Models;

/// <summary>
/// Tabla de relación entre usuario y ámbito.
/// </summary>
public class UsuarioAmbito
{
    public int IdUsuarioAmbito { get; set; }
    public int IdUsuario { get; set; }
    public int IdAmbito { get; set; }
    public int NivelAcceso { get; set; }
    public DateTime FechaAlta { get; set; }

    public string NivelAccesoDescripcion => NivelAcceso switch
    {
        1 => "Solo lectura",
        2 => "Escritura",
        3 => "Administrador",
        _ => "Desconocido"
    };

    /// <summary>
    /// Levels are cumulative: 3 grants read, write and admin. A value of 0 or below grants nothing.
    /// </summary>
    public bool PuedeLeer => NivelAcceso >= 1;
    public bool PuedeEscribir => NivelAcceso >= 2;
    public bool EsAdministrador => NivelAcceso == 3;

    // Navegación
    public Usuario? Usuario { get; set; }
    public Ambito? Ambito { get; set; }
}
