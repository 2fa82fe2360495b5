/*
 * Records a purchased item's warranty: product details, price, purchase date, standard and
 * optional extended end dates, and seller contacts. Computed properties find the effective end
 * date, the days left and the expiry windows. They build a status text from those checks, plus the
 * years of use.
 */
namespace HomeManager.Models
{
    public class Garantia
    {
        public int IdGarantia { get; set; }

        public int IdTenant { get; set; }

        public int IdAmbito { get; set; }

        public int IdUsuario { get; set; }

        public string  Nombre      { get; set; } = string.Empty;
        public string? Descripcion { get; set; }
        public string? Marca       { get; set; }
        public string? Modelo      { get; set; }
        public string? NumeroSerie { get; set; }

        public int Tipo { get; set; }

        public decimal?  PrecioCompra     { get; set; }
        public DateTime  FechaCompra      { get; set; }
        public DateTime  FechaFinGarantia { get; set; }
        public DateTime? FechaFinGarantiaExtendida { get; set; }

        public string? Tienda    { get; set; }
        public string? Proveedor { get; set; }
        public string? Telefono  { get; set; }
        public string? Email     { get; set; }
        public string? Web       { get; set; }

        public string? NumeroContrato { get; set; }

        public string? RutaDocumento { get; set; }
        public string? RutaImagen    { get; set; }

        public bool     Activo        { get; set; }
        public DateTime FechaCreacion { get; set; }

        public string TipoDescripcion => Tipo switch
        {
            1 => "Electrodoméstico",
            2 => "Electrónica",
            3 => "Informática",
            4 => "Móvil y tablet",
            5 => "Vehículo",
            6 => "Hogar y bricolaje",
            7 => "Muebles",
            8 => "Ropa y calzado",
            9 => "Juguetes",
            10 => "Otro",
            _ => "Desconocido"
        };

        /// <summary>
        /// Compared against today at midnight, so an end date of today still counts as valid.
        /// </summary>
        public bool GarantiaVigente =>
            FechaFinGarantia >= DateTime.Today;

        public bool GarantiaExtendidaVigente =>
            FechaFinGarantiaExtendida.HasValue &&
            FechaFinGarantiaExtendida.Value >= DateTime.Today;

        public bool EstaEnGarantia =>
            GarantiaVigente || GarantiaExtendidaVigente;

        /// <summary>
        /// Uses the later of the standard and extended end dates.
        /// </summary>
        public DateTime FechaFinGarantiaEfectiva =>
            FechaFinGarantiaExtendida.HasValue &&
            FechaFinGarantiaExtendida.Value > FechaFinGarantia
                ? FechaFinGarantiaExtendida.Value
                : FechaFinGarantia;

        /// <summary>
        /// Whole days from today to the effective end, floored at 0, so an expired warranty gives 0
        /// rather than a negative number.
        /// </summary>
        public int DiasRestantesGarantia
        {
            get
            {
                var dias = (FechaFinGarantiaEfectiva - DateTime.Today).Days;
                return Math.Max(0, dias);
            }
        }

        /// <summary>
        /// Both limits are inclusive: today and today plus dias.
        /// </summary>
        public bool VenceEn(int dias)
        {
            return FechaFinGarantiaEfectiva <= DateTime.Today.AddDays(dias) &&
                   FechaFinGarantiaEfectiva >= DateTime.Today;
        }

        public bool GarantiaProximaVencer => VenceEn(30);

        /// <summary>
        /// Subtracts calendar years only. For example, an item bought in December of last year
        /// shows 1 year in January.
        /// </summary>
        public int AniosDeUso
            => DateTime.Today.Year - FechaCompra.Year;

        /// <summary>
        /// Checks in order: expired; then within 30 days or up to 90 days gives "Vence en N días";
        /// otherwise "En garantía". For example, 45 days left gives "Vence en 45 días".
        /// </summary>
        public string EstadoGarantia => !EstaEnGarantia
            ? "Garantía caducada"
            : GarantiaProximaVencer
                ? $"Vence en {DiasRestantesGarantia} días"
                : DiasRestantesGarantia <= 90
                    ? $"Vence en {DiasRestantesGarantia} días"
                    : "En garantía";

        public string VidaUtilFormateada => AniosDeUso switch
        {
            0 => "Menos de 1 año",
            1 => "1 año",
            _ => $"{AniosDeUso} años"
        };

        /// <summary>
        /// Trim drops the trailing space when Modelo is missing. For example, "TV", "Sony" and no
        /// model give "TV - Sony".
        /// </summary>
        public string ResumenFormateado =>
            $"{Nombre} - {Marca} {Modelo}".Trim();

        public Ambito?  Ambito  { get; set; }
        public Usuario? Usuario { get; set; }
        
    }
}
