/*
 * Reads and writes Deuda rows through the shared DataProviderFactory.Instancia provider and turns
 * each row into a Deuda with MapearDeuda, which also asks CuotaDeudaService for the
 * paid-instalment count of debts with interest. Crear and Editar run Validar first. Crear then
 * inserts the row, reads the new id, asks CuotaDeudaService to build the amortization schedule and
 * writes a log entry. RegistrarPago turns a payment into a capital amount using the next pending
 * instalment and updates ImportePagado and Estado. When a movement id is given it links the
 * payment through MovimientoDeudaService and puts the previous row back if that link fails. The
 * write methods wrap their database work in try/catch and report failures as
 * ResultadoOperacion.Fallo carrying the exception.
 */
using System.Data;
using HomeManager.Models;
using HomeManager.Repositories;

namespace HomeManager.Services
{
    /// <summary>
    /// Holds no state of its own. Every method goes straight to the provider, so each call sees the
    /// current table contents. Estado 2 is treated as paid throughout. As Validar's message states,
    /// Direccion 1 means the user owes the money and 2 means the money is owed to the user.
    /// </summary>
    public static class DeudaService
    {
        // -------------------------------------------------------
        // Consultas
        // -------------------------------------------------------

        /// <summary>
        /// Obtiene todas las deudas activas del ámbito,
        /// ordenadas por fecha de vencimiento (sin fecha al final) y nombre.
        /// </summary>
        public static List<Deuda> ObtenerTodas(
            int idAmbito, int? direccion = null)
        {
            // Only active rows of the given ámbito are read. The optional Direccion condition is
            // appended before ORDER BY so that the clauses stay in valid SQL order.
            string sql = @"SELECT * FROM Deuda
                        WHERE IdAmbito = @idAmbito
                        AND   Activo   = 1";

            if (direccion.HasValue)
                sql += " AND Direccion = @direccion";

            // The CASE yields 0 for rows with a due date and 1 for rows without one, so undated
            // debts sort after all dated ones. For example, due dates D2, NULL, D1 with D1 earlier
            // come back as D1, D2, NULL, and Nombre breaks ties between equal dates.
            sql += @" ORDER BY
                        CASE WHEN FechaVencimiento IS NULL
                             THEN 1 ELSE 0 END,
                        FechaVencimiento ASC,
                        Nombre ASC;";

            var p = new Dictionary<string, object>
            {
                { "@idAmbito", idAmbito }
            };

            // The parameter is added under the same condition that appended @direccion to the SQL,
            // which keeps the text and the parameters in step. A null direccion returns debts in
            // both directions.
            if (direccion.HasValue)
                p.Add("@direccion", direccion.Value);

            var tabla = DataProviderFactory.Instancia
                .EjecutarConsulta(sql, p);

            var lista = new List<Deuda>();
            // Rows are mapped one by one. MapearDeuda runs an extra instalment query for each debt
            // whose TipoInteres is above zero, so a list of N such debts costs N more queries.
            foreach (DataRow fila in tabla.Rows)
                lista.Add(MapearDeuda(fila));

            return lista;
        }

        /// <summary>
        /// Obtiene solo las deudas no pagadas.
        /// </summary>
        public static List<Deuda> ObtenerPendientes(int idAmbito)
        {
            // Uses the same ordering as ObtenerTodas but leaves out Estado 2 (paid). States such
            // as 3 or 4 still appear, and there is no direction filter.
            string sql = @"SELECT * FROM Deuda
                        WHERE IdAmbito = @idAmbito
                        AND   Activo   = 1
                        AND   Estado  != 2
                        ORDER BY
                            CASE WHEN FechaVencimiento IS NULL
                                 THEN 1 ELSE 0 END,
                            FechaVencimiento ASC,
                            Nombre ASC;";

            var p = new Dictionary<string, object>
            {
                { "@idAmbito", idAmbito }
            };

            var tabla = DataProviderFactory.Instancia
                .EjecutarConsulta(sql, p);

            var lista = new List<Deuda>();
            foreach (DataRow fila in tabla.Rows)
                lista.Add(MapearDeuda(fila));

            return lista;
        }

        /// <summary>
        /// Obtiene una deuda por su Id.
        /// </summary>
        public static Deuda? ObtenerPorId(int idDeuda)
        {
            // There is no Activo filter here, so deactivated debts are still returned by id,
            // unlike the list and summary queries.
            string sql = @"SELECT * FROM Deuda
                        WHERE IdDeuda = @id;";

            var p = new Dictionary<string, object>
            {
                { "@id", idDeuda }
            };

            var tabla = DataProviderFactory.Instancia
                .EjecutarConsulta(sql, p);

            // An unknown id gives null instead of an exception. RegistrarPago and
            // ActualizarImportePagado turn that null into a "not found" failure.
            if (tabla.Rows.Count == 0) return null;

            return MapearDeuda(tabla.Rows[0]);
        }

        /// <summary>
        /// Calcula el resumen de deudas del ámbito:
        /// total que debo, total que me deben,
        /// y contadores por dirección.
        /// </summary>
        public static (decimal TotalDebo, decimal TotalMeDeben,
                       int CantDebo, int CantMeDeben) ResumenDeudas(
            int idAmbito)
        {
            // The outstanding amount per row is ImporteTotal - ImportePagado, summed separately
            // per direction over active, unpaid debts. For example, two Direccion 1 debts, 1000
            // with 400 paid and 200 with 0 paid, give TotalDebo 600 + 200 = 800 and CantDebo 2.
            string sql = @"SELECT
                            SUM(CASE WHEN Direccion = 1
                                THEN ImporteTotal - ImportePagado
                                ELSE 0 END) AS TotalDebo,
                            SUM(CASE WHEN Direccion = 2
                                THEN ImporteTotal - ImportePagado
                                ELSE 0 END) AS TotalMeDeben,
                            SUM(CASE WHEN Direccion = 1
                                THEN 1 ELSE 0 END) AS CantDebo,
                            SUM(CASE WHEN Direccion = 2
                                THEN 1 ELSE 0 END) AS CantMeDeben
                        FROM Deuda
                        WHERE IdAmbito = @idAmbito
                        AND   Activo   = 1
                        AND   Estado  != 2;";

            var p = new Dictionary<string, object>
            {
                { "@idAmbito", idAmbito }
            };

            var t = DataProviderFactory.Instancia
                .EjecutarConsulta(sql, p);

            // Guards against an empty result set. An aggregate without GROUP BY returns a single
            // row in standard SQL, and its sums are NULL when no debt matches.
            if (t.Rows.Count == 0)
                return (0m, 0m, 0, 0);

            var f = t.Rows[0];

            // Each column is compared with DBNull because SUM over zero matching rows gives NULL.
            // That NULL becomes 0 here, so an ámbito with no open debts yields (0, 0, 0, 0).
            decimal totalDebo = f["TotalDebo"] == DBNull.Value
                ? 0m : Convert.ToDecimal(f["TotalDebo"]);
            decimal totalMeDeben = f["TotalMeDeben"] == DBNull.Value
                ? 0m : Convert.ToDecimal(f["TotalMeDeben"]);
            int cantDebo = f["CantDebo"] == DBNull.Value
                ? 0 : Convert.ToInt32(f["CantDebo"]);
            int cantMeDeben = f["CantMeDeben"] == DBNull.Value
                ? 0 : Convert.ToInt32(f["CantMeDeben"]);

            return (totalDebo, totalMeDeben, cantDebo, cantMeDeben);
        }

        // -------------------------------------------------------
        // Crear
        // -------------------------------------------------------

        /// <summary>
        /// Crea una nueva deuda y genera su tabla de amortización
        /// si tiene interés.
        /// </summary>
        public static ResultadoOperacion Crear(Deuda deuda)
        {
            // Any exception from validation, the insert, schedule generation or logging ends in
            // Fallo. An exception raised after EjecutarComando does not remove the row that was
            // already inserted.
            try
            {
                var v = Validar(deuda);
                if (!v.Exitoso) return v;

                // FechaLiquidacion, Estado and Activo are fixed to NULL, 1 (pending) and 1. A new
                // debt therefore starts unsettled and active whatever the object holds, even when
                // ImportePagado already equals ImporteTotal.
                const string sql = @"INSERT INTO Deuda (
                                IdTenant, IdAmbito, IdUsuario,
                                Nombre, Descripcion,
                                Tipo, Direccion,
                                ImporteTotal, ImportePagado,
                                TipoInteres, NumeroCuotas,
                                ImporteCuota, DiaPago,
                                FechaInicio, FechaVencimiento,
                                FechaLiquidacion, Estado,
                                Acreedor, RutaDocumento,
                                Activo, FechaCreacion)
                            VALUES (
                                @idTenant, @idAmbito, @idUsuario,
                                @nombre, @descripcion,
                                @tipo, @direccion,
                                @importeTotal, @importePagado,
                                @tipoInteres, @numeroCuotas,
                                @importeCuota, @diaPago,
                                @fechaInicio, @fechaVencimiento,
                                NULL, 1,
                                @acreedor, @rutaDocumento,
                                1, @fechaCreacion);";

                // Empty nullable members are sent as DBNull.Value. FechaInicio and
                // FechaVencimiento go as yyyy-MM-dd text, while FechaCreacion goes as a DateTime
                // holding the local time.
                var p = new Dictionary<string, object>
                {
                    { "@idTenant",     deuda.IdTenant },
                    { "@idAmbito",     deuda.IdAmbito },
                    { "@idUsuario",    deuda.IdUsuario },
                    { "@nombre",       deuda.Nombre },
                    { "@descripcion",  (object?)deuda.Descripcion ?? DBNull.Value },
                    { "@tipo",         deuda.Tipo },
                    { "@direccion",    deuda.Direccion },
                    { "@importeTotal", deuda.ImporteTotal },
                    { "@importePagado",deuda.ImportePagado },
                    { "@tipoInteres",  deuda.TipoInteres },
                    { "@numeroCuotas", deuda.NumeroCuotas.HasValue
                                        ? (object)deuda.NumeroCuotas.Value
                                        : DBNull.Value },
                    { "@importeCuota", deuda.ImporteCuota.HasValue
                                        ? (object)deuda.ImporteCuota.Value
                                        : DBNull.Value },
                    { "@diaPago",      deuda.DiaPago.HasValue
                                        ? (object)deuda.DiaPago.Value
                                        : DBNull.Value },
                    { "@fechaInicio",  deuda.FechaInicio.ToString(
                                            "yyyy-MM-dd") },
                    { "@fechaVencimiento", deuda.FechaVencimiento.HasValue
                                        ? (object)deuda.FechaVencimiento
                                            .Value.ToString("yyyy-MM-dd")
                                        : DBNull.Value },
                    { "@acreedor",     (object?)deuda.Acreedor ?? DBNull.Value },
                    { "@rutaDocumento",(object?)deuda.RutaDocumento ?? DBNull.Value },
                    { "@fechaCreacion",DateTime.Now }
                };

                DataProviderFactory.Instancia
                    .EjecutarComando(sql, p);

                // The id is read right after the insert, before the schedule and log steps send
                // further commands through the same provider. It is then cast to int.
                var nuevoId = (int)DataProviderFactory
                    .Instancia.UltimoIdInsertado();

                // Generar tabla de amortización si tiene interés
                deuda.IdDeuda = nuevoId;
                // IdDeuda must be set on the object first because the schedule generator receives
                // the whole Deuda. The call is made for every new debt, not only for debts with
                // interest.
                CuotaDeudaService.GenerarTablaAmortizacion(deuda);

                LogService.Crear(
                    deuda.IdTenant,
                    deuda.IdUsuario,
                    "Deuda",
                    nuevoId,
                    deuda.IdAmbito);

                // Returns the new id together with the message.
                return ResultadoOperacion.Ok(
                    "Deuda registrada correctamente.", nuevoId);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo(
                    "Error al registrar la deuda: " + ex.Message, ex);
            }
        }

        // -------------------------------------------------------
        // Registrar pago
        // -------------------------------------------------------

        /// <summary>
        /// Registra un pago parcial o total sobre una deuda.
        /// Actualiza ImportePagado y cambia el estado si corresponde.
        /// </summary>
        public static ResultadoOperacion RegistrarPago(
            int idDeuda, decimal importe, int? idMovimiento = null)
        {
            try
            {
                // Zero or negative payments are rejected before any database read.
                if (importe <= 0)
                    return ResultadoOperacion.Fallo(
                        "El importe debe ser mayor que cero.");

                var deuda = ObtenerPorId(idDeuda);
                if (deuda == null)
                    return ResultadoOperacion.Fallo(
                        "No se encontró la deuda.");

                // Uses the model's EstaLiquidada to refuse payments on a debt that is already
                // settled. Nothing after this point has run yet.
                if (deuda.EstaLiquidada)
                    return ResultadoOperacion.Fallo(
                        "Esta deuda ya está liquidada.");

                // Obtener próxima cuota pendiente
                var proximaCuota =
                    CuotaDeudaService.ObtenerProximaPendiente(idDeuda);

                // Si hay cuotas pendientes y el importe cubre
                // al menos la primera cuota, avanzar el schedule
                decimal importeCapital = importe;
                // importeCapital starts as the full payment, which is the amount that counts when
                // there is no pending instalment. cuotaCubierta records whether that instalment
                // should be marked as paid later on.
                bool cuotaCubierta = false;

                // Without a pending instalment the whole payment counts as capital. Otherwise a
                // partial payment pays interest first: with instalment interest 20, paying 60 adds
                // 40 to capital and paying 15 adds 0, and the instalment stays pending.
                if (proximaCuota != null)
                {
                    // Si el importe cubre la próxima cuota completa
                    // avanzamos el schedule marcándola como pagada
                    if (importe >= proximaCuota.ImporteTotal - 0.01m)
                    {
                        // A 0.01 tolerance lets a payment one cent short still cover the
                        // instalment. With an instalment total of 100 (capital 80, interest 20),
                        // paying 150 counts 80 + 50 = 130 as capital, and paying 99.99 counts 80 +
                        // Math.Max(0, -0.01) = 80.
                        importeCapital = proximaCuota.ImporteCapital
                                       + Math.Max(0m, importe
                                                   - proximaCuota.ImporteTotal);
                        cuotaCubierta = true;
                    }
                    else
                    {
                        // Pago parcial — a capital lo que exceda del interés
                        importeCapital = Math.Max(0m, importe
                                                    - proximaCuota.ImporteInteres);
                    }
                }

                // Only the capital part is added to ImportePagado, so interest never counts toward
                // ImporteTotal. Reaching or passing ImporteTotal gives state 2. Anything below it
                // sets 1, even if the debt was in another state such as 3 or 4.
                var nuevoPagado = deuda.ImportePagado + importeCapital;
                var nuevoEstado = nuevoPagado >= deuda.ImporteTotal
                    ? 2   // Pagada
                    : 1;  // Pendiente (parcialmente)

                const string sql = @"UPDATE Deuda SET
                                ImportePagado    = @importePagado,
                                Estado           = @estado,
                                FechaLiquidacion = @fechaLiquidacion
                            WHERE IdDeuda = @id;";

                // FechaLiquidacion is set to today only when the debt becomes paid; otherwise it
                // is written as NULL.
                var p = new Dictionary<string, object>
                {
                    { "@importePagado",    nuevoPagado },
                    { "@estado",           nuevoEstado },
                    { "@fechaLiquidacion", nuevoEstado == 2
                                            ? (object)DateTime.Today
                                                .ToString("yyyy-MM-dd")
                                            : DBNull.Value },
                    { "@id",               idDeuda }
                };

                // The debt row is updated before the movement is linked, so a failed link needs
                // the explicit restore below.
                DataProviderFactory.Instancia
                    .EjecutarComando(sql, p);

                // Si se pasó un IdMovimiento, actualizarlo o crearlo
                // vinculado a la deuda.
                if (idMovimiento.HasValue)
                {
                    // Passes both the full payment and its capital portion. When the link
                    // succeeds, the IdGenerado from its result is later stored on the covered
                    // instalment.
                    var resultado = MovimientoDeudaService
                        .ActualizarOCrear(
                            idMovimiento.Value,
                            idDeuda,
                            importe,
                            importeCapital);

                    // Sin el vínculo el pago no queda registrado: la deuda vuelve a como estaba
                    if (!resultado.Exitoso)
                    {
                        // Re-runs the same UPDATE with the ImportePagado, Estado and
                        // FechaLiquidacion read at the start. The instalment has not been marked
                        // and no log entry has been written yet, so the debt row is the only thing
                        // to restore.
                        DataProviderFactory.Instancia.EjecutarComando(sql, new Dictionary<string, object>
                        {
                            { "@importePagado",    deuda.ImportePagado },
                            { "@estado",           deuda.Estado },
                            { "@fechaLiquidacion", (object?)deuda.FechaLiquidacion?.ToString("yyyy-MM-dd")
                                                    ?? DBNull.Value },
                            { "@id",               idDeuda }
                        });
                        // The link's own failure result is passed back to the caller unchanged.
                        return resultado;
                    }

                    // Marcar cuota en schedule como pagada
                    if (proximaCuota != null && cuotaCubierta
                                             && resultado.Exitoso)
                        CuotaDeudaService.MarcarPagada(
                            proximaCuota.IdCuotaDeuda,
                            resultado.IdGenerado);
                }
                else if (proximaCuota != null && cuotaCubierta)
                {
                    // Sin movimiento pero sí marcar cuota
                    CuotaDeudaService.MarcarPagada(
                        proximaCuota.IdCuotaDeuda, null);
                }

                // Every successful payment path reaches this point, after any instalment marking,
                // so each accepted payment produces one log entry.
                LogService.Confirmar(
                    deuda.IdTenant,
                    deuda.IdUsuario,
                    "Deuda",
                    idDeuda,
                    deuda.IdAmbito);

                // The message depends only on whether this payment brought the debt to state 2.
                return nuevoEstado == 2
                    ? ResultadoOperacion.Ok(
                        "¡Deuda liquidada completamente!")
                    : ResultadoOperacion.Ok(
                        "Pago registrado correctamente.");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo(
                    "Error al registrar el pago: " + ex.Message, ex);
            }
        }

        // -------------------------------------------------------
        // Actualizar importe pagado directamente
        // -------------------------------------------------------

        /// <summary>
        /// Actualiza el importe pagado total sin registrar
        /// un movimiento.
        /// </summary>
        public static ResultadoOperacion ActualizarImportePagado(
            int idDeuda, decimal nuevoPagado)
        {
            try
            {
                // Zero is accepted and resets the paid amount to nothing.
                if (nuevoPagado < 0)
                    return ResultadoOperacion.Fallo(
                        "El importe no puede ser negativo.");

                var deuda = ObtenerPorId(idDeuda);
                if (deuda == null)
                    return ResultadoOperacion.Fallo(
                        "No se encontró la deuda.");

                // Reaching ImporteTotal forces state 2 and sets today's settlement date. Below it,
                // a settled debt goes back to 1 and any other state is kept; FechaLiquidacion is
                // cleared to NULL.
                var liquidada = nuevoPagado >= deuda.ImporteTotal;
                // For example, with ImporteTotal 500: setting 500 gives state 2, setting 300 on a
                // paid debt gives 1, and setting 300 on a debt in state 3 keeps 3.
                var nuevoEstado = liquidada
                    ? 2 : (deuda.Estado == 2 ? 1 : deuda.Estado);

                // Unlike RegistrarPago, the value replaces ImportePagado instead of being added to
                // it, and neither instalments nor movements are touched.
                const string sql = @"UPDATE Deuda SET
                                ImportePagado    = @importePagado,
                                Estado           = @estado,
                                FechaLiquidacion = @fechaLiquidacion
                            WHERE IdDeuda = @id;";

                var p = new Dictionary<string, object>
                {
                    { "@importePagado",    nuevoPagado },
                    { "@estado",           nuevoEstado },
                    { "@fechaLiquidacion", liquidada
                                            ? (object)DateTime.Today
                                                .ToString("yyyy-MM-dd")
                                            : DBNull.Value },
                    { "@id",               idDeuda }
                };

                // No log entry is written for this change, unlike RegistrarPago.
                DataProviderFactory.Instancia
                    .EjecutarComando(sql, p);

                return liquidada
                    ? ResultadoOperacion.Ok(
                        "¡Deuda liquidada completamente!")
                    : ResultadoOperacion.Ok(
                        "Importe actualizado correctamente.");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo(
                    "Error al actualizar importe: " + ex.Message, ex);
            }
        }

        // -------------------------------------------------------
        // Cambiar estado
        // -------------------------------------------------------

        /// <summary>
        /// Cambia el estado de una deuda manualmente.
        /// </summary>
        public static ResultadoOperacion CambiarEstado(
            int idDeuda, int nuevoEstado)
        {
            try
            {
                // Only states 1 to 4 are accepted. The method neither checks that the debt exists
                // nor adjusts ImportePagado or FechaLiquidacion, so setting 2 here leaves both as
                // they were.
                if (nuevoEstado < 1 || nuevoEstado > 4)
                    return ResultadoOperacion.Fallo(
                        "Estado no válido.");

                const string sql = @"UPDATE Deuda
                            SET Estado = @estado
                            WHERE IdDeuda = @id;";

                var p = new Dictionary<string, object>
                {
                    { "@estado", nuevoEstado },
                    { "@id",     idDeuda }
                };

                DataProviderFactory.Instancia
                    .EjecutarComando(sql, p);

                return ResultadoOperacion.Ok(
                    "Estado actualizado correctamente.");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo(
                    "Error al cambiar estado: " + ex.Message, ex);
            }
        }

        // -------------------------------------------------------
        // Editar
        // -------------------------------------------------------

        public static ResultadoOperacion Editar(Deuda deuda)
        {
            try
            {
                // Validation runs against the object passed in, including its FechaInicio,
                // although FechaInicio itself is not updated.
                var v = Validar(deuda);
                if (!v.Exitoso) return v;

                // Direccion, Estado, FechaInicio, FechaLiquidacion, Activo and the owner ids are
                // not in the SET list, so an edit cannot change them. ImportePagado is written as
                // given, without recomputing Estado or FechaLiquidacion and without touching the
                // instalment schedule.
                const string sql = @"UPDATE Deuda SET
                            Nombre           = @nombre,
                            Descripcion      = @descripcion,
                            Tipo             = @tipo,
                            ImporteTotal     = @importeTotal,
                            ImportePagado    = @importePagado,
                            TipoInteres      = @tipoInteres,
                            NumeroCuotas     = @numeroCuotas,
                            ImporteCuota     = @importeCuota,
                            DiaPago          = @diaPago,
                            FechaVencimiento = @fechaVencimiento,
                            Acreedor         = @acreedor,
                            RutaDocumento    = @rutaDocumento
                        WHERE IdDeuda = @id;";

                var p = new Dictionary<string, object>
                {
                    { "@nombre",           deuda.Nombre },
                    { "@descripcion",      (object?)deuda.Descripcion
                                           ?? DBNull.Value },
                    { "@tipo",             deuda.Tipo },
                    { "@importeTotal",     deuda.ImporteTotal },
                    { "@importePagado",    deuda.ImportePagado },
                    { "@tipoInteres",      deuda.TipoInteres },
                    { "@numeroCuotas",     deuda.NumeroCuotas.HasValue
                                           ? (object)deuda.NumeroCuotas.Value
                                           : DBNull.Value },
                    { "@importeCuota",     deuda.ImporteCuota.HasValue
                                           ? (object)deuda.ImporteCuota.Value
                                           : DBNull.Value },
                    { "@diaPago",          deuda.DiaPago.HasValue
                                           ? (object)deuda.DiaPago.Value
                                           : DBNull.Value },
                    { "@fechaVencimiento", deuda.FechaVencimiento.HasValue
                                           ? (object)deuda.FechaVencimiento
                                               .Value.ToString("yyyy-MM-dd")
                                           : DBNull.Value },
                    { "@acreedor",         (object?)deuda.Acreedor
                                           ?? DBNull.Value },
                    { "@rutaDocumento",    (object?)deuda.RutaDocumento
                                           ?? DBNull.Value },
                    { "@id",               deuda.IdDeuda }
                };

                DataProviderFactory.Instancia
                    .EjecutarComando(sql, p);

                // The row is read after the update to get tenant, user and ámbito for the log. If
                // no row is found, the edit still reports success but nothing is logged.
                var original = ObtenerPorId(deuda.IdDeuda);
                if (original != null)
                    LogService.Modificar(
                        original.IdTenant,
                        original.IdUsuario,
                        "Deuda",
                        deuda.IdDeuda,
                        null, null,
                        original.IdAmbito);

                return ResultadoOperacion.Ok(
                    "Deuda actualizada correctamente.");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo(
                    "Error al editar la deuda: " + ex.Message, ex);
            }
        }

        // -------------------------------------------------------
        // Eliminar (soft delete)
        // -------------------------------------------------------

        public static ResultadoOperacion Desactivar(int idDeuda)
        {
            // The row is read before the UPDATE so the log entry has tenant, user and ámbito. The
            // row stays in the table with Activo 0, which ObtenerTodas, ObtenerPendientes and
            // ResumenDeudas filter out but ObtenerPorId does not.
            var original = ObtenerPorId(idDeuda);

            try
            {
                const string sql = @"UPDATE Deuda
                            SET Activo = 0
                            WHERE IdDeuda = @id;";

                var p = new Dictionary<string, object>
                {
                    { "@id", idDeuda }
                };

                DataProviderFactory.Instancia
                    .EjecutarComando(sql, p);

                // An id that does not exist changes no rows and writes no log, yet the result is
                // still Ok.
                if (original != null)
                    LogService.Eliminar(
                        original.IdTenant,
                        original.IdUsuario,
                        "Deuda",
                        idDeuda,
                        original.IdAmbito);

                return ResultadoOperacion.Ok(
                    "Deuda eliminada correctamente.");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion.Fallo(
                    "Error al eliminar la deuda: " + ex.Message, ex);
            }
        }

        // -------------------------------------------------------
        // Validación
        // -------------------------------------------------------

        private static ResultadoOperacion Validar(Deuda deuda)
        {
            // Checks run in order and the first failure is returned. Tipo must be from 1 to 5, and
            // a due date equal to the start date is rejected just like an earlier one.
            if (string.IsNullOrWhiteSpace(deuda.Nombre))
                return ResultadoOperacion.Fallo(
                    "El nombre de la deuda es obligatorio.");

            if (deuda.ImporteTotal <= 0)
                return ResultadoOperacion.Fallo(
                    "El importe total debe ser mayor que cero.");

            if (deuda.Direccion != 1 && deuda.Direccion != 2)
                return ResultadoOperacion.Fallo(
                    "La dirección no es válida. Usa 1 (Debo yo) " +
                    "o 2 (Me deben).");

            if (deuda.Tipo < 1 || deuda.Tipo > 5)
                return ResultadoOperacion.Fallo(
                    "El tipo de deuda no es válido.");

            if (deuda.FechaVencimiento.HasValue &&
                deuda.FechaVencimiento.Value <= deuda.FechaInicio)
                return ResultadoOperacion.Fallo(
                    "La fecha de vencimiento debe ser posterior " +
                    "a la fecha de inicio.");

            // Success carries an empty message; Crear and Editar only look at Exitoso.
            return ResultadoOperacion.Ok("");
        }

        // -------------------------------------------------------
        // Mapeo
        // -------------------------------------------------------

        private static Deuda MapearDeuda(DataRow fila)
        {
            // tipoInteres decides after construction whether to call
            // CuotaDeudaService.ContarPagadas. Debts with zero or negative interest keep the
            // model's default CuotasPagadasSchedule and cost no extra query.
            var idDeuda     = Convert.ToInt32(fila["IdDeuda"]);
            var tipoInteres = Convert.ToDecimal(fila["TipoInteres"]);

            // Nullable columns are compared with DBNull before conversion. Non-nullable ones are
            // converted directly, so a NULL in one of them makes Convert throw and the whole query
            // call fails.
            var deuda = new Deuda
            {
                IdDeuda     = idDeuda,
                IdTenant    = Convert.ToInt32(fila["IdTenant"]),
                IdAmbito    = Convert.ToInt32(fila["IdAmbito"]),
                IdUsuario   = Convert.ToInt32(fila["IdUsuario"]),
                Nombre      = fila["Nombre"].ToString()!,
                Descripcion = fila["Descripcion"] == DBNull.Value
                              ? null : fila["Descripcion"].ToString(),
                Tipo        = Convert.ToInt32(fila["Tipo"]),
                Direccion   = Convert.ToInt32(fila["Direccion"]),
                ImporteTotal  = Convert.ToDecimal(fila["ImporteTotal"]),
                ImportePagado = Convert.ToDecimal(fila["ImportePagado"]),
                TipoInteres   = Convert.ToDecimal(fila["TipoInteres"]),
                NumeroCuotas  = fila["NumeroCuotas"] == DBNull.Value
                                ? null
                                : Convert.ToInt32(fila["NumeroCuotas"]),
                ImporteCuota  = fila["ImporteCuota"] == DBNull.Value
                                ? null
                                : Convert.ToDecimal(fila["ImporteCuota"]),
                DiaPago       = fila["DiaPago"] == DBNull.Value
                                ? null
                                : Convert.ToInt32(fila["DiaPago"]),
                FechaInicio      = Convert.ToDateTime(
                                    fila["FechaInicio"]),
                FechaVencimiento = fila["FechaVencimiento"] == DBNull.Value
                                   ? null
                                   : Convert.ToDateTime(
                                       fila["FechaVencimiento"]),
                FechaLiquidacion = fila["FechaLiquidacion"] == DBNull.Value
                                   ? null
                                   : Convert.ToDateTime(
                                       fila["FechaLiquidacion"]),
                Estado        = Convert.ToInt32(fila["Estado"]),
                Acreedor      = fila["Acreedor"] == DBNull.Value
                                ? null : fila["Acreedor"].ToString(),
                RutaDocumento = fila["RutaDocumento"] == DBNull.Value
                                ? null : fila["RutaDocumento"].ToString(),
                Activo        = Convert.ToBoolean(fila["Activo"]),
                FechaCreacion = Convert.ToDateTime(fila["FechaCreacion"])
            };

            // Si tiene schedule, calcular cuotas pagadas dinámicamente
            // para mostrar "N de M" correctamente
            if (tipoInteres > 0)
                deuda.CuotasPagadasSchedule =
                    CuotaDeudaService.ContarPagadas(idDeuda);

            // The returned object is new and detached: changing it has no effect on the database
            // until it is passed to Editar.
            return deuda;
        }
    }
}
