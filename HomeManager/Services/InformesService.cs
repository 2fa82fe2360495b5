/*
 * Builds the report queries behind a home-finance screen and runs them through
 * DataProviderFactory.Instancia.EjecutarConsulta, each scoped to one ambit (idAmbito) and, for the
 * period reports, to a year plus an optional month (0 means the whole year). Every query method
 * reads the connection configuration on each call and picks the date syntax from it:
 * YEAR()/MONTH() when Motor is SqlServer, MariaDB or MySQL, and strftime() otherwise.
 * ObtenerResumen takes these fragments from ObtenerFragmentosFecha, while the other methods repeat
 * the same check inline. Parameters travel as a dictionary keyed by placeholder name, and
 * ExportarCsv writes any of the returned tables to disk. Errors are swallowed: the methods return
 * an empty table, an empty string or a list holding the current year.
 */
using HomeManager.Helpers;
using HomeManager.Repositories;
using System.Data;

namespace HomeManager.Services
{
    /// <summary>
    /// Capa de servicio de Informes.
    ///
    /// Proporciona análisis por período, por categoría,
    /// por cuenta, comparación de presupuestos con lo ejecutado,
    /// visión de deudas y garantías, y exportación CSV.
    ///
    /// Parámetros: idAmbito, mes (0 = año completo), año.
    /// </summary>
    public static class InformesService
    {
        // ────────────────────────────────────────
        // Utilidad — construcción de filtros de
        // fecha según el motor relacional activo
        // ────────────────────────────────────────
        /// <summary>
        /// Construye los fragmentos SQL de filtro de año y mes
        /// adaptados al motor relacional activo.
        /// SqlServer/MariaDB/MySQL usan funciones YEAR()/MONTH().
        /// SQLite usa strftime() con parámetros nombrados.
        /// </summary>
        private static (string campoAnio, string campoMes, string condAnio, string condMes, bool esRelacional) ObtenerFragmentosFecha(int anio, int mes)
        {
            // The configuration is read from disk on every call. If it cannot be read and conf is
            // null, each ?. comparison below is false, so the SQLite syntax is chosen.
            var conf = ConfiguracionHelper.LeerJson<Repositories.ConexionConfig>(ConfiguracionHelper.RutaFicheroConexion);

            // The == comparisons are exact and case-sensitive. Any other Motor value, such as a
            // lower-case spelling, falls through to the strftime branch.
            bool esRelacional = conf?.Motor == "SqlServer"
                             || conf?.Motor == "MariaDB"
                             || conf?.Motor == "MySQL";

            if (esRelacional)
            {
                // SqlServer / MariaDB / MySQL — funciones nativas
                string campoAnio = "YEAR(m.FechaPrevista)";
                // All fragments refer to the alias m, so any query that uses them must alias
                // Movimiento as m.
                string campoMes = "MONTH(m.FechaPrevista)";
                string condAnio = "AND YEAR(m.FechaPrevista) = @anio";
                // With mes = 0 the month condition is empty and the query covers the whole year.
                // With mes = 3 it adds a MONTH filter bound to @mes.
                string condMes = mes > 0 ? "AND MONTH(m.FechaPrevista) = @mes" : string.Empty;

                return (campoAnio, campoMes, condAnio, condMes, true);
            }
            else
            {
                // SQLite — funciones strftime
                string campoAnio = "CAST(strftime('%Y', m.FechaPrevista) AS INTEGER)";
                // strftime returns text such as '03'. The CAST makes it the integer 3, so it
                // compares equal to the integer parameter and groups and sorts numerically.
                string campoMes = "CAST(strftime('%m', m.FechaPrevista) AS INTEGER)";
                string condAnio = "AND CAST(strftime('%Y', m.FechaPrevista) AS INTEGER) = @anio";
                string condMes = mes > 0 ? "AND CAST(strftime('%m', m.FechaPrevista) AS INTEGER) = @mes" : string.Empty;

                // The tuple is unpacked by position in ObtenerResumen, so the order of its
                // elements must stay as it is.
                return (campoAnio, campoMes, condAnio, condMes, false);
            }
        }

        /// <summary>
        /// Construye el diccionario de parámetros de fecha
        /// (@anio y, si mes > 0, @mes).
        /// </summary>
        private static Dictionary<string, object> ParametrosFecha(
            int anio, int mes, bool esRelacional)
        {
            // The keys carry the @ prefix so they match the placeholders in the SQL text exactly.
            // @anio is always present.
            var p = new Dictionary<string, object>
            {
                { "@anio", anio }
            };

            // @mes is added only when the month fragments are non-empty, which keeps the parameter
            // set in step with the SQL.
            if (mes > 0)
                p.Add("@mes", mes);

            // Callers add @idAmbito to this same dictionary before running the query.
            return p;
        }

        // ────────────────────────────────────────
        // Resumen por período
        // Ingresos, gastos y balance por mes o año
        // ────────────────────────────────────────
        /// <summary>
        /// Obtiene el resumen de ingresos y gastos agrupado
        /// por mes o para un mes concreto si mes > 0.
        /// Solo cuenta movimientos en estado 2 o 3.
        /// </summary>
        public static DataTable ObtenerResumen(
            int idAmbito, int anio, int mes)
        {
            // Any failure, whether reading the configuration, building the SQL or running it,
            // yields an empty DataTable. A caller therefore sees the same result for a failure as
            // for a period with no data.
            try
            {
                var (campoAnio, campoMes, condAnio, condMes, esRelacional) =
                    ObtenerFragmentosFecha(anio, mes);

                // Income sums Importe for Tipo 2 and expenses for Tipo 1, counting only rows with
                // Estado 2 or 3. Balance subtracts the two sums again in SQL. For example, 1000 of
                // Tipo 2 and 400 of Tipo 1 give 1000, 400 and 600. Grouping by month gives one row
                // per month that has any movement of the ambit, so months without movements
                // produce no row. The ambit is reached through Cuenta, so only movements whose
                // account matches are counted.
                string sql = $@"
                    SELECT
                        {campoMes} AS Mes,
                        SUM(CASE WHEN m.Tipo = 2 AND m.Estado IN (2,3)
                            THEN m.Importe ELSE 0 END) AS Ingresos,
                        SUM(CASE WHEN m.Tipo = 1 AND m.Estado IN (2,3)
                            THEN m.Importe ELSE 0 END) AS Gastos,
                        SUM(CASE WHEN m.Tipo = 2 AND m.Estado IN (2,3)
                            THEN m.Importe ELSE 0 END) -
                        SUM(CASE WHEN m.Tipo = 1 AND m.Estado IN (2,3)
                            THEN m.Importe ELSE 0 END) AS Balance
                    FROM Movimiento m
                    INNER JOIN Cuenta c
                        ON m.IdCuenta = c.IdCuenta
                    WHERE c.IdAmbito = @idAmbito
                      {condAnio}
                      {condMes}
                    GROUP BY {campoMes}
                    ORDER BY {campoMes}";

                var parametros = ParametrosFecha(anio, mes, esRelacional);
                parametros.Add("@idAmbito", idAmbito);

                // The result has the columns Mes, Ingresos, Gastos and Balance.
                return DataProviderFactory.Instancia.EjecutarConsulta(
                    sql, parametros);
            }
            catch (Exception)
            {
                return new DataTable();
            }
        }

        // ────────────────────────────────────────
        // Resumen por categoría
        // ────────────────────────────────────────
        /// <summary>
        /// Obtiene gastos e ingresos agrupados por categoría
        /// para el período indicado.
        /// </summary>
        public static DataTable ObtenerPorCategoria(
            int idAmbito, int anio, int mes)
        {
            try
            {
                // This is the same engine detection as in ObtenerFragmentosFecha, written inline
                // here.
                var conf = ConfiguracionHelper.LeerJson<Repositories.ConexionConfig>(ConfiguracionHelper.RutaFicheroConexion);

                bool esRelacional = conf?.Motor == "SqlServer"
                                 || conf?.Motor == "MariaDB"
                                 || conf?.Motor == "MySQL";

                string condAnio = esRelacional
                    ? "AND YEAR(m.FechaPrevista) = @anio"
                    : "AND CAST(strftime('%Y', m.FechaPrevista) AS INTEGER) = @anio";

                string condMes = mes > 0
                    ? (esRelacional
                        ? "AND MONTH(m.FechaPrevista) = @mes"
                        : "AND CAST(strftime('%m', m.FechaPrevista) AS INTEGER) = @mes")
                    : string.Empty;

                // The inner join with Categoria leaves out movements whose category has no match.
                // COUNT ignores the NULL that CASE produces without an ELSE, so NumMovimientos
                // counts only rows with Estado 2 or 3. A category with movements in the period but
                // none in those states still appears, showing zeros. Rows are sorted by expenses
                // first, then by income.
                string sql = $@"
                    SELECT
                        c.Nombre        AS Categoria,
                        c.Tipo          AS TipoCategoria,
                        SUM(CASE WHEN m.Tipo = 1 AND m.Estado IN (2,3)
                            THEN m.Importe ELSE 0 END) AS Gastos,
                        SUM(CASE WHEN m.Tipo = 2 AND m.Estado IN (2,3)
                            THEN m.Importe ELSE 0 END) AS Ingresos,
                        COUNT(CASE WHEN m.Estado IN (2,3)
                            THEN 1 END)                AS NumMovimientos
                    FROM Movimiento m
                    INNER JOIN Categoria c
                        ON m.IdCategoria = c.IdCategoria
                    INNER JOIN Cuenta cu
                        ON m.IdCuenta = cu.IdCuenta
                    WHERE cu.IdAmbito = @idAmbito
                      {condAnio}
                      {condMes}
                    GROUP BY c.IdCategoria, c.Nombre, c.Tipo
                    ORDER BY Gastos DESC, Ingresos DESC";

                // @mes is bound only when condMes uses it.
                var parametros = ParametrosFecha(anio, mes, esRelacional);
                parametros.Add("@idAmbito", idAmbito);

                return DataProviderFactory.Instancia.EjecutarConsulta(
                    sql, parametros);
            }
            catch (Exception)
            {
                return new DataTable();
            }
        }

        // ────────────────────────────────────────
        // Resumen por cuenta
        // ────────────────────────────────────────
        /// <summary>
        /// Obtiene el movimiento de cada cuenta activa del ámbito.
        /// </summary>
        public static DataTable ObtenerPorCuenta(
            int idAmbito, int anio, int mes)
        {
            try
            {
                var conf = ConfiguracionHelper.LeerJson<Repositories.ConexionConfig>(ConfiguracionHelper.RutaFicheroConexion);

                bool esRelacional = conf?.Motor == "SqlServer"
                                 || conf?.Motor == "MariaDB"
                                 || conf?.Motor == "MySQL";

                // These conditions have no alias because they run inside the derived table over
                // Movimiento. The year condition has no leading AND because it comes first in that
                // WHERE clause.
                string condAnioLocal = esRelacional
                    ? "YEAR(FechaPrevista) = @anio"
                    : "CAST(strftime('%Y', FechaPrevista) AS INTEGER) = @anio";

                string condMesLocal = string.Empty;

                if (mes > 0)
                {
                    condMesLocal = esRelacional
                        ? "AND MONTH(FechaPrevista) = @mes"
                        : "AND CAST(strftime('%m', FechaPrevista) AS INTEGER) = @mes";
                }

                // The period filter sits inside the derived table so that the LEFT JOIN keeps
                // every active account, even one with no movements in the period. Such an account
                // gets 0 income and expenses through COALESCE and a count of 0. SaldoActual
                // ignores the period: it is SaldoInicial plus all Tipo 2 minus all Tipo 1 with
                // Estado 2 or 3. For example, 500 + 300 − 120 = 680.
                string sql = $@"
                    SELECT
                        cu.Nombre      AS Cuenta,
                        cu.Tipo        AS TipoCuenta,
                        cu.SaldoInicial +
                            COALESCE((
                                SELECT SUM(CASE WHEN mx.Tipo = 2 THEN mx.Importe
                                               WHEN mx.Tipo = 1 THEN -mx.Importe
                                               ELSE 0 END)
                                FROM Movimiento mx
                                WHERE mx.IdCuenta = cu.IdCuenta
                                  AND mx.Estado IN (2,3)
                            ), 0)      AS SaldoActual,
                        COALESCE(SUM(CASE WHEN m.Tipo = 2 AND m.Estado IN (2,3)
                            THEN m.Importe ELSE 0 END), 0) AS Ingresos,
                        COALESCE(SUM(CASE WHEN m.Tipo = 1 AND m.Estado IN (2,3)
                            THEN m.Importe ELSE 0 END), 0) AS Gastos,
                        COUNT(CASE WHEN m.Estado IN (2,3)
                            THEN 1 END)                    AS NumMovimientos
                    FROM Cuenta cu
                    LEFT JOIN (
                        SELECT IdCuenta, Tipo, Estado, Importe
                        FROM Movimiento
                        WHERE {condAnioLocal} {condMesLocal}
                    ) m ON m.IdCuenta = cu.IdCuenta
                    WHERE cu.IdAmbito = @idAmbito
                      AND cu.Activo   = 1
                    GROUP BY cu.IdCuenta, cu.Nombre,
                             cu.Tipo, cu.SaldoInicial
                    ORDER BY cu.Nombre";

                // The same dictionary feeds both the derived table (@anio, @mes) and the outer
                // filter (@idAmbito).
                var parametros = ParametrosFecha(anio, mes, esRelacional);
                parametros.Add("@idAmbito", idAmbito);

                return DataProviderFactory.Instancia.EjecutarConsulta(
                    sql, parametros);
            }
            catch (Exception)
            {
                return new DataTable();
            }
        }

        // ────────────────────────────────────────
        // Presupuestos vs ejecución real
        // ────────────────────────────────────────
        /// <summary>
        /// Compara el presupuesto de cada categoría con
        /// el gasto real ejecutado en el período indicado.
        /// </summary>
        public static DataTable ObtenerPresupuestos(
            int idAmbito, int anio, int mes)
        {
            try
            {
                var conf = ConfiguracionHelper.LeerJson<Repositories.ConexionConfig>(ConfiguracionHelper.RutaFicheroConexion);

                bool esRelacional = conf?.Motor == "SqlServer"
                                 || conf?.Motor == "MariaDB"
                                 || conf?.Motor == "MySQL";

                string condAnio = esRelacional
                    ? "AND YEAR(m.FechaPrevista) = @anio"
                    : "AND CAST(strftime('%Y', m.FechaPrevista) AS INTEGER) = @anio";

                string condMes = mes > 0
                    ? (esRelacional
                        ? "AND MONTH(m.FechaPrevista) = @mes"
                        : "AND CAST(strftime('%m', m.FechaPrevista) AS INTEGER) = @mes")
                    : string.Empty;

                // Inside the join, a movement matches a budget when p.Periodo is 2 or 3, or when
                // the movement's month equals p.Mes.
                string condMesPresupuesto = esRelacional
                    ? "AND (p.Periodo IN (2, 3) OR MONTH(m.FechaPrevista) = p.Mes)"
                    : "AND (p.Periodo IN (2, 3) OR CAST(strftime('%m', m.FechaPrevista) AS INTEGER) = p.Mes)";

                // When a month is requested, only budgets with Periodo 2 or 3, or with p.Mes equal
                // to @mes, are kept.
                string condMesFiltro = mes > 0 ? "AND (p.Periodo IN (2, 3) OR p.Mes = @mes)" : string.Empty;

                // The movement conditions are placed in the LEFT JOIN's ON clause, so a budget
                // with no matching movements still appears with Ejecutado 0 and Desviacion equal
                // to its Importe. For example, a budget of 200 with 250 spent gives a Desviacion
                // of −50. Grouping by IdPresupuesto gives one row per budget, even when two
                // budgets share a category.
                string sql = $@"
                    SELECT
                        c.Nombre    AS Categoria,
                        p.Importe   AS Presupuestado,
                        COALESCE(SUM(
                            CASE WHEN m.Tipo = 1 AND m.Estado IN (2,3)
                            THEN m.Importe ELSE 0 END), 0)
                                    AS Ejecutado,
                        p.Importe - COALESCE(SUM(
                            CASE WHEN m.Tipo = 1 AND m.Estado IN (2,3)
                            THEN m.Importe ELSE 0 END), 0)
                                    AS Desviacion,
                        p.Mes       AS Mes,
                        p.Anio      AS Anio
                    FROM Presupuesto p
                    INNER JOIN Categoria c
                        ON p.IdCategoria = c.IdCategoria
                    LEFT JOIN Movimiento m
                        ON  m.IdCategoria = p.IdCategoria
                        AND m.IdAmbito    = p.IdAmbito
                        {condAnio}
                        {condMes}
                        {condMesPresupuesto}
                    WHERE p.IdAmbito = @idAmbito
                      AND p.Activo   = 1
                      AND p.Anio     = @anio
                      {condMesFiltro}
                    GROUP BY p.IdPresupuesto, c.Nombre,
                             p.Importe, p.Mes, p.Anio
                    ORDER BY c.Nombre";

                // @anio is used twice: to filter movements in the join and to filter p.Anio.
                var parametros = ParametrosFecha(anio, mes, esRelacional);
                parametros.Add("@idAmbito", idAmbito);

                return DataProviderFactory.Instancia.EjecutarConsulta(
                    sql, parametros);
            }
            catch (Exception)
            {
                return new DataTable();
            }
        }

        // ────────────────────────────────────────
        // Deudas y garantías pendientes
        // Vista global del ámbito
        // ────────────────────────────────────────
        /// <summary>
        /// Obtiene un resumen de todas las deudas y garantías activas
        /// pendientes del ámbito indicado.
        /// </summary>
        public static DataTable ObtenerDeudasYGarantias(int idAmbito)
        {
            try
            {
                // Both UNION ALL branches list the same columns in the same order. Debts with
                // Estado 2 are left out, and Pendiente is the total minus the amount paid.
                // Warranties use PrecioCompra, or 0, as their total. Their Estado is computed as 1
                // when FechaFinGarantia is on or after CURRENT_DATE and 0 otherwise, so the Estado
                // column must be read together with Tipo. The ORDER BY sorts the combined rows by
                // the Vencimiento alias.
                string sql = @"
                    SELECT
                        'Deuda'             AS Tipo,
                        d.Nombre            AS Nombre,
                        d.ImporteTotal      AS ImporteTotal,
                        d.ImportePagado     AS ImportePagado,
                        d.ImporteTotal -
                            d.ImportePagado AS Pendiente,
                        d.FechaVencimiento  AS Vencimiento,
                        d.Estado            AS Estado
                    FROM Deuda d
                    WHERE d.IdAmbito = @idAmbito
                      AND d.Activo   = 1
                      AND d.Estado  != 2
                    UNION ALL
                    SELECT
                        'Garantia'          AS Tipo,
                        g.Nombre            AS Nombre,
                        COALESCE(g.PrecioCompra, 0) AS ImporteTotal,
                        0                   AS ImportePagado,
                        0                   AS Pendiente,
                        g.FechaFinGarantia  AS Vencimiento,
                        CASE WHEN g.FechaFinGarantia >= CURRENT_DATE
                             THEN 1 ELSE 0 END AS Estado
                    FROM Garantia g
                    WHERE g.IdAmbito = @idAmbito
                      AND g.Activo   = 1
                    ORDER BY Vencimiento ASC";

                // This report has no date parameters; it always covers everything active in the
                // ambit.
                var parametros = new Dictionary<string, object>
                {
                    { "@idAmbito", idAmbito }
                };

                return DataProviderFactory.Instancia.EjecutarConsulta(
                    sql, parametros);
            }
            catch (Exception)
            {
                return new DataTable();
            }
        }

        // ────────────────────────────────────────
        // Exportación a CSV
        // ────────────────────────────────────────
        /// <summary>
        /// Exporta un DataTable a fichero CSV en la ruta base
        /// de datos del usuario con separador punto y coma.
        /// </summary>
        public static string ExportarCsv(DataTable tabla, string nombreInforme)
        {
            try
            {
                string rutaBase = ConfiguracionHelper.RutaBase;
                // The timestamp is precise only to the second. Two exports with the same
                // nombreInforme in the same second map to one path, and File.WriteAllText
                // overwrites the first file.
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string archivo = $"{nombreInforme}_{timestamp}.csv";
                // nombreInforme is placed into the file name exactly as given.
                string rutaCompleta = Path.Combine(rutaBase, archivo);

                var sb = new System.Text.StringBuilder();

                // Cabecera
                var cabecera = new List<string>();
                foreach (DataColumn col in tabla.Columns)
                    cabecera.Add($"\"{col.ColumnName}\"");
                sb.AppendLine(string.Join(";", cabecera));

                // Filas
                foreach (DataRow fila in tabla.Rows)
                {
                    var campos = new List<string>();
                    foreach (var valor in fila.ItemArray)
                    {
                        // DBNull.ToString() gives an empty string, so null values become an empty
                        // quoted field. Numbers and dates are formatted with the current culture,
                        // and the semicolon separator means a decimal comma cannot split a field.
                        string texto = valor?.ToString() ?? string.Empty;
                        // Embedded quotes are doubled, so a"b is written as "a""b".
                        texto = texto.Replace("\"", "\"\"");
                        campos.Add($"\"{texto}\"");
                    }
                    sb.AppendLine(string.Join(";", campos));
                }

                // Encoding.UTF8 makes WriteAllText start the file with a byte-order mark.
                File.WriteAllText(rutaCompleta, sb.ToString(),
                    System.Text.Encoding.UTF8);

                // The full path is returned on success; an empty string from the catch block
                // signals failure.
                return rutaCompleta;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Obtiene los años que tienen movimientos registrados
        /// en el ámbito para poblar el combo de selección de año.
        /// </summary>
        public static List<int> ObtenerAniosDisponibles(int idAmbito)
        {
            var anios = new List<int>();

            try
            {
                var conf = ConfiguracionHelper.LeerJson<Repositories.ConexionConfig>(ConfiguracionHelper.RutaFicheroConexion);

                bool esRelacional = conf?.Motor == "SqlServer"
                                 || conf?.Motor == "MariaDB"
                                 || conf?.Motor == "MySQL";

                string campoAnio = esRelacional
                    ? "YEAR(m.FechaPrevista)"
                    : "CAST(strftime('%Y', m.FechaPrevista) AS INTEGER)";

                // Only Estado 4 is excluded here, while the reports count only Estado 2 and 3. A
                // year can therefore be listed whose reports come out empty or zero.
                string sql = $@"
                    SELECT DISTINCT {campoAnio} AS Anio
                    FROM Movimiento m
                    INNER JOIN Cuenta c
                        ON m.IdCuenta = c.IdCuenta
                    WHERE c.IdAmbito = @idAmbito
                      AND m.Estado  != 4
                    ORDER BY Anio DESC";

                var dt = DataProviderFactory.Instancia.EjecutarConsulta(
                    sql, new Dictionary<string, object>
                    {
                        { "@idAmbito", idAmbito }
                    });

                foreach (DataRow fila in dt.Rows)
                    anios.Add(Convert.ToInt32(fila["Anio"]));

                // If there are no movements, or the query fails (see the catch block), the list
                // holds the current year, so the year selector is never empty.
                if (anios.Count == 0)
                    anios.Add(DateTime.Today.Year);
            }
            catch (Exception)
            {
                anios.Add(DateTime.Today.Year);
            }

            return anios;
        }
    }
}
