/*
 * Stores a tenant setting as a key and a text value, optionally tied to one user. TipoDato only
 * labels the kind of value. The Como accessors parse Valor again on every read and never throw.
 */
namespace HomeManager.Models
{
    public class Configuracion
    {
        public int IdConfiguracion { get; set; }

        public int IdTenant { get; set; }

        public int? IdUsuario { get; set; }

        public string Clave { get; set; } = string.Empty;
        public string Valor { get; set; } = string.Empty;

        public int TipoDato { get; set; }

        public string? Descripcion { get; set; }

        public bool EsEditable { get; set; }

        public DateTime FechaModificacion { get; set; }

        public string TipoDatoDescripcion => TipoDato switch
        {
            1 => "Texto",
            2 => "Número",
            3 => "Boolean",
            4 => "JSON",
            5 => "Fecha",
            _ => "Desconocido"
        };

        /// <summary>
        /// A setting with no user id applies to the whole tenant.
        /// </summary>
        public bool EsGlobal => IdUsuario is null;

        public string ComoTexto => Valor;
        
        /// <summary>
        /// A failed parse falls back to 0, false, 0m or null; for example, Valor "abc" gives
        /// ComoEntero 0. Numbers and dates are parsed with the current culture, so "1,5" and "1.5"
        /// may read differently.
        /// </summary>
        public int ComoEntero => int.TryParse(Valor, out var v) ? v : 0;
        
        /// <summary>
        /// True only when Valor parses as the boolean true, in any letter case; all other text
        /// gives false.
        /// </summary>
        public bool ComoBoolean => bool.TryParse(Valor, out var v) && v;
        
        public decimal ComoDecimal => decimal.TryParse(Valor, out var v) ? v : 0m;
        
        public DateTime? ComoFecha => DateTime.TryParse(Valor, out var v) ? v : null;

        public Usuario? Usuario { get; set; }
    }
}
