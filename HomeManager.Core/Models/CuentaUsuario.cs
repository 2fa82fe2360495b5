/*
 * Links one user to one account with ownership, operate and read flags. It derives a single access
 * level and a list of every granted permission.
 */
namespace HomeManager.Models
{
    public class CuentaUsuario
    {
        public int IdCuentaUsuario { get; set; }

        public int IdCuenta  { get; set; }
        public int IdUsuario { get; set; }

        public bool EsPropietario { get; set; }
        public bool PuedeOperar   { get; set; }
        public bool PuedeLeer     { get; set; }

        public DateTime FechaAlta { get; set; }

        public Cuenta?  Cuenta  { get; set; }
        public Usuario? Usuario { get; set; }

        /// <summary>
        /// Picks the strongest flag in the order owner, operate, read. For example, PuedeOperar
        /// true with PuedeLeer false still gives "Puede operar".
        /// </summary>
        public string NivelAccesoDescripcion => EsPropietario
            ? "Propietario"
            : PuedeOperar ? "Puede operar"
            : PuedeLeer ? "Solo lectura"
            : "Sin acceso";

        /// <summary>
        /// Adds each set flag in the fixed order owner, read, operation, joined by " | ". No flags
        /// gives an empty string.
        /// </summary>
        public string ResumenPermisos
        {
            get
            {
                var lista = new List<string>();
                if (EsPropietario) lista.Add("Propietario");
                if (PuedeLeer) lista.Add("Lectura");
                if (PuedeOperar) lista.Add("Operación");
                return string.Join(" | ", lista);
            }
        }
    }
}
