/*
 * Reads, edits and automatically generates user alerts in the Alerta table, sending every database
 * call through DataProviderFactory.Instancia as parameterized SQL. The query methods filter by
 * user and active flag and turn each row into an Alerta through MapearAlerta. The write operations
 * run Validar first, store new rows through InsertarAlerta, and turn exceptions into
 * ResultadoOperacion failures. Each generator reads one source (warranties, debts, budgets, credit
 * cards, periodic movements, projected balances, promotions), works out a due date and a notice
 * window, and inserts an alert only when a duplicate check (YaExiste, YaExisteEsteMes or
 * YaExisteConAviso) finds none. GenerarTodasLasAlertas runs the generators in a fixed order, and
 * deduplication depends only on rows already in the table, keyed by TipoReferencia and
 * IdReferenciaFK.
 */
using HomeManager.Models;
using HomeManager.Repositories;
using System.Data;

namespace HomeManager.Services
{
    /// <summary>
    /// Static with no fields, so every call works only from its arguments, the system clock and the
    /// Alerta table.
    /// </summary>
    public static class AlertaService
    {
        // === CONSULTAS ===

        /// <summary>
        /// Obtiene todas las alertas activas y no leídas
        /// de un usuario ordenadas por fecha de aviso.
        /// </summary>
        public static List<Alerta> ObtenerPendientes(int idUsuario)
        {
            // Returns every unread, active alert whatever its notice date, so notices set in the
            // future appear too; ObtenerParaHoy adds the date cut-off. Ascending order puts the
            // earliest notice first.
            string query =
                @"SELECT * FROM Alerta
                        WHERE IdUsuario = @idUsuario
                        AND   Activa    = 1
                        AND   Leida     = 0
                        ORDER BY FechaAviso ASC;";

            // Values are passed as parameters rather than spliced into the SQL text, and each key
            // must match its placeholder, including the @.
            Dictionary<string, object> parametros = new()
            {
                { "@idUsuario", idUsuario }
            };

            DataTable tabla = DataProviderFactory.Instancia
                .EjecutarConsulta(query, parametros);

            // MapearAlerta reads columns by name, so SELECT * must return every column it expects.
            // An empty result gives an empty list, not null.
            List<Alerta> lista = new();
            foreach (DataRow fila in tabla.Rows)
                lista.Add(MapearAlerta(fila));

            return lista;
        }

        /// <summary>
        /// Obtiene alertas activas y no leídas que correspondan
        /// a la fecha de hoy o fechas pasadas.
        /// </summary>
        public static List<Alerta> ObtenerParaHoy(int idUsuario)
        {
            // Today's date as yyyy-MM-dd text, compared with date(FechaAviso), which yields the
            // same text form, so the comparison runs in calendar order. Example: on 5 March 2025
            // @hoy is 2025-03-05, and an alert with FechaAviso 2025-03-05 18:00 is included
            // because only its date part is compared.
            string fechaHoy = DateTime.Today.ToString("yyyy-MM-dd");

            // Same filter as ObtenerPendientes plus the date cut-off. Notices dated after today
            // stay hidden until their day comes, and overdue ones stay listed until they are read
            // or deactivated.
            string query =
                @"SELECT * FROM Alerta
                        WHERE IdUsuario = @idUsuario
                        AND   Activa    = 1
                        AND   Leida     = 0
                        AND   date(FechaAviso) <= @hoy
                        ORDER BY FechaAviso ASC;";

            Dictionary<string, object> parametros = new()
            {
                { "@idUsuario", idUsuario },
                { "@hoy",       fechaHoy  }
            };

            DataTable tabla = DataProviderFactory.Instancia
                .EjecutarConsulta(query, parametros);

            List<Alerta> lista = new();
            foreach (DataRow fila in tabla.Rows)
                lista.Add(MapearAlerta(fila));

            return lista;
        }

        /// <summary>
        /// Obtiene todas las alertas activas de un usuario
        /// independientemente del estado de lectura.
        /// </summary>
        public static List<Alerta> ObtenerTodas(int idUsuario)
        {
            // Read alerts are included here, and the descending order lists the latest notice date
            // first, unlike the two pending queries.
            string query =
                @"SELECT * FROM Alerta
                        WHERE IdUsuario = @idUsuario
                        AND   Activa    = 1
                        ORDER BY FechaAviso DESC;";

            Dictionary<string, object> parametros = new()
            {
                { "@idUsuario", idUsuario }
            };

            DataTable tabla = DataProviderFactory.Instancia
                .EjecutarConsulta(query, parametros);

            List<Alerta> lista = new();
            foreach (DataRow fila in tabla.Rows)
                lista.Add(MapearAlerta(fila));

            return lista;
        }

        /// <summary>
        /// Obtiene el número de alertas pendientes
        /// (activas, no leídas y con fecha de hoy o pasada).
        /// </summary>
        public static int ContarPendientes(int idUsuario)
        {
            // Uses the same WHERE clause as ObtenerParaHoy, so at the same moment the count equals
            // the length of that list. If one filter changes, the other has to change with it to
            // keep them equal.
            string fechaHoy = DateTime.Today.ToString("yyyy-MM-dd");

            string query =
                @"SELECT COUNT(*) FROM Alerta
                        WHERE IdUsuario = @idUsuario
                        AND   Activa    = 1
                        AND   Leida     = 0
                        AND   date(FechaAviso) <= @hoy;";

            Dictionary<string, object> parametros = new()
            {
                { "@idUsuario", idUsuario },
                { "@hoy",       fechaHoy  }
            };

            // COUNT(*) always returns one row, and Convert.ToInt32 accepts whichever integer type
            // the provider hands back for it.
            return Convert.ToInt32(DataProviderFactory.Instancia
                .EjecutarEscalar(query, parametros));
        }

        // === OPERACIONES ===

        /// <summary>
        /// Crea una nueva alerta.
        /// </summary>
        public static ResultadoOperacion Crear(Alerta alerta)
        {
            // Validation runs before any database work, and its failure result is returned
            // unchanged, so the caller sees its message as is. Leida and Activa on the object have
            // no effect, because InsertarAlerta writes 0 and 1 for them.
            try
            {
                var validacion = Validar(alerta);
                if (!validacion.Exitoso) return validacion;

                int nuevaId = InsertarAlerta(alerta);

                // The new key comes from InsertarAlerta and travels back in the result, so the
                // caller can refer to the stored row.
                return ResultadoOperacion.Ok(
                    "Alerta creada correctamente.", nuevaId);
            }
            catch (Exception ex)
            {
                // Any exception, from validation or from the insert, becomes a failure that
                // carries the exception; nothing is rethrown to the caller.
                return ResultadoOperacion.Fallo(
                    "Error al crear la alerta: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Actualiza los campos editables de una alerta manual.
        /// </summary>
        public static ResultadoOperacion Editar(Alerta alerta)
        {
            // Runs the same Validar as Crear, so an edit cannot store an empty title, an unset
            // date or a Tipo outside 1 to 6.
            try
            {
                var validacion = Validar(alerta);
                if (!validacion.Exitoso) return validacion;

                // Only these five content columns change. Owner, tenant, IdAmbito, the read and
                // active flags, the references and the columns IntervaloDias, DiaSemana, DiaDelMes
                // and FechaFinRepeticion keep their stored values. The row is chosen by IdAlerta
                // alone.
                string query =
                    @"UPDATE Alerta
                            SET Tipo       = @tipo,
                                Titulo     = @titulo,
                                Mensaje    = @mensaje,
                                FechaAviso = @fechaAviso,
                                Repeticion = @repeticion
                            WHERE IdAlerta = @id;";

                // Formats match InsertarAlerta: a null Mensaje becomes DBNull, and FechaAviso is
                // written as yyyy-MM-dd HH:mm:ss text, so the date() comparisons in the queries
                // read it the same way as inserted rows.
                Dictionary<string, object> parametros = new()
                {
                    { "@tipo",       alerta.Tipo },
                    { "@titulo",     alerta.Titulo },
                    { "@mensaje",    alerta.Mensaje ?? (object)DBNull.Value },
                    { "@fechaAviso", alerta.FechaAviso.ToString("yyyy-MM-dd HH:mm:ss") },
                    { "@repeticion", alerta.Repeticion },
                    { "@id",         alerta.IdAlerta }
                };

                // The result of the command is not inspected. Success is reported whenever no
                // exception is raised, including when no row has the given IdAlerta.
                DataProviderFactory.Instancia
                    .EjecutarComando(query, parametros);

                return ResultadoOperacion.Ok(
                    "Alerta actualizada correctamente.", alerta.IdAlerta);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo(
                    "Error al actualizar la alerta: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Marca una alerta como leída.
        /// </summary>
        public static ResultadoOperacion MarcarLeida(int idAlerta)
        {
            try
            {
                // Sets only Leida, and the alert stays active. YaExisteEsteMes and
                // YaExisteConAviso ignore the read flag, so a read alert still blocks generation
                // of the same reference within its window.
                string query =
                    @"UPDATE Alerta
                            SET Leida = 1
                            WHERE IdAlerta = @id;";

                Dictionary<string, object> parametros = new()
                {
                    { "@id", idAlerta }
                };

                DataProviderFactory.Instancia
                    .EjecutarComando(query, parametros);

                // Success carries an empty message here, unlike the other operations.
                return ResultadoOperacion.Ok("");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo(
                    "Error al marcar la alerta: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Marca todas las alertas pendientes de un usuario como leídas.
        /// </summary>
        public static ResultadoOperacion MarcarTodasLeidas(int idUsuario)
        {
            try
            {
                // Marks every unread row of the user, active or not, with no date limit. A second
                // run finds no row with Leida = 0 and changes nothing.
                string query =
                    @"UPDATE Alerta
                            SET Leida = 1
                            WHERE IdUsuario = @idUsuario
                            AND   Leida     = 0;";

                Dictionary<string, object> parametros = new()
                {
                    { "@idUsuario", idUsuario }
                };

                DataProviderFactory.Instancia
                    .EjecutarComando(query, parametros);

                return ResultadoOperacion.Ok(
                    "Todas las alertas marcadas como leídas.");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo(
                    "Error al marcar las alertas: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Desactiva una alerta (borrado lógico).
        /// </summary>
        public static ResultadoOperacion Desactivar(int idAlerta)
        {
            // YaExiste still counts inactive rows, so after deactivation a one-shot alert for a
            // warranty, a credit maturity or a promotion is never created again for that
            // reference.
            try
            {
                // Logical delete: the row stays, but queries filtering Activa = 1 and the
                // monthly and notice-date duplicate checks stop seeing it.
                string query =
                    @"UPDATE Alerta
                            SET Activa = 0
                            WHERE IdAlerta = @id;";

                Dictionary<string, object> parametros = new()
                {
                    { "@id", idAlerta }
                };

                DataProviderFactory.Instancia
                    .EjecutarComando(query, parametros);

                return ResultadoOperacion.Ok(
                    "Alerta eliminada correctamente.");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo(
                    "Error al eliminar la alerta: " + ex.Message, ex);
            }
        }

        // === GENERACIÓN AUTOMÁTICA ===

        /// <summary>
        /// Genera alertas automáticas para garantías próximas
        /// a vencer en un ámbito.
        /// </summary>
        public static void GenerarDesdeGarantias(
            int idTenant,
            int idUsuario,
            int idAmbito,
            int diasAviso = 30)
        {
            // The same diasAviso is passed to the service and is also used for the notice date
            // below.
            List<Garantia> garantias =
                GarantiaService.ObtenerProximasAVencer(idAmbito, diasAviso);

            foreach (Garantia garantia in garantias)
            {
                // The later of the two end dates counts, and the extended end replaces the
                // standard one only when it is strictly later. Example: standard end 10/05 and
                // extended 10/11 give 10/11, while an extended date of 01/04 is ignored.
                DateTime fechaFinReal =
                    garantia.FechaFinGarantiaExtendida.HasValue &&
                    garantia.FechaFinGarantiaExtendida.Value >
                    garantia.FechaFinGarantia
                    ? garantia.FechaFinGarantiaExtendida.Value
                    : garantia.FechaFinGarantia;

                // Evitar duplicados consultando si ya existe una alerta
                // activa para esta garantía
                if (!YaExiste(
                    idUsuario, "Garantia", garantia.IdGarantia))
                {
                    // FechaAviso is the real end date minus diasAviso: with 30 days and an end on
                    // 15/07 the notice is dated 15/06. That date may already be past when the
                    // warranty is found late, and ObtenerParaHoy then shows the alert at once.
                    Alerta alerta = new()
                    {
                        IdTenant         = idTenant,
                        IdUsuario        = idUsuario,
                        IdAmbito         = idAmbito,
                        Tipo             = 3,  // Recordatorio
                        Titulo           = "Garantía próxima a vencer",
                        Mensaje          =
                            $"{garantia.Nombre} — " +
                            $"vence el {fechaFinReal:dd/MM/yyyy}",
                        FechaAviso       = fechaFinReal
                                             .AddDays(-diasAviso),
                        Repeticion       = 0,
                        Leida            = false,
                        Activa           = true,
                        IdReferenciaFK   = garantia.IdGarantia,
                        TipoReferencia   = "Garantia",
                        FechaCreacion    = DateTime.Now
                    };

                    // The returned id is discarded. Generators return nothing and let exceptions
                    // pass up to the caller, and GenerarTodasLasAlertas catches them there.
                    InsertarAlerta(alerta);
                }
            }
        }

        /// <summary>
        /// Genera alertas automáticas para deudas con pago próximo
        /// o con fecha de vencimiento próxima.
        /// </summary>
        public static void GenerarDesdeDeudas(
            int idTenant,
            int idUsuario,
            int idAmbito,
            int diasAviso = 7)
        {
            // hoy is read once, so every debt in the loop is measured against the same day even if
            // the run crosses midnight.
            List<Deuda> deudas = DeudaService.ObtenerPendientes(idAmbito);
            DateTime hoy = DateTime.Today;

            foreach (Deuda deuda in deudas)
            {
                // ── Cuota próxima ──────────────────
                if (deuda.DiaPago.HasValue)
                {
                    // The payment day is clamped to the length of the current month, so DiaPago 31
                    // in April gives 30/04. Clamping only happens when DiaPago is past the month's
                    // last day, so a clamped date is never before today and the roll-forward below
                    // only moves unclamped days.
                    DateTime fechaPago = new DateTime(
                        hoy.Year, hoy.Month,
                        Math.Min(deuda.DiaPago.Value,
                            DateTime.DaysInMonth(
                                hoy.Year, hoy.Month)));

                    // A payment day already past this month moves to the next one. Example: today
                    // 20/03 and DiaPago 15 give 15/03, then 15/04, which is 26 days away. The
                    // result is therefore never before today, so diasRestantes is never negative.
                    if (fechaPago < hoy)
                        fechaPago = fechaPago.AddMonths(1);

                    // Whole days between two midnights: payment 15/03 and today 10/03 give 5.
                    int diasRestantes =
                        (fechaPago - hoy).Days;

                    // Deduplication keys on the notice date instead of the month. With diasAviso
                    // 7, payments on 15/03 and 15/04 have notices on 08/03 and 08/04, which never
                    // match each other, so each month's instalment is checked on its own.
                    if (diasRestantes <= diasAviso &&
                        !YaExisteConAviso(
                            idUsuario, "Deuda",
                            deuda.IdDeuda, fechaPago.AddDays(-diasAviso)))
                    {
                        // The Repeticion value 4 is set only on instalment alerts. The duplicate
                        // check above limits them to one per instalment.
                        InsertarAlerta(new Alerta
                        {
                            IdTenant         = idTenant,
                            IdUsuario        = idUsuario,
                            IdAmbito         = idAmbito,
                            Tipo             = 3,
                            Titulo           = "Cuota próxima",
                            Mensaje          =
                                $"{deuda.Nombre} — " +
                                $"{deuda.ImporteCuota:N2}€ " +
                                $"el día {deuda.DiaPago}",
                            FechaAviso       = fechaPago
                                                .AddDays(-diasAviso),
                            Repeticion       = 4,
                            Leida            = false,
                            Activa           = true,
                            IdReferenciaFK   = deuda.IdDeuda,
                            TipoReferencia   = "Deuda",
                            FechaCreacion    = DateTime.Now
                        });
                    }
                }

                // ── Vencimiento próximo ─────────────
                if (deuda.FechaVencimiento.HasValue)
                {
                    // Days until maturity, 0 on the maturity day itself.
                    int diasVencimiento =
                        (deuda.FechaVencimiento.Value.Date - hoy).Days;

                    // Alerts are made only from diasAviso days before maturity up to the maturity
                    // day, and past maturities are skipped. The key "DeudaVencimiento" is separate
                    // from the instalment alerts' "Deuda", so one debt can have both kinds.
                    if (diasVencimiento >= 0 &&
                        diasVencimiento <= diasAviso &&
                        !YaExiste(
                            idUsuario, "DeudaVencimiento",
                            deuda.IdDeuda))
                    {
                        // Example: maturity 30/06 with diasAviso 7 dates the notice 23/06. Since
                        // an alert is only made inside the window, its notice date is never later
                        // than the day it is created, so it is due at once.
                        InsertarAlerta(new Alerta
                        {
                            IdTenant         = idTenant,
                            IdUsuario        = idUsuario,
                            IdAmbito         = idAmbito,
                            Tipo             = 3,
                            Titulo           =
                                "Vencimiento de crédito próximo",
                            Mensaje          =
                                $"{deuda.Nombre} — " +
                                $"vence el " +
                                $"{deuda.FechaVencimiento.Value:dd/MM/yyyy}",
                            FechaAviso       = deuda.FechaVencimiento.Value
                                                .AddDays(-diasAviso),
                            Repeticion       = 0,
                            Leida            = false,
                            Activa           = true,
                            IdReferenciaFK   = deuda.IdDeuda,
                            TipoReferencia   = "DeudaVencimiento",
                            FechaCreacion    = DateTime.Now
                        });
                    }
                }
            }
        }

        // ==================== ALERTAS DE PRESUPUESTOS ====================
        //
        // Recorre los presupuestos del usuario y genera alerta si alguno
        // supera o se acerca a su límite mensual. La frecuencia de
        // ejecución (una vez al día como mucho) garantiza que las
        // alertas no se acumulen en exceso.

        /// <summary>
        /// Genera alertas automáticas cuando un presupuesto
        /// está en aviso (80 %) o excedido (100 %) para el mes actual.
        /// No crea duplicados: solo si no existe ya una alerta activa
        /// para ese presupuesto en el mes en curso.
        /// </summary>
        public static void GenerarDesdePresupuestos(
            int idTenant,
            int idUsuario,
            int idAmbito)
        {
            // Spending is requested for today's year and month, so each budget is judged only
            // against the running month.
            DateTime hoy = DateTime.Today;
            var presupuestos = PresupuestoService
                .ObtenerConGasto(idAmbito, hoy.Year, hoy.Month);

            foreach (var prs in presupuestos)
            {
                // Budgets below both thresholds are skipped. The two flags come already computed
                // from the service.
                if (!prs.EstaEnAviso && !prs.EstaExcedido) continue;

                // One alert per budget per calendar month, counted by creation date. The check
                // ignores the title, so a budget that first reaches the warning level and later
                // goes over its limit in the same month keeps only the first alert.
                if (YaExisteEsteMes(idUsuario, "Presupuesto",
                                    prs.IdPresupuesto, hoy))
                    continue;

                // The excess title wins when both flags are set.
                string titulo = prs.EstaExcedido
                    ? "Presupuesto excedido"
                    : "Presupuesto al 80%";

                // The message names the category by its numeric id, followed by the summary from
                // the service; no category name is looked up here.
                string mensaje = $"Categoría ID {prs.IdCategoria} — " +
                                 prs.ResumenFormateado;

                // FechaAviso is the current moment, so the alert is due at once and shows up in
                // ObtenerParaHoy and ContarPendientes straight away.
                Alerta alerta = new()
                {
                    IdTenant       = idTenant,
                    IdUsuario      = idUsuario,
                    IdAmbito       = idAmbito,
                    Tipo           = 4,  // SaldoBajo / ControlFinanciero
                    Titulo         = titulo,
                    Mensaje        = mensaje,
                    FechaAviso     = DateTime.Now,
                    Repeticion     = 0,
                    Leida          = false,
                    Activa         = true,
                    IdReferenciaFK = prs.IdPresupuesto,
                    TipoReferencia = "Presupuesto",
                    FechaCreacion  = DateTime.Now
                };

                InsertarAlerta(alerta);
            }
        }

        // ==================== ALERTAS DE TARJETAS DE CRÉDITO ====================
        //
        // Recorre las tarjetas de crédito activas con DiaCierreCredito
        // definido. Si el cierre está próximo (dentro del plazo configurado)
        // y aún no se generó alerta este ciclo, crea un aviso informativo.

        /// <summary>
        /// Genera alertas automáticas para tarjetas de crédito cuyo
        /// cierre es próximo. Informa al usuario del saldo disponible
        /// en crédito renovable.
        /// </summary>
        /// <param name="diasAviso">
        /// Días de antelación para avisar del cierre.
        /// Por defecto, el valor global Cfg_DiasAvisoTarjeta.
        /// </param>
        public static void GenerarDesdeTarjetasCredito(
            int idTenant,
            int idUsuario,
            int idAmbito,
            int diasAviso = 5)
        {
            DateTime hoy = DateTime.Today;

            // Obtener solo cuentas de tipo tarjeta de crédito
            var cuentas = CuentaService.ObtenerTodas(
                idAmbito, (int)TipoCuenta.TarjetaCredito);

            foreach (var cuenta in cuentas)
            {
                // Without a closing day no next closing can be computed, so the card is skipped.
                if (cuenta.DiaCierreCredito == null) continue;

                // Calcular la próxima fecha de cierre
                int diasMes = DateTime.DaysInMonth(hoy.Year, hoy.Month);
                // Clamped to this month's length, so day 31 in February 2025 becomes 28/02.
                int diaCierre = Math.Min(
                    cuenta.DiaCierreCredito.Value, diasMes);
                DateTime fechaCierre = new(hoy.Year, hoy.Month, diaCierre);

                // A closing already past this month moves to the next month: closing day 10 and
                // today 15/06 give 10/07, 25 days away, so the default 5-day window makes no
                // alert. A closing equal to today stays, with 0 days.
                if (fechaCierre < hoy)
                    fechaCierre = fechaCierre.AddMonths(1);

                int dias = (fechaCierre - hoy).Days;

                // Solo avisar si está dentro del plazo y no se avisó este mes
                if (dias > diasAviso) continue;
                // Deduplicated per calendar month of today under "CierreCredito", a key separate
                // from the payment alerts' "PagoCredito", so a card can get one alert of each kind
                // in the same month.
                if (YaExisteEsteMes(idUsuario, "CierreCredito",
                                    cuenta.IdCuenta, hoy)) continue;

                // Available credit is computed at generation time and written into the message
                // text, so later movements do not change what the alert says.
                decimal disponible =
                    CreditoService.CalcularCreditoDisponible(cuenta);

                // FechaAviso is the closing minus diasAviso, which is today or earlier because
                // dias is at most diasAviso at this point.
                InsertarAlerta(new Alerta
                {
                    IdTenant       = idTenant,
                    IdUsuario      = idUsuario,
                    IdAmbito       = idAmbito,
                    Tipo           = 6, // PagosIngresos
                    Titulo         = "Cierre de tarjeta próximo",
                    Mensaje        =
                        $"{cuenta.NombreCorto} — " +
                        $"cierra el {fechaCierre:dd/MM/yyyy}. " +
                        $"Crédito disponible: {disponible:N2} {cuenta.Moneda}.",
                    FechaAviso     = fechaCierre.AddDays(-diasAviso),
                    Repeticion     = 0,
                    Leida          = false,
                    Activa         = true,
                    IdReferenciaFK = cuenta.IdCuenta,
                    TipoReferencia = "CierreCredito",
                    FechaCreacion  = DateTime.Now
                });
            }
        }

        // ==================== ALERTAS DE SALDO PROYECTADO ====================
        //
        // Calcula el saldo proyectado de cada cuenta considerando
        // los movimientos pendientes futuros. Si algún saldo descendería
        // por debajo de cero, genera alerta con sugerencia de traspaso.

        /// <summary>
        /// Calcula el saldo proyectado de cada cuenta del ámbito y
        /// genera alertas cuando se prevé que el saldo quedará
        /// por debajo de cero.
        /// </summary>
        public static void GenerarDesdeSaldoProyectado(
            int idTenant,
            int idUsuario,
            int idAmbito)
        {
            // Without accounts there is nothing to project or suggest, so the method returns
            // before reading any balance.
            var cuentas = CuentaService.ObtenerTodas(idAmbito);
            if (cuentas.Count == 0) return;

            // Construir mapa de saldos actuales
            var saldosActuales = new Dictionary<int, decimal>();
            // Each current balance is read once and used twice: for the account's own projection
            // and as a possible source in transfer suggestions for the other accounts. All
            // suggestions in one run therefore rest on the same snapshot.
            foreach (var c in cuentas)
                saldosActuales[c.IdCuenta] =
                    CuentaService.CalcularSaldoActual(c.IdCuenta);

            foreach (var cuenta in cuentas)
            {
                decimal saldoActual = saldosActuales[cuenta.IdCuenta];

                // Para tarjetas de crédito: alertar solo cuando el uso
                // alcanza el umbral configurado del límite de crédito.
                // No aplica el umbral de saldo negativo normal.
                if (cuenta.EsTarjetaCredito)
                {
                    // Cards with no positive limit are skipped, which also keeps the percentage
                    // below from dividing by zero.
                    if (cuenta.LimiteCredito == null ||
                        cuenta.LimiteCredito <= 0)
                        continue;

                    var pendientesTC =
                        MovimientoService.ObtenerPendientesPorCuenta(
                            cuenta.IdCuenta);
                    // Pending movements are applied in the order the service returns them.
                    // Spending subtracts, and anything else adds.
                    decimal proyTC = saldoActual;
                    foreach (var m in pendientesTC)
                        proyTC = m.EsGasto
                            ? proyTC - m.Importe
                            : proyTC + m.Importe;

                    // Usage is the absolute projected balance as a percentage of the limit.
                    // Example: projected -850 on a 1000 limit gives 85.0, which raises an alert
                    // with UmbralAlertaCredito 80; 84.9 against a threshold of 85 does not. The
                    // sign is dropped, so a positive projection of the same size counts the same.
                    decimal usoPct = Math.Abs(proyTC) / cuenta.LimiteCredito.Value * 100m;
                    if (usoPct < cuenta.UmbralAlertaCredito)
                        continue;

                    string tipoTC = "UsoCredito";
                    // At most one usage alert per card per calendar month, under the key
                    // "UsoCredito".
                    if (YaExisteEsteMes(idUsuario, tipoTC,
                                        cuenta.IdCuenta, DateTime.Today))
                        continue;

                    // Unlike the closing and payment generators, the notice is dated today, so it
                    // is due at once.
                    InsertarAlerta(new Alerta
                    {
                        IdTenant       = idTenant,
                        IdUsuario      = idUsuario,
                        IdAmbito       = idAmbito,
                        Tipo           = 4, // SaldoBajo
                        Titulo         = "Límite de crédito — " + cuenta.NombreCorto,
                        Mensaje        =
                            $"El uso proyectado de «{cuenta.NombreCorto}» " +
                            $"alcanza el {usoPct:N1}% del límite de crédito " +
                            $"({cuenta.LimiteCredito:N2} {cuenta.Moneda}). " +
                            $"Umbral configurado: {cuenta.UmbralAlertaCredito}%.",
                        FechaAviso     = DateTime.Today,
                        Repeticion     = 0,
                        Leida          = false,
                        Activa         = true,
                        IdReferenciaFK = cuenta.IdCuenta,
                        TipoReferencia = tipoTC,
                        FechaCreacion  = DateTime.Now
                    });
                    continue; // no procesar el camino normal para TC
                }

                // Cuentas normales: detectar proyección negativa
                var pendientes =
                    MovimientoService.ObtenerPendientesPorCuenta(
                        cuenta.IdCuenta);

                // With no pending movements the projection equals the current balance, and the
                // account is skipped even if that balance is already below zero.
                if (pendientes.Count == 0) continue;

                // Walks the pending movements as a running balance and records only the first drop
                // below zero: its date and the balance at that point. Example: balance 100, a 150
                // expense on 05/06 and a 200 expense on 10/06 give -50 on 05/06 and -250 later.
                // The alert reports 05/06 and -50.
                decimal saldo = saldoActual;
                DateTime? primeraFechaNegativa = null;
                decimal minimoNegativo = 0;

                foreach (var m in pendientes)
                {
                    saldo = m.EsGasto
                        ? saldo - m.Importe
                        : saldo + m.Importe;

                    if (saldo < 0 && primeraFechaNegativa == null)
                    {
                        primeraFechaNegativa = m.FechaPrevista;
                        minimoNegativo       = saldo;
                    }
                }

                // No drop below zero means no alert. A balance that dips and then recovers still
                // counts as a drop.
                if (primeraFechaNegativa == null) continue;

                // Evitar duplicados este mes
                string tipoRef = "SaldoProyectado";
                // The monthly check runs after the projection, so pending movements are always
                // read. The transfer search below runs only when an alert will be inserted.
                if (YaExisteEsteMes(idUsuario, tipoRef,
                                    cuenta.IdCuenta, DateTime.Today))
                    continue;

                // Buscar cuentas con saldo suficiente para un traspaso
                string? sugerenciaTraspaso = null;
                // Picks the first other account, in list order, whose current balance covers the
                // recorded shortfall; for -50 it needs at least 50. If none qualifies, the message
                // carries no suggestion.
                foreach (var otraCuenta in cuentas)
                {
                    if (otraCuenta.IdCuenta == cuenta.IdCuenta) continue;

                    decimal saldoOtra = saldosActuales[otraCuenta.IdCuenta];
                    if (saldoOtra >= Math.Abs(minimoNegativo))
                    {
                        sugerenciaTraspaso =
                            $" Considera un traspaso desde " +
                            $"«{otraCuenta.NombreCorto}» " +
                            $"(saldo disponible: {saldoOtra:N2}€).";
                        break;
                    }
                }

                // The suggestion text begins with a space so it can be appended directly, and null
                // adds nothing.
                InsertarAlerta(new Alerta
                {
                    IdTenant       = idTenant,
                    IdUsuario      = idUsuario,
                    IdAmbito       = idAmbito,
                    Tipo           = 4, // SaldoBajo
                    Titulo         =
                        "Saldo insuficiente — " + cuenta.NombreCorto,
                    Mensaje        =
                        $"El {primeraFechaNegativa.Value:dd/MM/yyyy} el saldo proyectado " +
                        $"de «{cuenta.NombreCorto}» sería {minimoNegativo:N2}€ " +
                        $"con los cargos pendientes." +
                        (sugerenciaTraspaso ?? string.Empty),
                    FechaAviso     = DateTime.Today,
                    Repeticion     = 0,
                    Leida          = false,
                    Activa         = true,
                    IdReferenciaFK = cuenta.IdCuenta,
                    TipoReferencia = tipoRef,
                    FechaCreacion  = DateTime.Now
                });
            }
        }

        /// <summary>
        /// Ejecuta todos los generadores de alertas en secuencia.
        /// Debe llamarse una vez al día como máximo.
        /// </summary>
        public static void GenerarTodasLasAlertas(
            int idTenant,
            int idUsuario,
            int idAmbito)
        {
            // The three notice windows are read per tenant, with defaults of 30, 7 and 5 days.
            // diasTarjeta feeds both card generators.
            int diasGarantia = ConfiguracionAppService.ObtenerGlobalEntero(
                idTenant, "Cfg_DiasAvisoGarantia", 30);

            int diasDeuda = ConfiguracionAppService.ObtenerGlobalEntero(
                idTenant, "Cfg_DiasAvisoDeuda", 7);

            int diasTarjeta = ConfiguracionAppService.ObtenerGlobalEntero(
                idTenant, "Cfg_DiasAvisoTarjeta", 5);

            // Each generator has its own try/catch. A failing generator is logged as a warning,
            // the rest still run in this order, and none of their exceptions leave this method.
            try { GenerarDesdeGarantias(
                idTenant, idUsuario, idAmbito, diasGarantia); }
            catch (Exception ex)
            { Serilog.Log.Warning(ex, "[Alertas] GenerarDesdeGarantias: {Msg}", ex.Message); }

            try { GenerarDesdeDeudas(
                idTenant, idUsuario, idAmbito, diasDeuda); }
            catch (Exception ex)
            { Serilog.Log.Warning(ex, "[Alertas] GenerarDesdeDeudas: {Msg}", ex.Message); }

            try { GenerarDesdePresupuestos(
                idTenant, idUsuario, idAmbito); }
            catch (Exception ex)
            { Serilog.Log.Warning(ex, "[Alertas] GenerarDesdePresupuestos: {Msg}", ex.Message); }

            try { GenerarDesdeTarjetasCredito(
                idTenant, idUsuario, idAmbito, diasTarjeta); }
            catch (Exception ex)
            { Serilog.Log.Warning(ex, "[Alertas] GenerarDesdeTarjetasCredito: {Msg}", ex.Message); }

            try { GenerarDesdePagosTarjeta(
                idTenant, idUsuario, idAmbito, diasTarjeta); }
            catch (Exception ex)
            { Serilog.Log.Warning(ex, "[Alertas] GenerarDesdePagosTarjeta: {Msg}", ex.Message); }

            try { GenerarDesdePeriodicos(
                idTenant, idUsuario, idAmbito); }
            catch (Exception ex)
            { Serilog.Log.Warning(ex, "[Alertas] GenerarDesdePeriodicos: {Msg}", ex.Message); }

            try { GenerarDesdeSaldoProyectado(
                idTenant, idUsuario, idAmbito); }
            catch (Exception ex)
            { Serilog.Log.Warning(ex, "[Alertas] GenerarDesdeSaldoProyectado: {Msg}", ex.Message); }

            // The promotion window is fixed at 30 days here instead of being read from
            // configuration.
            try { GenerarDesdeFraccionamientos(
                idTenant, idUsuario, idAmbito, 30); }
            catch (Exception ex)
            { Serilog.Log.Warning(ex, "[Alertas] GenerarDesdeFraccionamientos: {Msg}", ex.Message); }
        }

        /// <summary>
        /// Genera alertas para pagos promocionales a 0% próximos a caducar.
        /// </summary>
        public static void GenerarDesdeFraccionamientos(
            int idTenant,
            int idUsuario,
            int idAmbito,
            int diasAviso = 30)
        {
            // Only promotional entries with an end date can produce alerts below; all others are
            // skipped.
            var fraccionamientos = FraccionamientoService
                .ObtenerActivos(idAmbito);
            DateTime hoy = DateTime.Today;

            foreach (var f in fraccionamientos)
            {
                if (!f.EsPromocion) continue;

                // Promoción próxima a terminar
                if (f.FechaFinPromocion.HasValue)
                {
                    // Days left, 0 on the end day. Example: end 20/06 and today 05/06 give 15.
                    // With 30 days the notice is dated 21/05, already past, so the alert is due at
                    // once.
                    int diasRestantes =
                        (f.FechaFinPromocion.Value.Date - hoy).Days;

                    // One-shot per entry under "FraccionamientoPromo". The day count written into
                    // the message is fixed when the alert is created and does not update later.
                    if (diasRestantes >= 0 && diasRestantes <= diasAviso &&
                        !YaExiste(idUsuario, "FraccionamientoPromo",
                                  f.IdFraccionamiento))
                    {
                        InsertarAlerta(new Alerta
                        {
                            IdTenant         = idTenant,
                            IdUsuario        = idUsuario,
                            IdAmbito         = idAmbito,
                            Tipo             = 3, // Recordatorio
                            Titulo           =
                                "Promoción 0% próxima a vencer",
                            Mensaje          =
                                $"{f.Descripcion} — " +
                                $"la promoción caduca el " +
                                $"{f.FechaFinPromocion.Value:dd/MM/yyyy}. " +
                                $"Quedan {diasRestantes} día(s).",
                            FechaAviso       = f.FechaFinPromocion.Value
                                                .AddDays(-diasAviso),
                            Repeticion       = 0,
                            Leida            = false,
                            Activa           = true,
                            IdReferenciaFK   = f.IdFraccionamiento,
                            TipoReferencia   = "FraccionamientoPromo",
                            FechaCreacion    = DateTime.Now
                        });
                    }
                }

            }
        }

        // ==================== ALERTAS DE PERIÓDICOS ====================

        /// <summary>
        /// Genera alertas cuando un movimiento periódico está próximo
        /// a su fecha de pago/cobro, para que el usuario pueda preparar
        /// los fondos con antelación.
        /// </summary>
        public static void GenerarDesdePeriodicos(
            int idTenant,
            int idUsuario,
            int idAmbito)
        {
            var periodicos = PeriodicoService.ObtenerTodos(idAmbito);
            DateTime hoy = DateTime.Today;

            foreach (var p in periodicos)
            {
                if (!p.Activo) continue;

                // Null for periodicities other than 1 to 4, which never get an alert here.
                DateTime? proxima = CalcularProximaOcurrenciaPeriodico(p, hoy);
                if (proxima == null) continue;

                // A lead time of zero or less falls back to 3 days. Example: with
                // DiasAntelacionAviso 0, an occurrence 2 days away qualifies and one 4 days away
                // does not.
                int diasAntes = p.DiasAntelacionAviso > 0
                    ? p.DiasAntelacionAviso
                    : 3;

                int diasRestantes = (proxima.Value - hoy).Days;
                if (diasRestantes < 0 || diasRestantes > diasAntes) continue;

                // Deduplicated per calendar month of today, so a monthly movement can raise an
                // alert once each month.
                if (YaExisteEsteMes(idUsuario, "Periodico",
                                    p.IdPeriodico, hoy))
                    continue;

                // FechaAviso is the occurrence minus the lead time, which is today or earlier
                // given the range check above.
                InsertarAlerta(new Alerta
                {
                    IdTenant       = idTenant,
                    IdUsuario      = idUsuario,
                    IdAmbito       = idAmbito,
                    Tipo           = 3, // Recordatorio
                    Titulo         = "Pago periódico próximo",
                    Mensaje        =
                        $"{p.Nombre} — {p.ImporteBase:N2}€ " +
                        $"el {proxima.Value:dd/MM/yyyy}",
                    FechaAviso     = proxima.Value.AddDays(-diasAntes),
                    Repeticion     = 0,
                    Leida          = false,
                    Activa         = true,
                    IdReferenciaFK = p.IdPeriodico,
                    TipoReferencia = "Periodico",
                    FechaCreacion  = DateTime.Now
                });
            }
        }

        /// <summary>
        /// Returns the next occurrence on or after hoy, or null for periodicities outside 1 to 4.
        /// Monthly entries use DiaDelMes and ignore FechaInicio, and the others step forward from
        /// FechaInicio.
        /// </summary>
        private static DateTime? CalcularProximaOcurrenciaPeriodico(
            MovimientoPeriodico p, DateTime hoy)
        {
            int mesesPasoPer = p.TipoPeriodicidad switch
            {
                1 => 1,   // Mensual
                2 => 3,   // Trimestral
                3 => 6,   // Semestral
                4 => 12,  // Anual
                _ => 0    // Una vez → no avisar en serie
            };

            if (mesesPasoPer == 0) return null;

            // Monthly: this month's DiaDelMes, clamped to the month's length, unless that date is
            // before today. Example: DiaDelMes 31 with today 05/03/2025 gives 31/03, and with
            // today 15/02/2025 gives 28/02.
            if (p.TipoPeriodicidad == 1)
            {
                int diasMes = DateTime.DaysInMonth(hoy.Year, hoy.Month);
                int dia = Math.Min(p.DiaDelMes, diasMes);
                var candidata = new DateTime(hoy.Year, hoy.Month, dia);
                // Otherwise next month is clamped again from the original DiaDelMes, so a short
                // month does not shorten the later ones. Example: DiaDelMes 2 and today 05/03 give
                // 02/03, which is past, so 02/04.
                if (candidata < hoy)
                {
                    var siguiente = hoy.AddMonths(1);
                    int diasMes2 = DateTime.DaysInMonth(
                        siguiente.Year, siguiente.Month);
                    candidata = new DateTime(siguiente.Year, siguiente.Month,
                        Math.Min(p.DiaDelMes, diasMes2));
                }
                return candidata;
            }

            // Steps forward from FechaInicio until the date is today or later, and a start already
            // in the future is returned unchanged. Example: quarterly from 10/01/2025 with today
            // 15/05/2025 goes 10/01, 10/04, 10/07 and returns 10/07. The loop ends because every
            // step adds a positive number of months.
            var cursor = p.FechaInicio;
            while (cursor.Date < hoy)
                cursor = cursor.AddMonths(mesesPasoPer);

            return cursor;
        }

        // ==================== ALERTAS DE PAGO DE TARJETA ====================

        /// <summary>
        /// Genera alertas de pago de tarjeta de crédito.
        /// </summary>
        public static void GenerarDesdePagosTarjeta(
            int idTenant,
            int idUsuario,
            int idAmbito,
            int diasAviso = 5)
        {
            // Same card list as GenerarDesdeTarjetasCredito, but this method warns about payment
            // dates instead of closings.
            var cuentas = CuentaService.ObtenerTodas(
                idAmbito, (int)TipoCuenta.TarjetaCredito);
            DateTime hoy = DateTime.Today;

            foreach (var cuenta in cuentas)
            {
                // Cards without a closing day are skipped even when a payment day is set.
                if (cuenta.DiaCierreCredito == null) continue;
                // The monthly check runs first, so once a "PagoCredito" alert exists this month
                // the closings are not read at all.
                if (YaExisteEsteMes(idUsuario, "PagoCredito",
                                    cuenta.IdCuenta, hoy)) continue;

                DateTime? fechaPagoProxima = null;
                DateTime? fechaCierreProxima = null;

                var cierres = CreditoService
                    .ObtenerTodosLosCierres(cuenta.IdCuenta);

                // Only closed cycles with a payment date are considered, in the order the service
                // returns them. The first whose payment falls between today and diasAviso days
                // ahead is taken, and the loop stops.
                foreach (var cierre in cierres
                    .Where(c => c.FechaPago != null &&
                                c.Estado == (int)EstadoCierre.Cerrado))
                {
                    // The null-forgiving operator rests on the Where filter above, which drops
                    // closings without a payment date.
                    int dias = (cierre.FechaPago!.Value.Date - hoy).Days;
                    if (dias >= 0 && dias <= diasAviso)
                    {
                        fechaPagoProxima  = cierre.FechaPago.Value;
                        fechaCierreProxima = cierre.FechaCierre;
                        break;
                    }
                }

                // A matching closing record takes priority, and the day-of-month calculation below
                // runs only when no closed cycle fits the window.
                if (fechaPagoProxima != null)
                {
                    InsertarAlerta(new Alerta
                    {
                        IdTenant         = idTenant,
                        IdUsuario        = idUsuario,
                        IdAmbito         = idAmbito,
                        Tipo             = 6, // PagosIngresos
                        Titulo           = "Pago de tarjeta próximo",
                        Mensaje          =
                            $"{cuenta.NombreCorto} — " +
                            $"cobro el {fechaPagoProxima:dd/MM/yyyy}. " +
                            $"Cierre: {fechaCierreProxima:dd/MM/yyyy}.",
                        FechaAviso       = fechaPagoProxima.Value
                                            .AddDays(-diasAviso),
                        Repeticion       = 0,
                        Leida            = false,
                        Activa           = true,
                        IdReferenciaFK   = cuenta.IdCuenta,
                        TipoReferencia   = "PagoCredito",
                        FechaCreacion    = DateTime.Now
                    });
                }
                else if (cuenta.DiaPagoCredito != null && cuenta.DiaCierreCredito != null)
                {
                    // Fallback: calcular por DiaCierreCredito + DiaPagoCredito
                    int diasMes = DateTime.DaysInMonth(hoy.Year, hoy.Month);
                    // Starts from the next closing on or after today, clamped to the month as in
                    // GenerarDesdeTarjetasCredito.
                    int dia = Math.Min(cuenta.DiaCierreCredito.Value, diasMes);
                    var fechaCierre = new DateTime(hoy.Year, hoy.Month, dia);
                    // The loop that follows steps the closing back one month at a time until the
                    // payment day inside the closing's own month is before today, so it always
                    // ends. Example: closing day 5, payment day 20, today 03/03: closing 05/03
                    // steps back to 05/02, and the payment below is 20/03, 17 days away.
                    if (fechaCierre < hoy) fechaCierre = fechaCierre.AddMonths(1);
                    // A payment from an earlier closing still pending comes first.
                    while (new DateTime(fechaCierre.Year, fechaCierre.Month,
                               Math.Min(cuenta.DiaPagoCredito.Value,
                                   DateTime.DaysInMonth(fechaCierre.Year, fechaCierre.Month))) >= hoy)
                        fechaCierre = fechaCierre.AddMonths(-1);

                    // El cobro ocurre el mes siguiente al cierre
                    var siguiente = fechaCierre.AddMonths(1);
                    // The payment day is clamped to that month's length, so 31 in April gives
                    // 30/04.
                    int diasMes2 = DateTime.DaysInMonth(siguiente.Year, siguiente.Month);
                    // The payment falls in the month after the closing. Example: closing day 25,
                    // payment day 10, today 03/03 gives closing 25/02 and payment 10/03, 7 days
                    // away, so no alert with a 5-day window.
                    var fechaPago = new DateTime(siguiente.Year, siguiente.Month,
                        Math.Min(cuenta.DiaPagoCredito.Value, diasMes2));
                    // Whole days to the payment, and only 0 to diasAviso inclusive produce an
                    // alert.
                    int dias = (fechaPago - hoy).Days;

                    if (dias <= diasAviso && dias >= 0)
                    {
                        // Same TipoReferencia "PagoCredito" as the record-based path, so both
                        // paths share one monthly deduplication.
                        InsertarAlerta(new Alerta
                        {
                            IdTenant         = idTenant,
                            IdUsuario        = idUsuario,
                            IdAmbito         = idAmbito,
                            Tipo             = 6,
                            Titulo           = "Pago de tarjeta próximo",
                            Mensaje          =
                                $"{cuenta.NombreCorto} — " +
                                $"cobro el {fechaPago:dd/MM/yyyy}. " +
                                $"Cierre previo: {fechaCierre:dd/MM/yyyy}.",
                            FechaAviso       = fechaPago.AddDays(-diasAviso),
                            Repeticion       = 0,
                            Leida            = false,
                            Activa           = true,
                            IdReferenciaFK   = cuenta.IdCuenta,
                            TipoReferencia   = "PagoCredito",
                            FechaCreacion    = DateTime.Now
                        });
                    }
                }
            }
        }

        // === MÉTODOS PRIVADOS ===

        /// <summary>
        /// Comprueba si ya existe una alerta, desactivada incluida, para una
        /// referencia específica.
        /// </summary>
        private static bool YaExiste(
            int idUsuario,
            string tipoReferencia,
            int idReferencia)
        {
            // One-shot duplicate check with no date window. Once an alert for this reference type
            // and id exists, even a deleted one, none is ever generated again. It is used for events
            // that happen once (warranty end, credit maturity, promotion end), unlike
            // YaExisteEsteMes for monthly ones.
            string query =
                @"SELECT COUNT(*) FROM Alerta
                        WHERE IdUsuario      = @idUsuario
                        AND   TipoReferencia = @tipoRef
                        AND   IdReferenciaFK = @idRef;";

            Dictionary<string, object> parametros = new()
            {
                { "@idUsuario", idUsuario    },
                { "@tipoRef",   tipoReferencia },
                { "@idRef",     idReferencia  }
            };

            // Any count above zero blocks generation, and the read flag is not considered either.
            return Convert.ToInt32(DataProviderFactory.Instancia
                .EjecutarEscalar(query, parametros)) > 0;
        }

        /// <summary>
        /// Comprueba si ya existe una alerta activa para una
        /// referencia en el mes actual.
        /// </summary>
        private static bool YaExisteEsteMes(
            int idUsuario,
            string tipoReferencia,
            int idReferencia,
            DateTime mes)
        {
            // Month bounds as yyyy-MM-dd text for an inclusive BETWEEN on date(FechaCreacion).
            // Example: any day in February 2024 gives 2024-02-01 and 2024-02-29.
            string inicioMes =
                new DateTime(mes.Year, mes.Month, 1)
                    .ToString("yyyy-MM-dd");

            string finMes =
                new DateTime(mes.Year, mes.Month,
                    DateTime.DaysInMonth(mes.Year, mes.Month))
                    .ToString("yyyy-MM-dd");

            // The window is on creation date, not notice date. Only active rows count, and reading
            // an alert does not lift the block.
            string query =
                @"SELECT COUNT(*) FROM Alerta
                        WHERE IdUsuario      = @idUsuario
                        AND   TipoReferencia = @tipoRef
                        AND   IdReferenciaFK = @idRef
                        AND   Activa         = 1
                        AND   date(FechaCreacion) BETWEEN
                              @inicioMes AND @finMes;";

            Dictionary<string, object> parametros = new()
            {
                { "@idUsuario",  idUsuario    },
                { "@tipoRef",    tipoReferencia },
                { "@idRef",      idReferencia  },
                { "@inicioMes",  inicioMes     },
                { "@finMes",     finMes        }
            };

            return Convert.ToInt32(DataProviderFactory.Instancia
                .EjecutarEscalar(query, parametros)) > 0;
        }

        /// <summary>
        /// Comprueba si ya existe una alerta activa para una
        /// referencia con la fecha de aviso indicada.
        /// </summary>
        private static bool YaExisteConAviso(
            int idUsuario,
            string tipoReferencia,
            int idReferencia,
            DateTime fechaAviso)
        {
            // Matches the calendar day of the notice exactly. It serves references that come back
            // with a new notice date each cycle.
            string query =
                @"SELECT COUNT(*) FROM Alerta
                        WHERE IdUsuario      = @idUsuario
                        AND   TipoReferencia = @tipoRef
                        AND   IdReferenciaFK = @idRef
                        AND   Activa         = 1
                        AND   date(FechaAviso) = @fechaAviso;";

            // Only the date part of fechaAviso is sent, so its time of day makes no difference to
            // the match.
            Dictionary<string, object> parametros = new()
            {
                { "@idUsuario",  idUsuario      },
                { "@tipoRef",    tipoReferencia },
                { "@idRef",      idReferencia   },
                { "@fechaAviso", fechaAviso.ToString("yyyy-MM-dd") }
            };

            return Convert.ToInt32(DataProviderFactory.Instancia
                .EjecutarEscalar(query, parametros)) > 0;
        }

        /// <summary>
        /// Inserta una nueva alerta en la base de datos.
        /// </summary>
        private static int InsertarAlerta(Alerta alerta)
        {
            // Leida and Activa are written as the literals 0 and 1, so every inserted alert starts
            // unread and active whatever the object holds.
            string query =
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

            // Nullable members become DBNull. Dates are stored as text: FechaAviso and
            // FechaCreacion with the time, FechaFinRepeticion as a date only.
            Dictionary<string, object> parametros = new()
            {
                { "@idTenant",         alerta.IdTenant         },
                { "@idUsuario",        alerta.IdUsuario        },
                { "@idAmbito",
                    alerta.IdAmbito.HasValue
                        ? (object)alerta.IdAmbito.Value
                        : DBNull.Value                        },
                { "@tipo",             alerta.Tipo             },
                { "@titulo",           alerta.Titulo           },
                { "@mensaje",
                    alerta.Mensaje ?? (object)DBNull.Value     },
                { "@fechaAviso",
                    alerta.FechaAviso
                           .ToString("yyyy-MM-dd HH:mm:ss")   },
                { "@repeticion",       alerta.Repeticion       },
                { "@intervaloDias",
                    alerta.IntervaloDias ?? (object)DBNull.Value},
                { "@diaSemana",
                    alerta.DiaSemana     ?? (object)DBNull.Value},
                { "@diaDelMes",
                    alerta.DiaDelMes     ?? (object)DBNull.Value},
                { "@fechaFinRepeticion",
                    alerta.FechaFinRepeticion.HasValue
                        ? alerta.FechaFinRepeticion.Value
                               .ToString("yyyy-MM-dd")
                        : (object)DBNull.Value                 },
                { "@idReferenciaFK",
                    alerta.IdReferenciaFK ?? (object)DBNull.Value},
                { "@tipoReferencia",
                    alerta.TipoReferencia ?? (object)DBNull.Value},
                { "@fechaCreacion",
                    alerta.FechaCreacion
                           .ToString("yyyy-MM-dd HH:mm:ss")   }
            };

            DataProviderFactory.Instancia
                .EjecutarComando(query, parametros);

            // The key is read right after the insert so that it refers to this row.
            return (int)DataProviderFactory.Instancia.UltimoIdInsertado();
        }

        /// <summary>
        /// Valida los datos de una alerta antes de guardar.
        /// </summary>
        private static ResultadoOperacion Validar(Alerta alerta)
        {
            // Checks run in order (title, then notice date, then type), and the first failure is
            // returned.
            if (string.IsNullOrWhiteSpace(alerta.Titulo))
                return ResultadoOperacion.Fallo(
                    "El título de la alerta es obligatorio.");

            // DateTime.MinValue is the default of an unset DateTime, so a FechaAviso that was
            // never assigned fails here.
            if (alerta.FechaAviso == DateTime.MinValue)
                return ResultadoOperacion.Fallo(
                    "La fecha de aviso no es válida.");

            // Tipo must lie in 1 to 6, and the generators in this class use 3, 4 and 6.
            if (alerta.Tipo < 1 || alerta.Tipo > 6)
                return ResultadoOperacion.Fallo(
                    "El tipo de alerta no es válido.");

            return ResultadoOperacion.Ok("");
        }

        /// <summary>
        /// Convierte una fila de DataRow en un objeto Alerta.
        /// </summary>
        private static Alerta MapearAlerta(DataRow fila)
        {
            // Columns are read by name, so the SELECT has to return all of them. Nullable columns
            // become null on DBNull, and Leida and Activa go through Convert.ToBoolean, which
            // accepts numeric 0 and 1.
            return new Alerta
            {
                IdAlerta     = Convert.ToInt32(fila["IdAlerta"]),
                IdTenant     = Convert.ToInt32(fila["IdTenant"]),
                IdUsuario    = Convert.ToInt32(fila["IdUsuario"]),
                IdAmbito     = fila["IdAmbito"] != DBNull.Value
                                   ? Convert.ToInt32(fila["IdAmbito"])
                                   : null,
                Tipo         = Convert.ToInt32(fila["Tipo"]),
                Titulo       = fila["Titulo"].ToString()!,
                Mensaje      = fila["Mensaje"] == DBNull.Value
                                   ? null
                                   : fila["Mensaje"].ToString(),
                FechaAviso   = Convert.ToDateTime(fila["FechaAviso"]),
                Repeticion   = Convert.ToInt32(fila["Repeticion"]),
                IntervaloDias = fila["IntervaloDias"] != DBNull.Value
                                   ? Convert.ToInt32(fila["IntervaloDias"])
                                   : null,
                DiaSemana    = fila["DiaSemana"] != DBNull.Value
                                   ? Convert.ToInt32(fila["DiaSemana"])
                                   : null,
                DiaDelMes    = fila["DiaDelMes"] != DBNull.Value
                                   ? Convert.ToInt32(fila["DiaDelMes"])
                                   : null,
                FechaFinRepeticion = fila["FechaFinRepeticion"] != DBNull.Value
                                   ? Convert.ToDateTime(
                                       fila["FechaFinRepeticion"])
                                   : null,
                Leida        = Convert.ToBoolean(fila["Leida"]),
                Activa       = Convert.ToBoolean(fila["Activa"]),
                IdReferenciaFK = fila["IdReferenciaFK"] != DBNull.Value
                                   ? Convert.ToInt32(fila["IdReferenciaFK"])
                                   : null,
                TipoReferencia = fila["TipoReferencia"] == DBNull.Value
                                   ? null
                                   : fila["TipoReferencia"].ToString(),
                FechaCreacion = Convert.ToDateTime(fila["FechaCreacion"])
            };
        }
    }
}
