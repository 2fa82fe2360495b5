/*
 * Stores one instalment of a debt: its number, due date, capital and interest split, total, state
 * and an optional linked movement. Estado 1 means paid.
 */
namespace HomeManager.Models
{
    public class CuotaDeuda
    {
        public int IdCuotaDeuda { get; set; }

        public int IdDeuda { get; set; }

        public int NumeroCuota { get; set; }

        public DateTime FechaVencimiento { get; set; }

        public decimal ImporteCapital { get; set; }
        public decimal ImporteInteres { get; set; }
        /// <summary>
        /// The total is stored on its own; this class never adds capital and interest together.
        /// </summary>
        public decimal ImporteTotal   { get; set; }

        public int  Estado            { get; set; }
        public int? IdMovimientoDeuda { get; set; }

        public DateTime FechaCreacion { get; set; }

        public bool EstaPagada => Estado == 1;
    }
}
