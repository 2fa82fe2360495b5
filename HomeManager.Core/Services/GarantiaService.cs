/*
 * Reads and writes warranty rows in the Garantia table for one ámbito through
 * DataProviderFactory.Instancia, and turns each DataRow into a Garantia with MapearGarantia. The
 * read queries keep only active rows (Activo = 1). They compare dates as "yyyy-MM-dd" strings,
 * which sort in the same order as the dates they hold. A warranty is classed by its base end date
 * and its optional extended end date. Crear and Editar run Validar first and return its failure
 * unchanged; Crear, Editar and Desactivar turn exceptions into ResultadoOperacion.Fallo and, after
 * the write, record an entry through LogService (Desactivar only when the row was found).
 */
using HomeManager.Models;
using HomeManager.Repositories;
using System.Data;

namespace HomeManager.Services;

// ===================================================================
// GarantiaService  —  CRUD completo
//
// Los métodos públicos son estáticos.
// ===================================================================
public static class GarantiaService
{
    // ----------------------------------------------------------------
    // OBTENER TODAS las garantías de un ámbito, ordenadas por fin
    // ----------------------------------------------------------------
    public static List<Garantia> ObtenerTodas(int idAmbito)
    {
        // Inactive rows are left out and the result is sorted by base end date only, even for rows
        // that carry an extension; an ámbito with no active rows yields an empty list, not null.
        string sql =
            @"SELECT * FROM Garantia
                        WHERE IdAmbito = @idAmbito
                        AND   Activo   = 1
                        ORDER BY FechaFinGarantia ASC;";

        var p = new Dictionary<string, object>
        {
            { "@idAmbito", idAmbito }
        };

        DataTable tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, p);

        // Each row goes through MapearGarantia, so a NULL in a column it does not treat as
        // nullable makes Convert throw here instead of the row being skipped.
        var lista = new List<Garantia>();
        foreach (DataRow fila in tabla.Rows)
            lista.Add(MapearGarantia(fila));

        return lista;
    }

    // ----------------------------------------------------------------
    // OBTENER VIGENTES — fin de garantía (real o extendida) >= hoy
    // ----------------------------------------------------------------
    public static List<Garantia> ObtenerVigentes(int idAmbito)
    {
        // Today is formatted the same way Crear and Editar store the date columns, so the >=
        // comparison works on strings of equal format; a warranty ending today still counts as
        // current.
        string hoy = DateTime.Today.ToString("yyyy-MM-dd");

        // A row is current if either end date reaches today; a NULL extension makes its own
        // comparison unknown, so only the base date decides for such rows. Example: base ended
        // last month, extension ends next year, so the row is included.
        string sql =
            @"SELECT * FROM Garantia
                        WHERE IdAmbito = @idAmbito
                        AND   Activo   = 1
                        AND (
                            FechaFinGarantia         >= @hoy
                         OR FechaFinGarantiaExtendida >= @hoy
                        )
                        ORDER BY FechaFinGarantia ASC;";

        var p = new Dictionary<string, object>
        {
            { "@idAmbito", idAmbito },
            { "@hoy",      hoy      }
        };

        DataTable tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, p);

        var lista = new List<Garantia>();
        foreach (DataRow fila in tabla.Rows)
            lista.Add(MapearGarantia(fila));

        return lista;
    }

    // ----------------------------------------------------------------
    // OBTENER PRÓXIMAS A VENCER — dentro de los próximos diasAviso días
    // ----------------------------------------------------------------
    public static List<Garantia> ObtenerProximasAVencer(int idAmbito, int diasAviso = 30)
    {
        // diasAviso sets the window from today to today plus diasAviso, both ends inclusive, so
        // with the default 30 a warranty ending exactly 30 days from now is included; a negative
        // value puts limite before hoy and nothing can match.
        DateTime hoy    = DateTime.Today;
        string   limite = hoy.AddDays(diasAviso).ToString("yyyy-MM-dd");
        string   hoyStr = hoy.ToString("yyyy-MM-dd");

        // Comparamos la fecha de fin efectiva: usamos la extendida si existe,
        // si no la garantía normal
        string sql =
            @"SELECT * FROM Garantia
                        WHERE IdAmbito = @idAmbito
                        AND   Activo   = 1
                        AND (
                            (FechaFinGarantia >= @hoy
                             AND FechaFinGarantia <= @limite
                             AND (FechaFinGarantiaExtendida IS NULL
                                  OR FechaFinGarantiaExtendida < @hoy))
                         OR
                            (FechaFinGarantiaExtendida >= @hoy
                             AND FechaFinGarantiaExtendida <= @limite)
                        )
                        ORDER BY FechaFinGarantia ASC;";

        // The first branch takes rows whose base end falls in the window and whose extension is
        // absent or already past; the second takes rows whose extension falls in the window.
        // Example with 30 days: base ends in 10 days and extension in 200 days, so the row is
        // excluded because the extension still covers it; base ended last week and extension ends
        // in 5 days, so the row is included.
        var p = new Dictionary<string, object>
        {
            { "@idAmbito", idAmbito },
            { "@hoy",      hoyStr   },
            { "@limite",   limite   }
        };

        DataTable tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, p);

        var lista = new List<Garantia>();
        foreach (DataRow fila in tabla.Rows)
            lista.Add(MapearGarantia(fila));

        return lista;
    }

    // ----------------------------------------------------------------
    // OBTENER POR ID
    // ----------------------------------------------------------------
    public static Garantia? ObtenerPorId(int idGarantia)
    {
        // Looks up by key alone, with no Activo or ámbito filter, so a deactivated warranty is
        // still returned.
        string sql =
            @"SELECT * FROM Garantia
                        WHERE IdGarantia = @id;";

        var p = new Dictionary<string, object>
        {
            { "@id", idGarantia }
        };

        DataTable tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, p);

        // An id with no row gives null rather than an exception.
        if (tabla.Rows.Count == 0) return null;

        return MapearGarantia(tabla.Rows[0]);
    }

    // ----------------------------------------------------------------
    // OBTENER RESUMEN por estado — para los contadores del dashboard
    // Devuelve <vigentes, próximas, vencidas>
    // ----------------------------------------------------------------
    public static (int Vigentes, int Proximas, int Vencidas) ResumenEstado(
        int idAmbito,
        int diasAviso = 30)
    {
        string hoy    = DateTime.Today.ToString("yyyy-MM-dd");
        string limite = DateTime.Today.AddDays(diasAviso).ToString("yyyy-MM-dd");

        // The three counters repeat the WHERE logic of ObtenerVigentes and ObtenerProximasAVencer,
        // so a change to one must be mirrored here. The buckets overlap: every próxima also meets
        // the Vigentes condition. Vencidas is the exact complement of Vigentes, so the two
        // together equal the number of active rows. Example: one warranty ending in 10 days with
        // no extension and one that ended last year give (1, 1, 1).
        string sql =
            @"SELECT
                            SUM(CASE
                                WHEN (FechaFinGarantia >= @hoy
                                  OR  FechaFinGarantiaExtendida >= @hoy)
                                THEN 1 ELSE 0 END) AS Vigentes,
                            SUM(CASE
                                WHEN (FechaFinGarantia  >= @hoy
                                  AND FechaFinGarantia  <= @limite
                                  AND (FechaFinGarantiaExtendida IS NULL
                                       OR FechaFinGarantiaExtendida < @hoy))
                                  OR (FechaFinGarantiaExtendida >= @hoy
                                  AND FechaFinGarantiaExtendida <= @limite)
                                THEN 1 ELSE 0 END) AS Proximas,
                            SUM(CASE
                                WHEN  FechaFinGarantia < @hoy
                                AND  (FechaFinGarantiaExtendida IS NULL
                                   OR FechaFinGarantiaExtendida < @hoy)
                                THEN 1 ELSE 0 END) AS Vencidas
                        FROM Garantia
                        WHERE IdAmbito = @idAmbito
                        AND   Activo   = 1;";

        var p = new Dictionary<string, object>
        {
            { "@idAmbito", idAmbito },
            { "@hoy",      hoy      },
            { "@limite",   limite   }
        };

        DataTable tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, p);

        // An aggregate query without GROUP BY returns one row even when nothing matches, so this
        // branch only covers a provider that returns an empty table.
        if (tabla.Rows.Count == 0)
            return (0, 0, 0);

        DataRow fila = tabla.Rows[0];

        // SUM over zero rows gives NULL, so an ámbito without active warranties reaches (0, 0, 0)
        // through these DBNull checks; Convert.ToInt32 accepts whatever numeric type the provider
        // returns.
        int vigentes = fila["Vigentes"] == DBNull.Value ? 0 : Convert.ToInt32(fila["Vigentes"]);
        int proximas = fila["Proximas"] == DBNull.Value ? 0 : Convert.ToInt32(fila["Proximas"]);
        int vencidas = fila["Vencidas"] == DBNull.Value ? 0 : Convert.ToInt32(fila["Vencidas"]);

        return (vigentes, proximas, vencidas);
    }

    // ----------------------------------------------------------------
    // CREAR
    // ----------------------------------------------------------------
    public static ResultadoOperacion Crear(Garantia garantia)
    {
        // Validation runs inside the try, so a null garantia, which makes Validar throw a
        // NullReferenceException, also ends as a Fallo.
        try
        {
            var validacion = Validar(garantia);
            if (!validacion.Exitoso) return validacion;

            // Activo is written as the literal 1, so a new warranty is visible to the ámbito
            // queries at once; IdGarantia is not in the column list and is read back after the
            // insert.
            string sql =
                @"INSERT INTO Garantia (
                                IdTenant, IdAmbito, IdUsuario,
                                Nombre, Descripcion,
                                Marca, Modelo, NumeroSerie,
                                Tipo, PrecioCompra,
                                FechaCompra, FechaFinGarantia,
                                FechaFinGarantiaExtendida,
                                Tienda, Proveedor,
                                Telefono, Email, Web,
                                NumeroContrato,
                                RutaDocumento, RutaImagen,
                                Activo, FechaCreacion)
                            VALUES (
                                @idTenant, @idAmbito, @idUsuario,
                                @nombre, @descripcion,
                                @marca, @modelo, @numeroSerie,
                                @tipo, @precioCompra,
                                @fechaCompra, @fechaFinGarantia,
                                @fechaFinGarantiaExtendida,
                                @tienda, @proveedor,
                                @telefono, @email, @web,
                                @numeroContrato,
                                @rutaDocumento, @rutaImagen,
                                1, @fechaCreacion);";

            // Null optional fields become DBNull.Value so the column is stored as NULL, and the
            // (object?) cast lets ?? combine a string or decimal with DBNull.Value. Dates are
            // written as yyyy-MM-dd strings to match the string comparisons in the read queries,
            // while FechaCreacion is passed as a DateTime.
            var p = new Dictionary<string, object>
            {
                { "@idTenant",         garantia.IdTenant },
                { "@idAmbito",         garantia.IdAmbito },
                { "@idUsuario",        garantia.IdUsuario },
                { "@nombre",           garantia.Nombre },
                { "@descripcion",      (object?)garantia.Descripcion      ?? DBNull.Value },
                { "@marca",            (object?)garantia.Marca            ?? DBNull.Value },
                { "@modelo",           (object?)garantia.Modelo           ?? DBNull.Value },
                { "@numeroSerie",      (object?)garantia.NumeroSerie      ?? DBNull.Value },
                { "@tipo",             garantia.Tipo },
                { "@precioCompra",     (object?)garantia.PrecioCompra     ?? DBNull.Value },
                { "@fechaCompra",      garantia.FechaCompra.ToString("yyyy-MM-dd") },
                { "@fechaFinGarantia", garantia.FechaFinGarantia.ToString("yyyy-MM-dd") },
                { "@fechaFinGarantiaExtendida",
                    garantia.FechaFinGarantiaExtendida.HasValue
                        ? (object)garantia.FechaFinGarantiaExtendida.Value.ToString("yyyy-MM-dd")
                        : DBNull.Value },
                { "@tienda",           (object?)garantia.Tienda           ?? DBNull.Value },
                { "@proveedor",        (object?)garantia.Proveedor        ?? DBNull.Value },
                { "@telefono",         (object?)garantia.Telefono         ?? DBNull.Value },
                { "@email",            (object?)garantia.Email            ?? DBNull.Value },
                { "@web",              (object?)garantia.Web              ?? DBNull.Value },
                { "@numeroContrato",   (object?)garantia.NumeroContrato   ?? DBNull.Value },
                { "@rutaDocumento",    (object?)garantia.RutaDocumento    ?? DBNull.Value },
                { "@rutaImagen",       (object?)garantia.RutaImagen       ?? DBNull.Value },
                { "@fechaCreacion",    DateTime.Now }
            };

            DataProviderFactory.Instancia.EjecutarComando(sql, p);

            // The generated id is read right after the insert and before LogService runs, so no
            // other command from this method executes in between.
            int idCreado = (int)DataProviderFactory.Instancia.UltimoIdInsertado();

            // The audit entry is written only after the insert succeeded; if logging throws, the
            // row stays inserted but the method returns Fallo.
            LogService.Crear(
                garantia.IdTenant,
                garantia.IdUsuario,
                "Garantia",
                idCreado,
                garantia.IdAmbito);

            // The new id travels in the Ok result.
            return ResultadoOperacion.Ok("", idCreado);
        }
        catch (Exception ex)
        {
            // Any exception from validation, the database or the log is reported with its message
            // appended and the exception attached.
            return ResultadoOperacion.Fallo(
                "Error al registrar la garantía: " + ex.Message,
                ex);
        }
    }

    // ----------------------------------------------------------------
    // EDITAR
    // ----------------------------------------------------------------
    public static ResultadoOperacion Editar(Garantia garantia)
    {
        try
        {
            var validacion = Validar(garantia);
            if (!validacion.Exitoso) return validacion;

            // Only the descriptive fields are rewritten, and IdTenant, IdAmbito, IdUsuario, Activo
            // and FechaCreacion keep their stored values, so a deactivated warranty stays inactive
            // after editing. The tenant, user and ámbito on the passed object are used only for
            // the log entry.
            string sql =
                @"UPDATE Garantia SET
                                Nombre                   = @nombre,
                                Descripcion              = @descripcion,
                                Marca                    = @marca,
                                Modelo                   = @modelo,
                                NumeroSerie              = @numeroSerie,
                                Tipo                     = @tipo,
                                PrecioCompra             = @precioCompra,
                                FechaCompra              = @fechaCompra,
                                FechaFinGarantia         = @fechaFinGarantia,
                                FechaFinGarantiaExtendida =
                                    @fechaFinGarantiaExtendida,
                                Tienda                   = @tienda,
                                Proveedor                = @proveedor,
                                Telefono                 = @telefono,
                                Email                    = @email,
                                Web                      = @web,
                                NumeroContrato           = @numeroContrato,
                                RutaDocumento            = @rutaDocumento,
                                RutaImagen               = @rutaImagen
                            WHERE IdGarantia = @id;";

            var p = new Dictionary<string, object>
            {
                { "@nombre",           garantia.Nombre },
                { "@descripcion",      (object?)garantia.Descripcion      ?? DBNull.Value },
                { "@marca",            (object?)garantia.Marca            ?? DBNull.Value },
                { "@modelo",           (object?)garantia.Modelo           ?? DBNull.Value },
                { "@numeroSerie",      (object?)garantia.NumeroSerie      ?? DBNull.Value },
                { "@tipo",             garantia.Tipo },
                { "@precioCompra",     (object?)garantia.PrecioCompra     ?? DBNull.Value },
                { "@fechaCompra",      garantia.FechaCompra.ToString("yyyy-MM-dd") },
                { "@fechaFinGarantia", garantia.FechaFinGarantia.ToString("yyyy-MM-dd") },
                { "@fechaFinGarantiaExtendida",
                    garantia.FechaFinGarantiaExtendida.HasValue
                        ? (object)garantia.FechaFinGarantiaExtendida.Value.ToString("yyyy-MM-dd")
                        : DBNull.Value },
                { "@tienda",           (object?)garantia.Tienda           ?? DBNull.Value },
                { "@proveedor",        (object?)garantia.Proveedor        ?? DBNull.Value },
                { "@telefono",         (object?)garantia.Telefono         ?? DBNull.Value },
                { "@email",            (object?)garantia.Email            ?? DBNull.Value },
                { "@web",              (object?)garantia.Web              ?? DBNull.Value },
                { "@numeroContrato",   (object?)garantia.NumeroContrato   ?? DBNull.Value },
                { "@rutaDocumento",    (object?)garantia.RutaDocumento    ?? DBNull.Value },
                { "@rutaImagen",       (object?)garantia.RutaImagen       ?? DBNull.Value },
                { "@id",               garantia.IdGarantia }
            };

            // If no row has that IdGarantia, the UPDATE changes nothing and the method still logs
            // and returns Ok.
            DataProviderFactory.Instancia.EjecutarComando(sql, p);

            LogService.Modificar(
                garantia.IdTenant,
                garantia.IdUsuario,
                "Garantia",
                garantia.IdGarantia,
                null,
                null,
                garantia.IdAmbito);

            return ResultadoOperacion.Ok("");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion.Fallo(
                "Error al editar la garantía: " + ex.Message,
                ex);
        }
    }

    // ----------------------------------------------------------------
    // ELIMINAR (soft delete — Activo = 0)
    // ----------------------------------------------------------------
    public static ResultadoOperacion Desactivar(int idGarantia)
    {
        // The row is read before the update so the log entry can use the stored tenant, user and
        // ámbito; this read sits outside the try, so a database error here reaches the caller
        // instead of becoming a Fallo.
        var garantiaOriginal = ObtenerPorId(idGarantia);

        try
        {
            string sql =
                @"UPDATE Garantia
                            SET Activo = 0
                            WHERE IdGarantia = @id;";

            var p = new Dictionary<string, object>
            {
                { "@id", idGarantia }
            };

            // Setting Activo to 0 keeps the row, so ObtenerPorId still finds it; calling again on
            // an inactive or missing id still returns Ok.
            DataProviderFactory.Instancia.EjecutarComando(sql, p);

            // Nothing is logged when the id did not exist.
            if (garantiaOriginal is not null)
            {
                LogService.Eliminar(
                    garantiaOriginal.IdTenant,
                    garantiaOriginal.IdUsuario,
                    "Garantia",
                    idGarantia,
                    garantiaOriginal.IdAmbito);
            }

            return ResultadoOperacion.Ok("");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion.Fallo(
                "Error al eliminar la garantía: " + ex.Message,
                ex);
        }
    }

    // ================================================================
    // MÉTODOS PRIVADOS
    // ================================================================

    private static ResultadoOperacion Validar(Garantia garantia)
    {
        // Checks run in order and the first failure is returned, so a warranty with a blank name
        // and a bad type reports only the name.
        if (string.IsNullOrWhiteSpace(garantia.Nombre))
            return ResultadoOperacion.Fallo(
                "El nombre del producto es obligatorio.");

        // Tipo must lie between 1 and 10 inclusive.
        if (garantia.Tipo < 1 ||
            garantia.Tipo > 10)
            return ResultadoOperacion.Fallo(
                "El tipo de producto no es válido.");

        // The base end must be strictly after the purchase date, so an end on the same day as the
        // purchase fails.
        if (garantia.FechaFinGarantia <= garantia.FechaCompra)
            return ResultadoOperacion.Fallo(
                "La fecha de fin de garantía debe ser posterior a la fecha de compra.");

        // An extension is optional, but when present it must end strictly after the base end,
        // which lets the read queries treat the extension as the later end.
        if (garantia.FechaFinGarantiaExtendida.HasValue &&
            garantia.FechaFinGarantiaExtendida.Value <= garantia.FechaFinGarantia)
            return ResultadoOperacion.Fallo(
                "La garantía extendida debe terminar después de la garantía normal.");

        return ResultadoOperacion.Ok();
    }

    /// <summary>
    /// SELECT * must supply every column named here. Nullable text columns map DBNull to null, and
    /// Convert.ToBoolean turns a stored 1 or 0 into true or false. The other columns must not hold
    /// NULL, or Convert throws.
    /// </summary>
    private static Garantia MapearGarantia(DataRow fila)
    {
        return new Garantia
        {
            IdGarantia = Convert.ToInt32(fila["IdGarantia"]),
            IdTenant = Convert.ToInt32(fila["IdTenant"]),
            IdAmbito = Convert.ToInt32(fila["IdAmbito"]),
            IdUsuario = Convert.ToInt32(fila["IdUsuario"]),

            Nombre = fila["Nombre"].ToString()!,
            Descripcion = fila["Descripcion"] == DBNull.Value
                                        ? null
                                        : fila["Descripcion"].ToString(),
            Marca = fila["Marca"] == DBNull.Value
                                        ? null
                                        : fila["Marca"].ToString(),
            Modelo = fila["Modelo"] == DBNull.Value
                                        ? null
                                        : fila["Modelo"].ToString(),
            NumeroSerie = fila["NumeroSerie"] == DBNull.Value
                                        ? null
                                        : fila["NumeroSerie"].ToString(),

            Tipo = Convert.ToInt32(fila["Tipo"]),
            PrecioCompra = fila["PrecioCompra"] == DBNull.Value
                                        ? null
                                        : Convert.ToDecimal(fila["PrecioCompra"]),

            FechaCompra = Convert.ToDateTime(fila["FechaCompra"]),
            FechaFinGarantia = Convert.ToDateTime(fila["FechaFinGarantia"]),
            FechaFinGarantiaExtendida = fila["FechaFinGarantiaExtendida"] == DBNull.Value
                                        ? null
                                        : (DateTime?)Convert.ToDateTime(fila["FechaFinGarantiaExtendida"]),

            Tienda = fila["Tienda"] == DBNull.Value
                                        ? null
                                        : fila["Tienda"].ToString(),
            Proveedor = fila["Proveedor"] == DBNull.Value
                                        ? null
                                        : fila["Proveedor"].ToString(),
            Telefono = fila["Telefono"] == DBNull.Value
                                        ? null
                                        : fila["Telefono"].ToString(),
            Email = fila["Email"] == DBNull.Value
                                        ? null
                                        : fila["Email"].ToString(),
            Web = fila["Web"] == DBNull.Value
                                        ? null
                                        : fila["Web"].ToString(),
            NumeroContrato = fila["NumeroContrato"] == DBNull.Value
                                        ? null
                                        : fila["NumeroContrato"].ToString(),

            RutaDocumento = fila["RutaDocumento"] == DBNull.Value
                                        ? null
                                        : fila["RutaDocumento"].ToString(),
            RutaImagen = fila["RutaImagen"] == DBNull.Value
                                        ? null
                                        : fila["RutaImagen"].ToString(),

            Activo = Convert.ToBoolean(fila["Activo"]),
            FechaCreacion = Convert.ToDateTime(fila["FechaCreacion"])
        };
    }
}
