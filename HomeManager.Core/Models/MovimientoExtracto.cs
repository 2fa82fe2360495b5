/*
 * Holds one parsed bank-statement line: operation and value dates, concept code, income flag,
 * amount, two references and text. It also carries a flag set elsewhere marking a likely
 * duplicate.
 */
namespace HomeManager.Models
{
    public class MovimientoExtracto
    {
        public DateTime FechaOperacion { get; set; }
        public DateTime FechaValor     { get; set; }

        public int     CodigoConcepto { get; set; }
        public bool    EsIngreso      { get; set; }
        public decimal Importe        { get; set; }

        public string Referencia1 { get; set; } = string.Empty;
        public string Referencia2 { get; set; } = string.Empty;
        public string Descripcion { get; set; } = string.Empty;

        public bool EsDuplicadoProbable { get; set; }

        /// <summary>
        /// The sign comes from EsIngreso, not from Importe. For example, 25 with EsIngreso false
        /// gives "-25.00".
        /// </summary>
        public string ImporteFormateado => EsIngreso
            ? $"+{Importe:N2}"
            : $"-{Importe:N2}";
    }
}
