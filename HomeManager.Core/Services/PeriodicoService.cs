/*
 * Manages recurring income and expense definitions and turns them into pending movements. Reads
 * and writes go through the shared `DataProviderFactory.Instancia`. A definition is either
 * standard, with one periodicity and a day of the month, or a payment plan, whose instalments live
 * in `PlanPagoPeriodico` rows and are loaded alongside it whenever it is read. `GenerarPendientes`
 * runs over the active definitions of one scope. It works out this month's date, skips months that
 * already hold a movement, resolves the amount, and creates the movement through
 * `MovimientoService`. When the definition is linked to a debt, it also records a debt payment
 * pointing at the new movement.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Repositories;

namespace HomeManager.Services
{
    /// <summary>
    /// Stateless and static. Each call gets the connection from `DataProviderFactory.Instancia`,
    /// and the SQL dialect is chosen per query from the connection config file.
    /// </summary>
    public static class PeriodicoService
    {
        // --------------------------------------------------------
        // LECTURA
        // --------------------------------------------------------
        public static List<MovimientoPeriodico> ObtenerTodos(int idAmbito)
        {
            // Only active rows (`Activo = 1`) are returned, so definitions removed through
            // `Desactivar` drop out of both listing and generation.
            string sql =
                @"SELECT * FROM MovimientoPeriodico
                        WHERE IdAmbito = @idAmbito AND Activo = 1
                        ORDER BY Nombre;";

            DataTable tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, new Dictionary<string, object>
            {
                { "@idAmbito", idAmbito }
            });

            var lista = new List<MovimientoPeriodico>();
            foreach (DataRow fila in tabla.Rows)
            {
                var p = MapearPeriodico(fila);
                // Plan instalments are loaded with one extra query per payment-plan row, so the
                // returned objects are complete. `GenerarPendientes` relies on this because it
                // reads `PlanPagos` without querying again.
                if (p.EsPlanPagos)
                    p.PlanPagos = ObtenerPlanPagos(p.IdPeriodico);
                lista.Add(p);
            }
            return lista;
        }

        public static MovimientoPeriodico? ObtenerPorId(int idPeriodico)
        {
            // Unlike `ObtenerTodos`, there is no `Activo` filter, so a deactivated definition is
            // still found by id. `Desactivar` depends on this to read the row it is about to
            // switch off.
            string sql =
                @"SELECT * FROM MovimientoPeriodico
                        WHERE IdPeriodico = @id;";

            DataTable tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, new Dictionary<string, object>
            {
                { "@id", idPeriodico }
            });

            // Returns null when the id matches no row. If several rows matched, only the first
            // would be mapped.
            if (tabla.Rows.Count == 0) return null;
            var p = MapearPeriodico(tabla.Rows[0]);
            if (p.EsPlanPagos)
                p.PlanPagos = ObtenerPlanPagos(p.IdPeriodico);
            return p;
        }

        public static List<PlanPagoPeriodico> ObtenerPlanPagos(int idPeriodico)
        {
            // The ordering by month and then day gives callers the instalments in calendar order
            // within a year.
            string sql =
                @"SELECT * FROM PlanPagoPeriodico
                        WHERE IdPeriodico = @id
                        ORDER BY Mes, Dia;";

            DataTable tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, new Dictionary<string, object>
            {
                { "@id", idPeriodico }
            });

            var lista = new List<PlanPagoPeriodico>();
            foreach (DataRow fila in tabla.Rows)
                lista.Add(new PlanPagoPeriodico
                {
                    IdPlan = Convert.ToInt32(fila["IdPlan"]),
                    IdPeriodico = Convert.ToInt32(fila["IdPeriodico"]),
                    Mes = Convert.ToInt32(fila["Mes"]),
                    Dia = Convert.ToInt32(fila["Dia"]),
                    Importe = Convert.ToDecimal(fila["Importe"])
                });
            return lista;
        }

        // --------------------------------------------------------
        // CRUD
        // --------------------------------------------------------
        public static ResultadoOperacion Crear(MovimientoPeriodico p)
        {
            // Any exception, from validation through logging, is turned into a failed
            // `ResultadoOperacion` carrying the message, so callers never see a throw from here.
            try
            {
                var val = Validar(p);
                // Validation failures are returned as they are, before anything touches the
                // database.
                if (!val.Exitoso) return val;

                // `Activo` is written as a literal 1, so every new definition starts active
                // whatever the model's `Activo` says.
                string sql = @"INSERT INTO MovimientoPeriodico (
                                IdTenant, IdAmbito, IdUsuario,
                                Nombre, Descripcion,
                                IdCategoria, IdCuenta,
                                TipoMovimiento, ImporteBase,
                                TipoPeriodicidad, DiaDelMes,
                                FechaInicio, FechaFin,
                                DiasAntelacionAviso, Activo, FechaCreacion,
                                IdDeuda)
                            VALUES (
                                @idTenant, @idAmbito, @idUsuario,
                                @nombre, @descripcion,
                                @idCategoria, @idCuenta,
                                @tipoMovimiento, @importeBase,
                                @tipoPeriodicidad, @diaDelMes,
                                @fechaInicio, @fechaFin,
                                @diasAntelacion, 1, @fechaCreacion,
                                @idDeuda);";

                DataProviderFactory.Instancia.EjecutarComando(sql, BuildParams(p));
                // This must run right after the INSERT on the same provider so the id belongs to
                // this row. The plan rows below need that id as their foreign key.
                int idInsertado = (int)DataProviderFactory.Instancia.UltimoIdInsertado();

                if (p.EsPlanPagos)
                    GuardarPlanPagos(idInsertado, p.PlanPagos);

                LogService.Crear(p.IdTenant, p.IdUsuario, "MovimientoPeriodico", idInsertado, p.IdAmbito);
                // The new id travels back inside the result so the caller can reload or select the
                // created definition.
                return ResultadoOperacion.Ok("", idInsertado);
            }
            catch (Exception ex) { return ResultadoOperacion.Fallo($"Error al registrar el periódico: {ex.Message}", ex); }
        }

        /// <summary>
        /// `IdTenant`, `IdAmbito` and `IdUsuario` are not in the SET list, so editing never moves a
        /// definition to another tenant, scope or user.
        /// </summary>
        public static ResultadoOperacion Editar(MovimientoPeriodico p)
        {
            try
            {
                var val = Validar(p);
                if (!val.Exitoso) return val;

                string sql =
                    @"UPDATE MovimientoPeriodico SET
                                Nombre              = @nombre,
                                Descripcion         = @descripcion,
                                IdCategoria         = @idCategoria,
                                IdCuenta            = @idCuenta,
                                TipoMovimiento      = @tipoMovimiento,
                                ImporteBase         = @importeBase,
                                TipoPeriodicidad    = @tipoPeriodicidad,
                                DiaDelMes           = @diaDelMes,
                                FechaInicio         = @fechaInicio,
                                FechaFin            = @fechaFin,
                                DiasAntelacionAviso = @diasAntelacion,
                                IdDeuda             = @idDeuda
                            WHERE IdPeriodico = @id;";

                var parametros = BuildParams(p);
                // `BuildParams` has no `@id`, so the key for the WHERE clause is added here.
                parametros["@id"] = p.IdPeriodico;
                DataProviderFactory.Instancia.EjecutarComando(sql, parametros);

                // Actualizar plan de pagos
                if (p.EsPlanPagos)
                {
                    // The plan is replaced wholesale, deleting every instalment and inserting the
                    // current list, rather than diffed. Instalment ids therefore change on each
                    // edit.
                    EliminarPlanPagos(p.IdPeriodico);
                    GuardarPlanPagos(p.IdPeriodico, p.PlanPagos);
                }
                else
                {
                    // Switching a definition from payment plan to standard clears any leftover
                    // instalments, so they cannot reappear if the flag is turned back on later.
                    EliminarPlanPagos(p.IdPeriodico);
                }

                LogService.Modificar(p.IdTenant, p.IdUsuario, "MovimientoPeriodico", p.IdPeriodico, null, null, p.IdAmbito);
                // No new id is produced by an update, so 0 is returned as the id.
                return ResultadoOperacion.Ok("", 0);
            }
            catch (Exception ex) { return ResultadoOperacion.Fallo($"Error al editar el periódico: {ex.Message}", ex); }
        }

        /// <summary>
        /// This is a soft delete. The row and its plan stay in the tables, and only `Activo` is
        /// cleared.
        /// </summary>
        public static ResultadoOperacion Desactivar(int idPeriodico)
        {
            try
            {
                // The row is read before the update only to get tenant, user and scope for the
                // audit log.
                var p = ObtenerPorId(idPeriodico);
                string sql = "UPDATE MovimientoPeriodico SET Activo=0 WHERE IdPeriodico=@id;";
                DataProviderFactory.Instancia.EjecutarComando(sql, new Dictionary<string, object>
                {
                    { "@id", idPeriodico }
                });
                // An unknown id makes the UPDATE affect nothing and skips the log, yet the method
                // still reports success.
                if (p != null)
                    LogService.Eliminar(p.IdTenant, p.IdUsuario, "MovimientoPeriodico", idPeriodico, p.IdAmbito);
                return ResultadoOperacion.Ok("", 0);
            }
            catch (Exception ex) { return ResultadoOperacion.Fallo($"Error al eliminar el periódico: {ex.Message}", ex); }
        }

        // --------------------------------------------------------
        // GENERACIÓN AUTOMÁTICA AL INICIO DE LA APP
        // --------------------------------------------------------
        public static void GenerarPendientes(int idAmbito, int idTenant, int idUsuario)
        {
            // Errors are logged and swallowed, so app start-up continues. One failure, though,
            // ends the loop and leaves the remaining definitions unprocessed until the next run.
            try
            {
                DateTime hoy = DateTime.Today;
                var lista = ObtenerTodos(idAmbito);

                foreach (var p in lista)
                {
                    // Omitir si no ha iniciado o ya terminó
                    if (p.FechaInicio > hoy) continue;
                    // `FechaFin` is inclusive: a definition whose end date is today is still
                    // processed.
                    if (p.FechaFin.HasValue && p.FechaFin.Value < hoy) continue;

                    // Payment plans ignore `TipoPeriodicidad` and `DiaDelMes`. Their dates come
                    // only from the instalment list.
                    if (p.EsPlanPagos)
                    {
                        GenerarPlanPagos(p, idTenant, idUsuario, hoy);
                        continue;
                    }

                    GenerarOcurrenciaEstandar(p, idTenant, idUsuario, hoy);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Periodico] Error en GenerarPendientes: {Error}", ex.Message);
            }
        }

        /// <summary>
        /// The steps run in a fixed order: the date comes first, because both the duplicate check
        /// and the amount lookup are keyed on its year and month.
        /// </summary>
        private static void GenerarOcurrenciaEstandar(
            MovimientoPeriodico p, int idTenant, int idUsuario, DateTime hoy)
        {
            DateTime? fecha = ObtenerFechaOcurrencia(p, hoy);
            if (fecha == null) return;
            // The duplicate check compares year and month only. Running generation several times
            // in the same month creates at most one movement per definition.
            if (YaExisteOcurrencia(p.IdPeriodico, fecha.Value)) return;

            decimal importe = ResolverImporte(p, fecha.Value);
            CrearMovimientoPendiente(p, idTenant, idUsuario, fecha.Value, importe);
        }

        private static void GenerarPlanPagos(
            MovimientoPeriodico p, int idTenant, int idUsuario, DateTime hoy)
        {
            // Each instalment is projected onto the current year. An instalment with `Mes` 4 and
            // `Dia` 31 becomes day 30, since April has 30 days.
            foreach (var cuota in p.PlanPagos)
            {
                DateTime fecha = new DateTime(hoy.Year, cuota.Mes, 1);
                int dia = Math.Min(cuota.Dia, DateTime.DaysInMonth(hoy.Year, cuota.Mes));
                fecha = new DateTime(hoy.Year, cuota.Mes, dia);

                // Solo generar si es el mes actual
                if (fecha.Year != hoy.Year || fecha.Month != hoy.Month) continue;
                // The check is again by year and month. If two instalments share a month, the
                // second is skipped once the first exists.
                if (YaExisteOcurrencia(p.IdPeriodico, fecha)) continue;

                // Instalments use their own fixed amount. `ResolverImporte` and its historical
                // average do not apply here.
                CrearMovimientoPendiente(p, idTenant, idUsuario, fecha, cuota.Importe);
            }
        }

        private static DateTime? ObtenerFechaOcurrencia(MovimientoPeriodico p, DateTime hoy)
        {
            // The day is clamped to the month's length: `DiaDelMes` 31 gives 30 in a 30-day month
            // and 28 in a 28-day February.
            int diaEfectivo = Math.Min(p.DiaDelMes, DateTime.DaysInMonth(hoy.Year, hoy.Month));

            // Every branch dates the occurrence in the current month. Periodicity only decides
            // whether this month qualifies, and any value outside 1 to 4 yields null, so nothing
            // is generated.
            switch (p.TipoPeriodicidad)
            {
                case 1: // Mensual
                    return new DateTime(hoy.Year, hoy.Month, diaEfectivo);

                case 2: // Trimestral
                    if (!EsInicioTrimestre(hoy)) return null;
                    return new DateTime(hoy.Year, hoy.Month, diaEfectivo);

                case 3: // Semestral
                    if (!EsInicioSemestre(hoy)) return null;
                    return new DateTime(hoy.Year, hoy.Month, diaEfectivo);

                case 4: // Anual
                    // Yearly definitions recur in the month of `FechaInicio`. A definition
                    // starting in month 3 generates only when today's month is 3.
                    if (hoy.Month != p.FechaInicio.Month) return null;
                    return new DateTime(hoy.Year, hoy.Month, diaEfectivo);

                default:
                    return null;
            }
        }

        /// <summary>
        /// Quarters start in fixed calendar months 1, 4, 7 and 10. They do not count from
        /// `FechaInicio`.
        /// </summary>
        private static bool EsInicioTrimestre(DateTime d) =>
            d.Month == 1 || d.Month == 4 || d.Month == 7 || d.Month == 10;

        private static bool EsInicioSemestre(DateTime d) =>
            d.Month == 1 || d.Month == 7;

        // Calcula el importe: media del mismo mes el año anterior
        // Si no hay datos, devuelve el ImporteBase
        private static decimal ResolverImporte(MovimientoPeriodico p, DateTime fecha)
        {
            try
            {
                // The config is re-read from disk on every call to pick the SQL dialect. A missing
                // config makes `config?.Motor` null, which falls through to the strftime branch.
                var config = ConfiguracionHelper.LeerJson<ConexionConfig>(ConfiguracionHelper.RutaFicheroConexion);
                bool esSqlServer = config?.Motor == "SqlServer";
                bool esMariaDb = config?.Motor == "MariaDB" || config?.Motor == "MySQL";

                string sql;
                Dictionary<string, object> parametros;

                // SQL Server, MariaDB and MySQL all accept `YEAR()` and `MONTH()`, so they share
                // one query.
                if (esSqlServer || esMariaDb)
                {
                    sql = @"SELECT AVG(m.Importe)
                        FROM Movimiento m
                        WHERE m.IdMovimientoPeriodico = @idPer
                          AND YEAR(m.FechaPrevista)  = @anio
                          AND MONTH(m.FechaPrevista) = @mes
                          AND m.Estado IN (2,3);";
                    parametros = new Dictionary<string, object>
                {
                    { "@idPer", p.IdPeriodico },
                    { "@anio", fecha.Year - 1 },
                    { "@mes",  fecha.Month    }
                };
                }
                else
                {
                    // SQLite's strftime returns text, so the parameters must be zero-padded
                    // strings to compare equal. For a date in month 3, `@mes` is "03", not 3.
                    sql = @"SELECT AVG(m.Importe)
                        FROM Movimiento m
                        WHERE m.IdMovimientoPeriodico = @idPer
                          AND strftime('%Y', m.FechaPrevista) = @anio
                          AND strftime('%m', m.FechaPrevista) = @mes
                          AND m.Estado IN (2,3);";
                    parametros = new Dictionary<string, object>
                {
                    { "@idPer", p.IdPeriodico },
                    { "@anio", (fecha.Year - 1).ToString("D4") },
                    { "@mes",  fecha.Month.ToString("D2")     }
                };
                }

                object? res = DataProviderFactory.Instancia.EjecutarEscalar(sql, parametros);
                // AVG over no rows gives NULL, which arrives as null or `DBNull` and falls through
                // to `ImporteBase`.
                if (res != null && res != DBNull.Value)
                    return Convert.ToDecimal(res);
            }
            catch { }

            return p.ImporteBase;
        }

        /// <summary>
        /// Not wrapped in try/catch: a query failure propagates to `GenerarPendientes`, which logs
        /// it and stops the whole run.
        /// </summary>
        private static bool YaExisteOcurrencia(int idPeriodico, DateTime fecha)
        {
            var config = ConfiguracionHelper.LeerJson<ConexionConfig>(ConfiguracionHelper.RutaFicheroConexion);
            bool esSqlServer = config?.Motor == "SqlServer";
            bool esMariaDb = config?.Motor == "MariaDB" || config?.Motor == "MySQL";

            string sql;
            Dictionary<string, object> parametros;

            if (esSqlServer || esMariaDb)
            {
                sql = @"SELECT COUNT(*) FROM Movimiento
                        WHERE IdMovimientoPeriodico = @idPer
                          AND YEAR(FechaPrevista)  = @anio
                          AND MONTH(FechaPrevista) = @mes
                          AND Estado != 4;";
                parametros = new Dictionary<string, object>
            {
                { "@idPer", idPeriodico },
                { "@anio", fecha.Year   },
                { "@mes",  fecha.Month  }
            };
            }
            else
            {
                sql = @"SELECT COUNT(*) FROM Movimiento
                        WHERE IdMovimientoPeriodico = @idPer
                          AND strftime('%Y', FechaPrevista) = @anio
                          AND strftime('%m', FechaPrevista) = @mes
                          AND Estado != 4;";
                // Same zero-padding as in `ResolverImporte`: month 7 becomes "07", to match
                // strftime's text output.
                parametros = new Dictionary<string, object>
            {
                { "@idPer", idPeriodico             },
                { "@anio", fecha.Year.ToString("D4") },
                { "@mes",  fecha.Month.ToString("D2") }
            };
            }

            object? res = DataProviderFactory.Instancia.EjecutarEscalar(sql, parametros);
            // A null scalar counts as no existing occurrence.
            return res != null && Convert.ToInt32(res) > 0;
        }

        private static void CrearMovimientoPendiente(
            MovimientoPeriodico p, int idTenant, int idUsuario,
            DateTime fecha, decimal importe)
        {
            // The generated movement is a one-off (`Periodicidad.Unico`, not a template). Its
            // `IdMovimientoPeriodico` back-link is what `YaExisteOcurrencia` and `ResolverImporte`
            // query on.
            var mov = new Movimiento
            {
                IdTenant = idTenant,
                IdAmbito = p.IdAmbito,
                IdCuenta = p.IdCuenta,
                IdCategoria = p.IdCategoria,
                IdUsuario = idUsuario,
                Tipo = p.TipoMovimiento,
                Importe = importe > 0 ? importe : p.ImporteBase,
                Descripcion = p.Nombre,
                Estado = (int)EstadoMovimiento.Pendiente,
                FechaPrevista = fecha,
                Periodicidad = (int)Periodicidad.Unico,
                EsPlantilla = false,
                IdMovimientoPeriodico = p.IdPeriodico
            };

            var resultado = MovimientoService.Crear(mov);

            // A failed create is only logged. No exception is raised, so the loop in
            // `GenerarPendientes` moves on to the next definition.
            if (!resultado.Exitoso)
            {
                Log.Warning("[Periodico] No se pudo generar ocurrencia de {Nombre}: {Error}",
                    p.Nombre, resultado.Mensaje);
                return;
            }

            Log.Information("[Periodico] Generado: {Nombre} — {Fecha} — {Importe}€",
                p.Nombre, fecha.ToString("yyyy-MM-dd"), mov.Importe);

            // Deuda vinculada → registrar el pago con un PagoDeuda que apunte a este movimiento generado
            if (p.IdDeuda.HasValue)
            {
                // `resultado.IdGenerado` ties the debt payment to the movement just created. If
                // the payment fails, the movement is kept and only a warning is logged.
                var resultadoDeuda = DeudaService.RegistrarPago(p.IdDeuda.Value, mov.Importe, resultado.IdGenerado);
                if (!resultadoDeuda.Exitoso)
                {
                    Log.Warning("[Periodico] No se pudo vincular la deuda {IdDeuda} al movimiento generado de {Nombre}: {Error}",
                        p.IdDeuda.Value, p.Nombre, resultadoDeuda.Mensaje);
                }
            }
        }

        // --------------------------------------------------------
        // PLAN DE PAGOS
        // --------------------------------------------------------
        private static void GuardarPlanPagos(int idPeriodico, List<PlanPagoPeriodico> pagos)
        {
            // One INSERT per instalment. An empty list writes nothing; `Validar` already rejects
            // empty plans on create and edit.
            foreach (var p in pagos)
            {
                string sql = @"INSERT INTO PlanPagoPeriodico
                        (IdPeriodico, Mes, Dia, Importe)
                      VALUES
                        (@idPer, @mes, @dia, @importe);";
                DataProviderFactory.Instancia.EjecutarComando(sql, new Dictionary<string, object>
                {
                    { "@idPer",   idPeriodico },
                    { "@mes",     p.Mes       },
                    { "@dia",     p.Dia       },
                    { "@importe", p.Importe   }
                });
            }
        }

        /// <summary>
        /// Removes all instalments of the definition. Callers that keep a plan call
        /// `GuardarPlanPagos` right after.
        /// </summary>
        private static void EliminarPlanPagos(int idPeriodico)
        {
            string sql = "DELETE FROM PlanPagoPeriodico WHERE IdPeriodico=@id;";
            DataProviderFactory.Instancia.EjecutarComando(sql, new Dictionary<string, object>
            {
                { "@id", idPeriodico }
            });
        }

        // --------------------------------------------------------
        // HELPERS PRIVADOS
        // --------------------------------------------------------
        private static ResultadoOperacion Validar(MovimientoPeriodico p)
        {
            // Checks run in order and the first failure is returned, so the user sees one message
            // at a time.
            if (string.IsNullOrWhiteSpace(p.Nombre))
                return ResultadoOperacion.Fallo("El nombre del periódico es obligatorio.");
            if (p.IdCategoria <= 0)
                return ResultadoOperacion.Fallo("Debes seleccionar una categoría.");
            if (p.IdCuenta <= 0)
                return ResultadoOperacion.Fallo("Debes seleccionar una cuenta.");
            // Values 1 to 5 pass here, but `ObtenerFechaOcurrencia` only generates for 1 to 4.
            if (p.TipoPeriodicidad < 1 || p.TipoPeriodicidad > 5)
                return ResultadoOperacion.Fallo("Tipo de periodicidad no válido.");
            if (p.EsPlanPagos && p.PlanPagos.Count == 0)
                return ResultadoOperacion.Fallo("El plan de pagos debe tener al menos un pago.");
            return ResultadoOperacion.Ok("");
        }

        /// <summary>
        /// The same dictionary serves INSERT and UPDATE. Optional values become `DBNull.Value` so
        /// the provider writes SQL NULL.
        /// </summary>
        private static Dictionary<string, object> BuildParams(MovimientoPeriodico p)
        {
            var parametros = new Dictionary<string, object>
            {
                { "@idTenant",       p.IdTenant          },
                { "@idAmbito",       p.IdAmbito          },
                { "@idUsuario",      p.IdUsuario         },
                { "@nombre",         p.Nombre            },
                { "@descripcion",    p.Descripcion ?? (object)DBNull.Value },
                { "@idCategoria",    p.IdCategoria       },
                { "@idCuenta",       p.IdCuenta          },
                { "@tipoMovimiento", p.TipoMovimiento    },
                { "@importeBase",    p.ImporteBase       },
                { "@tipoPeriodicidad", p.TipoPeriodicidad },
                { "@diaDelMes",      p.DiaDelMes         },
                { "@fechaInicio",    p.FechaInicio.ToString("yyyy-MM-dd") },
                { "@fechaFin",       p.FechaFin.HasValue ? p.FechaFin.Value.ToString("yyyy-MM-dd") : (object)DBNull.Value },
                { "@diasAntelacion", p.DiasAntelacionAviso },
                { "@fechaCreacion",  DateTime.Now        },
                { "@idDeuda",        p.IdDeuda.HasValue ? (object)p.IdDeuda.Value : DBNull.Value }
            };
            return parametros;
        }

        /// <summary>
        /// Maps a `MovimientoPeriodico` row to the model. `PlanPagos` is left for the callers to
        /// fill.
        /// </summary>
        private static MovimientoPeriodico MapearPeriodico(DataRow fila) =>
            new MovimientoPeriodico
            {
                IdPeriodico = Convert.ToInt32(fila["IdPeriodico"]),
                IdTenant = Convert.ToInt32(fila["IdTenant"]),
                IdAmbito = Convert.ToInt32(fila["IdAmbito"]),
                IdUsuario = Convert.ToInt32(fila["IdUsuario"]),
                Nombre = fila["Nombre"].ToString()!,
                Descripcion = fila["Descripcion"] == DBNull.Value ? null : fila["Descripcion"].ToString(),
                IdCategoria = Convert.ToInt32(fila["IdCategoria"]),
                IdCuenta = Convert.ToInt32(fila["IdCuenta"]),
                TipoMovimiento = Convert.ToInt32(fila["TipoMovimiento"]),
                ImporteBase = Convert.ToDecimal(fila["ImporteBase"]),
                TipoPeriodicidad = Convert.ToInt32(fila["TipoPeriodicidad"]),
                DiaDelMes = Convert.ToInt32(fila["DiaDelMes"]),
                FechaInicio = Convert.ToDateTime(fila["FechaInicio"]),
                FechaFin = fila["FechaFin"] == DBNull.Value
                                    ? null
                                    : Convert.ToDateTime(fila["FechaFin"]),
                DiasAntelacionAviso = Convert.ToInt32(fila["DiasAntelacionAviso"]),
                Activo = Convert.ToBoolean(fila["Activo"]),
                FechaCreacion = Convert.ToDateTime(fila["FechaCreacion"]),
                IdDeuda = fila.Table.Columns.Contains("IdDeuda") && fila["IdDeuda"] != DBNull.Value
                                    ? Convert.ToInt32(fila["IdDeuda"])
                                    : null
            };
    }
}
