using HomeManager.Repositories;
using Serilog;

namespace HomeManager.Services
{
    /// <summary>
    /// Gestiona la tabla de vínculo MovimientoDeuda.
    /// Se usa cuando se marca un pago de tipo "Deuda" desde el formulario
    /// de movimiento: registra qué deuda está siendo abonada y con qué importe.
    ///
    /// Si el movimiento se elimina o edita, el pago vinculado se revierte
    /// con RevertirPagoSiVinculado.
    /// </summary>
    public static class MovimientoDeudaService
    {
        // ----------------------------------------------------------
        // ESCRITURA
        // ----------------------------------------------------------

        /// <summary>
        /// Crea un vínculo entre un Movimiento y una Deuda
        /// con el importe aplicado.
        /// Llamar dentro de la misma transacción que el movimiento.
        /// </summary>
        public static ResultadoOperacion Crear(int idMovimiento, int idDeuda,
            decimal importeAplicado)
        {
            try
            {

                // One row is inserted per call; this method does not check for an existing link,
                // so repeat calls for the same transaction add more rows.
                const string insert = @"INSERT INTO MovimientoDeuda (
                                IdMovimiento, IdDeuda,
                                ImporteAplicado, FechaCreacion)
                            VALUES (
                                @idMovimiento, @idDeuda,
                                @importeAplicado, @fechaCreacion);";

                var parametrosI = new Dictionary<string, object>
                {
                    { "@idMovimiento",    idMovimiento },
                    { "@idDeuda",         idDeuda },
                    { "@importeAplicado", importeAplicado },
                    { "@fechaCreacion",   DateTime.Now }
                };

                DataProviderFactory.Instancia.EjecutarComando(insert, parametrosI);
                // The log records the link with the amount applied, for tracing later reversals.
                Log.Information("[MovimientoDeuda] Vínculo creado: Mov {IdMov} → Deuda {IdDeuda} ({Importe}€)",
                    idMovimiento, idDeuda, importeAplicado);
                return ResultadoOperacion.Ok("Vínculo registrado correctamente.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[MovimientoDeuda] Error al crear vínculo");
                return ResultadoOperacion.Fallo(
                    "Error al registrar vínculo: " + ex.Message, ex);
            }
        }

        // ----------------------------------------------------------
        // SELECCIÓN
        // ----------------------------------------------------------

        /// <summary>
        /// Devuelve el vínculo (IdDeuda, ImporteAplicado) de un movimiento,
        /// o null si no existe vínculo con ninguna deuda.
        /// </summary>
        public static (int IdDeuda, decimal ImporteAplicado)? ObtenerPorMovimiento(int idMovimiento)
        {
            try
            {
                // Only the first row is read, so if a transaction has several links, only one of
                // them is seen.
                const string consulta = @"SELECT IdDeuda, ImporteAplicado
                            FROM MovimientoDeuda
                            WHERE IdMovimiento = @id;";

                var parametros = new Dictionary<string, object> { { "@id", idMovimiento } };
                var tabla = DataProviderFactory.Instancia.EjecutarConsulta(consulta, parametros);

                if (tabla.Rows.Count == 0) return null;
                var fila = tabla.Rows[0];
                return (Convert.ToInt32(fila["IdDeuda"]),
                        Convert.ToDecimal(fila["ImporteAplicado"]));
            }
            catch (Exception ex)
            {
                // A read error is logged and returned as null, which callers cannot tell apart
                // from "no link".
                Log.Warning(ex, "[MovimientoDeuda] Error al obtener vínculo del movimiento {Id}", idMovimiento);
                return null;
            }
        }

        // ----------------------------------------------------------
        // REVERSIÓN (al eliminar o editar un movimiento)
        // ----------------------------------------------------------

        /// <summary>
        /// Si el movimiento tiene un vínculo con una deuda, revierte
        /// el ImportePagado de esa deuda restando el importe vinculado.
        /// Llamar antes de eliminar o actualizar un movimiento.
        /// </summary>
        public static bool RevertirPagoSiVinculado(int idMovimiento)
{
    try
    {
        // Returns false both when there is no link and when the linked debt no longer exists,
        // leaving nothing changed.
        var vinculo = ObtenerPorMovimiento(idMovimiento);
        if (vinculo == null) return false;


        // Leer la deuda una sola vez
        var deuda = DeudaService.ObtenerPorId(vinculo.Value.IdDeuda);
        if (deuda == null) return false;

        // The paid amount is never taken below zero. Example: paid 80, applied 100 gives 0 instead
        // of -20.
        decimal nuevoPagado = Math.Max(0, deuda.ImportePagado - vinculo.Value.ImporteAplicado);
        // The link row itself is left in place; calling this twice for the same transaction
        // subtracts the amount twice.
        DeudaService.ActualizarImportePagado(vinculo.Value.IdDeuda, nuevoPagado);


        // The log shows the paid amount before and after, taken from the single read above.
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

        /// <summary>
        /// Actualiza o inserta el vínculo entre un movimiento y una deuda.
        /// Si ya existe vínculo, actualiza el importe aplicado.
        /// No modifica el ImportePagado de la deuda.
        /// </summary>
        public static ResultadoOperacion ActualizarOCrear(int idMovimiento, int idDeuda,
            decimal importeAplicado)
        {
            try
            {
                // Because a failed lookup also returns null, a read error leads to inserting a new
                // link.
                var existente = ObtenerPorMovimiento(idMovimiento);

                if (existente != null)
                {


                    // Both the debt and the amount are overwritten on every link row for the
                    // transaction; the debt's paid amount is left to the caller.
                    const string update = @"UPDATE MovimientoDeuda
                        SET ImporteAplicado = @importe,
                            IdDeuda         = @idDeuda
                        WHERE IdMovimiento  = @idMovimiento;";

                    var parametrosU = new Dictionary<string, object>
                    {
                        { "@importe",       importeAplicado },
                        { "@idDeuda",       idDeuda },
                        { "@idMovimiento",  idMovimiento }
                    };
                    DataProviderFactory.Instancia.EjecutarComando(update, parametrosU);
                    Log.Information("[MovimientoDeuda] Vínculo actualizado: Mov {IdMov} → Deuda {IdDeuda} ({Importe}€)",
                        idMovimiento, idDeuda, importeAplicado);
                }
                else
                {
                    // When no link exists, creation is delegated, and its result and log entry are
                    // returned as they are.
                    return Crear(idMovimiento, idDeuda, importeAplicado);
                }

                return ResultadoOperacion.Ok("Vínculo actualizado correctamente.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[MovimientoDeuda] Error al actualizar vínculo");
                return ResultadoOperacion.Fallo(
                    "Error al actualizar vínculo: " + ex.Message, ex);
            }
        }
    }
}
