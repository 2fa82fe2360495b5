using HomeManager.Models;
using HomeManager.Repositories;

namespace HomeManager.Services
{
    /// <summary>
    /// Servicio de lógica de negocio para gestionar las alertas del sistema.
    /// Centraliza la creación, consulta y gestión de todas las alertas
    /// de la aplicación incluyendo las generadas automáticamente por
    /// garantías, deudas, presupuestos y tarjetas de crédito.
    /// </summary>
    public static class AlertaService
    {
        // ─────────────────────────────────────────────────────────
        // CONSULTAS
        // ─────────────────────────────────────────────────────────

        /// <summary>
        /// Obtiene todas las alertas pendientes de un usuario.
        /// Devuelve las alertas activas y no leídas,
        /// ordenadas por FechaAviso.
        /// </summary>
        public static List<Alerta> ObtenerPendientes(int idUsuario)
        {
            // Results include future alerts as well as overdue ones, as long as they are active
            // and unread, ordered from the earliest notice date.
            const string sql =
                @"SELECT * FROM Alerta
                        WHERE IdUsuario = @idUsuario
                        AND   Activa    = 1
                        AND   Leida     = 0
                        ORDER BY FechaAviso ASC;";

            var parametros = new Dictionary<string, object?>
            {
                { "@idUsuario", idUsuario }
            };

            var tabla = DataProviderFactory.Instancia
                .EjecutarConsulta(sql, parametros);

            var alertas = new List<Alerta>();

            foreach (System.Data.DataRow fila in tabla.Rows)
            {
                alertas.Add(MapearAlerta(fila));
            }

            return alertas;
        }

        /// <summary>
        /// Obtiene solo las alertas del día de hoy o vencidas.
        /// Son las que deben aparecer con prioridad en la pantalla
        /// de avisos y en la ventana emergente de bienvenida.
        /// </summary>
        public static List<Alerta> ObtenerParaHoy(int idUsuario)
        {
            // Today is passed as 'yyyy-MM-dd' to compare against date(FechaAviso), so any alert
            // dated up to 23:59 today is included, along with every overdue one.
            string hoy = DateTime.Today.ToString("yyyy-MM-dd");

            const string sql =
                @"SELECT * FROM Alerta
                        WHERE IdUsuario = @idUsuario
                        AND   Activa    = 1
                        AND   Leida     = 0
                        AND   date(FechaAviso) <= @hoy
                        ORDER BY FechaAviso ASC;";

            var parametros = new Dictionary<string, object?>
            {
                { "@idUsuario", idUsuario },
                { "@hoy",       hoy }
            };

            var tabla = DataProviderFactory.Instancia
                .EjecutarConsulta(sql, parametros);

            var alertas = new List<Alerta>();

            foreach (System.Data.DataRow fila in tabla.Rows)
            {
                alertas.Add(MapearAlerta(fila));
            }

            return alertas;
        }

        /// <summary>
        /// Obtiene todas las alertas de un usuario incluyendo
        /// las leídas, para el historial de avisos.
        /// </summary>
        public static List<Alerta> ObtenerTodas(int idUsuario)
        {
            // Read alerts are included here, but deactivated ones never are.
            const string sql =
                @"SELECT * FROM Alerta
                        WHERE IdUsuario = @idUsuario
                        AND   Activa    = 1
                        ORDER BY FechaAviso DESC;";

            var parametros = new Dictionary<string, object?>
            {
                { "@idUsuario", idUsuario }
            };

            var tabla = DataProviderFactory.Instancia
                .EjecutarConsulta(sql, parametros);

            var alertas = new List<Alerta>();

            foreach (System.Data.DataRow fila in tabla.Rows)
            {
                alertas.Add(MapearAlerta(fila));
            }

            return alertas;
        }

        /// <summary>
        /// Cuenta las alertas pendientes del día de hoy.
        /// Útil para mostrar el badge en el menú lateral.
        /// </summary>
        public static int ContarPendientes(int idUsuario)
        {
            // This uses the same filter as ObtenerParaHoy, so the badge count matches the number
            // of alerts that list returns.
            string hoy = DateTime.Today.ToString("yyyy-MM-dd");

            const string sql =
                @"SELECT COUNT(*) FROM Alerta
                        WHERE IdUsuario = @idUsuario
                        AND   Activa    = 1
                        AND   Leida     = 0
                        AND   date(FechaAviso) <= @hoy;";

            var parametros = new Dictionary<string, object?>
            {
                { "@idUsuario", idUsuario },
                { "@hoy",       hoy }
            };

            var resultado = DataProviderFactory.Instancia
                .EjecutarEscalar(sql, parametros);

            return Convert.ToInt32(resultado);
        }

        // ─────────────────────────────────────────────────────────
        // ESCRITURA
        // ─────────────────────────────────────────────────────────

        /// <summary>
        /// Crea una nueva alerta en el sistema.
        /// Puede crearse manualmente por el usuario o
        /// generarse automáticamente desde otras entidades.
        /// </summary>
        public static ResultadoOperacion Crear(Alerta alerta)
        {
            try
            {
                // Validation runs only on this manual path, because the generators call
                // InsertarAlerta directly.
                var validacion = Validar(alerta);
                if (!validacion.Exitoso) return validacion;

                int nuevoId = InsertarAlerta(alerta);

                return ResultadoOperacion.Ok(
                    "Alerta creada correctamente.", nuevoId);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo(
                    $"Error al crear la alerta: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Marca una alerta como leída.
        /// El usuario la ha visto y no necesita volver a aparecer
        /// como pendiente en la ventana emergente.
        /// </summary>
        public static ResultadoOperacion MarcarLeida(int idAlerta)
        {
            try
            {
                const string sql =
                    @"UPDATE Alerta
                            SET Leida = 1
                            WHERE IdAlerta = @id;";

                var parametros = new Dictionary<string, object?>
                {
                    { "@id", idAlerta }
                };

                DataProviderFactory.Instancia
                    .EjecutarComando(sql, parametros);

                // The success result carries an empty message and id 0.
                return ResultadoOperacion.Ok("", 0);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo(
                    $"Error al marcar la alerta: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Marca todas las alertas pendientes de un usuario
        /// como leídas de una sola vez.
        /// </summary>
        public static ResultadoOperacion MarcarTodasLeidas(
            int idUsuario)
        {
            try
            {
                // Deactivated alerts that are still unread are also marked as read.
                const string sql =
                    @"UPDATE Alerta
                            SET Leida = 1
                            WHERE IdUsuario = @idUsuario
                            AND   Leida     = 0;";

                var parametros = new Dictionary<string, object?>
                {
                    { "@idUsuario", idUsuario }
                };

                DataProviderFactory.Instancia
                    .EjecutarComando(sql, parametros);

                return ResultadoOperacion.Ok(
                    "Todas las alertas marcadas como leídas.", 0);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo(
                    $"Error al marcar las alertas: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Elimina una alerta — soft delete.
        /// </summary>
        public static ResultadoOperacion Desactivar(int idAlerta)
        {
            try
            {
                // The row is kept with Activa set to 0, so every query above and the monthly
                // duplicate check leave it out.
                const string sql =
                    @"UPDATE Alerta
                            SET Activa = 0
                            WHERE IdAlerta = @id;";

                var parametros = new Dictionary<string, object?>
                {
                    { "@id", idAlerta }
                };

                DataProviderFactory.Instancia
                    .EjecutarComando(sql, parametros);

                return ResultadoOperacion.Ok(
                    "Alerta eliminada correctamente.", 0);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo(
                    $"Error al eliminar la alerta: {ex.Message}", ex);
            }
        }

        // ─────────────────────────────────────────────────────────
        // GENERACIÓN AUTOMÁTICA DE ALERTAS
        // ─────────────────────────────────────────────────────────

        /// <summary>
        /// Genera alertas automáticas para todas las garantías
        /// próximas a vencer de un ámbito.
        /// Evita generar alertas duplicadas comprobando si ya
        /// existe una alerta para esa garantía.
        /// </summary>
        public static void GenerarDesdeGarantias(
            int idTenant, int idUsuario, int idAmbito,
            int diasAviso = 30)
        {
            var garantias = GarantiaService
                .ObtenerProximasAVencer(idAmbito, diasAviso);

            foreach (var garantia in garantias)
            {
                // Calcula la fecha de vencimiento efectiva
                DateTime fechaVencimiento = garantia.FechaFinGarantiaExtendida.HasValue
                    && garantia.FechaFinGarantiaExtendida.Value >
                       garantia.FechaFinGarantia
                        ? garantia.FechaFinGarantiaExtendida.Value
                        : garantia.FechaFinGarantia;

                // No duplica alertas para la misma garantía
                if (YaExiste(idUsuario, "Garantia", garantia.IdGarantia))
                    continue;

                var alerta = new Alerta
                {
                    IdTenant = idTenant,
                    IdUsuario = idUsuario,
                    IdAmbito = idAmbito,
                    Tipo = 3,
                    Titulo = "Garantía próxima a vencer",
                    Mensaje = $"{garantia.Nombre} — " +
                              $"vence el {fechaVencimiento:dd/MM/yyyy}",
                    FechaAviso = fechaVencimiento.AddDays(-diasAviso),
                    Repeticion = 0,
                    Leida = false,
                    Activa = true,
                    IdReferenciaFK = garantia.IdGarantia,
                    TipoReferencia = "Garantia",
                    FechaCreacion = DateTime.Now
                };

                InsertarAlerta(alerta);
            }
        }

        /// <summary>
        /// Genera alertas automáticas para deudas con cuota próxima.
        /// Avisa con N días de antelación a la fecha de pago real.
        /// </summary>
        public static void GenerarDesdeDeudas(
            int idTenant, int idUsuario, int idAmbito,
            int diasAviso = 7)
        {
            var deudas = DeudaService.ObtenerPendientes(idAmbito);

            foreach (var deuda in deudas)
            {
                if (deuda.DiaPago == null) continue;

                // Calcula la fecha de pago del mes actual
                DateTime hoy = DateTime.Today;
                // DiaPago is clamped to the month length, so a payment day of 31 in a 30-day month
                // falls on the 30th, and in February on the 28th or 29th.
                DateTime fechaPago = new DateTime(
                    hoy.Year, hoy.Month,
                    Math.Min(deuda.DiaPago.Value,
                             DateTime.DaysInMonth(hoy.Year, hoy.Month)));

                // Si ya pasó este mes, la próxima es el mes que viene
                if (fechaPago < hoy)
                    fechaPago = fechaPago.AddMonths(1);

                // TotalDays is a whole number here because both dates are midnight; with diasAviso
                // 7, a payment due in 7 days is kept and one due in 8 is skipped.
                double diasRestantes = (fechaPago - hoy).TotalDays;

                // Solo genera aviso si queda dentro del rango configurado
                if (diasRestantes > diasAviso) continue;

                // No duplica si ya existe el aviso de esta cuota
                if (YaExisteConAviso(idUsuario, "Deuda",
                                     deuda.IdDeuda, fechaPago.AddDays(-diasAviso))) continue;

                var alerta = new Alerta
                {
                    IdTenant = idTenant,
                    IdUsuario = idUsuario,
                    IdAmbito = idAmbito,
                    Tipo = 3,
                    Titulo = "Cuota próxima",
                    Mensaje = $"{deuda.Nombre} — {deuda.ImporteCuota:N2}€ " +
                             $"el día {deuda.DiaPago}",
                    FechaAviso = fechaPago.AddDays(-diasAviso),
                    Repeticion = 4,           // Mensual
                    Leida = false,
                    Activa = true,
                    IdReferenciaFK = deuda.IdDeuda,
                    TipoReferencia = "Deuda",
                    FechaCreacion = DateTime.Now
                };

                InsertarAlerta(alerta);
            }
        }

        /// <summary>
        /// Genera alertas automáticas cuando un presupuesto
        /// está en aviso o excedido.
        /// </summary>
        public static void GenerarDesdePresupuestos(
            int idTenant, int idUsuario, int idAmbito)
        {
            var presupuestos = PresupuestoService
                .ObtenerConGasto(idAmbito,
                                 DateTime.Today.Year,
                                 DateTime.Today.Month);

            foreach (var presupuesto in presupuestos)
            {
                // Budgets that are neither in warning nor exceeded never get an alert, and only
                // the current year and month are checked.
                if (!presupuesto.EstaEnAviso &&
                    !presupuesto.EstaExcedido)
                    continue;

                // No duplica si ya existe este mes
                if (YaExisteEsteMes(idUsuario, "Presupuesto",
                                    presupuesto.IdPresupuesto,
                                    DateTime.Today)) continue;

                // When a budget is both in warning and exceeded, the exceeded title wins.
                string titulo = presupuesto.EstaExcedido
                    ? "Presupuesto excedido"
                    : "Presupuesto al 80%";

                string mensaje = $"Categoría ID {presupuesto.IdCategoria} — " +
                                 $"{presupuesto.ResumenFormateado}";

                var alerta = new Alerta
                {
                    IdTenant = idTenant,
                    IdUsuario = idUsuario,
                    IdAmbito = idAmbito,
                    Tipo = 4,           // Presupuesto
                    Titulo = titulo,
                    Mensaje = mensaje,
                    FechaAviso = DateTime.Now,
                    Repeticion = 0,
                    Leida = false,
                    Activa = true,
                    IdReferenciaFK = presupuesto.IdPresupuesto,
                    TipoReferencia = "Presupuesto",
                    FechaCreacion = DateTime.Now
                };

                InsertarAlerta(alerta);
            }
        }
        /// <summary>
        /// Genera alertas automáticas para tarjetas de crédito
        /// con cierre próximo.
        /// Avisa con N días de antelación al día de cierre
        /// indicando el crédito disponible actual.
        /// </summary>
        public static void GenerarDesdeTarjetasCredito(
            int idTenant, int idUsuario, int idAmbito,
            int diasAviso = 5)
        {
            // Obtiene todas las tarjetas de crédito del ámbito
            var tarjetas = CuentaService.ObtenerTodas(
                idAmbito, 4);

            foreach (var tarjeta in tarjetas)
            {
                if (tarjeta.DiaCierreCredito == null) continue;

                DateTime hoy = DateTime.Today;

                // Calcula el próximo día de cierre
                DateTime fechaCierre = new DateTime(
                    hoy.Year, hoy.Month,
                    Math.Min(tarjeta.DiaCierreCredito.Value,
                             DateTime.DaysInMonth(hoy.Year, hoy.Month)));

                // Si ya pasó este mes, el próximo cierre es el mes que viene
                if (fechaCierre < hoy)
                    fechaCierre = fechaCierre.AddMonths(1);

                double diasRestantes = (fechaCierre - hoy).TotalDays;

                // Solo genera aviso si queda dentro del rango configurado
                if (diasRestantes > diasAviso) continue;

                // No duplica si ya existe este mes
                if (YaExisteEsteMes(idUsuario, "CierreCredito",
                                    tarjeta.IdCuenta, hoy)) continue;

                // Calcula el crédito disponible actual
                decimal creditoDisponible =
                    CreditoService.CalcularCreditoDisponible(tarjeta);

                var alerta = new Alerta
                {
                    IdTenant = idTenant,
                    IdUsuario = idUsuario,
                    IdAmbito = idAmbito,
                    Tipo = 6,           // Tarjeta de crédito
                    Titulo = "Cierre de tarjeta próximo",
                    Mensaje = $"{tarjeta.NombreCorto} — " +
                             $"cierra el {fechaCierre:dd/MM/yyyy}. " +
                             $"Crédito disponible: " +
                             $"{creditoDisponible:N2} {tarjeta.Moneda}.",
                    FechaAviso = fechaCierre.AddDays(-diasAviso),
                    Repeticion = 0,
                    Leida = false,
                    Activa = true,
                    IdReferenciaFK = tarjeta.IdCuenta,
                    TipoReferencia = "CierreCredito",
                    FechaCreacion = DateTime.Now
                };

                InsertarAlerta(alerta);
            }
        }

        /// <summary>
        /// Ejecuta todos los generadores de alertas
        /// automáticas de un ámbito de una vez.
        /// </summary>
        public static void GenerarTodasLasAlertas(
            int idTenant, int idUsuario, int idAmbito)
        {
            // The advance-notice days are read per tenant, with 30, 7 and 5 used as defaults that
            // match the generators' own default values.
            var diasGarantia =
                ConfiguracionAppService.ObtenerGlobalEntero(
                    idTenant, "Cfg_DiasAvisoGarantia", 30);

            var diasDeuda =
                ConfiguracionAppService.ObtenerGlobalEntero(
                    idTenant, "Cfg_DiasAvisoDeuda", 7);

            var diasTarjeta =
                ConfiguracionAppService.ObtenerGlobalEntero(
                    idTenant, "Cfg_DiasAvisoTarjeta", 5);

            // Each generator runs on its own, so an exception thrown in one of them stops the
            // generators that come after it.
            GenerarDesdeGarantias(
                idTenant, idUsuario, idAmbito, diasGarantia);
            GenerarDesdeDeudas(
                idTenant, idUsuario, idAmbito, diasDeuda);
            GenerarDesdePresupuestos(idTenant, idUsuario, idAmbito);
            GenerarDesdeTarjetasCredito(
                idTenant, idUsuario, idAmbito, diasTarjeta);
        }

        // ─────────────────────────────────────────────────────────
        // MÉTODOS INTERNOS
        // ─────────────────────────────────────────────────────────

        /// <summary>
        /// Comprueba si ya existe una alerta, leída o desactivada incluida,
        /// para una entidad concreta. Evita alertas duplicadas.
        /// </summary>
        private static bool YaExiste(
            int idUsuario, string tipoReferencia, int idReferencia)
        {
            const string sql =
                @"SELECT COUNT(*) FROM Alerta
                        WHERE IdUsuario      = @idUsuario
                        AND   TipoReferencia = @tipoRef
                        AND   IdReferenciaFK = @idRef;";

            var parametros = new Dictionary<string, object?>
            {
                { "@idUsuario", idUsuario },
                { "@tipoRef", tipoReferencia },
                { "@idRef", idReferencia }
            };

            var resultado = DataProviderFactory.Instancia
                .EjecutarEscalar(sql, parametros);

            return Convert.ToInt32(resultado) > 0;
        }

        /// <summary>
        /// Comprueba si ya existe una alerta de este mes
        /// para una entidad — para alertas mensuales
        /// que no deben repetirse en el mismo mes.
        /// </summary>
        private static bool YaExisteEsteMes(
            int idUsuario, string tipoReferencia,
            int idReferencia, DateTime mes)
        {
            // The month bounds are 'yyyy-MM-dd' strings, so the BETWEEN compares calendar dates
            // only, with both ends inclusive, against date(FechaCreacion).
            string inicioMes = new DateTime(
                mes.Year, mes.Month, 1).ToString("yyyy-MM-dd");
            string finMes = new DateTime(
                mes.Year, mes.Month,
                DateTime.DaysInMonth(mes.Year, mes.Month))
                .ToString("yyyy-MM-dd");

            const string sql =
                @"SELECT COUNT(*) FROM Alerta
                        WHERE IdUsuario      = @idUsuario
                        AND   TipoReferencia = @tipoRef
                        AND   IdReferenciaFK = @idRef
                        AND   Activa         = 1
                        AND   date(FechaCreacion) BETWEEN
                              @inicioMes AND @finMes;";

            var parametros = new Dictionary<string, object?>
            {
                { "@idUsuario", idUsuario },
                { "@tipoRef", tipoReferencia },
                { "@idRef", idReferencia },
                { "@inicioMes", inicioMes },
                { "@finMes", finMes }
            };

            var resultado = DataProviderFactory.Instancia
                .EjecutarEscalar(sql, parametros);

            return Convert.ToInt32(resultado) > 0;
        }

        /// <summary>
        /// Comprueba si ya existe una alerta activa para una
        /// referencia con la fecha de aviso indicada.
        /// </summary>
        private static bool YaExisteConAviso(
            int idUsuario, string tipoReferencia,
            int idReferencia, DateTime fechaAviso)
        {
            const string sql =
                @"SELECT COUNT(*) FROM Alerta
                        WHERE IdUsuario      = @idUsuario
                        AND   TipoReferencia = @tipoRef
                        AND   IdReferenciaFK = @idRef
                        AND   Activa         = 1
                        AND   date(FechaAviso) = @fechaAviso;";

            var parametros = new Dictionary<string, object?>
            {
                { "@idUsuario", idUsuario },
                { "@tipoRef", tipoReferencia },
                { "@idRef", idReferencia },
                { "@fechaAviso", fechaAviso.ToString("yyyy-MM-dd") }
            };

            return Convert.ToInt32(DataProviderFactory.Instancia
                .EjecutarEscalar(sql, parametros)) > 0;
        }

        /// <summary>
        /// Inserta una alerta en la base de datos.
        /// Devuelve el ID generado.
        /// </summary>
        private static int InsertarAlerta(Alerta alerta)
        {
            // Leida and Activa are always inserted as 0 and 1, whatever values the object holds.
            const string sql =
                @"INSERT INTO Alerta (
                            IdTenant, IdUsuario, IdAmbito,
                            Tipo, Titulo, Mensaje,
                            FechaAviso, Repeticion,
                            IntervaloDias, DiaSemana,
                            DiaDelMes, FechaFinRepeticion,
                            Leida, Activa,
                            IdReferenciaFK, TipoReferencia,
                            FechaCreacion)
                        VALUES (
                            @idTenant, @idUsuario, @idAmbito,
                            @tipo, @titulo, @mensaje,
                            @fechaAviso, @repeticion,
                            @intervaloDias, @diaSemana,
                            @diaDelMes, @fechaFinRepeticion,
                            0, 1,
                            @idReferenciaFK, @tipoReferencia,
                            @fechaCreacion);";

            var parametros = new Dictionary<string, object?>
            {
                { "@idTenant",
                    alerta.IdTenant },
                { "@idUsuario",
                    alerta.IdUsuario },
                { "@idAmbito",
                    alerta.IdAmbito.HasValue
                        ? (object)alerta.IdAmbito.Value : DBNull.Value },
                { "@tipo",
                    alerta.Tipo },
                { "@titulo",
                    alerta.Titulo },
                { "@mensaje",
                    alerta.Mensaje ?? (object)DBNull.Value },
                { "@fechaAviso",
                    alerta.FechaAviso.ToString("yyyy-MM-dd HH:mm:ss") },
                { "@repeticion",
                    alerta.Repeticion },
                { "@intervaloDias",
                    alerta.IntervaloDias.HasValue
                        ? (object)alerta.IntervaloDias.Value : DBNull.Value },
                { "@diaSemana",
                    alerta.DiaSemana.HasValue
                        ? (object)alerta.DiaSemana.Value : DBNull.Value },
                { "@diaDelMes",
                    alerta.DiaDelMes.HasValue
                        ? (object)alerta.DiaDelMes.Value : DBNull.Value },
                { "@fechaFinRepeticion",
                    alerta.FechaFinRepeticion.HasValue
                        ? alerta.FechaFinRepeticion.Value.ToString("yyyy-MM-dd")
                        : (object)DBNull.Value },
                { "@idReferenciaFK",
                    alerta.IdReferenciaFK.HasValue
                        ? (object)alerta.IdReferenciaFK.Value : DBNull.Value },
                { "@tipoReferencia",
                    alerta.TipoReferencia ?? (object)DBNull.Value },
                { "@fechaCreacion",
                    alerta.FechaCreacion.ToString("yyyy-MM-dd HH:mm:ss") }
            };

            DataProviderFactory.Instancia
                .EjecutarComando(sql, parametros);

            // The new id is read with a separate call right after the insert, so the two calls
            // must run on the same connection state for it to belong to this row.
            return (int)DataProviderFactory.Instancia
                               .UltimoIdInsertado();
        }

        /// <summary>
        /// Valida una alerta antes de insertarla.
        /// </summary>
        private static ResultadoOperacion Validar(Alerta alerta)
        {
            if (string.IsNullOrWhiteSpace(alerta.Titulo))
                return ResultadoOperacion.Fallo(
                    "El título de la alerta es obligatorio.");

            // Only the default DateTime value is rejected, so dates in the past are still
            // accepted.
            if (alerta.FechaAviso == DateTime.MinValue)
                return ResultadoOperacion.Fallo(
                    "La fecha de aviso no es válida.");

            // Tipo must be between 1 and 6 inclusive, and the generators use 3, 4 and 6.
            if (alerta.Tipo < 1 || alerta.Tipo > 6)
                return ResultadoOperacion.Fallo(
                    "El tipo de alerta no es válido.");

            return ResultadoOperacion.Ok();
        }

        /// <summary>
        /// Convierte una fila de la base de datos
        /// en un objeto Alerta.
        /// </summary>
        private static Alerta MapearAlerta(
            System.Data.DataRow fila)
        {
            return new Alerta
            {
                IdAlerta = Convert.ToInt32(fila["IdAlerta"]),
                IdTenant = Convert.ToInt32(fila["IdTenant"]),
                IdUsuario = Convert.ToInt32(fila["IdUsuario"]),
                IdAmbito = fila["IdAmbito"] != DBNull.Value
                                  ? Convert.ToInt32(fila["IdAmbito"])
                                  : null,
                Tipo = Convert.ToInt32(fila["Tipo"]),
                Titulo = fila["Titulo"].ToString()!,
                Mensaje = fila["Mensaje"] == DBNull.Value
                                  ? null : fila["Mensaje"].ToString(),
                FechaAviso = Convert.ToDateTime(
                                      fila["FechaAviso"]),
                Repeticion = Convert.ToInt32(fila["Repeticion"]),
                IntervaloDias = fila["IntervaloDias"] != DBNull.Value
                                  ? Convert.ToInt32(fila["IntervaloDias"])
                                  : null,
                DiaSemana = fila["DiaSemana"] != DBNull.Value
                                  ? Convert.ToInt32(fila["DiaSemana"])
                                  : null,
                DiaDelMes = fila["DiaDelMes"] != DBNull.Value
                                  ? Convert.ToInt32(fila["DiaDelMes"])
                                  : null,
                FechaFinRepeticion = fila["FechaFinRepeticion"] != DBNull.Value
                                   ? Convert.ToDateTime(fila["FechaFinRepeticion"])
                                   : null,
                Leida = Convert.ToBoolean(fila["Leida"]),
                Activa = Convert.ToBoolean(fila["Activa"]),
                IdReferenciaFK = fila["IdReferenciaFK"] != DBNull.Value
                                  ? Convert.ToInt32(fila["IdReferenciaFK"])
                                  : null,
                TipoReferencia = fila["TipoReferencia"] == DBNull.Value
                                   ? null : fila["TipoReferencia"].ToString(),
                FechaCreacion = Convert.ToDateTime(
                                      fila["FechaCreacion"])
            };
        }
    }
}
