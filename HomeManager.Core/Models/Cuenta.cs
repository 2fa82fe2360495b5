/*
 * Describes one account of a tenant and scope, such as a bank account, card, cash or crypto
 * wallet. It holds credit-card settings and the starting and current balances. Helper properties
 * derive a type label, the credit-card checks and display strings.
 */
namespace HomeManager.Models
{
    public class Cuenta
    {
        public int IdCuenta { get; set; }

        public int IdTenant { get; set; }

        public int IdAmbito { get; set; }

        public string Nombre  { get; set; } = string.Empty;
        public string Moneda  { get; set; } = "EUR";
        public bool   EsCripto { get; set; }

        public int Tipo { get; set; }

        public string? Entidad         { get; set; }
        public string? IBAN            { get; set; }
        public string? UltimosDigitos  { get; set; }

        /// <summary>
        /// Sets the decimal places used by SaldoFormateado; the default is 2.
        /// </summary>
        public int NumeroDecimales { get; set; } = 2;

        public decimal     SaldoInicial      { get; set; }
        public DateTime    FechaSaldoInicial { get; set; }

        public decimal? LimiteCredito         { get; set; }
        public int?     DiaCierreCredito      { get; set; }
        public int?     DiaPagoCredito        { get; set; }
        public int?     IdCuentaVinculada     { get; set; }
        public decimal? PrecioReferencia      { get; set; }
        public decimal? LimiteFraccionamiento { get; set; }
        public int      UmbralAlertaCredito   { get; set; } = 80;

        public string? Color      { get; set; }
        public string? RutaImagen { get; set; }

        public bool Activo { get; set; }

        public DateTime FechaCreacion { get; set; }

        /// <summary>
        /// SaldoActual is a plain settable value; this class does not compute it from SaldoInicial.
        /// </summary>
        public decimal SaldoActual { get; set; }

        // ------------------------------------------------------
        // Propiedades de apoyo
        // ------------------------------------------------------
        public string TipoDescripcion => Tipo switch
        {
            1 => "Cuenta corriente",
            2 => "Cuenta ahorro",
            3 => "Tarjeta débito",
            4 => "Tarjeta crédito",
            5 => "Efectivo",
            6 => "Criptomoneda",
            7 => "Otra",
            _ => "Desconocida"
        };

        /// <summary>
        /// Only Tipo 4 counts as a credit card.
        /// </summary>
        public bool EsTarjetaCredito => Tipo == 4;

        /// <summary>
        /// Subtracts today's day of the month from the closing day and accepts a gap of 0 to 5. For
        /// example, closing day 28 on the 25th gives 3, so true. On the 30th with closing day 2 the
        /// gap is -28, so the check does not roll over into the next month.
        /// </summary>
        public bool TieneProximoCierre =>
            EsTarjetaCredito
            && DiaCierreCredito.HasValue
            && (DiaCierreCredito.Value - DateTime.Today.Day) is >= 0 and <= 5;

        /// <summary>
        /// Formats with "N" plus the decimal count in the current culture. For example, 1234.5 with
        /// 2 decimals and EUR gives "1,234.50 EUR" under en-US.
        /// </summary>
        public string SaldoFormateado =>
            $"{SaldoActual.ToString("N" + NumeroDecimales)} {Moneda}";

        /// <summary>
        /// For example, "Visa" with last digits "1234" gives "Visa (...1234)".
        /// </summary>
        public string NombreCorto =>
            string.IsNullOrEmpty(UltimosDigitos) ? Nombre
                                                 : $"{Nombre} (...{UltimosDigitos})";
    }
}
