/*
 * Holds one statement period of a credit account: start and close dates, optional payment date and
 * total amount. Estado is a code where 0 means open, 1 generated and 2 paid. The three flags and
 * the description read that code, and other values show as "Desconocido".
 */
namespace HomeManager.Models
{
    public class CierreCredito
    {
        public int IdCierre { get; set; }

        public int IdTenant { get; set; }

        public int IdCuenta { get; set; }

        public DateTime  FechaInicio { get; set; }
        public DateTime  FechaCierre { get; set; }
        public DateTime? FechaPago   { get; set; }

        public decimal ImporteTotal { get; set; }

        public int Estado { get; set; }

        /// <summary>
        /// Id of the movement linked to this statement; null when there is none.
        /// </summary>
        public int? IdMovimientoGenerado { get; set; }

        public DateTime FechaCreacion { get; set; }

        public bool EstaAbierto => Estado == 0;

        public bool EstaGenerado => Estado == 1;

        public bool EstaPagado => Estado == 2;

        public string EstadoDescripcion => Estado switch
        {
            0 => "Abierto",
            1 => "Generado",
            2 => "Pagado",
            _ => "Desconocido"
        };

        public Cuenta? Cuenta { get; set; }

        public List<Movimiento> Movimientos { get; set; } = [];
    }
}
