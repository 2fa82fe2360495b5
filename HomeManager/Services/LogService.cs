/*
 * Records and reads user activity for the LogActividad table. Registrar writes each event to
 * Serilog and then inserts it as a row, and none of its exceptions reach the caller. The small
 * wrapper methods only fix the numeric action code (1, 2, 3, 4, 5 or 7) and pass on the optional
 * fields. The three read methods build parameterised SELECTs, return rows newest first and share
 * MapearLog to turn each DataRow into a LogActividad.
 */
using HomeManager.Models;
using HomeManager.Repositories;
using System;
using System.Collections.Generic;
using System.Data;

namespace HomeManager.Services
{
    public static class LogService
    {
        /// <summary>
        /// Optional arguments left null are written as SQL NULL. The Serilog line comes before the
        /// insert, so it is emitted even when the database write fails.
        /// </summary>
        public static void Registrar(
            int idTenant, int idUsuario, int accion,
            string entidadAfectada, int? idAmbito = null,
            int? idEntidadAfectada = null,
            string? valorAnterior = null, string? valorNuevo = null)
        {
            // Every exception, from Serilog or the database, is swallowed by the empty catch, so a
            // failed log write is invisible to callers and nothing records it.
            try
            {
                Serilog.Log.Information("[LOG] Tenant={IdTenant} Usuario={IdUsuario} Accion={Accion} Entidad={Entidad} IdEntidad={IdEntidad} Ambito={IdAmbito}",
                    idTenant, idUsuario, accion, entidadAfectada, idEntidadAfectada, idAmbito);

                // DireccionIP is always written as NULL by this method.
                string sql = @"INSERT INTO LogActividad (
                                IdTenant, IdUsuario, IdAmbito,
                                Accion, EntidadAfectada,
                                IdEntidadAfectada,
                                ValorAnterior, ValorNuevo,
                                DireccionIP, FechaAccion)
                            VALUES (
                                @idTenant, @idUsuario, @idAmbito,
                                @accion, @entidad,
                                @idEntidad,
                                @valorAnterior, @valorNuevo,
                                NULL, @fechaAccion);";

                // The (object) casts let each conditional expression mix an int or string with
                // DBNull.Value; a plain null would not become SQL NULL the same way.
                var parametros = new Dictionary<string, object?>
                {
                    { "@idTenant",      idTenant },
                    { "@idUsuario",     idUsuario },
                    { "@idAmbito",      idAmbito.HasValue ? idAmbito.Value : (object)DBNull.Value },
                    { "@accion",        accion },
                    { "@entidad",       entidadAfectada },
                    { "@idEntidad",     idEntidadAfectada.HasValue ? idEntidadAfectada.Value: (object)DBNull.Value },
                    { "@valorAnterior", valorAnterior ?? (object)DBNull.Value },
                    { "@valorNuevo",    valorNuevo    ?? (object)DBNull.Value },
                    { "@fechaAccion",   DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }
                };

                DataProviderFactory.Instancia.EjecutarComando(sql, parametros);
            }
            catch { }
        }

        /// <summary>
        /// Action code 1, with the created entity's id.
        /// </summary>
        public static void Crear(
            int idTenant, int idUsuario,
            string entidad, int idEntidad,
            int? idAmbito = null)
        {
            Registrar(idTenant, idUsuario,
                1,
                entidad, idAmbito, idEntidad);
        }

        /// <summary>
        /// Action code 2. The before and after values are free text and may be left null.
        /// </summary>
        public static void Modificar(
            int idTenant, int idUsuario,
            string entidad, int idEntidad,
            string? valorAnterior = null, string? valorNuevo = null,
            int? idAmbito = null)
        {
            Registrar(idTenant, idUsuario,
                2,
                entidad, idAmbito, idEntidad,
                valorAnterior, valorNuevo);
        }

        /// <summary>
        /// Action code 3, with the deleted entity's id.
        /// </summary>
        public static void Eliminar(
            int idTenant, int idUsuario,
            string entidad, int idEntidad,
            int? idAmbito = null)
        {
            Registrar(idTenant, idUsuario,
                3,
                entidad, idAmbito, idEntidad);
        }

        /// <summary>
        /// Action code 4, with the entity's id.
        /// </summary>
        public static void Confirmar(
            int idTenant, int idUsuario,
            string entidad, int idEntidad,
            int? idAmbito = null)
        {
            Registrar(idTenant, idUsuario,
                4,
                entidad, idAmbito, idEntidad);
        }

        /// <summary>
        /// Action code 5. No entity id is passed, so IdEntidadAfectada is stored as NULL.
        /// </summary>
        public static void Acceder(
            int idTenant, int idUsuario,
            string entidad, int? idAmbito = null)
        {
            Registrar(idTenant, idUsuario,
                5,
                entidad, idAmbito);
        }

        /// <summary>
        /// Action code 7, with the entity fixed to "Usuario" and the same user recorded as both
        /// actor and affected entity.
        /// </summary>
        public static void CambiarPassword(int idTenant, int idUsuario)
        {
            Registrar(idTenant, idUsuario,
                7,
                "Usuario", idEntidadAfectada: idUsuario);
        }

        /// <summary>
        /// Newest first; with FechaAccion written as "yyyy-MM-dd HH:mm:ss", text order matches time
        /// order, for example "2023-01-09 10:00:00" sorts before "2023-01-10 09:00:00". It returns
        /// an empty list when the tenant has no rows.
        /// </summary>
        public static List<LogActividad> ObtenerUltimos(int idTenant, int cantidad = 100)
        {
            string sql = @"SELECT * FROM LogActividad
                        WHERE IdTenant = @idTenant
                        ORDER BY FechaAccion DESC
                        LIMIT @cantidad;";

            var parametros = new Dictionary<string, object?>
            {
                { "@idTenant", idTenant },
                { "@cantidad", cantidad }
            };

            var tabla      = DataProviderFactory.Instancia.EjecutarConsulta(sql, parametros);
            var lista      = new List<LogActividad>();

            foreach (DataRow fila in tabla.Rows)
                lista.Add(MapearLog(fila));

            return lista;
        }

        /// <summary>
        /// Filters by user only, with no tenant condition, and returns at most cantidad rows, 50 by
        /// default.
        /// </summary>
        public static List<LogActividad> ObtenerPorUsuario(int idUsuario, int cantidad = 50)
        {
            string sql = @"SELECT * FROM LogActividad
                        WHERE IdUsuario = @idUsuario
                        ORDER BY FechaAccion DESC
                        LIMIT @cantidad;";

            var parametros = new Dictionary<string, object?>
            {
                { "@idUsuario", idUsuario },
                { "@cantidad",  cantidad }
            };

            var tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, parametros);
            var lista = new List<LogActividad>();

            foreach (DataRow fila in tabla.Rows)
                lista.Add(MapearLog(fila));

            return lista;
        }

        /// <summary>
        /// Returns the entity's whole history with no row limit, matching both the entity name and
        /// its id.
        /// </summary>
        public static List<LogActividad> ObtenerPorEntidad(
                int idTenant, string entidad, int idEntidad)
        {
            string sql = @"SELECT * FROM LogActividad
                        WHERE IdTenant          = @idTenant
                        AND   EntidadAfectada   = @entidad
                        AND   IdEntidadAfectada = @idEntidad
                        ORDER BY FechaAccion DESC;";

            var parametros = new Dictionary<string, object?>
            {
                { "@idTenant",  idTenant },
                { "@entidad",   entidad },
                { "@idEntidad", idEntidad }
            };

            var tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, parametros);
            var lista = new List<LogActividad>();

            foreach (DataRow fila in tabla.Rows)
                lista.Add(MapearLog(fila));

            return lista;
        }

        /// <summary>
        /// Only IdAmbito, IdEntidadAfectada, ValorAnterior, ValorNuevo and DireccionIP are checked
        /// for DBNull; the other columns are converted directly and are expected to hold values.
        /// </summary>
        private static LogActividad MapearLog(DataRow fila)
        {
            return new LogActividad
            {
                IdLog               = Convert.ToInt32(fila["IdLog"]),
                IdTenant            = Convert.ToInt32(fila["IdTenant"]),
                IdUsuario           = Convert.ToInt32(fila["IdUsuario"]),
                IdAmbito            = fila["IdAmbito"] != DBNull.Value
                                        ? Convert.ToInt32(fila["IdAmbito"])
                                        : null,
                Accion              = Convert.ToInt32(fila["Accion"]),
                EntidadAfectada     = fila["EntidadAfectada"].ToString()!,
                IdEntidadAfectada   = fila["IdEntidadAfectada"] != DBNull.Value
                                        ? Convert.ToInt32(fila["IdEntidadAfectada"])
                                        : null,
                ValorAnterior       = fila["ValorAnterior"] == DBNull.Value
                                        ? null : fila["ValorAnterior"].ToString(),
                ValorNuevo          = fila["ValorNuevo"] == DBNull.Value
                                        ? null : fila["ValorNuevo"].ToString(),
                DireccionIP         = fila["DireccionIP"] == DBNull.Value
                                        ? null : fila["DireccionIP"].ToString(),
                FechaAccion         = Convert.ToDateTime(fila["FechaAccion"])
            };
        }
    }
}
