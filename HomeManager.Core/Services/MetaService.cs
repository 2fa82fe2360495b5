/*
 * Manages goal records in the Meta table for a scope. A goal's current amount is its stored
 * ImporteActual plus the sum of linked Movimiento rows whose Estado is not 4. The read methods
 * return that total as Meta.ImporteActual through MapearMeta, and Editar subtracts the same
 * movement sum before storing, so the column keeps only the base amount. Write methods validate
 * with Validar, run SQL through DataProviderFactory.Instancia and report most failures as
 * ResultadoOperacion values. Creation, edits, deactivation and manual completion also write audit
 * entries through LogService, and AnadirAportacion hands over to VerificarYMarcarConseguida, which
 * moves a goal from Estado 1 to 2 once it is achieved.
 */
using System;
using System.Collections.Generic;
using System.Data;
using HomeManager.Models;
using HomeManager.Repositories;

namespace HomeManager.Services
{
    public static class MetaService
    {
        /// <summary>
        /// Returns every active goal of one scope, whatever its Estado, each carrying the combined
        /// total in ImporteActual.
        /// </summary>
        public static List<Meta> ObtenerTodas(int idAmbito)
        {
            // Example: a goal with a stored ImporteActual of 300 and two counted movements of 150
            // and 50 comes back with 500. Goals without FechaObjetivo sort last, and the rest sort
            // by nearest target date first.
            string sql = @"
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

            var parametros = new Dictionary<string, object> { { "@idAmbito", idAmbito } };

            DataTable tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, parametros);
            var lista = new List<Meta>();
            foreach (DataRow fila in tabla.Rows)
                lista.Add(MapearMeta(fila, usarAcumulado: true));

            return lista;
        }

        /// <summary>
        /// Same query as ObtenerTodas but limited to Estado 1, the state CambiarEstado labels En
        /// progreso, so goals in states 2, 3 or 4 are left out.
        /// </summary>
        public static List<Meta> ObtenerEnProgreso(int idAmbito)
        {
            string sql = @"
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

            var parametros = new Dictionary<string, object> { { "@idAmbito", idAmbito } };

            DataTable tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, parametros);
            var lista = new List<Meta>();
            foreach (DataRow fila in tabla.Rows)
                lista.Add(MapearMeta(fila, usarAcumulado: true));

            return lista;
        }

        /// <summary>
        /// Looks up one goal by id without filtering on Activo, so deactivated goals are still
        /// returned; returns null when no row matches. Several write methods below rely on it to
        /// reload totals or to get audit fields.
        /// </summary>
        public static Meta ObtenerPorId(int idMeta)
        {
            string sql = @"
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

            DataTable tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, parametros);
            if (tabla.Rows.Count == 0) return null;

            return MapearMeta(tabla.Rows[0], usarAcumulado: true);
        }

        /// <summary>
        /// Recomputes the same total as the ImporteAcumulado column with two separate scalar
        /// queries that share one parameter dictionary. Example: counted movements of 120 and a
        /// stored base of 80 give 200.
        /// </summary>
        public static decimal CalcularImporteActual(int idMeta)
        {
            string sql = @"
                SELECT COALESCE(SUM(Importe), 0)
                FROM   Movimiento
                WHERE  IdMeta  = @idMeta
                AND    Estado != 4;";

            var parametros = new Dictionary<string, object> { { "@idMeta", idMeta } };

            object resultadoMovimientos = DataProviderFactory.Instancia.EjecutarEscalar(sql, parametros);

            string sqlActual = @"
                SELECT  ImporteActual
                FROM    Meta
                WHERE   IdMeta = @idMeta;";

            object importeBase = DataProviderFactory.Instancia.EjecutarEscalar(sqlActual, parametros);

            // COALESCE makes the first query return 0 rather than NULL when no movement matches,
            // so the 0 fallback below is used only if the provider returns null or DBNull for that
            // query.
            if (resultadoMovimientos != null && resultadoMovimientos != DBNull.Value)
                return Convert.ToDecimal(resultadoMovimientos) + Convert.ToDecimal(importeBase);

            return 0;
        }

        /// <summary>
        /// Validates the goal, inserts it as Estado 1 and Activo 1 with no FechaConseguida, and
        /// stores meta.ImporteActual as the base amount. It then reads the generated id, logs the
        /// creation and returns the id inside the Ok result.
        /// </summary>
        public static ResultadoOperacion Crear(Meta meta)
        {
            try
            {
                ResultadoOperacion validacion = Validar(meta);
                if (!validacion.Exitoso) return validacion;

                string sql = @"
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

                var parametros = new Dictionary<string, object>
                {
                    { "@idTenant",        meta.IdTenant },
                    { "@idAmbito",        meta.IdAmbito },
                    { "@idUsuario",       meta.IdUsuario },
                    { "@nombre",          meta.Nombre },
                    { "@descripcion",     meta.Descripcion         ?? (object)DBNull.Value },
                    { "@importeObjetivo", meta.ImporteObjetivo },
                    { "@importeActual",   meta.ImporteActual },
                    { "@fechaInicio",     meta.FechaInicio.ToString("yyyy-MM-dd") },
                    { "@fechaObjetivo",   meta.FechaObjetivo is null ? DBNull.Value : meta.FechaObjetivo.Value.ToString("yyyy-MM-dd") },
                    { "@color",           meta.Color               ?? (object)DBNull.Value },
                    { "@icono",           meta.Icono               ?? (object)DBNull.Value },
                    { "@rutaImagen",      meta.RutaImagen          ?? (object)DBNull.Value },
                    { "@fechaCreacion",   DateTime.Now }
                };

                DataProviderFactory.Instancia.EjecutarComando(sql, parametros);
                // The id is read right after the goal insert and before LogService.Crear, which
                // runs an INSERT of its own.
                int idGenerado = (int)DataProviderFactory.Instancia.UltimoIdInsertado();

                LogService.Crear(meta.IdTenant, meta.IdUsuario, "Meta", idGenerado, meta.IdAmbito);

                return ResultadoOperacion.Ok("Meta creada correctamente.", idGenerado);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo($"Error al crear la meta: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Changes only the editable fields. IdTenant, IdAmbito, FechaInicio, Estado and Activo are
        /// left untouched, although Validar still checks FechaObjetivo against meta.FechaInicio.
        /// meta.ImporteActual is the total that ObtenerTodas/ObtenerPorId give (base plus linked
        /// movements); the stored base is that total less the linked movements.
        /// </summary>
        public static ResultadoOperacion Editar(Meta meta)
        {
            try
            {
                ResultadoOperacion validacion = Validar(meta);
                if (!validacion.Exitoso) return validacion;

                // Example: a total of 500 on the edited goal with counted movements of 200 stores
                // 300 as the base, so the next read shows 500 again.
                string sql = @"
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

                var parametros = new Dictionary<string, object>
                {
                    { "@nombre",          meta.Nombre },
                    { "@descripcion",     meta.Descripcion         ?? (object)DBNull.Value },
                    { "@importeObjetivo", meta.ImporteObjetivo },
                    { "@importeActual",   meta.ImporteActual },
                    { "@fechaObjetivo",   meta.FechaObjetivo is null ? DBNull.Value : meta.FechaObjetivo.Value.ToString("yyyy-MM-dd") },
                    { "@color",           meta.Color               ?? (object)DBNull.Value },
                    { "@icono",           meta.Icono               ?? (object)DBNull.Value },
                    { "@rutaImagen",      meta.RutaImagen          ?? (object)DBNull.Value },
                    { "@id",              meta.IdMeta }
                };

                DataProviderFactory.Instancia.EjecutarComando(sql, parametros);

                // The audit entry records no old or new values.
                LogService.Modificar(meta.IdTenant, meta.IdUsuario, "Meta", meta.IdMeta, idAmbito: meta.IdAmbito);

                return ResultadoOperacion.Ok("Meta actualizada correctamente.");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo($"Error al editar la meta: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Accepts only 1, 3 or 4, so state 2 is set only by MarcarConseguida,
        /// VerificarYMarcarConseguida or ActualizarImporte. The id is not checked: an unknown id
        /// updates no row but still returns Ok. No audit entry is written.
        /// </summary>
        public static ResultadoOperacion CambiarEstado(int idMeta, int nuevoEstado)
        {
            try
            {
                if (nuevoEstado is not (1 or 3 or 4))
                    return ResultadoOperacion.Fallo("Estado no válido. Usa 1 (En progreso), 3 (Abandonada) o 4 (Pausada).");

                string sql = @"
                    UPDATE Meta
                    SET Estado = @estado
                    WHERE IdMeta = @id;";

                var parametros = new Dictionary<string, object>
                {
                    { "@estado", nuevoEstado },
                    { "@id",     idMeta }
                };

                DataProviderFactory.Instancia.EjecutarComando(sql, parametros);
                return ResultadoOperacion.Ok("Estado de la meta actualizado.");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo($"Error al cambiar el estado: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Reloads the goal so that EstaConseguida works on the combined total. Only a goal in
        /// Estado 1 moves to 2, with today's date as FechaConseguida. Both outcomes return Ok, and
        /// AnadirAportacion returns this result directly, which is why the non-achieved message
        /// speaks of a contribution.
        /// </summary>
        public static ResultadoOperacion VerificarYMarcarConseguida(int idMeta)
        {
            try
            {
                Meta meta = ObtenerPorId(idMeta);
                if (meta is null)
                    return ResultadoOperacion.Fallo("No se encontró la meta.");

                if (meta.Estado == 1 && meta.EstaConseguida)
                {
                    string sql = @"
                        UPDATE Meta
                        SET Estado          = 2,
                            FechaConseguida = @fecha
                        WHERE IdMeta = @id;";

                    var parametros = new Dictionary<string, object>
                    {
                        { "@fecha", DateTime.Today.ToString("yyyy-MM-dd") },
                        { "@id",   idMeta }
                    };

                    DataProviderFactory.Instancia.EjecutarComando(sql, parametros);
                    return ResultadoOperacion.Ok("¡Felicidades! Has conseguido tu meta.");
                }

                return ResultadoOperacion.Ok("Aportación registrada correctamente.");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo($"Error al verificar la meta: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Soft delete: setting Activo to 0 hides the goal from ObtenerTodas and ObtenerEnProgreso,
        /// but ObtenerPorId still finds it.
        /// </summary>
        public static ResultadoOperacion Desactivar(int idMeta)
        {
            // The goal is read before the try block so its tenant, user and scope are available
            // for the audit entry; an exception from this read reaches the caller instead of
            // becoming a Fallo result. For an unknown id the update changes nothing, no audit
            // entry is written and Ok is still returned.
            Meta meta = ObtenerPorId(idMeta);
            try
            {
                string sql = @"
                    UPDATE Meta
                    SET Activo = 0
                    WHERE IdMeta = @id;";

                var parametros = new Dictionary<string, object> { { "@id", idMeta } };
                DataProviderFactory.Instancia.EjecutarComando(sql, parametros);

                if (meta is not null)
                    LogService.Eliminar(meta.IdTenant, meta.IdUsuario, "Meta", idMeta, meta.IdAmbito);

                return ResultadoOperacion.Ok("Meta eliminada correctamente.");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo($"Error al eliminar la meta: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Sets state 2 and today's date without checking the current state, the total or whether
        /// the goal exists. The goal is reloaded afterwards only to fill the audit entry, which is
        /// skipped when no row matches.
        /// </summary>
        public static ResultadoOperacion MarcarConseguida(int idMeta)
        {
            try
            {
                string sql = @"
                    UPDATE Meta
                    SET Estado          = 2,
                        FechaConseguida = @fecha
                    WHERE IdMeta = @id;";

                var parametros = new Dictionary<string, object>
                {
                    { "@fecha", DateTime.Today.ToString("yyyy-MM-dd") },
                    { "@id",   idMeta }
                };

                DataProviderFactory.Instancia.EjecutarComando(sql, parametros);

                Meta meta = ObtenerPorId(idMeta);
                if (meta is not null)
                    LogService.Confirmar(meta.IdTenant, meta.IdUsuario, "Meta", idMeta, meta.IdAmbito);

                return ResultadoOperacion.Ok("Meta marcada como conseguida.");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo($"Error al marcar la meta: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Checks the amount and the goal's state, adds importe to the stored amount and then runs
        /// the achievement check on the new totals.
        /// </summary>
        public static ResultadoOperacion AnadirAportacion(int idMeta, decimal importe)
        {
            try
            {
                // Zero and negative amounts are rejected before any database access.
                if (importe <= 0)
                    return ResultadoOperacion.Fallo("El importe debe ser mayor que cero.");

                Meta meta = ObtenerPorId(idMeta);
                if (meta is null)
                    return ResultadoOperacion.Fallo("No se encontró la meta.");

                // Contributions are refused unless Estado is 1, so goals in any other state are
                // left unchanged.
                if (meta.Estado != 1)
                    return ResultadoOperacion.Fallo("Solo se pueden hacer aportaciones a metas en progreso.");

                // The amount is added to the stored base column rather than recorded as a
                // Movimiento row; the totals read later include it either way. Example: a base of
                // 300 plus 50 stores 350.
                DataProviderFactory.Instancia.EjecutarComando(
                    "UPDATE Meta SET ImporteActual = ImporteActual + @importe WHERE IdMeta = @id;",
                    new Dictionary<string, object> { { "@importe", importe }, { "@id", idMeta } });

                // The result comes from VerificarYMarcarConseguida: either the congratulation
                // after the switch to state 2, or the contribution message.
                return VerificarYMarcarConseguida(idMeta);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo($"Error al registrar la aportación: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Overwrites the stored base ImporteActual with nuevoImporte and compares that value,
        /// without the linked movements, against ImporteObjetivo. Unlike AnadirAportacion it does
        /// not require Estado 1.
        /// </summary>
        public static ResultadoOperacion ActualizarImporte(int idMeta, decimal nuevoImporte)
        {
            try
            {
                // Zero is accepted; only negative amounts fail.
                if (nuevoImporte < 0)
                    return ResultadoOperacion.Fallo("El importe no puede ser negativo.");

                Meta meta = ObtenerPorId(idMeta);
                if (meta is null)
                    return ResultadoOperacion.Fallo("No se encontró la meta.");

                // Example: a target of 1000 and nuevoImporte 1000 give state 2 and today's
                // FechaConseguida; 400 keeps the current state and writes NULL to FechaConseguida,
                // clearing any earlier date.
                bool estaConseguida = nuevoImporte >= meta.ImporteObjetivo;

                string sql = @"
                    UPDATE Meta
                    SET ImporteActual   = @importeActual,
                        Estado          = @estado,
                        FechaConseguida = @fechaConseguida
                    WHERE IdMeta = @id;";

                var parametros = new Dictionary<string, object>
                {
                    { "@importeActual",   nuevoImporte },
                    { "@estado",          estaConseguida ? 2 : meta.Estado },
                    { "@fechaConseguida", estaConseguida ? (object)DateTime.Today.ToString("yyyy-MM-dd") : DBNull.Value },
                    { "@id",              idMeta }
                };

                DataProviderFactory.Instancia.EjecutarComando(sql, parametros);

                return estaConseguida
                    ? ResultadoOperacion.Ok("¡Felicidades! Has conseguido tu meta.")
                    : ResultadoOperacion.Ok("Importe actualizado correctamente.");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo($"Error al actualizar importe: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Checks run in order and the first failure is returned: a non-blank name, a target above
        /// zero, and a FechaObjetivo strictly after FechaInicio when one is set. Example: equal
        /// dates fail, and a missing FechaObjetivo skips the date check. A null meta throws, and
        /// the callers' catch blocks turn that into a Fallo.
        /// </summary>
        private static ResultadoOperacion Validar(Meta meta)
        {
            if (string.IsNullOrWhiteSpace(meta.Nombre))
                return ResultadoOperacion.Fallo("El nombre de la meta es obligatorio.");

            if (meta.ImporteObjetivo <= 0)
                return ResultadoOperacion.Fallo("El importe objetivo debe ser mayor que cero.");

            if (meta.FechaObjetivo is not null && meta.FechaObjetivo <= meta.FechaInicio)
                return ResultadoOperacion.Fallo("La fecha límite debe ser posterior a la fecha de inicio.");

            return ResultadoOperacion.Ok();
        }

        /// <summary>
        /// When usarAcumulado is true and the query produced ImporteAcumulado, ImporteActual holds
        /// base plus movements; otherwise it holds the stored base. Only Descripcion,
        /// FechaObjetivo, FechaConseguida, Color, Icono and RutaImagen map DBNull to null, and the
        /// other columns throw if they hold DBNull.
        /// </summary>
        private static Meta MapearMeta(DataRow fila, bool usarAcumulado = false) => new Meta
        {
            IdMeta = Convert.ToInt32(fila["IdMeta"]),
            IdTenant = Convert.ToInt32(fila["IdTenant"]),
            IdAmbito = Convert.ToInt32(fila["IdAmbito"]),
            IdUsuario = Convert.ToInt32(fila["IdUsuario"]),
            Nombre = fila["Nombre"].ToString(),
            Descripcion = fila["Descripcion"] == DBNull.Value ? null : fila["Descripcion"].ToString(),
            ImporteObjetivo = Convert.ToDecimal(fila["ImporteObjetivo"]),
            ImporteActual = usarAcumulado && fila.Table.Columns.Contains("ImporteAcumulado")
                                      ? Convert.ToDecimal(fila["ImporteAcumulado"])
                                      : Convert.ToDecimal(fila["ImporteActual"]),
            FechaInicio = Convert.ToDateTime(fila["FechaInicio"]),
            FechaObjetivo = fila["FechaObjetivo"] == DBNull.Value ? null : Convert.ToDateTime(fila["FechaObjetivo"]),
            FechaConseguida = fila["FechaConseguida"] == DBNull.Value ? null : Convert.ToDateTime(fila["FechaConseguida"]),
            Estado = Convert.ToInt32(fila["Estado"]),
            Color = fila["Color"] == DBNull.Value ? null : fila["Color"].ToString(),
            Icono = fila["Icono"] == DBNull.Value ? null : fila["Icono"].ToString(),
            RutaImagen = fila["RutaImagen"] == DBNull.Value ? null : fila["RutaImagen"].ToString(),
            Activo = Convert.ToBoolean(fila["Activo"]),
            FechaCreacion = Convert.ToDateTime(fila["FechaCreacion"])
        };
    }
}
