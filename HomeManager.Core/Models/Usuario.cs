/*
 * Models a user account with a role code and an optional birth date. Age and minor status are
 * derived from the birth date and today's date.
 */
namespace HomeManager.Models;

/// <summary>
/// Representa un miembro en la tabla Usuario.
/// </summary>
public class Usuario
{
    public int IdUsuario { get; set; }
    public int IdTenant { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public int Rol { get; set; }
    public DateTime? FechaNacimiento { get; set; }
    public string? RutaImagen { get; set; }
    public bool Activo { get; set; }
    public DateTime FechaCreacion { get; set; }

    public string RolDescripcion => Rol switch
    {
        1 => "Administrador",
        2 => "Adulto",
        3 => "Menor",
        _ => "Desconocido"
    };

    public int Edad
    {
        get
        {
            // A missing birth date gives 0. EsMenor then treats that user as not a minor.
            if (!FechaNacimiento.HasValue) return 0;
            var hoy = DateTime.Today;
            int edad = hoy.Year - FechaNacimiento.Value.Year;
            // Subtracts one when this year's birthday has not arrived yet. For example, a 40-year
            // difference with the birthday next month gives 39.
            if (FechaNacimiento.Value.Date > hoy.AddYears(-edad)) edad--;
            return edad;
        }
    }

    /// <summary>
    /// An age of 0 is excluded, which covers both a missing birth date and a baby under one year.
    /// </summary>
    public bool EsMenor => Edad > 0 && Edad < 18;
}
