/*
 * Builds financial reports for one scope (ámbito) by writing SQL text that fits the configured
 * database engine, running it through DataProviderFactory.Instancia and returning the resulting
 * DataTable. Each date-filtered report reads the connection config, picks YEAR/MONTH functions or
 * SQLite strftime casts, adds a month filter only when mes > 0, and gets @anio and @mes from
 * ParametrosFecha before adding @idAmbito. Only fixed SQL fragments chosen in code are
 * interpolated; caller values travel as parameters. ExportarCsv turns any returned table into a
 * semicolon-separated file. The class holds no state, and every public method catches all
 * exceptions and returns an empty or fallback result.
 */
using HomeManager.Helpers;
using HomeManager.Repositories;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

namespace HomeManager.Services
{
    /// <summary>
    /// Servicio de informes. Ejecuta consultas SQL parametrizadas
    /// sobre la infraestructura Movimiento, Categoria, Cuenta,
    /// Presupuesto, Deuda y Garantia. Exporta a CSV.
    /// </summary>
    public static class InformesService
    {
        // ─────────────────────────────────────────────────────────────
        // Helper de motor de fecha
        // ─────────────────────────────────────────────────────────────

        /// <summary>
        /// Devuelve los fragmentos SQL para extraer año y mes
        /// según el motor activo (SQL Server/MySQL/MariaDB vs SQLite).
        /// </summary>
        private static (
            string ExpAnio,
            string ExpMes,
            string FiltroAnio,
            string FiltroMes,
            bool   EsRelacional) ObtenerFragmentosFecha(
            int anio, int mes)
        {
            // The connection file is read again on every call, so a change of engine takes effect
            // on the next report without restarting.
            ConexionConfig? c =
                ConfiguracionHelper.LeerJson<ConexionConfig>(
                    ConfiguracionHelper.RutaFicheroConexion);

            // Only these three exact, case-sensitive engine names count as relational. A null
            // config or any other value, including a missing file, falls through to the SQLite
            // strftime syntax.
            bool esRelacional = c?.Motor == "SqlServer"
                             || c?.Motor == "MariaDB"
                             || c?.Motor == "MySQL";

            string expAnio, expMes, fAnio, fMes;

            // Both branches must yield integers so that the same @anio and @mes values compare
            // correctly. YEAR and MONTH already return numbers, while strftime returns text such
            // as '03', which the CAST turns into 3.
            if (esRelacional)
            {
                expAnio = "YEAR(m.FechaPrevista)";
                expMes  = "MONTH(m.FechaPrevista)";
                fAnio   = "AND YEAR(m.FechaPrevista) = @anio";
                // mes = 0 means the whole year, so the month filter becomes an empty string and
                // leaves the WHERE clause valid.
                fMes    = mes > 0
                    ? "AND MONTH(m.FechaPrevista) = @mes"
                    : string.Empty;
            }
            else
            {
                // All fragments use the alias m, so any query that consumes them must name its
                // Movimiento table m.
                expAnio = "CAST(strftime('%Y', m.FechaPrevista) AS INTEGER)";
                expMes  = "CAST(strftime('%m', m.FechaPrevista) AS INTEGER)";
                fAnio   = "AND CAST(strftime('%Y', m.FechaPrevista) AS INTEGER) = @anio";
                fMes    = mes > 0
                    ? "AND CAST(strftime('%m', m.FechaPrevista) AS INTEGER) = @mes"
                    : string.Empty;
            }

            return (expAnio, expMes, fAnio, fMes, esRelacional);
        }

        /// <summary>
        /// Construye el diccionario de parámetros de fecha
        /// con el tipo correcto para cada motor.
        /// </summary>
        private static Dictionary<string, object> ParametrosFecha(
            int anio, int mes, bool esRelacional)
        {
            // Values stay ints for both engines. @mes is added only under the same mes > 0
            // condition that adds a month filter, so the parameter set always matches the
            // placeholders in the SQL.
            Dictionary<string, object> p =
                new() { { "@anio", anio } };

            if (mes > 0)
                p.Add("@mes", mes);

            return p;
        }

        // ─────────────────────────────────────────────────────────────
        // Resumen mensual ingresos vs gastos
        // ─────────────────────────────────────────────────────────────

        /// <summary>
        /// Devuelve un registro por mes con totales de ingresos
        /// y gastos confirmados para el ámbito, año y mes indicados.
        /// </summary>
        public static DataTable ObtenerResumen(
            int idAmbito, int anio, int mes)
        {
            try
            {
                (string expAnio,
                 string expMes,
                 string fAnio,
                 string fMes,
                 bool esRelacional) = ObtenerFragmentosFecha(anio, mes);

                // Tipo 2 feeds Ingresos and Tipo 1 feeds Gastos, and only rows with Estado 2 or 3
                // are summed. Balance repeats the two sums, for example 1200 - 450 = 750. The LEFT
                // JOIN followed by IS NULL drops any movement that is either side of an internal
                // transfer, so moving money between accounts does not count as income or expense.
                // Months with no movements produce no row.
                string sql =
                $@"
                    SELECT
                        {expMes} AS Mes,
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
                    LEFT JOIN TransferenciaInterna ti
                        ON m.IdMovimiento = ti.IdMovimientoOrigen
                        OR m.IdMovimiento = ti.IdMovimientoDestino
                    WHERE c.IdAmbito = @idAmbito
                      AND ti.IdTransferencia IS NULL
                      {fAnio}
                      {fMes}
                    GROUP BY {expMes}
                    ORDER BY {expMes}";

                // The date parameters are built first and @idAmbito is added afterwards, so the
                // dictionary holds exactly the placeholders used by the query.
                Dictionary<string, object> p =
                    ParametrosFecha(anio, mes, esRelacional);
                p.Add("@idAmbito", idAmbito);

                return DataProviderFactory.Instancia
                    .EjecutarConsulta(sql, p);
            }
            catch (Exception)
            {
                // Query or config errors give an empty table, so callers cannot tell a failure
                // from a period with no data.
                return new DataTable();
            }
        }

        // ─────────────────────────────────────────────────────────────
        // Gasto por categoría
        // ─────────────────────────────────────────────────────────────

        /// <summary>
        /// Devuelve los totales de ingresos y gastos agrupados
        /// por categoría para el ámbito, año y mes indicados.
        /// </summary>
        public static DataTable ObtenerPorCategoria(
            int idAmbito, int anio, int mes)
        {
            try
            {
                ConexionConfig? c =
                    ConfiguracionHelper.LeerJson<ConexionConfig>(
                        ConfiguracionHelper.RutaFicheroConexion);

                // Repeats the engine check from ObtenerFragmentosFecha, so the two must stay in
                // step if an engine name is added.
                bool esRelacional = c?.Motor == "SqlServer"
                                 || c?.Motor == "MariaDB"
                                 || c?.Motor == "MySQL";

                string filtroAnio = esRelacional
                    ? "AND YEAR(m.FechaPrevista) = @anio"
                    : "AND CAST(strftime('%Y', m.FechaPrevista) AS INTEGER) = @anio";

                string filtroMes = mes > 0
                    ? (esRelacional
                        ? "AND MONTH(m.FechaPrevista) = @mes"
                        : "AND CAST(strftime('%m', m.FechaPrevista) AS INTEGER) = @mes")
                    : string.Empty;

                // The inner join to Categoria leaves out uncategorised movements. NumMovimientos
                // counts only rows with Estado 2 or 3, because COUNT skips the NULL that the CASE
                // yields otherwise. Ordering puts the highest spending first, and income breaks
                // ties.
                string sql =
                $@"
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
                    LEFT JOIN TransferenciaInterna ti
                        ON m.IdMovimiento = ti.IdMovimientoOrigen
                        OR m.IdMovimiento = ti.IdMovimientoDestino
                    WHERE cu.IdAmbito = @idAmbito
                      AND ti.IdTransferencia IS NULL
                      {filtroAnio}
                      {filtroMes}
                    GROUP BY c.IdCategoria, c.Nombre, c.Tipo
                    ORDER BY Gastos DESC, Ingresos DESC";

                // The esRelacional argument does not change the parameter values. Only the SQL
                // fragments differ between engines.
                Dictionary<string, object> p =
                    ParametrosFecha(anio, mes, esRelacional);
                p.Add("@idAmbito", idAmbito);

                return DataProviderFactory.Instancia
                    .EjecutarConsulta(sql, p);
            }
            catch (Exception)
            {
                return new DataTable();
            }
        }

        // ─────────────────────────────────────────────────────────────
        // Resumen por cuenta
        // ─────────────────────────────────────────────────────────────

        /// <summary>
        /// Devuelve los movimientos agrupados por cuenta
        /// con el saldo calculado al final del período.
        /// </summary>
        public static DataTable ObtenerPorCuenta(
            int idAmbito, int anio, int mes)
        {
            try
            {
                ConexionConfig? c =
                    ConfiguracionHelper.LeerJson<ConexionConfig>(
                        ConfiguracionHelper.RutaFicheroConexion);

                bool esRelacional = c?.Motor == "SqlServer"
                                 || c?.Motor == "MariaDB"
                                 || c?.Motor == "MySQL";

                // These filters carry no m. prefix because they run inside the derived table,
                // where Movimiento is unaliased.
                string filtroAnio = esRelacional
                    ? "YEAR(FechaPrevista) = @anio"
                    : "CAST(strftime('%Y', FechaPrevista) AS INTEGER) = @anio";

                // Starts empty so that a whole-year report places nothing after the year condition
                // inside the subquery.
                string filtroMes = string.Empty;
                if (mes > 0)
                {
                    filtroMes = esRelacional
                        ? "AND MONTH(FechaPrevista) = @mes"
                        : "AND CAST(strftime('%m', FechaPrevista) AS INTEGER) = @mes";
                }

                // Movements are filtered by period inside the derived table before the LEFT JOIN.
                // That way every active account in the scope appears, even with no activity, and
                // COALESCE and COUNT turn its figures into 0 rather than NULL. SaldoActual instead
                // uses a correlated subquery over every movement of the account with Estado 2 or
                // 3, whatever its date. For example, SaldoInicial 100 plus 50 of income and 30 of
                // expense gives 120. The movement count for the period comes from the join.
                string sql =
                $@"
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
                        WHERE {filtroAnio} {filtroMes}
                    ) m ON m.IdCuenta = cu.IdCuenta
                    WHERE cu.IdAmbito = @idAmbito
                      AND cu.Activo   = 1
                    GROUP BY cu.IdCuenta, cu.Nombre,
                             cu.Tipo, cu.SaldoInicial
                    ORDER BY cu.Nombre";

                // @mes is present only when filtroMes references it, which keeps the parameters in
                // step with the subquery.
                Dictionary<string, object> p =
                    ParametrosFecha(anio, mes, esRelacional);
                p.Add("@idAmbito", idAmbito);

                return DataProviderFactory.Instancia
                    .EjecutarConsulta(sql, p);
            }
            catch (Exception)
            {
                return new DataTable();
            }
        }

        // ─────────────────────────────────────────────────────────────
        // Presupuesto vs ejecutado
        // ─────────────────────────────────────────────────────────────

        /// <summary>
        /// Devuelve cada presupuesto activo del ámbito
        /// con el importe ejecutado y la desviación calculada.
        /// </summary>
        public static DataTable ObtenerPresupuestos(
            int idAmbito, int anio, int mes)
        {
            try
            {
                ConexionConfig? c =
                    ConfiguracionHelper.LeerJson<ConexionConfig>(
                        ConfiguracionHelper.RutaFicheroConexion);

                bool esRelacional = c?.Motor == "SqlServer"
                                 || c?.Motor == "MariaDB"
                                 || c?.Motor == "MySQL";

                string filtroAnio = esRelacional
                    ? "AND YEAR(m.FechaPrevista) = @anio"
                    : "AND CAST(strftime('%Y', m.FechaPrevista) AS INTEGER) = @anio";

                string filtroMes = mes > 0
                    ? (esRelacional
                        ? "AND MONTH(m.FechaPrevista) = @mes"
                        : "AND CAST(strftime('%m', m.FechaPrevista) AS INTEGER) = @mes")
                    : string.Empty;

                // Unlike the fragments above, this expression is used without a comparison,
                // matching the movement's month against each budget row's own month.
                string expMesMov = esRelacional
                    ? "MONTH(m.FechaPrevista)"
                    : "CAST(strftime('%m', m.FechaPrevista) AS INTEGER)";

                // Solo los presupuestos mensuales se limitan a su propio mes
                string filtroMesPresupuesto = mes > 0
                    ? "AND (p.Periodo IN (2, 3) OR p.Mes = @mes)"
                    : string.Empty;

                // All movement conditions sit in the ON clause rather than in WHERE. A budget with
                // no matching spending therefore still returns one row, with Ejecutado 0 and
                // Desviacion equal to its Importe. Only Tipo 1 movements count as executed. A
                // budget of 300 with 320 spent gives Desviacion -20. Budgets with Periodo 2 or 3
                // join movements from any month that passes the year and month filters. Other
                // budgets join only movements from their own p.Mes.
                string sql =
                $@"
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
                        AND (p.Periodo IN (2, 3) OR {expMesMov} = p.Mes)
                        {filtroAnio}
                        {filtroMes}
                    WHERE p.IdAmbito = @idAmbito
                      AND p.Activo   = 1
                      AND p.Anio     = @anio
                      {filtroMesPresupuesto}
                    GROUP BY p.IdPresupuesto, c.Nombre,
                             p.Importe, p.Mes, p.Anio
                    ORDER BY c.Nombre";

                // The single @anio parameter filters both the budgets (p.Anio) and the joined
                // movements, so one value drives both.
                Dictionary<string, object> p =
                    ParametrosFecha(anio, mes, esRelacional);
                p.Add("@idAmbito", idAmbito);

                return DataProviderFactory.Instancia
                    .EjecutarConsulta(sql, p);
            }
            catch (Exception)
            {
                return new DataTable();
            }
        }

        // ─────────────────────────────────────────────────────────────
        // Estado de deudas y garantías
        // ─────────────────────────────────────────────────────────────

        /// <summary>
        /// Devuelve el estado de las deudas no saldadas y de las
        /// garantías activas del ámbito, ordenadas por vencimiento.
        /// </summary>
        public static DataTable ObtenerDeudasYGarantias(int idAmbito)
        {
            try
            {
                // Both halves of the UNION ALL must list the same seven columns in the same order.
                // The trailing ORDER BY sorts the combined rows through the shared alias
                // Vencimiento. Debts with Estado 2 are left out. For a warranty, Estado is
                // computed as 1 while FechaFinGarantia is today or later and 0 otherwise. A null
                // PrecioCompra shows as 0, and the payment columns are fixed at 0.
                string sql =
                $@"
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

                // No date parameters are needed, because this report is not limited to a period.
                Dictionary<string, object> p =
                    new() { { "@idAmbito", idAmbito } };

                return DataProviderFactory.Instancia
                    .EjecutarConsulta(sql, p);
            }
            catch (Exception)
            {
                return new DataTable();
            }
        }

        // ─────────────────────────────────────────────────────────────
        // Exportar CSV
        // ─────────────────────────────────────────────────────────────

        /// <summary>
        /// Exporta una DataTable a CSV con separador punto y coma
        /// y encoding UTF-8 con BOM para compatibilidad con Excel.
        /// Escribe en la carpeta de datos de la app.
        /// </summary>
        public static string ExportarCsv(
            DataTable tabla, string nombreInforme)
        {
            try
            {
                string carpeta   = ConfiguracionHelper.RutaBase;
                // The timestamp has one-second resolution, so two exports of the same report
                // within one second get the same path. File.WriteAllText then overwrites the first
                // file.
                string nombre    =
                    $"{nombreInforme}_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
                string rutaCompleta =
                    Path.Combine(carpeta, nombre);

                StringBuilder sb = new StringBuilder();

                // Cabecera
                List<string> cabeceras =
                    new List<string>();

                // Headers are always quoted. Header text is not escaped, unlike the row values
                // below.
                foreach (DataColumn col in tabla.Columns)
                    cabeceras.Add($"\"{col.ColumnName}\"");

                sb.AppendLine(
                    string.Join(";", cabeceras));

                // Filas
                foreach (DataRow fila in tabla.Rows)
                {
                    List<string> valores =
                        new List<string>();

                    // ItemArray returns the values in column order, so each row lines up with the
                    // header written above.
                    foreach (object? valor in fila.ItemArray)
                    {
                        // DBNull values turn into an empty string through ToString. Numbers and
                        // dates use the current culture's formatting.
                        string texto =
                            valor?.ToString() ?? string.Empty;

                        // Escapar comillas dobles
                        texto = texto.Replace(
                            "\"", "\"\"");

                        // Every value is wrapped in quotes after its inner quotes are doubled, so
                        // a value containing a semicolon or a line break stays in one field. For
                        // example, a"b becomes "a""b".
                        valores.Add($"\"{texto}\"");
                    }

                    sb.AppendLine(
                        string.Join(";", valores));
                }

                // Encoding.UTF8 makes File.WriteAllText write the byte-order mark before the text.
                File.WriteAllText(
                    rutaCompleta,
                    sb.ToString(),
                    Encoding.UTF8);

                // Callers receive the full path they can open or show to the user.
                return rutaCompleta;
            }
            catch (Exception)
            {
                // An empty string means the export failed, for example because the folder cannot
                // be written.
                return string.Empty;
            }
        }

        // ─────────────────────────────────────────────────────────────
        // Obtener años disponibles con movimientos
        // ─────────────────────────────────────────────────────────────

        /// <summary>
        /// Devuelve la lista de años que tienen movimientos
        /// en el ámbito indicado. Útil para poblar el selector
        /// de año en la UI.
        /// </summary>
        public static List<int> ObtenerAniosDisponibles(
            int idAmbito)
        {
            // The list is created before the try so that the catch block can still return it with
            // a fallback year.
            List<int> anios = new List<int>();

            try
            {
                ConexionConfig? c =
                    ConfiguracionHelper.LeerJson<ConexionConfig>(
                        ConfiguracionHelper.RutaFicheroConexion);

                bool esRelacional = c?.Motor == "SqlServer"
                                 || c?.Motor == "MariaDB"
                                 || c?.Motor == "MySQL";

                string expAnio = esRelacional
                    ? "YEAR(m.FechaPrevista)"
                    : "CAST(strftime('%Y', m.FechaPrevista) AS INTEGER)";

                // DISTINCT on the year expression yields one row per year, newest first, leaving
                // out movements with Estado 4. The alias Anio is the column name read below.
                string sql =
                $@"
                    SELECT DISTINCT {expAnio} AS Anio
                    FROM Movimiento m
                    INNER JOIN Cuenta c
                        ON m.IdCuenta = c.IdCuenta
                    WHERE c.IdAmbito = @idAmbito
                      AND m.Estado  != 4
                    ORDER BY Anio DESC";

                // Called directly with an inline parameter dictionary, because only @idAmbito is
                // needed here.
                DataTable resultado =
                    DataProviderFactory.Instancia
                        .EjecutarConsulta(
                            sql,
                            new Dictionary<string, object> { { "@idAmbito", idAmbito } });

                // Convert.ToInt32 handles both the integer produced by the SQLite CAST and
                // whatever numeric type the relational engine returns for YEAR.
                foreach (DataRow fila in resultado.Rows)
                    anios.Add(Convert.ToInt32(fila["Anio"]));

                // A scope with no movements still gets the current year, so the year selector is
                // never empty.
                if (anios.Count == 0)
                    anios.Add(DateTime.Today.Year);
            }
            catch (Exception)
            {
                // If the failure happens partway through reading rows, the current year is
                // appended to the years already collected.
                anios.Add(DateTime.Today.Year);
            }

            return anios;
        }
    }
}
