/*
 * Keeps the MovimientoDeuda table, which links a movement to the debt it pays, using the shared
 * DataProviderFactory.Instancia provider for every statement. Crear inserts a link and returns its
 * new id. ObtenerPorMovimiento reads a movement's link, and both ActualizarOCrear and
 * RevertirPagoSiVinculado start from that lookup: the first chooses between an UPDATE and Crear,
 * the second uses it to undo the payment on the debt and its installments. Each public method
 * catches its own exceptions, logs them through Serilog and reports failure in its return value
 * instead of throwing.
 */
using HomeManager.Repositories;
using HomeManager.Models;
using Serilog;

namespace HomeManager.Services;

/// <summary>
/// Gestiona el vínculo N:1 entre movimientos y deudas/préstamos.
/// Un movimiento puede vincularse a una deuda para descontar automáticamente
/// el importe del pendiente de dicha deuda.
/// </summary>
public static class MovimientoDeudaService
{
    // -------------------------------------------------------------------
    // Crear vínculo
    // -------------------------------------------------------------------

    public static ResultadoOperacion Crear(int idMovimiento, int idDeuda, decimal importeAplicado, decimal capitalAplicado)
    {
        try
        {
            const string sql = @"INSERT INTO MovimientoDeuda (
                                IdMovimiento, IdDeuda,
                                ImporteAplicado, CapitalAplicado, FechaCreacion)
                            VALUES (
                                @idMovimiento, @idDeuda,
                                @importeAplicado, @capitalAplicado, @fechaCreacion);";

            var parametros = new Dictionary<string, object?>
            {
                ["@idMovimiento"]   = idMovimiento,
                ["@idDeuda"]        = idDeuda,
                ["@importeAplicado"]= importeAplicado,
                ["@capitalAplicado"]= capitalAplicado,
                ["@fechaCreacion"]  = DateTime.Now
            };

            DataProviderFactory.Instancia.EjecutarComando(sql, parametros);
            // Called on the same shared provider right after the INSERT, with no other command in
            // between, and cast to int to fill the result.
            var id = (int)DataProviderFactory.Instancia.UltimoIdInsertado();

            Log.Information("[MovimientoDeuda] Vínculo creado: Mov {IdMov} → Deuda {IdDeuda} ({Importe}€, capital {Capital}€)",
                idMovimiento, idDeuda, importeAplicado, capitalAplicado);
            // On success the message is empty and the new IdMovimientoDeuda travels as the result
            // value; ActualizarOCrear returns a text message instead.
            return ResultadoOperacion.Ok("", id);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[MovimientoDeuda] Error al crear vínculo");
            return ResultadoOperacion.Fallo("Error al registrar vínculo: " + ex.Message, ex);
        }
    }

    // -------------------------------------------------------------------
    // Consultar vínculo de un movimiento
    // -------------------------------------------------------------------

    /// <summary>Devuelve el vínculo si existe, o null si el movimiento no está vinculado a ninguna deuda.</summary>
    public static (int IdMovimientoDeuda, int IdDeuda, decimal ImporteAplicado, decimal CapitalAplicado)? ObtenerPorMovimiento(int idMovimiento)
    {
        const string sql = """
            SELECT IdMovimientoDeuda, IdDeuda, ImporteAplicado, CapitalAplicado
            FROM MovimientoDeuda
            WHERE IdMovimiento = @id;
            """;
        try
        {
            var dt = DataProviderFactory.Instancia.EjecutarConsulta(sql, new Dictionary<string, object?> { ["@id"] = idMovimiento });
            // Only the first returned row is read, so one link per movement is assumed here.
            if (dt.Rows.Count == 0) return null;
            var fila = dt.Rows[0];
            var importe = Convert.ToDecimal(fila["ImporteAplicado"]);
            // A null CapitalAplicado falls back to the full applied amount, so a link with importe
            // 120 and no capital later reverts 120.
            var capital = fila["CapitalAplicado"] == DBNull.Value ? importe : Convert.ToDecimal(fila["CapitalAplicado"]);
            return (Convert.ToInt32(fila["IdMovimientoDeuda"]), Convert.ToInt32(fila["IdDeuda"]), importe, capital);
        }
        catch (Exception ex)
        {
            // A read error yields null as well, the same result callers get for a movement with no
            // link.
            Log.Warning(ex, "[MovimientoDeuda] Error al obtener vínculo del movimiento {Id}", idMovimiento);
            return null;
        }
    }

    // -------------------------------------------------------------------
    // Revertir pago de deuda al eliminar un movimiento
    // -------------------------------------------------------------------

    /// <summary>
    /// Si el movimiento estaba vinculado a una deuda, descuenta el importe aplicado
    /// de ImportePagado, restaura la cuota a "Pendiente" y borra el vínculo. Devuelve true si había vínculo.
    /// </summary>
    public static bool RevertirPagoSiVinculado(int idMovimiento)
    {
        try
        {
            // The steps below run as separate commands without a transaction, so an exception
            // partway leaves the earlier steps applied and returns false.
            var vinculo = ObtenerPorMovimiento(idMovimiento);
            if (!vinculo.HasValue) return false;

            var deuda = DeudaService.ObtenerPorId(vinculo.Value.IdDeuda);
            // If the linked debt no longer exists, the link is kept and false is returned, as if
            // there were no link.
            if (deuda == null) return false;

            // Revertir sobre el capital (sin intereses).
            var nuevoPagado = Math.Max(0m, deuda.ImportePagado - vinculo.Value.CapitalAplicado);
            // Only the capital part is subtracted and clamped at zero: paid 500 with capital 200
            // gives 300, while capital 600 gives 0 rather than -100.
            DeudaService.ActualizarImportePagado(vinculo.Value.IdDeuda, nuevoPagado);
            // Runs before the link row is deleted, since the installments are found through this
            // IdMovimientoDeuda.
            CuotaDeudaService.MarcarPendientePorMovimientoDeuda(vinculo.Value.IdMovimientoDeuda);
            // El vínculo revertido se borra, para que un segundo intento no descuente otra vez.
            DataProviderFactory.Instancia.EjecutarComando(
                "DELETE FROM MovimientoDeuda WHERE IdMovimientoDeuda = @id;",
                new Dictionary<string, object?> { ["@id"] = vinculo.Value.IdMovimientoDeuda });

            // Antes is the amount read before the update, so the log shows the change from old to
            // new paid amount.
            Log.Information("[MovimientoDeuda] Pago revertido: Deuda {IdDeuda} — {Antes}€ → {Despues}€",
                vinculo.Value.IdDeuda, deuda.ImportePagado, nuevoPagado);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[MovimientoDeuda] Error al revertir pago del movimiento {Id}", idMovimiento);
            return false;
        }
    }

    // -------------------------------------------------------------------
    // Actualizar vínculo
    // -------------------------------------------------------------------

    /// <summary>Actualiza el vínculo existente, o lo crea si no existía.</summary>
    public static ResultadoOperacion ActualizarOCrear(int idMovimiento, int idDeuda, decimal importeAplicado, decimal capitalAplicado)
    {
        try
        {
            var existente = ObtenerPorMovimiento(idMovimiento);

            if (existente.HasValue)
            {
                // Matches by IdMovimiento, so every link row of the movement is rewritten, while
                // the returned id is the one from the first row read.
                const string sql = @"UPDATE MovimientoDeuda
                        SET ImporteAplicado = @importe,
                            CapitalAplicado = @capital,
                            IdDeuda         = @idDeuda
                        WHERE IdMovimiento  = @idMovimiento;";
                var parametros = new Dictionary<string, object?>
                {
                    ["@importe"]     = importeAplicado,
                    ["@capital"]     = capitalAplicado,
                    ["@idDeuda"]     = idDeuda,
                    ["@idMovimiento"]= idMovimiento
                };
                DataProviderFactory.Instancia.EjecutarComando(sql, parametros);
                Log.Information("[MovimientoDeuda] Vínculo actualizado: Mov {IdMov} → Deuda {IdDeuda} ({Importe}€, capital {Capital}€)",
                    idMovimiento, idDeuda, importeAplicado, capitalAplicado);
                return ResultadoOperacion.Ok("Vínculo actualizado correctamente.", existente.Value.IdMovimientoDeuda);
            }

            // Also reached when the lookup failed, since that returns null too; Crear does its own
            // error handling and logging.
            return Crear(idMovimiento, idDeuda, importeAplicado, capitalAplicado);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[MovimientoDeuda] Error al actualizar vínculo");
            return ResultadoOperacion.Fallo("Error al actualizar vínculo: " + ex.Message, ex);
        }
    }
}
