/*
 * Tracks a debt either owed by the user or owed to the user. It holds the total and paid amounts,
 * an interest rate, an optional instalment plan and several dates. Derived properties compute the
 * pending amount, percent paid, instalment counts, due-date checks and display strings from these
 * values at each read.
 */
namespace HomeManager.Models
{
    public class Deuda
    {
        public int IdDeuda { get; set; }

        public int IdTenant { get; set; }

        public int IdAmbito { get; set; }
        public int IdUsuario { get; set; }

        public string  Nombre      { get; set; } = string.Empty;
        public string? Descripcion { get; set; }

        public int Tipo { get; set; }

        /// <summary>
        /// Direccion 1 means the user owes, 2 means the user is owed.
        /// </summary>
        public int Direccion { get; set; }

        public decimal ImporteTotal    { get; set; }
        public decimal ImportePagado   { get; set; }
        public decimal TipoInteres     { get; set; }

        public int?     NumeroCuotas  { get; set; }
        public decimal? ImporteCuota  { get; set; }
        public int?     DiaPago       { get; set; }

        public DateTime  FechaInicio      { get; set; }
        public DateTime? FechaVencimiento { get; set; }
        public DateTime? FechaLiquidacion { get; set; }

        public int Estado { get; set; }

        public string? Acreedor       { get; set; }
        public string? RutaDocumento  { get; set; }

        public bool     Activo        { get; set; }
        public DateTime FechaCreacion { get; set; }

        public string TipoDescripcion => Tipo switch
        {
            1 => "Préstamo personal",
            2 => "Hipoteca",
            3 => "Tarjeta crédito",
            4 => "Deuda informal",
            5 => "Otro",
            _ => "Desconocido"
        };

        public string DireccionDescripcion => Direccion switch
        {
            1 => "Debo yo",
            2 => "Me deben",
            _ => "Desconocido"
        };

        public string EstadoDescripcion => Estado switch
        {
            1 => "Activa",
            2 => "Liquidada",
            3 => "En mora",
            4 => "Refinanciada",
            _ => "Desconocido"
        };

        public bool DeboDinero    => Direccion == 1;
        public bool MeDebenDinero => Direccion == 2;

        public bool EstaLiquidada => Estado == 2;

        /// <summary>
        /// Floored at zero, so paying 1200 on a total of 1000 gives 0.
        /// </summary>
        public decimal ImportePendiente => Math.Max(0, ImporteTotal - ImportePagado);

        /// <summary>
        /// Rounded to one decimal and capped at 100. For example, 250 of 1000 gives 25.0, and a
        /// zero or negative total gives 0.
        /// </summary>
        public decimal PorcentajePagado => ImporteTotal > 0
            ? Math.Min(100, Math.Round(ImportePagado / ImporteTotal * 100, 1))
            : 0;

        /// <summary>
        /// When set, this count replaces the estimate in CuotasPagadas.
        /// </summary>
        public int? CuotasPagadasSchedule { get; set; }

        /// <summary>
        /// Without a schedule count, the estimate is paid divided by the instalment amount, rounded
        /// down. For example, 450 paid with instalments of 200 gives 2. The result is null when the
        /// count or the instalment amount is missing, or when the instalment amount is 0.
        /// </summary>
        public int? CuotasPagadas => CuotasPagadasSchedule
            ?? (NumeroCuotas is null || ImporteCuota is null or 0
                ? null
                : (int)Math.Floor(ImportePagado / ImporteCuota.Value));
        
        /// <summary>
        /// Total instalments minus paid ones; null when either value is missing.
        /// </summary>
        public int? CuotasPendientes => NumeroCuotas is null || CuotasPagadas is null
            ? null
            : NumeroCuotas.Value - CuotasPagadas.Value;

        /// <summary>
        /// A null due date makes the comparison false. A settled debt is never overdue.
        /// </summary>
        public bool EstaVencida => FechaVencimiento < DateTime.Today && !EstaLiquidada;

        /// <summary>
        /// True when the due date falls between today and today plus dias, both ends included, and
        /// the debt is not settled. A null date gives false.
        /// </summary>
        public bool VenceEn(int dias) =>
            FechaVencimiento.HasValue &&
            FechaVencimiento.Value.Date <= DateTime.Today.AddDays(dias) &&
            FechaVencimiento.Value.Date >= DateTime.Today &&
            !EstaLiquidada;

        public string ResumenFormateado =>
            $"{ImportePendiente:N2}€ pendientes " +
            $"de {ImporteTotal:N2}€ ({PorcentajePagado}%)";

        /// <summary>
        /// For example, 2 paid of 12 gives "Cuota 2 de 12 (10 restantes)".
        /// </summary>
        public string ResumenCuotas =>
            CuotasPagadas is null
                ? string.Empty
                : $"Cuota {CuotasPagadas} " +
                  $"de {NumeroCuotas} " +
                  $"({CuotasPendientes} restantes)";

        public string TextoCuotas =>
            CuotasPagadas is null || NumeroCuotas is null
                ? string.Empty
                : $"{CuotasPagadas}/{NumeroCuotas}";

        public Ambito?  Ambito  { get; set; }
        public Usuario? Usuario { get; set; }
        
    }
}
