/*
 * Describes a purchase split into instalments on a credit account. It stores the total, the
 * instalment count, the annual rate, the instalment amount and a paid counter. All derived totals
 * multiply ImporteCuota by instalment counts, never the interest rate. The numeric mode and state
 * codes are turned into flags and labels.
 */
namespace HomeManager.Models
{
    public class FraccionamientoCredito
    {
        public int IdFraccionamiento { get; set; }

        public int  IdTenant         { get; set; }
        public int  IdAmbito         { get; set; }
        public int  IdCuenta         { get; set; }
        public int? IdMovimientoOrigen { get; set; }
        public int  IdCategoria       { get; set; }

        public string  Descripcion { get; set; } = string.Empty;
        public string? Notas       { get; set; }

        public decimal ImporteTotal   { get; set; }
        public int     NumCuotas      { get; set; }
        public decimal TasaInteresAnual { get; set; }
        public decimal ImporteCuota   { get; set; }

        public DateTime FechaPrimeraCuota { get; set; }

        /// <summary>
        /// Stored counter of paid instalments; the remaining count, the estimated paid amount and
        /// the percent all come from it.
        /// </summary>
        public int      CuotasPagadas        { get; set; }
        public bool     EsPromocion           { get; set; }
        public DateTime? FechaFinPromocion    { get; set; }

        /// <summary>
        /// ModoCuota, Estado and Activo default to 1, 1 and true, meaning normal card charge,
        /// active.
        /// </summary>
        public int      ModoCuota { get; set; } = 1;
        public int      Estado    { get; set; } = 1;
        public bool     Activo    { get; set; } = true;
        public DateTime FechaCreacion { get; set; }

        /// <summary>
        /// Floored at zero, so overpaying never gives a negative count.
        /// </summary>
        public int     CuotasRestantes      => Math.Max(0, NumCuotas - CuotasPagadas);
        /// <summary>
        /// For example, 12 instalments of 50 give 600. With ImporteTotal 570, InteresTotal is 30;
        /// if instalments sum below the total, the interest is 0.
        /// </summary>
        public decimal ImporteTotalConIntereses => ImporteCuota * NumCuotas;
        public decimal InteresTotal            => Math.Max(0, ImporteTotalConIntereses - ImporteTotal);
        public decimal ImportePagadoEstimado   => ImporteCuota * CuotasPagadas;
        /// <summary>
        /// For example, 600 minus 4 paid instalments of 50 leaves 400, floored at zero.
        /// </summary>
        public decimal ImportePendiente        => Math.Max(0, ImporteTotalConIntereses - ImportePagadoEstimado);

        /// <summary>
        /// For example, 4 of 12 gives 33.3, capped at 100; zero instalments give 0.
        /// </summary>
        public decimal PorcentajeCompletado => NumCuotas > 0
            ? Math.Min(100, Math.Round(CuotasPagadas / (decimal)NumCuotas * 100, 1))
            : 0;

        public bool EstaActivo
            => Estado == 1;
        public bool EstaCompletado
            => Estado == 2;
        public bool EstaCancelado
            => Estado == 3;

        /// <summary>
        /// True only for an active promotion whose end date falls between today and 30 days ahead,
        /// both included.
        /// </summary>
        public bool PromocionProximaAVencer
            => EsPromocion
               && FechaFinPromocion.HasValue
               && FechaFinPromocion.Value.Date <= DateTime.Today.AddDays(30)
               && FechaFinPromocion.Value.Date >= DateTime.Today
               && EstaActivo;

        public string ModoCuotaDescripcion => ModoCuota switch
        {
            1 => "Cargo en tarjeta (normal)",
            2 => "Cargo agrupado mensual",
            3 => "Cargo independiente",
            _ => "Desconocido"
        };

        public string EstadoDescripcion => Estado switch
        {
            1 => "Activo",
            2 => "Completado",
            3 => "Cancelado",
            _ => "Desconocido"
        };

        public string ResumenCuotas =>
            $"{CuotasPagadas}/{NumCuotas} ({CuotasRestantes} restantes)";

        /// <summary>
        /// For example, "50.00 €/mes · Total 600.00 € (30.00 € de interés)". When there is no
        /// interest it ends with " · Sin interés".
        /// </summary>
        public string ResumenImporte =>
            $"{ImporteCuota:N2} €/mes · Total {ImporteTotalConIntereses:N2} €" +
            (InteresTotal > 0 ? $" ({InteresTotal:N2} € de interés)" : " · Sin interés");

        /// <summary>
        /// Plain settable text; this class does not derive it from IdCuenta.
        /// </summary>
        public string NombreCuenta { get; set; } = string.Empty;
    }
}
