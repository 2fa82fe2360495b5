/*
 * Reads and writes the Ambito table and its UsuarioAmbito membership rows through the shared
 * DataProviderFactory.Instancia provider, and MapearAmbito turns each result row into an Ambito.
 * The list queries return only active rows, while ObtenerPorId returns a row whatever its Activo
 * value. Crear and Actualizar run Validar before touching the database. Only Crear opens a
 * transaction, in which it inserts the ámbito and calls AsignarUsuario to enrol the creator at
 * level 3 before committing. Crear, Actualizar and Desactivar report their outcome through
 * ResultadoOperacion instead of throwing, and they record each success through LogService.
 */
using System;
using System.Collections.Generic;
using System.Data;
using HomeManager.Models;
using HomeManager.Repositories;

namespace HomeManager.Services
{
    /// <summary>
    /// Gestiona los hogares, trabajo, viajes, casa de la playa
    /// o cualquier espacio lógico significativo del tenant.
    /// </summary>
    public static class AmbitoService
    {
        /// <summary>
        /// Ámbitos activos del tenant.
        /// </summary>
        public static List<Ambito> ObtenerTodos(int idTenant)
        {
            // Rows with Activo = 0, as left by Desactivar, are excluded, and the database sorts
            // the result by Nombre before it reaches the caller.
            const string sql = @"SELECT * FROM Ambito
                        WHERE IdTenant = @idTenant AND Activo = 1
                        ORDER BY Nombre;";

            var parametros = new Dictionary<string, object>
            {
                { "@idTenant", idTenant }
            };

            var tabla = DataProviderFactory.Instancia
                .EjecutarConsulta(sql, parametros);

            // A tenant with no active rows yields an empty list, not null.
            var lista = new List<Ambito>();
            foreach (DataRow fila in tabla.Rows)
                lista.Add(MapearAmbito(fila));

            return lista;
        }

        /// <summary>
        /// Ámbitos a los que pertenece un usuario específico.
        /// </summary>
        public static List<Ambito> ObtenerPorUsuario(int idUsuario)
        {
            // Membership comes only from UsuarioAmbito rows at any NivelAcceso, and the user id
            // alone selects them because there is no tenant filter. Inactive ámbitos are dropped
            // even if their membership row remains.
            const string sql = @"SELECT a.* FROM Ambito a
                        INNER JOIN UsuarioAmbito ua
                            ON a.IdAmbito = ua.IdAmbito
                        WHERE ua.IdUsuario = @idUsuario
                          AND a.Activo = 1
                        ORDER BY a.Nombre;";

            var parametros = new Dictionary<string, object>
            {
                { "@idUsuario", idUsuario }
            };

            var tabla = DataProviderFactory.Instancia
                .EjecutarConsulta(sql, parametros);

            var lista = new List<Ambito>();
            foreach (DataRow fila in tabla.Rows)
                lista.Add(MapearAmbito(fila));

            return lista;
        }

        /// <summary>
        /// Obtiene un ámbito por su ID.
        /// </summary>
        public static Ambito? ObtenerPorId(int idAmbito)
        {
            // Unlike the two list queries, this one does not check Activo, so a deactivated ámbito
            // is still returned.
            const string sql = @"SELECT * FROM Ambito WHERE IdAmbito = @id;";

            var parametros = new Dictionary<string, object>
            {
                { "@id", idAmbito }
            };

            var tabla = DataProviderFactory.Instancia
                .EjecutarConsulta(sql, parametros);

            // An unknown id returns null, and when rows come back only the first one is mapped.
            if (tabla.Rows.Count == 0) return null;
            return MapearAmbito(tabla.Rows[0]);
        }

        /// <summary>
        /// Crea un nuevo ámbito para el tenant.
        ///
        /// El id_creado_por permanece fijo para siempre —
        /// no se modifica aunque transfiera la propiedad.
        /// </summary>
        public static ResultadoOperacion Crear(Ambito ambito)
        {
            try
            {
                // Validation runs before the transaction starts, so a rejected ámbito returns its
                // failure message without any database call.
                var validacion = Validar(ambito);
                if (!validacion.Exitoso) return validacion;

                // The insert, the id lookup and the creator's membership run inside this
                // transaction, and a failure in any of them reaches the catch block that reverts
                // it.
                DataProviderFactory.Instancia.IniciarTransaccion();

                // Activo is written as the literal 1 rather than taken from the object.
                // FechaCreacion comes from the local clock, not from ambito.FechaCreacion.
                const string sqlAmbito = @"INSERT INTO Ambito (
                                IdTenant, Nombre, Descripcion, Tipo,
                                RutaImagen, IdCreadoPor, IdPropietario,
                                Activo, FechaCreacion)
                            VALUES (
                                @idTenant, @nombre, @descripcion, @tipo,
                                @rutaImagen, @idCreadoPor, @idPropietario,
                                1, @fechaCreacion);";

                // Null Descripcion or RutaImagen values are converted to DBNull.Value so that they
                // are stored as SQL NULL.
                var parametrosAmbito = new Dictionary<string, object>
                {
                    { "@idTenant",    ambito.IdTenant },
                    { "@nombre",      ambito.Nombre },
                    { "@descripcion", (object?)ambito.Descripcion ?? DBNull.Value },
                    { "@tipo",        ambito.Tipo },
                    { "@rutaImagen",  (object?)ambito.RutaImagen ?? DBNull.Value },
                    { "@idCreadoPor", ambito.IdCreadoPor },
                    { "@idPropietario", ambito.IdPropietario },
                    { "@fechaCreacion", DateTime.Now }
                };

                DataProviderFactory.Instancia
                    .EjecutarComando(sqlAmbito, parametrosAmbito);

                // Obtener el ID del ámbito recién creado directamente
                // usando el mismo provider para asegurar que la conexión
                // en memoria (SQLite) no se pierda entre llamados
                int idAmbito = Convert.ToInt32(
                    DataProviderFactory.Instancia.UltimoIdInsertado());

                // Agregar al creador con nivel admin (3)
                AsignarUsuario(idAmbito, ambito.IdCreadoPor, 3);

                // The commit comes only after the creator's membership insert, so an ámbito
                // committed here has its creator enrolled at level 3.
                DataProviderFactory.Instancia.ConfirmarTransaccion();

                // The creation is logged after the commit, under the creator's id and with the new
                // id read from UltimoIdInsertado.
                LogService.Crear(
                    ambito.IdTenant,
                    ambito.IdCreadoPor,
                    "Ambito",
                    idAmbito);

                // IdGenerado is how the caller learns the new key, because the passed ambito's
                // IdAmbito is not updated.
                return new ResultadoOperacion
                {
                    Exitoso     = true,
                    IdGenerado  = idAmbito,
                    Mensaje     = "Ámbito creado correctamente."
                };
            }
            catch (Exception ex)
            {
                // Rolls back the insert and the membership row, and returns the exception in Error
                // rather than rethrowing it.
                DataProviderFactory.Instancia.RevertirTransaccion();
                return new ResultadoOperacion
                {
                    Exitoso = false,
                    Mensaje = $"Error al crear el ámbito: {ex.Message}",
                    Error = ex
                };
            }
        }

        /// <summary>
        /// Actualiza los datos de un ámbito.
        /// </summary>
        public static ResultadoOperacion Actualizar(
            Ambito ambito, int idUsuario)
        {
            try
            {
                // The same rules as in Crear apply, so IdTenant must still be positive even though
                // the UPDATE never changes it.
                var validacion = Validar(ambito);
                if (!validacion.Exitoso) return validacion;

                // IdTenant, IdCreadoPor, Activo and FechaCreacion are not in the SET list, so this
                // method cannot move an ámbito to another tenant, change its creator or reactivate
                // it. IdPropietario is the ownership field this method changes.
                const string sql = @"UPDATE Ambito SET
                                Nombre       = @nombre,
                                Descripcion  = @descripcion,
                                Tipo         = @tipo,
                                RutaImagen   = @rutaImagen,
                                IdPropietario= @idPropietario
                            WHERE IdAmbito = @id;";

                var parametros = new Dictionary<string, object>
                {
                    { "@nombre",      ambito.Nombre },
                    { "@descripcion", (object?)ambito.Descripcion ?? DBNull.Value },
                    { "@tipo",        ambito.Tipo },
                    { "@rutaImagen",  (object?)ambito.RutaImagen ?? DBNull.Value },
                    { "@idPropietario", ambito.IdPropietario },
                    { "@id",          ambito.IdAmbito }
                };

                // The single statement runs without an explicit transaction, so there is nothing
                // to revert in the catch block.
                DataProviderFactory.Instancia
                    .EjecutarComando(sql, parametros);

                // The log uses the tenant taken from the object and the acting user passed
                // separately, who need not be the owner.
                LogService.Modificar(
                    ambito.IdTenant, idUsuario,
                    "Ambito", ambito.IdAmbito);

                return new ResultadoOperacion
                {
                    Exitoso = true,
                    Mensaje = "Ámbito actualizado correctamente."
                };
            }
            catch (Exception ex)
            {
                return new ResultadoOperacion
                {
                    Exitoso = false,
                    Mensaje = $"Error al actualizar: {ex.Message}",
                    Error = ex
                };
            }
        }

        /// <summary>
        /// Desactiva un ámbito. Los eventos del historial
        /// siguen apuntando a él y quedan como registro permanente.
        /// </summary>
        public static ResultadoOperacion Desactivar(
            int idAmbito, int idTenant, int idUsuario)
        {
            try
            {
                // This is a soft delete: the row stays, so history keeps its reference. It then
                // disappears from ObtenerTodos and ObtenerPorUsuario but is still seen by
                // ObtenerPorId and TieneAcceso.
                const string sql = @"UPDATE Ambito SET Activo = 0
                            WHERE IdAmbito = @id;";

                var parametros = new Dictionary<string, object>
                {
                    { "@id", idAmbito }
                };

                DataProviderFactory.Instancia
                    .EjecutarComando(sql, parametros);

                // idTenant is used only for this log entry, because the UPDATE matches by id
                // alone, and the action is logged as an Eliminar.
                LogService.Eliminar(
                    idTenant, idUsuario,
                    "Ambito", idAmbito);

                return new ResultadoOperacion
                {
                    Exitoso = true,
                    Mensaje = "Ámbito desactivado correctamente."
                };
            }
            catch (Exception ex)
            {
                return new ResultadoOperacion
                {
                    Exitoso = false,
                    Mensaje = $"Error al desactivar: {ex.Message}",
                    Error = ex
                };
            }
        }

        /// <summary>
        /// Agrega un usuario a un ámbito con un nivel de acceso.
        /// </summary>
        public static void AsignarUsuario(
            int idAmbito, int idUsuario, int nivelAcceso)
        {
            // nivelAcceso is stored as given, and Crear passes 3 for the creator. When Crear calls
            // this method, the insert runs between its IniciarTransaccion and ConfirmarTransaccion
            // calls.
            const string sql = @"INSERT INTO UsuarioAmbito (
                            IdUsuario, IdAmbito, NivelAcceso, FechaAlta)
                        VALUES (
                            @idUsuario, @idAmbito, @nivelAcceso, @fechaAlta);";

            var parametros = new Dictionary<string, object>
            {
                { "@idUsuario",    idUsuario },
                { "@idAmbito",     idAmbito },
                { "@nivelAcceso",  nivelAcceso },
                { "@fechaAlta",    DateTime.Now }
            };

            // There is no try/catch here, so failures propagate to the caller, and in Crear they
            // lead to the rollback.
            DataProviderFactory.Instancia
                .EjecutarComando(sql, parametros);
        }

        /// <summary>
        /// Verifica si un usuario tiene acceso a un ámbito.
        /// </summary>
        public static bool TieneAcceso(int idUsuario, int idAmbito)
        {
            // Any membership row counts, whatever its NivelAcceso. The ámbito's Activo flag is not
            // consulted, so a member of a deactivated ámbito still gets true.
            const string sql = @"SELECT COUNT(*) FROM UsuarioAmbito
                        WHERE IdUsuario = @idUsuario
                          AND IdAmbito  = @idAmbito;";

            var parametros = new Dictionary<string, object>
            {
                { "@idUsuario", idUsuario },
                { "@idAmbito",  idAmbito }
            };

            // Convert.ToInt32 accepts the numeric type the provider returns for COUNT(*), such as
            // a long. One matching row gives 1, so the method returns true.
            int count = Convert.ToInt32(
                DataProviderFactory.Instancia.EjecutarEscalar(sql, parametros));

            return count > 0;
        }

        // Métodos privados

        private static ResultadoOperacion Validar(Ambito ambito)
        {
            // The checks run in order and return only the first failure, and a name made only of
            // spaces counts as missing.
            if (string.IsNullOrWhiteSpace(ambito.Nombre))
                return new ResultadoOperacion
                {
                    Exitoso = false,
                    Mensaje = "El nombre es obligatorio."
                };

            // Zero or negative tenant ids are rejected, but nothing here checks that the tenant
            // exists.
            if (ambito.IdTenant <= 0)
                return new ResultadoOperacion
                {
                    Exitoso = false,
                    Mensaje = "El tenant no es válido."
                };

            // A successful validation carries no message and no id.
            return new ResultadoOperacion { Exitoso = true };
        }

        /// <summary>
        /// Columns are read by name, so the query results must contain every one of these columns.
        /// Nullable text columns map DBNull to null, and Convert.ToBoolean turns a stored 0 into
        /// false and any other number into true.
        /// </summary>
        private static Ambito MapearAmbito(DataRow fila) =>
            new Ambito
            {
                IdAmbito     = Convert.ToInt32(fila["IdAmbito"]),
                IdTenant     = Convert.ToInt32(fila["IdTenant"]),
                Nombre       = fila["Nombre"].ToString() ?? string.Empty,
                Descripcion  = fila["Descripcion"] == DBNull.Value
                                 ? null
                                 : fila["Descripcion"].ToString(),
                Tipo         = Convert.ToInt32(fila["Tipo"]),
                RutaImagen   = fila["RutaImagen"] == DBNull.Value
                                 ? null
                                 : fila["RutaImagen"].ToString(),
                IdCreadoPor  = Convert.ToInt32(fila["IdCreadoPor"]),
                IdPropietario = Convert.ToInt32(fila["IdPropietario"]),
                Activo       = Convert.ToBoolean(fila["Activo"]),
                FechaCreacion = Convert.ToDateTime(fila["FechaCreacion"])
            };
    }
}
