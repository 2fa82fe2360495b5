/*
 * Records audit entries for a tenant's users and reads them back. Registrar writes each entry
 * twice: first as a structured Serilog message, then as a row in the LogActividad table through
 * DataProviderFactory.Instancia. The short wrappers only fix the numeric action code that
 * Registrar stores. The three query methods each select rows newest first by FechaAccion and turn
 * them into LogActividad objects through MapearLog. MetaService calls the wrappers after its own
 * database writes, and Registrar swallows its own failures, so an audit problem does not interrupt
 * those writes.
 */
using System;
using System.Collections.Generic;

namespace HomeManager.Services
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using HomeManager.Models;
    using HomeManager.Repositories;
    using Serilog;

    public static class LogService
    {
        /// <summary>
        /// Central writer behind every wrapper. A null optional id or null old/new value becomes
        /// DBNull.Value, so the column is stored as SQL NULL. DireccionIP is always written as
        /// NULL, and FechaAccion is the local time sent as text in yyyy-MM-dd HH:mm:ss form.
        /// </summary>
        public static void Registrar(
            int idTenant,
            int idUsuario,
            int accion,
            string entidadAfectada,
            int? idAmbito = null,
            int? idEntidadAfectada = null,
            string valorAnterior = null,
            string valorNuevo = null)
        {
            // Any exception, from Serilog or from the insert, is caught and discarded, so callers
            // get no signal that the entry was not stored.
            try
            {
                // The Serilog message is written before the insert, so it still appears when the
                // database write fails; it leaves out the old and new values.
                Serilog.Log.Information(
                    "[LOG] Tenant={IdTenant} Usuario={IdUsuario} Accion={Accion} Entidad={Entidad} IdEntidad={IdEntidad} Ambito={IdAmbito}",
                    idTenant, idUsuario, accion, entidadAfectada, idEntidadAfectada, idAmbito);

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

                // Parameter names must match the placeholders in the INSERT above; nullable values
                // are boxed explicitly so both branches of each conditional share the object type.
                var parametros = new Dictionary<string, object>
                {
                    { "@idTenant",       idTenant },
                    { "@idUsuario",      idUsuario },
                    { "@idAmbito",       idAmbito.HasValue ? (object)idAmbito.Value : DBNull.Value },
                    { "@accion",         accion },
                    { "@entidad",        entidadAfectada },
                    { "@idEntidad",      idEntidadAfectada.HasValue ? (object)idEntidadAfectada.Value : DBNull.Value },
                    { "@valorAnterior",  valorAnterior is null ? DBNull.Value : valorAnterior },
                    { "@valorNuevo",     valorNuevo is null ? DBNull.Value : valorNuevo },
                    { "@fechaAccion",    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }
                };

                DataProviderFactory.Instancia.EjecutarComando(sql, parametros);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each wrapper passes a fixed action code: Crear 1, Modificar 2, Eliminar 3, Confirmar 4,
        /// Acceder 5 and CambiarPassword 7; no wrapper here uses 6.
        /// </summary>
        public static void Crear(int idTenant, int idUsuario, string entidad, int idEntidad, int? idAmbito = null)
            => Registrar(idTenant, idUsuario, 1, entidad, idAmbito, idEntidad);

        public static void Modificar(int idTenant, int idUsuario, string entidad, int idEntidad, string valorAnterior = null, string valorNuevo = null, int? idAmbito = null)
            => Registrar(idTenant, idUsuario, 2, entidad, idAmbito, idEntidad, valorAnterior, valorNuevo);

        public static void Eliminar(int idTenant, int idUsuario, string entidad, int idEntidad, int? idAmbito = null)
            => Registrar(idTenant, idUsuario, 3, entidad, idAmbito, idEntidad);

        public static void Confirmar(int idTenant, int idUsuario, string entidad, int idEntidad, int? idAmbito = null)
            => Registrar(idTenant, idUsuario, 4, entidad, idAmbito, idEntidad);

        /// <summary>
        /// No entity id is passed, so IdEntidadAfectada is stored as NULL.
        /// </summary>
        public static void Acceder(int idTenant, int idUsuario, string entidad, int? idAmbito = null)
            => Registrar(idTenant, idUsuario, 5, entidad, idAmbito);

        /// <summary>
        /// The user is both the actor and the affected entity, recorded under the entity name
        /// Usuario with no scope.
        /// </summary>
        public static void CambiarPassword(int idTenant, int idUsuario)
            => Registrar(idTenant, idUsuario, 7, "Usuario", idEntidadAfectada: idUsuario);

        /// <summary>
        /// Returns at most cantidad entries for one tenant, newest first; with the default 100 and
        /// 250 stored rows, only the 100 latest are mapped. An empty result yields an empty list,
        /// not null.
        /// </summary>
        public static List<LogActividad> ObtenerUltimos(int idTenant, int cantidad = 100)
        {
            string sql = @"SELECT * FROM LogActividad
                        WHERE IdTenant = @idTenant
                        ORDER BY FechaAccion DESC
                        LIMIT @cantidad;";

            var parametros = new Dictionary<string, object>
            {
                { "@idTenant",  idTenant },
                { "@cantidad",  cantidad }
            };

            DataTable tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, parametros);
            var lista = new List<LogActividad>();

            foreach (DataRow fila in tabla.Rows)
                lista.Add(MapearLog(fila));

            return lista;
        }

        /// <summary>
        /// Filters only by IdUsuario, with no tenant condition, and returns up to cantidad entries
        /// (default 50), newest first.
        /// </summary>
        public static List<LogActividad> ObtenerPorUsuario(int idUsuario, int cantidad = 50)
        {
            string sql = @"SELECT * FROM LogActividad
                        WHERE IdUsuario = @idUsuario
                        ORDER BY FechaAccion DESC
                        LIMIT @cantidad;";

            var parametros = new Dictionary<string, object>
            {
                { "@idUsuario", idUsuario },
                { "@cantidad",  cantidad }
            };

            DataTable tabla  = DataProviderFactory.Instancia.EjecutarConsulta(sql, parametros);
            var lista        = new List<LogActividad>();

            foreach (DataRow fila in tabla.Rows)
                lista.Add(MapearLog(fila));

            return lista;
        }

        /// <summary>
        /// Returns the whole history of one entity within a tenant, with no row limit. The entity
        /// name is compared with EntidadAfectada as the writers stored it, such as Meta.
        /// </summary>
        public static List<LogActividad> ObtenerPorEntidad(int idTenant, string entidad, int idEntidad)
        {
            string sql = @"SELECT * FROM LogActividad
                        WHERE IdTenant          = @idTenant
                        AND   EntidadAfectada   = @entidad
                        AND   IdEntidadAfectada = @idEntidad
                        ORDER BY FechaAccion DESC;";

            var parametros = new Dictionary<string, object>
            {
                { "@idTenant",  idTenant },
                { "@entidad",   entidad },
                { "@idEntidad", idEntidad }
            };

            DataTable tabla  = DataProviderFactory.Instancia.EjecutarConsulta(sql, parametros);
            var lista        = new List<LogActividad>();

            foreach (DataRow fila in tabla.Rows)
                lista.Add(MapearLog(fila));

            return lista;
        }

        /// <summary>
        /// DBNull in IdAmbito, IdEntidadAfectada, ValorAnterior, ValorNuevo or DireccionIP becomes
        /// null; the other columns are converted directly, and Convert throws if one of them holds
        /// DBNull.
        /// </summary>
        private static LogActividad MapearLog(DataRow fila) => new LogActividad
        {
            IdLog = Convert.ToInt32(fila["IdLog"]),
            IdTenant = Convert.ToInt32(fila["IdTenant"]),
            IdUsuario = Convert.ToInt32(fila["IdUsuario"]),
            IdAmbito = fila["IdAmbito"] == DBNull.Value ? null : Convert.ToInt32(fila["IdAmbito"]),
            Accion = Convert.ToInt32(fila["Accion"]),
            EntidadAfectada = fila["EntidadAfectada"].ToString(),
            IdEntidadAfectada = fila["IdEntidadAfectada"] == DBNull.Value ? null : Convert.ToInt32(fila["IdEntidadAfectada"]),
            ValorAnterior = fila["ValorAnterior"] == DBNull.Value ? null : fila["ValorAnterior"].ToString(),
            ValorNuevo = fila["ValorNuevo"] == DBNull.Value ? null : fila["ValorNuevo"].ToString(),
            DireccionIP = fila["DireccionIP"] == DBNull.Value ? null : fila["DireccionIP"].ToString(),
            FechaAccion = Convert.ToDateTime(fila["FechaAccion"])
        };
    }
}
