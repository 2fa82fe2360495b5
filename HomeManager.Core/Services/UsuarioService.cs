using System;
using System.Collections.Generic;
using System.Data;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Repositories;
using HomeManager.Services;

namespace HomeManager.Services
{
    public static class UsuarioService
    {
        // ════════════════════════════════════════════════════
        // MÉTODOS DE LECTURA
        // ════════════════════════════════════════════════════

        /// <summary>
        /// Comprueba las credenciales y, si son correctas
        /// y el usuario está activo, devuelve sus datos.
        /// </summary>
        public static Usuario? Login(string email, string password)
        {
            try
            {
                // Buscamos solo usuarios activos con ese email.
                // El WHERE Email = @email es case-insensitive
                // en MySQL con collation por defecto.
                string sql = @"SELECT * FROM Usuario
                            WHERE Email = @email AND Activo = 1;";

                var parametros = new Dictionary<string, object?>
                {
                    { "@email", email }
                };

                DataTable tabla = DataProviderFactory.Instancia
                    .EjecutarConsulta(sql, parametros);

                // Si no existe el email o el usuario está inactivo,
                // devolvemos null sin más explicación (por seguridad
                // no decimos si fue el email o la contraseña lo que falló)
                if (tabla.Rows.Count == 0)
                    return null;

                Usuario usuario = MapearUsuario(tabla.Rows[0]);

                // Comparamos el hash de la contraseña introducida
                // con el hash guardado en BD
                bool passwordCorrecta = HashHelper.VerificarHash(password, usuario.PasswordHash);

                if (!passwordCorrecta)
                    return null;

                // Login correcto → registramos el acceso en el log
                LogService.Acceder(usuario.IdTenant, usuario.IdUsuario, "Usuario");

                return usuario;
            }
            catch
            {
                // Si ocurre cualquier error (BD caída, etc.)
                // devolvemos null sin revelar el detalle del error
                // al usuario final
                return null;
            }
        }

        /// <summary>
        /// Devuelve todos los usuarios activos del tenant.
        /// </summary>
        public static List<Usuario> ObtenerTodos(int idTenant)
        {
            string sql = @"SELECT * FROM Usuario
                        WHERE IdTenant = @idTenant AND Activo = 1
                        ORDER BY Nombre;";

            var parametros = new Dictionary<string, object?>
            {
                { "@idTenant", idTenant }
            };

            DataTable tabla = DataProviderFactory.Instancia
                .EjecutarConsulta(sql, parametros);

            var lista = new List<Usuario>();

            foreach (DataRow fila in tabla.Rows)
            {
                lista.Add(MapearUsuario(fila));
            }

            return lista;
        }

        /// <summary>
        /// Busca un usuario concreto por su ID.
        /// Devuelve null si no existe.
        /// </summary>
        public static Usuario? ObtenerPorId(int idUsuario)
        {
            string sql = @"SELECT * FROM Usuario WHERE IdUsuario = @id;";

            var parametros = new Dictionary<string, object?>
            {
                { "@id", idUsuario }
            };

            DataTable tabla = DataProviderFactory.Instancia
                .EjecutarConsulta(sql, parametros);

            if (tabla.Rows.Count == 0)
                return null;

            return MapearUsuario(tabla.Rows[0]);
        }

        /// <summary>
        /// Busca el usuario admin del tenant.
        /// Sirve para envíos automáticos: cumpleaños, alertas, etc.
        /// </summary>
        public static Usuario? ObtenerAdmin(int idTenant)
        {
            var conexion = ConfiguracionHelper.LeerJson<ConexionConfig>(
                ConfiguracionHelper.RutaFicheroConexion);

            string sql = conexion?.Motor == "SqlServer"
                ? @"SELECT TOP 1 * FROM Usuario
                    WHERE IdTenant = @idTenant AND Rol = 1 AND Activo = 1
                    ORDER BY IdUsuario;"
                : @"SELECT * FROM Usuario
                    WHERE IdTenant = @idTenant AND Rol = 1 AND Activo = 1
                    ORDER BY IdUsuario LIMIT 1;";

            var parametros = new Dictionary<string, object?>
            {
                { "@idTenant", idTenant }
            };

            DataTable tabla = DataProviderFactory.Instancia
                .EjecutarConsulta(sql, parametros);

            if (tabla.Rows.Count == 0)
                return null;

            return MapearUsuario(tabla.Rows[0]);
        }

        // ════════════════════════════════════════════════════
        // MÉTODOS DE ESCRITURA
        // ════════════════════════════════════════════════════

        /// <summary>
        /// Crea un usuario nuevo.
        /// La contraseña en texto plano se hashea antes de guardar.
        /// </summary>
        public static ResultadoOperacion Crear(Usuario usuario, string passwordPlana)
        {
            try
            {
                // Validamos antes de tocar la BD
                var validacion = Validar(usuario, passwordPlana, esNuevo: true);
                if (!validacion.Exitoso)
                    return validacion;

                // Comprobamos que no exista ya otro usuario con ese email
                if (ExisteEmail(usuario.Email))
                    return new ResultadoOperacion
                    {
                        Exitoso = false,
                        Mensaje = "Ya existe un usuario con ese email."
                    };

                // Generamos el hash de la contraseña
                string hash = HashHelper.GenerarHash(passwordPlana);

                string sql = @"INSERT INTO Usuario (
                                IdTenant, Nombre, Email, PasswordHash,
                                Rol, FechaNacimiento, RutaImagen,
                                Activo, FechaCreacion)
                            VALUES (
                                @idTenant, @nombre, @email, @passwordHash,
                                @rol, @fechaNacimiento, @rutaImagen,
                                1, @fechaCreacion);";

                var parametros = new Dictionary<string, object?>
                {
                    { "@idTenant",        usuario.IdTenant        },
                    { "@nombre",          usuario.Nombre          },
                    { "@email",           usuario.Email           },
                    { "@passwordHash",    hash                    },
                    { "@rol",             usuario.Rol             },
                    { "@fechaNacimiento", usuario.FechaNacimiento.HasValue ? (object)usuario.FechaNacimiento.Value : DBNull.Value },
                    { "@rutaImagen",      usuario.RutaImagen as object ?? DBNull.Value  },
                    { "@fechaCreacion",   DateTime.Now            }
                };

                DataProviderFactory.Instancia.EjecutarComando(sql, parametros);

                int idGenerado = (int)DataProviderFactory.Instancia.UltimoIdInsertado();

                // Registramos en Log
                LogService.Crear(usuario.IdTenant, idGenerado, "Usuario", idGenerado);

                return new ResultadoOperacion
                {
                    Exitoso     = true,
                    IdGenerado  = idGenerado,
                    Mensaje     = "Usuario creado correctamente."
                };
            }
            catch (Exception ex)
            {
                return new ResultadoOperacion
                {
                    Exitoso = false,
                    Mensaje = "Error al crear el usuario: " + ex.Message,
                    Error   = ex
                };
            }
        }

        /// <summary>
        /// Actualiza los datos de un usuario existente.
        /// Si passwordNueva no es null, se actualiza también la contraseña.
        /// </summary>
        public static ResultadoOperacion Actualizar(Usuario usuario,
                                                     string? passwordNueva = null)
        {
            try
            {
                var validacion = Validar(usuario, passwordNueva, esNuevo: false);
                if (!validacion.Exitoso)
                    return validacion;

                // Comprobamos que el email no lo tenga otro usuario
                if (ExisteEmail(usuario.Email, idUsuarioExcluir: usuario.IdUsuario))
                    return new ResultadoOperacion
                    {
                        Exitoso = false,
                        Mensaje = "Ya existe otro usuario con ese email."
                    };

                // Si viene contraseña nueva, actualizamos también el hash
                if (!string.IsNullOrEmpty(passwordNueva))
                {
                    string hashNuevo = HashHelper.GenerarHash(passwordNueva);

                    string sqlPass = @"UPDATE Usuario SET PasswordHash = @hash
                                    WHERE IdUsuario = @id;";

                    DataProviderFactory.Instancia.EjecutarComando(sqlPass,
                        new Dictionary<string, object?> {
                            { "@hash", hashNuevo },
                            { "@id",   usuario.IdUsuario }
                        });
                }

                string sql = @"UPDATE Usuario SET
                                Nombre          = @nombre,
                                Email           = @email,
                                Rol             = @rol,
                                FechaNacimiento = @fechaNacimiento,
                                RutaImagen      = @rutaImagen
                            WHERE IdUsuario = @id;";

                var parametros = new Dictionary<string, object?>
                {
                    { "@nombre",          usuario.Nombre                       },
                    { "@email",           usuario.Email                        },
                    { "@rol",             usuario.Rol                          },
                    { "@fechaNacimiento", usuario.FechaNacimiento.HasValue ? (object)usuario.FechaNacimiento.Value : DBNull.Value },
                    { "@rutaImagen",      usuario.RutaImagen as object ?? DBNull.Value  },
                    { "@id",              usuario.IdUsuario                    }
                };

                DataProviderFactory.Instancia.EjecutarComando(sql, parametros);

                // Registramos en Log
                LogService.Modificar(usuario.IdTenant, usuario.IdUsuario,
                    "Usuario", usuario.IdUsuario);

                return new ResultadoOperacion
                {
                    Exitoso = true,
                    Mensaje = "Usuario actualizado correctamente."
                };
            }
            catch (Exception ex)
            {
                return new ResultadoOperacion
                {
                    Exitoso = false,
                    Mensaje = "Error al actualizar: " + ex.Message,
                    Error   = ex
                };
            }
        }

        /// <summary>
        /// Desactiva un usuario (borrado lógico).
        /// El usuario no aparecerá en las listas pero sus registros
        /// en otras tablas (gastos, recetas, etc...) se conservan.
        /// </summary>
        public static ResultadoOperacion Desactivar(int idUsuario, int idTenant,
                                                     int idUsuarioAccion)
        {
            try
            {
                string sql = @"UPDATE Usuario SET Activo = 0
                            WHERE IdUsuario = @id;";

                var parametros = new Dictionary<string, object?>
                {
                    { "@id", idUsuario }
                };

                DataProviderFactory.Instancia.EjecutarComando(sql, parametros);

                // Lo registramos como Eliminación en el log
                // aunque solo sea un borrado lógico
                LogService.Eliminar(idTenant, idUsuarioAccion, "Usuario", idUsuario);

                return new ResultadoOperacion
                {
                    Exitoso = true,
                    Mensaje = "Usuario desactivado correctamente."
                };
            }
            catch (Exception ex)
            {
                return new ResultadoOperacion
                {
                    Exitoso = false,
                    Mensaje = "Error al desactivar: " + ex.Message,
                    Error   = ex
                };
            }
        }

        /// <summary>
        /// Cambia solo la contraseña de un usuario.
        /// Requiere la contraseña actual para confirmar identidad.
        /// </summary>
        public static ResultadoOperacion CambiarPassword(int idUsuario,
                                                          string passwordActual,
                                                          string passwordNueva)
        {
            try
            {
                // Primero comprobamos que la contraseña actual es correcta
                Usuario? usuario = ObtenerPorId(idUsuario);

                if (usuario == null)
                    return new ResultadoOperacion
                    {
                        Exitoso = false,
                        Mensaje = "Usuario no encontrado."
                    };

                bool passwordActualCorrecta = HashHelper.VerificarHash(
                    passwordActual, usuario.PasswordHash);

                if (!passwordActualCorrecta)
                    return new ResultadoOperacion
                    {
                        Exitoso = false,
                        Mensaje = "La contraseña actual no es correcta."
                    };

                // Validamos la contraseña nueva
                var (valida, mensaje) = HashHelper.ValidarContraseña(passwordNueva);
                if (!valida)
                    return new ResultadoOperacion
                    {
                        Exitoso = false,
                        Mensaje = mensaje
                    };

                // Actualizamos el hash en BD
                string nuevoHash = HashHelper.GenerarHash(passwordNueva);

                string sql = @"UPDATE Usuario SET PasswordHash = @hash
                            WHERE IdUsuario = @id;";

                var parametros = new Dictionary<string, object?>
                {
                    { "@hash", nuevoHash  },
                    { "@id",   idUsuario  }
                };

                DataProviderFactory.Instancia.EjecutarComando(sql, parametros);

                // Registramos el cambio en el log
                LogService.CambiarPassword(usuario.IdTenant, idUsuario);

                return new ResultadoOperacion
                {
                    Exitoso = true,
                    Mensaje = "Contraseña cambiada correctamente."
                };
            }
            catch (Exception ex)
            {
                return new ResultadoOperacion
                {
                    Exitoso = false,
                    Mensaje = "Error al cambiar contraseña: " + ex.Message,
                    Error   = ex
                };
            }
        }

        /// <summary>
        /// Busca un usuario activo por su email.
        /// La búsqueda es case-insensitive.
        /// Devuelve null si no existe o está inactivo.
        /// </summary>
        /// <param name="email">Email a buscar.</param>
        public static Usuario? ObtenerPorEmail(string email)
        {
            try
            {
                var conexion = ConfiguracionHelper.LeerJson<ConexionConfig>(
                    ConfiguracionHelper.RutaFicheroConexion);

                string sql = conexion?.Motor == "SqlServer"
                    ? @"SELECT TOP 1 * FROM Usuario
                        WHERE LOWER(Email) = LOWER(@email)
                        AND   Activo = 1;"
                    : @"SELECT * FROM Usuario
                        WHERE LOWER(Email) = LOWER(@email)
                        AND   Activo = 1
                        LIMIT 1;";

                var tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql,
                    new Dictionary<string, object?> { { "@email", email } });

                if (tabla.Rows.Count == 0) return null;

                return MapearUsuario(tabla.Rows[0]);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Restablece la contraseña de un usuario sin necesitar la actual.
        /// Solo se usa en el flujo de recuperación de contraseña via código de email.
        /// </summary>
        /// <param name="idUsuario">ID del usuario.</param>
        /// <param name="nuevaPassword">Contraseña en texto plano que se hasheará.</param>
        public static ResultadoOperacion RestablecerPassword(int idUsuario,
                                                              string nuevaPassword)
        {
            try
            {
                var (valida, mensaje) = HashHelper.ValidarContraseña(nuevaPassword);
                if (!valida) return new ResultadoOperacion { Exitoso = false, Mensaje = mensaje };

                const string sql = @"UPDATE Usuario SET PasswordHash = @hash
                            WHERE IdUsuario = @id;";

                DataProviderFactory.Instancia.EjecutarComando(sql,
                    new Dictionary<string, object?>
                    {
                        { "@hash", HashHelper.GenerarHash(nuevaPassword) },
                        { "@id",   idUsuario }
                    });

                return ResultadoOperacion.Ok("", 0);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo(
                    $"Error al restablecer contraseña: {ex.Message}", ex);
            }
        }
        // ════════════════════════════════════════════════════
        // MÉTODOS PRIVADOS DE APOYO
        // ════════════════════════════════════════════════════

        /// <summary>
        /// Comprueba si ya existe un usuario con ese email.
        /// idUsuarioExcluir permite excluir al usuario que se
        /// está editando (para que no se bloquee a sí mismo).
        /// </summary>
        private static bool ExisteEmail(string email, int idUsuarioExcluir = 0)
        {
            string sql = @"SELECT COUNT(*) FROM Usuario
                        WHERE Email = @email AND IdUsuario != @id;";

            var parametros = new Dictionary<string, object?>
            {
                { "@email", email            },
                { "@id",    idUsuarioExcluir }
            };

            int contador = Convert.ToInt32(
                DataProviderFactory.Instancia.EjecutarEscalar(sql, parametros));

            return contador > 0;
        }

        /// <summary>
        /// Valida los datos del usuario antes de guardar.
        /// esNuevo indica si el usuario se está creando o editando,
        /// porque al crear la contraseña es obligatoria pero al editar no.
        /// </summary>
        internal static ResultadoOperacion Validar(Usuario usuario,
                                                   string?  password,
                                                   bool     esNuevo)
        {
            if (string.IsNullOrWhiteSpace(usuario.Nombre))
                return new ResultadoOperacion
                {
                    Exitoso = false,
                    Mensaje = "El nombre es obligatorio."
                };

            if (string.IsNullOrWhiteSpace(usuario.Email))
                return new ResultadoOperacion
                {
                    Exitoso = false,
                    Mensaje = "El email es obligatorio."
                };

            // Comprobación muy básica de formato de email
            if (!usuario.Email.Contains("@"))
                return new ResultadoOperacion
                {
                    Exitoso = false,
                    Mensaje = "El email no tiene un formato válido."
                };

            // La contraseña solo se valida si es nuevo o si se está cambiando
            if (esNuevo || !string.IsNullOrEmpty(password))
            {
                var (valida, mensaje) = HashHelper.ValidarContraseña(password ?? "");

                if (!valida)
                    return new ResultadoOperacion
                    {
                        Exitoso = false,
                        Mensaje = mensaje
                    };
            }

            return new ResultadoOperacion { Exitoso = true };
        }

        /// <summary>
        /// Convierte una fila de DataTable en un objeto Usuario.
        /// Centralizado en un solo método para no repetir el código
        /// de mapeo en cada función pública.
        /// </summary>
        private static Usuario MapearUsuario(DataRow fila)
        {
            return new Usuario
            {
                IdUsuario       = Convert.ToInt32(fila["IdUsuario"]),
                IdTenant        = Convert.ToInt32(fila["IdTenant"]),
                Nombre          = fila["Nombre"].ToString()   ?? string.Empty,
                Email           = fila["Email"].ToString()    ?? string.Empty,
                PasswordHash    = fila["PasswordHash"].ToString() ?? string.Empty,
                Rol             = Convert.ToInt32(fila["Rol"]),
                FechaNacimiento = fila["FechaNacimiento"] != DBNull.Value
                                    ? Convert.ToDateTime(fila["FechaNacimiento"])
                                    : null,
                RutaImagen      = fila["RutaImagen"] == DBNull.Value
                                    ? null
                                    : fila["RutaImagen"].ToString(),
                Activo          = Convert.ToBoolean(fila["Activo"]),
                FechaCreacion   = Convert.ToDateTime(fila["FechaCreacion"])
            };
        }
    }
}
