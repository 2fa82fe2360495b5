/*
 * Records one audit entry: which user did what action on which entity, with optional old and new
 * values, an IP address and a time. The Accion code 1 to 8 maps to a label and an icon, and other
 * values get a fallback.
 */
namespace HomeManager.Models
{
    public class LogActividad
    {
        public int IdLog { get; set; }

        public int IdTenant { get; set; }

        public int IdUsuario { get; set; }

        public int? IdAmbito { get; set; }

        public int Accion { get; set;}
        public string EntidadAfectada { get; set; } = string.Empty;
        public int? IdEntidadAfectada { get; set; }

        public string? ValorAnterior { get; set; }
        public string? ValorNuevo { get; set; }

        public string? DireccionIP { get; set; } 
        public DateTime FechaAccion { get; set; }

        /// <summary>
        /// Codes 1 to 8 cover create, modify, delete, confirm, access, export, password change and
        /// ownership transfer.
        /// </summary>
        public string AccionDescripcion => Accion switch
        {
            1 => "Crear",
            2 => "Modificar",
            3 => "Eliminar",
            4 => "Confirmar",
            5 => "Acceder",
            6 => "Exportar",
            7 => "Cambio de contraseña",
            8 => "Traspaso de propiedad",
            _ => "Desconocida"
        };

        public string IconoAccion => Accion switch
        {
            1 => "➕",
            2 => "✏️",
            3 => "🗑️",
            4 => "✅",
            5 => "👁️",
            6 => "📤",
            7 => "🔑",
            8 => "🔄",
            _ => "❓"
        };

        /// <summary>
        /// The pattern is "[dd/MM/yyyy HH:mm] label en entity", with " (ID: n)" appended only when
        /// the id is present, for example "... Crear en Cuenta (ID: 7)". The "/" in the format is
        /// replaced by the culture's date separator.
        /// </summary>
        public string ResumenLog =>
            $"[{FechaAccion:dd/MM/yyyy HH:mm}] {AccionDescripcion} " +
            $"en {EntidadAfectada}" +
            (IdEntidadAfectada.HasValue ? $" (ID: {IdEntidadAfectada})" : string.Empty);

        /// <summary>
        /// True when either the old or the new value has text; both null or empty gives false.
        /// </summary>
        public bool TieneCambios =>
            !string.IsNullOrEmpty(ValorAnterior) ||
            !string.IsNullOrEmpty(ValorNuevo);

        public string FechaFormateada =>
            FechaAccion.ToString("dd/MM/yyyy HH:mm:ss");

        public Usuario? Usuario { get; set; }

        public Ambito? Ambito { get; set; }
    }
}
