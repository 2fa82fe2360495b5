/*
 * Stores one category of a tenant and scope. Categories form a tree through an optional parent id
 * and the loaded CategoriaPadre and Hijas links. Computed properties turn the numeric type into a
 * label and build the full path text.
 */
namespace HomeManager.Models
{
    public class Categoria
    {
        public int IdCategoria { get; set; }

        public int IdTenant { get; set; }

        public int IdAmbito { get; set; }

        public int? IdCategoriaPadre { get; set; }

        public string Nombre         { get; set; } = string.Empty;
        public string? Descripcion   { get; set; }
        public string? Icono         { get; set; }
        public string? Color         { get; set; }

        public int Tipo { get; set; }

        public int Orden { get; set; }

        public bool Activo { get; set; }

        public bool EsSistema { get; set; }

        public DateTime FechaCreacion { get; set; }

        /// <summary>
        /// Maps Tipo as 1 expense, 2 income and 3 both; any other value gives "Desconocido".
        /// </summary>
        public string TipoDescripcion => Tipo switch
        {
            1 => "Gasto",
            2 => "Ingreso",
            3 => "Ambos",
            _ => "Desconocido"
        };
        
        /// <summary>
        /// The root test reads only the parent id, never the loaded CategoriaPadre link.
        /// </summary>
        public bool EsRaiz => !IdCategoriaPadre.HasValue;

        public List<Categoria> Hijas { get; set; } = [];

        public Categoria?  CategoriaPadre { get; set; }

        /// <summary>
        /// Recurses up through the loaded parents. For example, parent "Casa" with child "Luz"
        /// gives "Casa &gt; Luz". When CategoriaPadre is not loaded, the result is just Nombre,
        /// even if IdCategoriaPadre is set.
        /// </summary>
        public string RutaCompleta => CategoriaPadre is null
            ? Nombre
            : $"{CategoriaPadre.RutaCompleta} > {Nombre}";
    }
}
