/*
 * Parses a bank statement file of fixed-width 80-character records into CuentaExtracto objects,
 * each holding its MovimientoExtracto entries, without touching the database. Parsear walks the
 * lines and keeps the current account and the last movement as state, so continuation records add
 * text to the movement before them and a closing record ends the block. MarcarDuplicados then
 * flags movements that already exist in the Movimiento table. ImportarMovimientos turns the chosen
 * ones into Movimiento rows through MovimientoService.Crear and counts results in a
 * ResultadoImportacionC43. Both database steps map an income to Tipo 2 and anything else to Tipo
 * 1, so the duplicate check compares like with like.
 */
using HomeManager.Models;
using HomeManager.Repositories;
using System.Text;

namespace HomeManager.Services;

// ===================================================================
// ResultadoImportacionC43
//
// Devuelto por ImportadorC43Service.ImportarMovimientos tras escribir en BD.
// ===================================================================
public class ResultadoImportacionC43
{
    public int    Importados   { get; set; }
    public int    Omitidos     { get; set; }
    /// <summary>
    /// Counts movements for which MovimientoService.Crear returned a failure result; an exception
    /// instead stops the import and sets MensajeError.
    /// </summary>
    public int    Errores      { get; set; }
    /// <summary>
    /// Success depends only on MensajeError, so a run with per-movement Errores still reports
    /// Exitoso as true.
    /// </summary>
    public bool   Exitoso      => string.IsNullOrEmpty(MensajeError);
    public string MensajeError { get; set; } = string.Empty;
}

// ===================================================================
// ImportadorC43Service
//
// Uso:
//   1. Parsear(rutaFichero)                       → List<CuentaExtracto>
//   2. MarcarDuplicados(extracto, idCuenta)        → marca EsDuplicadoProbable
//   3. ImportarMovimientos(seleccionados, ...)     → ResultadoImportacionC43
// ===================================================================
public static class ImportadorC43Service
{
    // ================================================================
    // PARSEAR — lee el fichero y devuelve la estructura C43
    // sin tocar la base de datos
    //
    // Devuelve List<CuentaExtracto>:
    //   - Cada registro Tipo 11 abre una cuenta.
    //   - Una cuenta puede contener N movimientos (Tipo 22).
    //   - Un mismo fichero puede contener varias cuentas.
    // ================================================================
    public static List<CuentaExtracto> Parsear(string rutaFichero)
    {
        // ISO-8859-1 maps each byte to one char, so character offsets in a line match byte offsets
        // in the record.
        var codificacion = Encoding.GetEncoding("iso-8859-1");
        var lineas       = File.ReadAllLines(rutaFichero, codificacion);

        var cuentasDevueltas = new List<CuentaExtracto>();
        
        // extracto is the account currently open, set by type 11 and cleared by type 88, and
        // movimientoActual is the last type 22 record; records that need one of them while it is
        // null are skipped.
        CuentaExtracto?       extracto      = null;
        MovimientoExtracto?   movimientoActual = null;

        foreach (var linea in lineas)
        {
            // Padding to 80 characters keeps every Substring within bounds for short lines;
            // missing fields then read as blanks, which parse to 0, empty text or today's date.
            var l = linea.PadRight(80);
            if (l.Length < 2) continue;

            // Unrecognised record types match no case and are ignored.
            var tipoRegistro = l.Substring(0, 2);

            switch (tipoRegistro)
            {
                // Cabecera de cuenta (Tipo 11)
                case "11":
                    movimientoActual = null;
                    // Type 11 layout: entity 2–5, office 6–9, check digits at 10 and 11, account
                    // 12–21, start and end dates 22–33 as ddmmyy, balance sign at 34, amount in
                    // cents 35–48, currency 49–51.
                    extracto = new CuentaExtracto
                    {
                        Entidad      = l.Substring( 2,  4).Trim(),
                        Oficina      = l.Substring( 6,  4).Trim(),
                        DC1          = l.Substring(10,  1).Trim(),
                        DC2          = l.Substring(11,  1).Trim(),
                        NumeroCuenta = l.Substring(12, 10).Trim(),
                        FechaInicio  = ParseFecha(l.Substring(22, 6)),
                        FechaFin     = ParseFecha(l.Substring(28, 6)),
                        SaldoInicial = ParseImporteConSigno(
                                           l.Substring(35, 14), l[34]),
                        Moneda       = l.Substring(49, 3).Trim()
                    };
                    // The account is added to the result at once, so movements and the final
                    // balance read later fill in this same object.
                    cuentasDevueltas.Add(extracto);
                    break;

                // Movimiento individual (Tipo 22)
                case "22":
                    // A movement before any account header, or after a type 88, has no account and
                    // is dropped.
                    if (extracto is null) break;

                    // Importe keeps only the magnitude, and the direction comes from offset 18,
                    // where '1' sets EsIngreso and any other character leaves it false; an
                    // unparsable concept code becomes 0.
                    var mov = new MovimientoExtracto
                    {
                        FechaOperacion = ParseFecha(l.Substring( 2, 6)),
                        FechaValor     = ParseFecha(l.Substring( 8, 6)),
                        CodigoConcepto = int.TryParse(
                                             l.Substring(14, 2), out int cod)
                                         ? cod : 0,
                        EsIngreso      = l[18] == '1',
                        Importe        = ParseImporteBruto(l.Substring(19, 14)),
                        Referencia1    = l.Substring(33, 19).Trim(),
                        Referencia2    = l.Substring(52,  9).Trim(),
                        Descripcion    = l.Substring(61, 19).Trim()
                    };

                    movimientoActual = mov;
                    extracto.Movimientos.Add(mov);
                    break;

                // Complemento concepto (Tipo 23)
                case "23":
                    // Types 23 and 24 are handled alike: two 38-character halves at offsets 2 and
                    // 40 are appended to the last movement's Descripcion.
                    if (movimientoActual is null) break;
                    AgregarComplemento(movimientoActual,
                                       l.Substring(2, 38),
                                       l.Substring(40, 38));
                    break;

                // Complemento libre (Tipo 24)
                case "24":
                    if (movimientoActual is null) break;
                    AgregarComplemento(movimientoActual,
                                       l.Substring(2, 38),
                                       l.Substring(40, 38));
                    break;

                // Cabecera de saldos (Tipo 33)
                case "33":
                    if (extracto is null) break;
                    // The final balance takes its sign from offset 52 and its amount from 53–66;
                    // clearing movimientoActual stops later complement records from attaching to
                    // the last movement.
                    extracto.SaldoFinal = ParseImporteConSigno(
                                              l.Substring(53, 14), l[52]);
                    movimientoActual = null;
                    break;

                // Fin de bloque (Tipo 88)
                case "88":
                    // After this, any type 22, 23, 24 or 33 record before the next type 11 is
                    // ignored.
                    extracto = null;
                    movimientoActual = null;
                    break;
            }
        }

        // Devolvemos la lista de TODAS las cuentas encontradas en el fichero.
        return cuentasDevueltas;
    }

    // ================================================================
    // AGREGAR COMPLEMENTO — añade texto a la descripción del mov.
    // ================================================================
    private static void AgregarComplemento(
        MovimientoExtracto mov, string parte1, string parte2)
    {
        // Each non-blank half is appended after a space and the result trimmed. Example:
        // Descripcion "RECIBO" with halves "LUZ" and blank gives "RECIBO LUZ"; an empty
        // Descripcion loses its leading space in the final Trim.
        var p1 = parte1.Trim();
        var p2 = parte2.Trim();

        if (!string.IsNullOrEmpty(p1))
            mov.Descripcion = mov.Descripcion + " " + p1;

        if (!string.IsNullOrEmpty(p2))
            mov.Descripcion = mov.Descripcion + " " + p2;

        mov.Descripcion = mov.Descripcion.Trim();
    }

    // ================================================================
    // MARCAR DUPLICADOS — consulta BD y marca EsDuplicadoProbable
    //
    // Coincidencia: misma cuenta + misma fecha + mismo importe + mismo tipo.
    // ================================================================
    public static void MarcarDuplicados(CuentaExtracto extracto, int idCuenta)
    {
        // Each movement runs its own query; the flag is overwritten, so a second call re-evaluates
        // against the table as it stands.
        foreach (var mov in extracto.Movimientos)
        {
            mov.EsDuplicadoProbable = ExisteMovimiento(
                idCuenta,
                mov.FechaOperacion,
                mov.Importe,
                mov.EsIngreso ? 2
                              : 1);
        }
    }

    private static bool ExisteMovimiento(
        int      idCuenta,
        DateTime fecha,
        decimal  importe,
        int      tipo)
    {
        try
        {
            // Matches on account, calendar day, exact amount and Tipo, leaving out rows with
            // Estado 4, so two distinct movements with the same amount on the same day also count
            // as a match.
            string sql =
                @"
                    SELECT COUNT(*) FROM Movimiento
                    WHERE IdCuenta = @idCuenta
                      AND date(FechaPrevista) = date(@fecha)
                      AND Importe = @importe
                      AND Tipo    = @tipo
                      AND Estado != 4;";

            var p = new Dictionary<string, object>
            {
                { "@idCuenta", idCuenta                         },
                { "@fecha",    fecha.ToString("yyyy-MM-dd")     },
                { "@importe",  importe                          },
                { "@tipo",     tipo                             }
            };

            var resultado = DataProviderFactory.Instancia
                                               .EjecutarEscalar(sql, p);
            // Convert.ToInt64 accepts whichever integer type the provider boxes for COUNT.
            return resultado is not null && Convert.ToInt64(resultado) > 0;
        }
        catch
        {
            // Any failure reads as not a duplicate, so marking continues with the flag false
            // instead of stopping.
            return false;
        }
    }

    // ================================================================
    // IMPORTAR MOVIMIENTOS — escribe en BD los aceptados
    //
    // Parámetros:
    //   movimientos → movimientos a importar
    //   idCuenta    → cuenta bancaria de destino
    //   idCategoria → categoría asignada
    //   idAmbito    → ámbito de trabajo
    //   idTenant    → propietario
    //   idUsuario   → para auditoría
    // ================================================================
    public static ResultadoImportacionC43 ImportarMovimientos(
        IEnumerable<MovimientoExtracto> movimientos,
        int                             idCuenta,
        int                             idCategoria,
        int                             idAmbito,
        int                             idTenant,
        int                             idUsuario)
    {
        var resultado = new ResultadoImportacionC43();

        try
        {
            // Movements are created one at a time with no transaction in this method, so an
            // exception partway leaves the earlier rows created and counted in Importados, with
            // MensajeError set.
            foreach (var mov in movimientos)
            {
                // A blank description falls back to Ingreso or Gasto according to EsIngreso.
                string descripcion = string.IsNullOrWhiteSpace(mov.Descripcion)
                    ? (mov.EsIngreso ? "Ingreso" : "Gasto")
                    : mov.Descripcion.Trim();

                // Every imported row gets the same cuenta and categoría. The operation date fills
                // both FechaPrevista and FechaConfirmacion, and FechaPrevista is the date
                // MarcarDuplicados compares on a later import. Referencia1 goes into Notas, or
                // null when empty.
                var movimiento = new Movimiento
                {
                    IdTenant          = idTenant,
                    IdAmbito          = idAmbito,
                    IdCuenta          = idCuenta,
                    IdCategoria       = idCategoria,
                    IdUsuario         = idUsuario,
                    Tipo              = mov.EsIngreso
                                        ? 2
                                        : 1,
                    Importe           = mov.Importe,
                    Descripcion       = descripcion,
                    Notas             = string.IsNullOrEmpty(mov.Referencia1)
                                        ? null
                                        : mov.Referencia1,
                    Estado            = 3,
                    FechaPrevista     = mov.FechaOperacion,
                    FechaConfirmacion = mov.FechaOperacion,
                    Periodicidad      = 0,
                    FechaCreacion     = DateTime.Now
                };

                // A failure result counts as an error and the loop moves on to the next movement.
                var r = MovimientoService.Crear(movimiento);
                if (r.Exitoso)
                    resultado.Importados++;
                else
                    resultado.Errores++;
            }
        }
        catch (Exception ex)
        {
            resultado.MensajeError = ex.Message;
        }

        return resultado;
    }

    // ================================================================
    // PARSEADORES INTERNOS
    // ================================================================

    private static DateTime ParseFecha(string ddmmyy)
    {
        // Input is ddmmyy; a short or non-numeric part, or an impossible value such as month 13,
        // yields today's date instead of throwing.
        if (ddmmyy.Length < 6) return DateTime.Today;

        if (!int.TryParse(ddmmyy.Substring(0, 2), out int dia))
            return DateTime.Today;
        if (!int.TryParse(ddmmyy.Substring(2, 2), out int mes))
            return DateTime.Today;
        if (!int.TryParse(ddmmyy.Substring(4, 2), out int anio))
            return DateTime.Today;

        // Two-digit years up to 30 map to 20xx and higher ones to 19xx: 25 becomes 2025 and 31
        // becomes 1931.
        anio += anio <= 30 ? 2000 : 1900;

        try { return new DateTime(anio, mes, dia); }
        catch { return DateTime.Today; }
    }

    /// <summary>
    /// Amounts are whole cents with no decimal point, so 00000000012345 becomes 123.45; blank text
    /// or anything long.TryParse rejects gives 0.
    /// </summary>
    private static decimal ParseImporteBruto(string s)
    {
        var texto = s.Trim();
        if (string.IsNullOrEmpty(texto)) return 0;
        if (!long.TryParse(texto, out long centimos)) return 0;
        return centimos / 100m;
    }

    private static decimal ParseImporteConSigno(string s, char dh)
    {
        var importe = ParseImporteBruto(s);
        // Only 'D' makes the amount negative; any other sign character, including a blank, leaves
        // it positive.
        return dh == 'D' ? -importe : importe;
    }
}
