/*
 * Holds a parsed bank statement: the account code split into entity, office, check digits and
 * number, the currency, the period and the opening and closing balances. It also carries the
 * statement lines as MovimientoExtracto items.
 */
namespace HomeManager.Models
{
    public class CuentaExtracto
    {
        public string Entidad     { get; set; } = string.Empty;
        public string Oficina     { get; set; } = string.Empty;
        public string DC1         { get; set; } = string.Empty;
        public string DC2         { get; set; } = string.Empty;
        public string NumeroCuenta { get; set; } = string.Empty;
        public string Moneda      { get; set; } = "EUR";

        public DateTime FechaInicio  { get; set; }
        public DateTime FechaFin     { get; set; }
        public decimal  SaldoInicial { get; set; }
        public decimal  SaldoFinal   { get; set; }

        /// <summary>
        /// Joins the parts with no separators. ResumenCuenta shows the same parts with dashes,
        /// keeps DC1 and DC2 together and adds the line count.
        /// </summary>
        public string CuentaCompleta => $"{Entidad}{Oficina}{DC1}{DC2}{NumeroCuenta}";

        public List<MovimientoExtracto> Movimientos { get; set; } = [];

        public string ResumenCuenta =>
            $"{Entidad}-{Oficina}-{DC1}{DC2}-{NumeroCuenta}  " +
            $"({Movimientos.Count} movimientos)";
    }
}
