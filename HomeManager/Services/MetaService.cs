/*
 * Reads and writes savings goals (Meta rows) through the shared DataProviderFactory.Instancia
 * provider, and most methods catch exceptions and return them as ResultadoOperacion failures. Each
 * query that loads Meta rows adds to the stored Meta.ImporteActual the sum of linked Movimiento
 * rows whose Estado is not 4, and MapearMeta places that combined total in the returned object's
 * ImporteActual. Editar subtracts the same linked sum before saving, so an object loaded here can
 * be edited and written back without counting movements twice, while ActualizarImporte writes its
 * amount straight into the column. Status 1 is in progress and 2 achieved; CambiarEstado,
 * MarcarConseguida, VerificarYMarcarConseguida and ActualizarImporte change it, and
 * AnadirAportacion validates before delegating to the verification step.
 */
using HomeManager.Models;
using HomeManager.Repositories;

namespace HomeManager.Services
{
    /// <summary>
    /// Gestiona el proyecto central de HomeManager: las Metas.
    /// El acumulado combina Meta.ImporteActual con la suma de los
    /// movimientos vinculados a la meta.
    /// </summary>
    public static class MetaService
    {
        // ----------------------------------------------------------
        // CONSULTAS
        // ----------------------------------------------------------

        /// <summary>
        /// Devuelve todas las metas activas del ámbito indicado,
        /// ordenadas por fecha objetivo ascendente (las sin fecha al final).
        /// ImporteActual incluye el acumulado de movimientos vinculados (JOIN a Movimiento).
        /// </summary>
        public static List<Meta> ObtenerTodas(int idAmbito)
        {
            // The correlated subquery sums linked movements per goal, and COALESCE turns the NULL
            // from a goal with none into 0. For example, stored 200 with linked 50 and 30 gives
            // ImporteAcumulado 280, and stored 200 with no links gives 200. The CASE key sorts
            // dated goals (0) before undated ones (1), then by date ascending.
            const string consulta = @"
                SELECT
                    m.*,
                    m.ImporteActual +COALESCE((
                        SELECT SUM(mv.Importe)
                        FROM   Movimiento mv
                        WHERE  mv.IdMeta  = m.IdMeta
                        AND    mv.Estado != 4
                    ), 0) AS ImporteAcumulado
                FROM Meta m
                WHERE m.IdAmbito = @idAmbito
                AND   m.Activo   = 1
                ORDER BY
                    CASE WHEN m.FechaObjetivo IS NULL THEN 1 ELSE 0 END,
                    m.FechaObjetivo ASC;";

            // The scope id is sent as a named parameter rather than concatenated into the SQL
            // text.
            var parametros = new Dictionary<string, object>
            {
                { "@idAmbito", idAmbito }
            };

            // Each returned row carries every Meta column plus the computed ImporteAcumulado
            // column that MapearMeta looks for.
            var tabla = DataProviderFactory.Instancia.EjecutarConsulta(consulta, parametros);
            var lista = new List<Meta>();

            // Passing usarAcumulado: true makes the mapped ImporteActual the combined total rather
            // than the raw column value.
            foreach (System.Data.DataRow fila in tabla.Rows)
                lista.Add(MapearMeta(fila, usarAcumulado: true));

            return lista;
        }

        /// <summary>
        /// Devuelve solo las metas en estado "En progreso" (estado = 1).
        /// Usadas por el Dashboard.
        /// ImporteActual incluye el acumulado de movimientos vinculados.
        /// </summary>
        public static List<Meta> ObtenerEnProgreso(int idAmbito)
        {
            // Same query as ObtenerTodas with one extra filter, Estado = 1, so only goals that are
            // both active and in progress are returned, in the same date order.
            const string consulta = @"
                SELECT
                    m.*,
                    m.ImporteActual +COALESCE((
                        SELECT SUM(mv.Importe)
                        FROM   Movimiento mv
                        WHERE  mv.IdMeta  = m.IdMeta
                        AND    mv.Estado != 4
                    ), 0) AS ImporteAcumulado
                FROM Meta m
                WHERE m.IdAmbito = @idAmbito
                AND   m.Activo   = 1
                AND   m.Estado   = 1
                ORDER BY
                    CASE WHEN m.FechaObjetivo IS NULL THEN 1 ELSE 0 END,
                    m.FechaObjetivo ASC;";

            var parametros = new Dictionary<string, object>
            {
                { "@idAmbito", idAmbito }
            };

            var tabla = DataProviderFactory.Instancia.EjecutarConsulta(consulta, parametros);
            var lista = new List<Meta>();

            foreach (System.Data.DataRow fila in tabla.Rows)
                lista.Add(MapearMeta(fila, usarAcumulado: true));

            return lista;
        }

        /// <summary>
        /// Obtiene una meta completa por su ID.
        /// ImporteActual incluye el acumulado de movimientos vinculados.
        /// </summary>
        public static Meta ObtenerPorId(int idMeta)
        {
            // Unlike the list queries, this does not filter on Activo, so a deactivated goal is
            // still returned by id.
            const string consulta = @"
                SELECT
                    m.*,
                    m.ImporteActual +COALESCE((
                        SELECT SUM(mv.Importe)
                        FROM   Movimiento mv
                        WHERE  mv.IdMeta  = m.IdMeta
                        AND    mv.Estado != 4
                    ), 0) AS ImporteAcumulado
                FROM Meta m
                WHERE m.IdMeta = @id;";

            var parametros = new Dictionary<string, object> { { "@id", idMeta } };
            var tabla = DataProviderFactory.Instancia.EjecutarConsulta(consulta, parametros);

            // A missing id gives null rather than an exception; callers in this class test for
            // null before using the result.
            if (tabla.Rows.Count == 0)
                return null;

            // Only the first row is mapped; IdMeta identifies a single goal.
            return MapearMeta(tabla.Rows[0], usarAcumulado: true);
        }


        /// <summary>
        /// Calcula el acumulado real consultando la tabla Movimiento.
        /// ImporteActual (directo en Meta) + SUM(Movimiento.Importe) de todos los movimientos vinculados.
        /// </summary>
        public static decimal CalcularImporteActual(int idMeta)
        {
            // Computes the same total as the read queries but in two separate scalar queries:
            // first the linked movement sum, with COALESCE giving 0 when none exist.
            const string consultaMov = @"
                SELECT COALESCE(SUM(Importe), 0)
                FROM   Movimiento
                WHERE  IdMeta  = @idMeta
                AND    Estado != 4;";

            // The same parameter dictionary is reused for both queries because both use @idMeta.
            var parametros = new Dictionary<string, object> { { "@idMeta", idMeta } };

            object resultado = DataProviderFactory.Instancia.EjecutarEscalar(consultaMov, parametros);

            // The second query reads only the goal's stored direct amount.
            const string consultaMeta = @"
                SELECT  ImporteActual
                FROM    Meta
                WHERE   IdMeta = @idMeta;";

            object resultado2 = DataProviderFactory.Instancia.EjecutarEscalar(consultaMeta, parametros);



            // The result is the movement sum plus the stored amount; for example, 80 in linked
            // movements and 200 stored gives 280.
            if (resultado != null && resultado != DBNull.Value)
                return Convert.ToDecimal(resultado) + Convert.ToDecimal(resultado2);

            // Reached only when the sum query returned null or DBNull.
            return 0m;
        }

        // ----------------------------------------------------------
        // ESCRITURA
        // ----------------------------------------------------------

        /// <summary>Crea una nueva meta en la base de datos.</summary>
        public static ResultadoOperacion Crear(Meta meta)
        {
            // Validation, insert, id lookup and logging all run inside this try, so any exception
            // becomes a Fallo result carrying the message.
            try
            {
                // Validar stops on the first rule broken and its failure result is returned
                // unchanged.
                var validacion = Validar(meta);
                if (!validacion.Exitoso) return validacion;

                // FechaConseguida is always inserted as NULL, Estado as 1 and Activo as 1, so
                // every new goal starts active, in progress and not achieved, whatever the passed
                // object holds.
                const string comando = @"
                    INSERT INTO Meta (
                        IdTenant, IdAmbito, IdUsuario,
                        Nombre, Descripcion,
                        ImporteObjetivo, ImporteActual,
                        FechaInicio, FechaObjetivo, FechaConseguida,
                        Estado, Color, Icono, RutaImagen,
                        Activo, FechaCreacion)
                    VALUES (
                        @idTenant, @idAmbito, @idUsuario,
                        @nombre, @descripcion,
                        @importeObjetivo, @importeActual,
                        @fechaInicio, @fechaObjetivo, NULL,
                        1, @color, @icono, @rutaImagen,
                        1, @fechaCreacion);";

                // Optional text fields and FechaObjetivo map null to DBNull.Value; dates are sent
                // as "yyyy-MM-dd" strings, while FechaCreacion is sent as a DateTime.
                var parametros = new Dictionary<string, object>
                {
                    { "@idTenant",        meta.IdTenant },
                    { "@idAmbito",        meta.IdAmbito },
                    { "@idUsuario",       meta.IdUsuario },
                    { "@nombre",          meta.Nombre },
                    { "@descripcion",     (object?)meta.Descripcion ?? DBNull.Value },
                    { "@importeObjetivo", meta.ImporteObjetivo },
                    { "@importeActual",   meta.ImporteActual },
                    { "@fechaInicio",     meta.FechaInicio.ToString("yyyy-MM-dd") },
                    { "@fechaObjetivo",   meta.FechaObjetivo.HasValue
                                            ? meta.FechaObjetivo.Value.ToString("yyyy-MM-dd")
                                            : (object)DBNull.Value },
                    { "@color",           (object?)meta.Color        ?? DBNull.Value },
                    { "@icono",           (object?)meta.Icono        ?? DBNull.Value },
                    { "@rutaImagen",      (object?)meta.RutaImagen   ?? DBNull.Value },
                    { "@fechaCreacion",   DateTime.Now }
                };

                // UltimoIdInsertado is read directly after this insert so it returns the id of the
                // row just created; the value is cast to int.
                DataProviderFactory.Instancia.EjecutarComando(comando, parametros);
                int idCreado = (int)DataProviderFactory.Instancia.UltimoIdInsertado();

                // The audit entry is written only after the insert succeeded and carries the new
                // id.
                LogService.Crear(meta.IdTenant, meta.IdUsuario, "Meta", idCreado, meta.IdAmbito);
                return ResultadoOperacion.Ok("Meta creada correctamente.", idCreado);
            }
            catch (Exception ex)
            {
                // The exception object is passed along with the message so the caller can inspect
                // it.
                return ResultadoOperacion.Fallo("Error al crear la meta: " + ex.Message, ex);
            }
        }

        /// <summary>Edita una meta existente.</summary>
        public static ResultadoOperacion Editar(Meta meta)
        {
            // On any exception the method returns Fallo and skips the audit entry.
            try
            {
                // The same rules as Crear apply, including the target date being after
                // FechaInicio, even though FechaInicio itself is not changed by this update.
                var validacion = Validar(meta);
                if (!validacion.Exitoso) return validacion;

                // ImporteActual on the Meta object holds the stored amount plus linked
                // transactions (as returned by the reads), so the linked sum is subtracted
                // and only the direct amount is stored.
                const string comando = @"
                    UPDATE Meta
                    SET Nombre           = @nombre,
                        Descripcion      = @descripcion,
                        ImporteObjetivo  = @importeObjetivo,
                        ImporteActual    = @importeActual - COALESCE((
                            SELECT SUM(mv.Importe)
                            FROM   Movimiento mv
                            WHERE  mv.IdMeta  = @id
                            AND    mv.Estado != 4
                        ), 0),
                        FechaObjetivo    = @fechaObjetivo,
                        Color            = @color,
                        Icono            = @icono,
                        RutaImagen       = @rutaImagen
                    WHERE IdMeta = @id;";

                // Estado, FechaInicio, FechaConseguida and Activo are not among the updated
                // fields, so editing never changes a goal's status, start date or active flag.
                var parametros = new Dictionary<string, object>
                {
                    { "@nombre",          meta.Nombre },
                    { "@descripcion",     (object?)meta.Descripcion ?? DBNull.Value },
                    { "@importeObjetivo", meta.ImporteObjetivo },
                    { "@importeActual",   meta.ImporteActual },
                    { "@fechaObjetivo",   meta.FechaObjetivo.HasValue
                                            ? meta.FechaObjetivo.Value.ToString("yyyy-MM-dd")
                                            : (object)DBNull.Value },
                    { "@color",           (object?)meta.Color        ?? DBNull.Value },
                    { "@icono",           (object?)meta.Icono        ?? DBNull.Value },
                    { "@rutaImagen",      (object?)meta.RutaImagen   ?? DBNull.Value },
                    { "@id",              meta.IdMeta }
                };

                // For example, an object loaded with ImporteActual 280 (200 stored plus 80 linked)
                // is saved as 280 − 80 = 200 in the column.
                DataProviderFactory.Instancia.EjecutarComando(comando, parametros);
                // Logging happens only after the update command returned without an exception.
                LogService.Modificar(meta.IdTenant, meta.IdUsuario, "Meta", meta.IdMeta, ambitoId: meta.IdAmbito);
                return ResultadoOperacion.Ok("Meta actualizada correctamente.");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo("Error al editar la meta: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Cambia el estado de una meta (pausar, abandonar, reanudar).
        /// Usa los valores de EstadoMetaCatalogo.
        /// </summary>
        public static ResultadoOperacion CambiarEstado(int idMeta, int nuevoEstado)
        {
            // Only 1, 3 and 4 pass the check; 2 (achieved) is set only through MarcarConseguida,
            // VerificarYMarcarConseguida or ActualizarImporte.
            try
            {
                // Solo permite estados manuales: En progreso, Abandonada, Pausada
                if (nuevoEstado != EstadoMetaCatalogo.EnProgreso  &&
                    nuevoEstado != EstadoMetaCatalogo.Abandonada  &&
                    nuevoEstado != EstadoMetaCatalogo.Pausada)
                    return ResultadoOperacion.Fallo(
                        "Estado no válido. Usa 1 (En progreso), 3 (Abandonada) o 4 (Pausada).");

                // Only Estado changes; FechaConseguida is left as it is, so reopening an achieved
                // goal keeps its old achievement date.
                const string comando = @"
                    UPDATE Meta
                    SET Estado = @estado
                    WHERE IdMeta = @id;";

                var parametros = new Dictionary<string, object>
                {
                    { "@estado", nuevoEstado },
                    { "@id",     idMeta }
                };

                // This path writes no audit entry, unlike Crear, Editar, Desactivar and
                // MarcarConseguida.
                DataProviderFactory.Instancia.EjecutarComando(comando, parametros);
                return ResultadoOperacion.Ok("Estado de la meta actualizado.");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo("Error al cambiar el estado: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Comprueba si la meta ha sido conseguida y actualiza su estado automáticamente.
        /// Llamar después de cada aportación.
        /// </summary>
        public static ResultadoOperacion VerificarYMarcarConseguida(int idMeta)
        {
            // The goal is loaded through ObtenerPorId, so its ImporteActual already includes
            // linked movements when the achievement test runs.
            try
            {
                var meta = ObtenerPorId(idMeta);
                if (meta == null)
                    return ResultadoOperacion.Fallo("No se encontró la meta.");

                // Both conditions are needed: a paused, abandoned or already achieved goal is
                // never switched to 2 here, even if its amount reaches the target.
                if (meta.Estado == EstadoMetaCatalogo.EnProgreso && meta.EstaConseguida)
                {
                    // Sets status 2 and records today's date as the achievement date in one
                    // update.
                    const string comando = @"
                        UPDATE Meta
                        SET Estado          = 2,
                            FechaConseguida = @fecha
                        WHERE IdMeta = @id;";

                    // The date is stored as a "yyyy-MM-dd" string, matching the format used on
                    // insert.
                    var parametros = new Dictionary<string, object>
                    {
                        { "@fecha", DateTime.Today.ToString("yyyy-MM-dd") },
                        { "@id",    idMeta }
                    };

                    DataProviderFactory.Instancia.EjecutarComando(comando, parametros);
                    return ResultadoOperacion.Ok("¡Felicidades! Has conseguido tu meta.");
                }

                // When the goal is not yet achieved, or not in progress, the call still returns
                // Ok, with a message worded for a registered contribution.
                return ResultadoOperacion.Ok("Aportación registrada correctamente.");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo("Error al verificar la meta: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Desactiva una meta de forma lógica (Activo = 0).
        /// </summary>
        public static ResultadoOperacion Desactivar(int idMeta)
        {
            // This read runs before the try, so an exception while loading the goal reaches the
            // caller instead of becoming a Fallo result; a null result only skips the audit entry.
            var metaRegistro = ObtenerPorId(idMeta);
            try
            {
                // A logical delete: the row stays, and the list queries then exclude it through
                // their Activo = 1 filter.
                const string comando = @"
                    UPDATE Meta
                    SET Activo = 0
                    WHERE IdMeta = @id;";

                var parametros = new Dictionary<string, object> { { "@id", idMeta } };
                DataProviderFactory.Instancia.EjecutarComando(comando, parametros);
                // The audit entry needs tenant, user and scope, which come from the record read
                // before the update.
                if (metaRegistro != null)
                    LogService.Eliminar(metaRegistro.IdTenant, metaRegistro.IdUsuario, "Meta", idMeta, ambitoId: metaRegistro.IdAmbito);
                return ResultadoOperacion.Ok("Meta eliminada correctamente.");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo("Error al eliminar la meta: " + ex.Message, ex);
            }
        }

        /// <summary>Marca manualmente una meta como conseguida (estado 2).</summary>
        public static ResultadoOperacion MarcarConseguida(int idMeta)
        {
            try
            {
                // No status precondition is checked, so any goal, including a paused or abandoned
                // one, becomes achieved with today's date.
                const string comando = @"
                    UPDATE Meta
                    SET Estado          = 2,
                        FechaConseguida = @fecha
                    WHERE IdMeta = @id;";

                var parametros = new Dictionary<string, object>
                {
                    { "@fecha", DateTime.Today.ToString("yyyy-MM-dd") },
                    { "@id",    idMeta }
                };

                // The goal is re-read after the update because only its id was passed, and the log
                // entry needs tenant, user and scope.
                DataProviderFactory.Instancia.EjecutarComando(comando, parametros);

                // If the goal no longer exists, the update affects nothing and the audit entry is
                // skipped, but the result is still Ok.
                var metaConseguida = ObtenerPorId(idMeta);
                if (metaConseguida != null)
                {
                	LogService.Confirmar(metaConseguida.IdTenant, metaConseguida.IdUsuario, "Meta", idMeta, ambitoId: metaConseguida.IdAmbito);
                }

                return ResultadoOperacion.Ok("Meta marcada como conseguida.");

        	}
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo("Error al marcar la meta: " + ex.Message, ex);
            }
        }

        // ----------------------------------------------------------
        // APORTACIONES
        // ----------------------------------------------------------

        /// <summary>
        /// Valida una aportación a la meta (importe positivo, meta en progreso)
        /// y comprueba si se ha conseguido.
        /// </summary>
        public static ResultadoOperacion AnadirAportacion(int idMeta, decimal importe)
        {
            // Validation failures return early with Fallo; only a positive amount on an
            // in-progress goal reaches the completion check.
            try
            {
                // Zero is rejected as well as negative values.
                if (importe <= 0)
                    return ResultadoOperacion.Fallo("El importe debe ser mayor que cero.");

                // The amount is used only in these checks; the completion test then reads the
                // accumulated total that the database already holds for the goal.
                var meta = ObtenerPorId(idMeta);
                if (meta == null)
                    return ResultadoOperacion.Fallo("No se encontró la meta.");

                // The same check VerificarYMarcarConseguida makes, but here it turns a
                // non-progress goal into a failure instead of a silent Ok.
                if (meta.Estado != EstadoMetaCatalogo.EnProgreso)
                    return ResultadoOperacion.Fallo(
                        "Solo se pueden hacer aportaciones a metas en progreso.");

                // Its result, Ok with either a congratulation or a confirmation message, becomes
                // this method's result.
                return VerificarYMarcarConseguida(idMeta);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo("Error al registrar la aportación: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Actualiza directamente el importe acumulado de una meta
        /// y verifica si se ha conseguido tras el cambio.
        /// </summary>
        public static ResultadoOperacion ActualizarImporte(int idMeta, decimal nuevoImporte)
        {
            try
            {
                // Zero is allowed here, unlike in AnadirAportacion.
                if (nuevoImporte < 0)
                    return ResultadoOperacion.Fallo("El importe no puede ser negativo.");

                // The goal is loaded to read its target amount and current status.
                var meta = ObtenerPorId(idMeta);
                if (meta == null)
                    return ResultadoOperacion.Fallo("No se encontró la meta.");

                // The comparison uses only the new direct amount, not linked movements. For
                // example, a target of 1000 with a new amount of 1000 is achieved, while 999.99 is
                // not.
                bool conseguida = nuevoImporte >= meta.ImporteObjetivo;

                // Status and achievement date are rewritten together with the amount, so lowering
                // the amount below target clears FechaConseguida.
                const string comando = @"
                    UPDATE Meta
                    SET ImporteActual   = @importeActual,
                        Estado          = @estado,
                        FechaConseguida = @fechaConseguida
                    WHERE IdMeta = @id;";

                // When not achieved, the current status is written back unchanged, so a goal
                // already at 2 stays at 2 while its achievement date becomes NULL.
                var parametros = new Dictionary<string, object>
                {
                    { "@importeActual",   nuevoImporte },
                    { "@estado",          conseguida ? 2 : meta.Estado },
                    { "@fechaConseguida", conseguida
                                            ? DateTime.Today.ToString("yyyy-MM-dd")
                                            : (object)DBNull.Value },
                    { "@id",              idMeta }
                };

                DataProviderFactory.Instancia.EjecutarComando(comando, parametros);

                // The returned message depends on the same flag that chose the stored status.
                return conseguida
                    ? ResultadoOperacion.Ok("¡Felicidades! Has conseguido tu meta.")
                    : ResultadoOperacion.Ok("Importe actualizado correctamente.");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo("Error al actualizar importe: " + ex.Message, ex);
            }
        }

        // ----------------------------------------------------------
        // VALIDACIÓN
        // ----------------------------------------------------------

        private static ResultadoOperacion Validar(Meta meta)
        {
            // Empty, null or whitespace-only names are rejected.
            if (string.IsNullOrWhiteSpace(meta.Nombre))
                return ResultadoOperacion.Fallo("El nombre de la meta es obligatorio.");

            // A zero target is rejected because it must be strictly positive.
            if (meta.ImporteObjetivo <= 0)
                return ResultadoOperacion.Fallo("El importe objetivo debe ser mayor que cero.");

            // A goal with no target date passes this rule; a target date equal to the start date
            // fails it.
            if (meta.FechaObjetivo.HasValue &&
                meta.FechaObjetivo.Value <= meta.FechaInicio)
                return ResultadoOperacion.Fallo(
                    "La fecha límite debe ser posterior a la fecha de inicio.");

            return ResultadoOperacion.Ok();
        }

        // ----------------------------------------------------------
        // MAPEADO PRIVADO
        // ----------------------------------------------------------

        /// <summary>
        /// Convierte una DataRow en un objeto Meta.
        /// Si usarAcumulado es true y la columna ImporteAcumulado está presente,
        /// sobreescribe ImporteActual con ese valor para mostrarlo en la UI.
        /// </summary>
        private static Meta MapearMeta(System.Data.DataRow fila, bool usarAcumulado = false)
        {
            // Nullable text and date columns map DBNull to null. ImporteActual takes
            // ImporteAcumulado only when the flag is set and the column exists, so rows from a
            // plain SELECT of Meta fall back to the stored column.
            var meta = new Meta
            {
                IdMeta           = Convert.ToInt32(fila["IdMeta"]),
                IdTenant         = Convert.ToInt32(fila["IdTenant"]),
                IdAmbito         = Convert.ToInt32(fila["IdAmbito"]),
                IdUsuario        = Convert.ToInt32(fila["IdUsuario"]),
                Nombre           = fila["Nombre"].ToString(),
                Descripcion      = fila["Descripcion"] == DBNull.Value ? null : fila["Descripcion"].ToString(),
                ImporteObjetivo      = Convert.ToDecimal(fila["ImporteObjetivo"]),
                ImporteActual        = usarAcumulado && fila.Table.Columns.Contains("ImporteAcumulado")
                                        ? Convert.ToDecimal(fila["ImporteAcumulado"])
                                        : Convert.ToDecimal(fila["ImporteActual"]),
                FechaInicio      = Convert.ToDateTime(fila["FechaInicio"]),
                FechaObjetivo    = fila["FechaObjetivo"]   == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(fila["FechaObjetivo"]),
                FechaConseguida  = fila["FechaConseguida"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(fila["FechaConseguida"]),
                Estado           = Convert.ToInt32(fila["Estado"]),
                Color            = fila["Color"]      == DBNull.Value ? null : fila["Color"].ToString(),
                Icono            = fila["Icono"]      == DBNull.Value ? null : fila["Icono"].ToString(),
                RutaImagen       = fila["RutaImagen"] == DBNull.Value ? null : fila["RutaImagen"].ToString(),
                Activo           = Convert.ToBoolean(fila["Activo"]),
                FechaCreacion    = Convert.ToDateTime(fila["FechaCreacion"])
            };

            return meta;
        }
    }
}
