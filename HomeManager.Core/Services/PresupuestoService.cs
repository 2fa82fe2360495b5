/*
 * Manages budgets per scope and category, each tied to a month, a quarter or a year through
 * Periodo 1, 2 or 3 and the stored Mes and Anio. Read queries return active budgets that apply to
 * a requested year and month. ObtenerConGasto then fills each one's spending through
 * CalcularGasto, which builds its SQL for the database engine named in the connection settings
 * file. Crear runs Validar, then Existe, then the insert, the id lookup and the log entry, in that
 * order. Deactivation sets Activo to 0 rather than deleting the row.
 */
using System.Data;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Repositories;

namespace HomeManager.Services
{
    /// <summary>
    /// Gestión de presupuestos mensuales, trimestrales y anuales por ámbito.
    /// </summary>
    public static class PresupuestoService
    {
        /// <summary>
        /// Obtiene todos los presupuestos activos de un ámbito para un periodo concreto.
        /// </summary>
        public static List<Presupuesto> ObtenerPorAmbito(int idAmbito, int anio, int mes)
        {
            // A quarterly budget matches when the requested month falls in the quarter of its
            // stored Mes; where the engine divides integers, a stored Mes of 5 gives ((4/3)*3)+1 =
            // 4 to 6, so a request for month 6 returns it. A yearly budget matches every month of
            // its Anio, whatever its stored Mes.
            var sql = @"SELECT * FROM Presupuesto
                        WHERE IdAmbito = @idAmbito AND Activo = 1
                          AND (
                            (Periodo = 1 AND Mes = @mes AND Anio = @anio)
                            OR (Periodo = 2 AND Anio = @anio
                                AND @mes BETWEEN ((((Mes-1)/3)*3)+1)
                                            AND  ((((Mes-1)/3)*3)+3))
                            OR (Periodo = 3 AND Anio = @anio)
                          )
                        ORDER BY IdCategoria;";

            var p = new Dictionary<string, object>
            {
                { "@idAmbito", idAmbito },
                { "@anio",     anio     },
                { "@mes",      mes      }
            };

            DataTable tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, p);
            var lista = new List<Presupuesto>();
            foreach (DataRow fila in tabla.Rows)
                lista.Add(MapearPresupuesto(fila));
            return lista;
        }

        /// <summary>
        /// Obtiene el presupuesto con el importe gastado ya calculado.
        /// </summary>
        public static List<Presupuesto> ObtenerConGasto(int idAmbito, int anio, int mes)
        {
            // Spending is computed with the requested year and month, not with each budget's
            // stored Anio. This runs one CalcularGasto query per budget, and each of those calls
            // reads the settings file again.
            var presupuestos = ObtenerPorAmbito(idAmbito, anio, mes);
            foreach (var p in presupuestos)
                p.ImporteGastado = CalcularGasto(p, anio, mes);
            return presupuestos;
        }

        /// <summary>
        /// There is no Activo filter, so deactivated budgets are still found; an unknown id gives
        /// null.
        /// </summary>
        public static Presupuesto? ObtenerPorId(int idPresupuesto)
        {
            var sql = @"SELECT * FROM Presupuesto
                        WHERE IdPresupuesto = @id;";

            var p = new Dictionary<string, object> { { "@id", idPresupuesto } };
            DataTable tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, p);
            if (tabla.Rows.Count == 0) return null;
            return MapearPresupuesto(tabla.Rows[0]);
        }

        /// <summary>
        /// Comprueba si ya existe un presupuesto para la misma categoría y periodo en el mismo ámbito.
        /// </summary>
        public static bool Existe(int idAmbito, int idCategoria, int periodo,
                                  int anio, int mes)
        {
            // The row's own Periodo picks the month rule: any month for yearly, the requested
            // month's quarter for quarterly, and an exact Mes match otherwise. Combined with
            // Periodo = @periodo, only budgets of the same period type count as duplicates.
            var sql = @"SELECT COUNT(*) FROM Presupuesto
                        WHERE IdAmbito = @idAmbito
                          AND IdCategoria = @idCategoria
                          AND Periodo = @periodo
                          AND Anio = @anio
                          AND (Periodo = 3
                               OR (Periodo = 2 AND Mes BETWEEN @mesInicio AND @mesFin)
                               OR (Periodo <> 2 AND Periodo <> 3 AND Mes = @mes))
                          AND Activo = 1;";

            // For mes 11 this gives ((10/3)*3)+1 = 10, so @mesInicio is 10 and @mesFin is 12.
            int mesInicioTrimestre = ((mes - 1) / 3) * 3 + 1;

            var p = new Dictionary<string, object>
            {
                { "@idAmbito",    idAmbito    },
                { "@idCategoria", idCategoria },
                { "@periodo",     periodo     },
                { "@anio",        anio        },
                { "@mes",         mes         },
                { "@mesInicio",   mesInicioTrimestre     },
                { "@mesFin",      mesInicioTrimestre + 2 }
            };

            object? resultado = DataProviderFactory.Instancia.EjecutarEscalar(sql, p);
            // A null scalar is treated as no match; any count above zero means a duplicate exists.
            return resultado != null && Convert.ToInt32(resultado) > 0;
        }

        /// <summary>
        /// Calcula el importe gastado de una categoría en un periodo (mensual, trimestral o anual).
        /// </summary>
        public static decimal CalcularGasto(Presupuesto presupuesto, int anio, int mes)
        {
            // A missing settings file or an unrecognised engine leaves both flags false, so the
            // SQLite-style strftime branch is used.
            var cfg     = ConfiguracionHelper.LeerJson<ConexionConfig>(ConfiguracionHelper.RutaFicheroConexion);
            bool sqlServer = cfg?.Motor == "SqlServer";
            bool mariadb   = cfg?.Motor == "MariaDB" || cfg?.Motor == "MySQL";

            // Calcula el filtro de fecha según el periodo
            string filtroMes;
            if (sqlServer || mariadb)
            {
                filtroMes = presupuesto.Periodo switch
                {
                    1 => "AND YEAR(m.FechaPrevista) = @anio AND MONTH(m.FechaPrevista) = @mes",
                    2 => "AND YEAR(m.FechaPrevista) = @anio AND MONTH(m.FechaPrevista) BETWEEN @mesInicio AND @mesFin",
                    3 => "AND YEAR(m.FechaPrevista) = @anio",
                    _ => "AND YEAR(m.FechaPrevista) = @anio AND MONTH(m.FechaPrevista) = @mes"
                };
            }
            else
            {
                // strftime returns text, so the parameters must be zero-padded strings. For
                // example, anio 2024 and mes 5 are sent as "2024" and "05", because a text
                // comparison with "5" would never match. In the quarterly case the month is cast
                // to an integer so it can be compared with the numeric range.
                filtroMes = presupuesto.Periodo switch
                {
                    1 => "AND strftime('%Y', m.FechaPrevista) = @anio AND strftime('%m', m.FechaPrevista) = @mes",
                    2 => "AND strftime('%Y', m.FechaPrevista) = @anio AND CAST(strftime('%m', m.FechaPrevista) AS INTEGER) BETWEEN @mesInicio AND @mesFin",
                    3 => "AND strftime('%Y', m.FechaPrevista) = @anio",
                    _ => "AND strftime('%Y', m.FechaPrevista) = @anio AND strftime('%m', m.FechaPrevista) = @mes"
                };
            }

            // Only movements of Tipo 1 with Estado 2 or 3 are summed. Scope is taken from the
            // movement's account through the Cuenta join, so a movement counts toward every budget
            // of its category in that account's scope.
            string sql = $@"SELECT COALESCE(SUM(m.Importe), 0)
                         FROM Movimiento m
                         INNER JOIN Cuenta c ON m.IdCuenta = c.IdCuenta
                         WHERE c.IdAmbito = @idAmbito
                           AND m.IdCategoria = @idCategoria
                           AND m.Tipo = 1
                           AND m.Estado IN (2, 3)
                           {filtroMes};";

            // The SQL Server and MariaDB/MySQL functions YEAR and MONTH return integers, so those
            // engines get the raw ints.
            var p = new Dictionary<string, object>
            {
                { "@idAmbito",    presupuesto.IdAmbito    },
                { "@idCategoria", presupuesto.IdCategoria },
                { "@anio",        (sqlServer || mariadb) ? (object)anio : anio.ToString("D4") },
                { "@mes",         (sqlServer || mariadb) ? (object)mes  : mes.ToString("D2")  }
            };

            // Para trimestral añadimos el rango (en entero)
            if (presupuesto.Periodo == 2)
            {
                // The quarter comes from the budget's stored Mes, while the year still comes from
                // the anio argument.
                int mesInicio = ((presupuesto.Mes - 1) / 3) * 3 + 1;
                if (sqlServer || mariadb)
                {
                    p["@mes"] = 0;
                }
                else
                {
                    p["@mes"] = "00";
                }
                p.Add("@mesInicio", mesInicio);
                p.Add("@mesFin", mesInicio + 2);
            }

            object? resultado = DataProviderFactory.Instancia.EjecutarEscalar(sql, p);
            // COALESCE normally yields 0 when nothing matches; the DBNull check covers a provider
            // that returns no value anyway.
            if (resultado != null && resultado != DBNull.Value)
                return Convert.ToDecimal(resultado);

            return 0m;
        }

        /// <summary>
        /// Contadores de presupuestos por color (verde/naranja/rojo) para pintar la tarjeta
        /// de resumen. Devuelve tupla (verdes, naranjas, rojos).
        /// </summary>
        public static (int verdes, int naranjas, int rojos) ResumenEstado(
            int idAmbito, int anio, int mes)
        {
            // Each budget lands in exactly one bucket. An exceeded budget counts as red even if it
            // would also count as a warning, so the three counts always add up to the number of
            // budgets returned.
            var lista = ObtenerConGasto(idAmbito, anio, mes);
            int v = 0, n = 0, r = 0;
            foreach (var p in lista)
            {
                if (p.EstaExcedido) r++;
                else if (p.EstaEnAviso) n++;
                else v++;
            }
            return (v, n, r);
        }

        public static ResultadoOperacion Crear(Presupuesto presupuesto)
        {
            try
            {
                // Validation runs before the duplicate check, so invalid input returns its own
                // message without querying the database.
                var validacion = Validar(presupuesto);
                if (!validacion.Exitoso) return validacion;

                if (Existe(presupuesto.IdAmbito, presupuesto.IdCategoria,
                           presupuesto.Periodo, presupuesto.Anio, presupuesto.Mes))
                    return ResultadoOperacion.Fallo(
                        "Ya existe un presupuesto para esa categoría en ese periodo.");

                // Activo is fixed at 1 in the SQL, so a new budget is active whatever the model
                // holds.
                var sql = @"INSERT INTO Presupuesto (
                                IdTenant, IdAmbito, IdCategoria,
                                IdUsuario, Importe, Periodo,
                                Mes, Anio, Activo, FechaCreacion)
                            VALUES (
                                @idTenant, @idAmbito, @idCategoria,
                                @idUsuario, @importe, @periodo,
                                @mes, @anio, 1, @fechaCreacion);";

                var p = new Dictionary<string, object>
                {
                    { "@idTenant",      presupuesto.IdTenant      },
                    { "@idAmbito",      presupuesto.IdAmbito      },
                    { "@idCategoria",   presupuesto.IdCategoria   },
                    { "@idUsuario",     presupuesto.IdUsuario     },
                    { "@importe",       presupuesto.Importe       },
                    { "@periodo",       presupuesto.Periodo       },
                    { "@mes",           presupuesto.Mes           },
                    { "@anio",          presupuesto.Anio          },
                    { "@fechaCreacion", DateTime.Now              }
                };

                DataProviderFactory.Instancia.EjecutarComando(sql, p);
                // The new id is read in a separate call after the insert and is also returned in
                // the result. If the insert throws, nothing is logged and the catch returns a
                // failure.
                int nuevoId = (int)DataProviderFactory.Instancia.UltimoIdInsertado();

                LogService.Crear(presupuesto.IdTenant, presupuesto.IdUsuario,
                                 "Presupuesto", nuevoId, presupuesto.IdAmbito);

                return ResultadoOperacion.Ok("Presupuesto creado correctamente.", nuevoId);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo("Error al crear el presupuesto: " + ex.Message, ex);
            }
        }

        public static ResultadoOperacion Editar(Presupuesto presupuesto)
        {
            try
            {
                // Only Importe can change here, and Validar is not called, so category, period,
                // month and year stay as stored.
                if (presupuesto.Importe <= 0)
                    return ResultadoOperacion.Fallo("El importe debe ser mayor que cero.");

                var sql = @"UPDATE Presupuesto SET Importe = @importe
                            WHERE IdPresupuesto = @id;";

                var p = new Dictionary<string, object>
                {
                    { "@importe", presupuesto.Importe       },
                    { "@id",      presupuesto.IdPresupuesto }
                };

                DataProviderFactory.Instancia.EjecutarComando(sql, p);
                LogService.Modificar(presupuesto.IdTenant, presupuesto.IdUsuario,
                                     "Presupuesto", presupuesto.IdPresupuesto,
                                     null, null, presupuesto.IdAmbito);

                return ResultadoOperacion.Ok("Presupuesto actualizado correctamente.");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo("Error al editar el presupuesto: " + ex.Message, ex);
            }
        }

        public static ResultadoOperacion Desactivar(int idPresupuesto)
        {
            try
            {
                // The budget is read before the update so the log entry can carry its tenant, user
                // and scope. For an unknown id the update changes no rows, no log is written and
                // success is still returned.
                var presupuesto = ObtenerPorId(idPresupuesto);

                var sql = @"UPDATE Presupuesto SET Activo = 0
                            WHERE IdPresupuesto = @id;";

                var p = new Dictionary<string, object> { { "@id", idPresupuesto } };
                DataProviderFactory.Instancia.EjecutarComando(sql, p);

                if (presupuesto != null)
                    LogService.Eliminar(presupuesto.IdTenant, presupuesto.IdUsuario,
                                        "Presupuesto", idPresupuesto,
                                        presupuesto.IdAmbito);

                return ResultadoOperacion.Ok("Presupuesto eliminado correctamente.");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo("Error al eliminar el presupuesto: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Checks run in order and the first failure is returned. The year must lie between 2000
        /// and 2100 inclusive, and Mes is range-checked only for monthly budgets.
        /// </summary>
        private static ResultadoOperacion Validar(Presupuesto p)
        {
            if (p.IdCategoria <= 0)
                return ResultadoOperacion.Fallo("Debes seleccionar una categoría.");
            if (p.Importe <= 0)
                return ResultadoOperacion.Fallo("El importe debe ser mayor que cero.");
            if (p.Periodo < 1 || p.Periodo > 3)
                return ResultadoOperacion.Fallo("El periodo no es válido.");
            if (p.Anio < 2000 || p.Anio > 2100)
                return ResultadoOperacion.Fallo("El año no es válido.");
            if (p.Periodo == 1 && (p.Mes < 1 || p.Mes > 12))
                return ResultadoOperacion.Fallo("El mes no es válido.");
            return ResultadoOperacion.Ok();
        }

        /// <summary>
        /// None of these columns is checked for DBNull, so a NULL in any of them makes the Convert
        /// call throw.
        /// </summary>
        private static Presupuesto MapearPresupuesto(DataRow fila) => new()
        {
            IdPresupuesto = Convert.ToInt32(fila["IdPresupuesto"]),
            IdTenant      = Convert.ToInt32(fila["IdTenant"]),
            IdAmbito      = Convert.ToInt32(fila["IdAmbito"]),
            IdCategoria   = Convert.ToInt32(fila["IdCategoria"]),
            IdUsuario     = Convert.ToInt32(fila["IdUsuario"]),
            Importe       = Convert.ToDecimal(fila["Importe"]),
            Periodo       = Convert.ToInt32(fila["Periodo"]),
            Mes           = Convert.ToInt32(fila["Mes"]),
            Anio          = Convert.ToInt32(fila["Anio"]),
            Activo        = Convert.ToBoolean(fila["Activo"]),
            FechaCreacion = Convert.ToDateTime(fila["FechaCreacion"])
        };
    }
}
