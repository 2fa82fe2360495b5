/*
 * Reads and writes hierarchical categories in the Categoria table through the shared
 * DataProviderFactory.Instancia provider, and MapearCategoria turns each result row into a
 * Categoria. The read methods return the roots, the direct children of one parent, a flat filtered
 * list, a single row, or a full tree. ObtenerArbol builds the tree by taking the roots and letting
 * CargarHijas walk down, issuing one ObtenerHijas query per node. Crear and Actualizar run Validar
 * before any SQL and turn any exception into a failed ResultadoOperacion. Desactivar refuses when
 * active children exist and otherwise only clears Activo, and every write is recorded through
 * LogService after its command runs.
 */
using HomeManager.Models;
using HomeManager.Repositories;

namespace HomeManager.Services;

/// <summary>
/// Gestiona las categorías jerárquicas de gastos, ingresos y facturas.
/// </summary>
public static class CategoriaService
{
    // ════════════════════════════════════════════════════════════════════════
    // CONSULTAS
    // ════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Devuelve las categorías raíz (sin padre) activas de un ámbito.
    /// Usadas para construir TreeView y ComboBox de selección inicial.
    /// </summary>
    public static List<Categoria> ObtenerRaices(int idAmbito)
    {
        // Only active, non-system, top-level categories of the ámbito qualify. Orden sorts first
        // and Nombre breaks ties, so two roots with Orden 0 appear alphabetically.
        string sql = @"SELECT * FROM Categoria
                        WHERE IdAmbito = @idAmbito
                          AND IdCategoriaPadre IS NULL
                          AND Activo = 1
                          AND EsSistema = 0
                        ORDER BY Orden, Nombre;";

        var parametros = new Dictionary<string, object> { { "@idAmbito", idAmbito } };
        var dt         = DataProviderFactory.Instancia.EjecutarConsulta(sql, parametros);

        // Each row is mapped by MapearCategoria, and an empty result gives an empty list rather
        // than null.
        var lista = new List<Categoria>();
        foreach (System.Data.DataRow fila in dt.Rows)
            lista.Add(MapearCategoria(fila));

        return lista;
    }

    /// <summary>
    /// Devuelve las subcategorías directas de una categoría padre.
    /// </summary>
    public static List<Categoria> ObtenerHijas(int idCategoriaPadre)
    {
        // Children are matched by parent Id alone, without the IdAmbito or EsSistema conditions
        // used for roots, so any active child of the given parent is returned, system ones
        // included.
        string sql = @"SELECT * FROM Categoria
                        WHERE IdCategoriaPadre = @idPadre AND Activo = 1
                        ORDER BY Orden, Nombre;";

        var parametros = new Dictionary<string, object> { { "@idPadre", idCategoriaPadre } };
        var dt         = DataProviderFactory.Instancia.EjecutarConsulta(sql, parametros);

        var lista = new List<Categoria>();
        foreach (System.Data.DataRow fila in dt.Rows)
            lista.Add(MapearCategoria(fila));

        return lista;
    }

    /// <summary>
    /// Devuelve el árbol completo de categorías de un ámbito.
    /// Las raíces tienen su lista Hijas rellena recursivamente.
    /// Usado para poblar TreeView.
    /// </summary>
    public static List<Categoria> ObtenerArbol(int idAmbito)
    {
        // The tree starts from ObtenerRaices, so only non-system roots appear. The loop fills each
        // root's Hijas in place, and the same list objects are then returned.
        var raices = ObtenerRaices(idAmbito);

        // Cargar hijas recursivamente
        foreach (var raiz in raices)
            CargarHijas(raiz);

        return raices;
    }

    /// <summary>
    /// Devuelve todas las categorías activas de un ámbito como lista plana.
    /// Útil para poblar ComboBoxes de selección cuando no se necesita jerarquía visual.
    /// </summary>
    public static List<Categoria> ObtenerTodas(int idAmbito, int? tipo = null)
    {
        // The base filter matches ObtenerRaices except that the parent is ignored, so roots and
        // subcategories of every depth come back mixed in one list.
        string sql = @"SELECT * FROM Categoria
                        WHERE IdAmbito = @idAmbito AND Activo = 1 AND EsSistema = 0";

        // Filtrar por tipo si se indica (1=Gasto, 2=Ingreso, 3=Ambos)
        if (tipo.HasValue)
            sql += " AND (Tipo = @tipo OR Tipo = 3)";

        // This list is sorted by Nombre only; Orden plays no part here.
        sql += " ORDER BY Nombre;";

        var parametros = new Dictionary<string, object> { { "@idAmbito", idAmbito } };
        // @tipo is added only when the clause that uses it was appended. With tipo = 1 the query
        // returns rows with Tipo 1 and Tipo 3, and with no tipo it returns rows of every Tipo.
        if (tipo.HasValue) parametros.Add("@tipo", tipo.Value);

        var dt    = DataProviderFactory.Instancia.EjecutarConsulta(sql, parametros);
        var lista = new List<Categoria>();
        foreach (System.Data.DataRow fila in dt.Rows)
            lista.Add(MapearCategoria(fila));

        return lista;
    }

    /// <summary>
    /// Obtiene una categoría por su Id.
    /// </summary>
    public static Categoria? ObtenerPorId(int idCategoria)
    {
        // There is no Activo or EsSistema filter, so inactive and system categories are found too.
        string sql = "SELECT * FROM Categoria WHERE IdCategoria = @id;";

        var parametros = new Dictionary<string, object> { { "@id", idCategoria } };
        var dt         = DataProviderFactory.Instancia.EjecutarConsulta(sql, parametros);

        // Returns null when no row has that Id; otherwise the first row is mapped.
        return dt.Rows.Count == 0 ? null : MapearCategoria(dt.Rows[0]);
    }

    // ════════════════════════════════════════════════════════════════════════
    // ALTA / MODIFICACIÓN / BAJA
    // ════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Crea una nueva categoría.
    /// Si IdCategoriaPadre tiene valor, se crea como subcategoría.
    /// </summary>
    public static ResultadoOperacion Crear(Categoria categoria, int idUsuario)
    {
        try
        {
            // Validation failures return before any SQL runs, carrying Validar's own message.
            var vr = Validar(categoria);
            if (!vr.Exitoso) return vr;

            // Activo is fixed to 1, and EsSistema is not in the column list, so its value is left
            // to the table's default.
            string sql = @"INSERT INTO Categoria (
                                IdTenant, IdAmbito, IdCategoriaPadre,
                                Nombre, Descripcion, Icono, Color,
                                Tipo, Orden, Activo, FechaCreacion)
                            VALUES (
                                @idTenant, @idAmbito, @idCategoriaPadre,
                                @nombre, @descripcion, @icono, @color,
                                @tipo, @orden, 1, @fechaCreacion);";

            // The parent Id and the nullable text fields are sent as DBNull.Value when null so
            // that the columns store NULL. A null IdCategoriaPadre makes the new category a root,
            // and FechaCreacion takes the local time.
            var parametros = new Dictionary<string, object>
            {
                { "@idTenant",         categoria.IdTenant },
                { "@idAmbito",         categoria.IdAmbito },
                { "@idCategoriaPadre", categoria.IdCategoriaPadre.HasValue
                                           ? (object)categoria.IdCategoriaPadre.Value
                                           : DBNull.Value },
                { "@nombre",           categoria.Nombre },
                { "@descripcion",      categoria.Descripcion ?? (object)DBNull.Value },
                { "@icono",            categoria.Icono       ?? (object)DBNull.Value },
                { "@color",            categoria.Color       ?? (object)DBNull.Value },
                { "@tipo",             categoria.Tipo },
                { "@orden",            categoria.Orden },
                { "@fechaCreacion",    DateTime.Now }
            };

            DataProviderFactory.Instancia.EjecutarComando(sql, parametros);
            // UltimoIdInsertado is read straight after the insert on the same provider instance so
            // that it refers to this row.
            int nuevoId = (int)DataProviderFactory.Instancia.UltimoIdInsertado();

            LogService.Crear(categoria.IdTenant, idUsuario,
                "Categoria", nuevoId, categoria.IdAmbito);

            // The new Id goes back to the caller inside the success result.
            return ResultadoOperacion.Ok("", nuevoId);
        }
        catch (Exception ex)
        {
            // Any exception, whether from SQL or from logging, is caught and reported with its
            // message instead of propagating. If the log call throws, the insert has already
            // happened.
            return ResultadoOperacion.Fallo($"Error al crear la categoría: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Actualiza una categoría existente.
    /// </summary>
    public static ResultadoOperacion Actualizar(Categoria categoria, int idUsuario)
    {
        try
        {
            var vr = Validar(categoria);
            if (!vr.Exitoso) return vr;

            // Evitar que una categoría sea su propia padre (ciclo)
            if (categoria.IdCategoriaPadre.HasValue &&
                categoria.IdCategoriaPadre.Value == categoria.IdCategoria)
                return ResultadoOperacion.Fallo("Una categoría no puede ser su propio padre.");

            // IdTenant, IdAmbito, Activo and FechaCreacion are not in the SET list, so an update
            // cannot move a category to another ámbito or reactivate it.
            string sql = @"UPDATE Categoria SET
                                Nombre          = @nombre,
                                Descripcion     = @descripcion,
                                IdCategoriaPadre= @idCategoriaPadre,
                                Icono           = @icono,
                                Color           = @color,
                                Tipo            = @tipo,
                                Orden           = @orden
                            WHERE IdCategoria = @id;";

            var parametros = new Dictionary<string, object>
            {
                { "@nombre",           categoria.Nombre },
                { "@descripcion",      categoria.Descripcion ?? (object)DBNull.Value },
                { "@idCategoriaPadre", categoria.IdCategoriaPadre.HasValue
                                           ? (object)categoria.IdCategoriaPadre.Value
                                           : DBNull.Value },
                { "@icono",            categoria.Icono ?? (object)DBNull.Value },
                { "@color",            categoria.Color ?? (object)DBNull.Value },
                { "@tipo",             categoria.Tipo },
                { "@orden",            categoria.Orden },
                { "@id",               categoria.IdCategoria }
            };

            DataProviderFactory.Instancia.EjecutarComando(sql, parametros);

            // Null is passed for the two arguments that follow the entity Id.
            LogService.Modificar(categoria.IdTenant, idUsuario,
                "Categoria", categoria.IdCategoria, null, null, categoria.IdAmbito);

            // On success the result carries 0 rather than an Id.
            return ResultadoOperacion.Ok("", 0);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion.Fallo($"Error al actualizar: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Desactiva una categoría.
    /// No puede desactivarse si tiene subcategorías activas.
    /// </summary>
    public static ResultadoOperacion Desactivar(
        int idCategoria, int idTenant, int idUsuario, int? idAmbito = null)
    {
        try
        {
            // Verificar que no tenga hijas activas
            var hijas = ObtenerHijas(idCategoria);
            // Only active children block the change, because ObtenerHijas filters on Activo = 1.
            // For example, a parent whose only child is already inactive can be deactivated.
            if (hijas.Count > 0)
                return ResultadoOperacion.Fallo(
                    "No se puede desactivar una categoría que tiene subcategorías activas.");

            // The row is kept and only flagged. ObtenerPorId still finds it, while the list
            // queries skip it.
            string sql = @"UPDATE Categoria SET Activo = 0
                            WHERE IdCategoria = @id;";
            var    par = new Dictionary<string, object> { { "@id", idCategoria } };
            DataProviderFactory.Instancia.EjecutarComando(sql, par);

            // The change is logged as an elimination even though the row stays. idTenant and
            // idAmbito come from the caller because no row is loaded here.
            LogService.Eliminar(idTenant, idUsuario, "Categoria", idCategoria, idAmbito);
            return ResultadoOperacion.Ok("", 0);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion.Fallo($"Error al desactivar: {ex.Message}", ex);
        }
    }

    // ════════════════════════════════════════════════════════════════════════
    // HELPERS PRIVADOS
    // ════════════════════════════════════════════════════════════════════════

    private static void CargarHijas(Categoria categoria)
    {
        // Replaces Hijas with a fresh list and recurses into each child, so depth has no fixed
        // limit. The recursion ends only at categories with no active children, which requires
        // that the parent links form no cycle.
        categoria.Hijas = ObtenerHijas(categoria.IdCategoria);
        foreach (var hija in categoria.Hijas)
            CargarHijas(hija);
    }

    private static ResultadoOperacion Validar(Categoria categoria)
    {
        // Names made only of whitespace are rejected, as well as null or empty ones.
        if (string.IsNullOrWhiteSpace(categoria.Nombre))
            return ResultadoOperacion.Fallo("El nombre es obligatorio.");

        if (categoria.IdAmbito <= 0)
            return ResultadoOperacion.Fallo("El ámbito no es válido.");

        // Crear and Actualizar test Exitoso on this result to decide whether to continue.
        return ResultadoOperacion.Ok("", 0);
    }

    private static Categoria MapearCategoria(System.Data.DataRow fila)
    {
        // Nullable columns map DBNull to null, and Convert.ToInt32 and Convert.ToBoolean accept
        // whatever numeric type the provider returns. EsSistema becomes true only when the result
        // has that column, the value is not NULL and it converts to true; otherwise it is false.
        return new Categoria
        {
            IdCategoria       = Convert.ToInt32(fila["IdCategoria"]),
            IdTenant          = Convert.ToInt32(fila["IdTenant"]),
            IdAmbito          = Convert.ToInt32(fila["IdAmbito"]),
            IdCategoriaPadre  = fila["IdCategoriaPadre"] == DBNull.Value
                                    ? (int?)null
                                    : Convert.ToInt32(fila["IdCategoriaPadre"]),
            Nombre            = fila["Nombre"].ToString() ?? string.Empty,
            Descripcion       = fila["Descripcion"] == DBNull.Value ? null : fila["Descripcion"].ToString(),
            Icono             = fila["Icono"]        == DBNull.Value ? null : fila["Icono"].ToString(),
            Color             = fila["Color"]        == DBNull.Value ? null : fila["Color"].ToString(),
            Tipo              = Convert.ToInt32(fila["Tipo"]),
            Orden             = Convert.ToInt32(fila["Orden"]),
            Activo            = Convert.ToBoolean(fila["Activo"]),
            EsSistema         = fila.Table.Columns.Contains("EsSistema")
                                    && fila["EsSistema"] != DBNull.Value
                                    && Convert.ToBoolean(fila["EsSistema"]),
            FechaCreacion     = Convert.ToDateTime(fila["FechaCreacion"])
        };
    }
}
