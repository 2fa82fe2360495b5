/*
 * Plain data row for a management scope, with one computed label that maps Tipo to a fixed text.
 */
using System;

namespace HomeManager.Models
{
    /// <summary>
    /// Representa un ámbito de gestión (familiar, personal o infantil).
    /// </summary>
    public class Ambito
    {
        public int IdAmbito { get; set; }
        public int IdTenant { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string? Descripcion { get; set; }
        /// <summary>
        /// In TipoDescripcion, Tipo 1, 2 and 3 map to Familiar, Personal and Infantil, and any
        /// other value shows Desconocido; these labels are literal strings, not keys passed to
        /// IdiomaHelper.T as in Alerta.
        /// </summary>
        public int Tipo { get; set; }
        public string? RutaImagen { get; set; }

        /// <summary>
        /// Usuario que creó el ámbito.
        /// </summary>
        public int IdCreadoPor { get; set; }
        public int IdPropietario { get; set; }
        public bool Activo { get; set; }
        public DateTime FechaCreacion { get; set; }

        /// <summary>
        /// Nombre del tipo de ámbito en texto.
        /// </summary>
        public string TipoDescripcion => Tipo switch
        {
            1 => "Familiar",
            2 => "Personal",
            3 => "Infantil",
            _ => "Desconocido"
        };
    }
}
