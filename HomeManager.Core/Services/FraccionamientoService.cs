/*
 * Stores, queries and settles credit-card instalment plans, each kept as a FraccionamientoCredito
 * row plus one Movimiento row per instalment linked back through IdFraccionamiento. Crear
 * validates and inserts the plan, reads the new id, generates the dated instalments and, when
 * given one, marks the source purchase with state 4 and the plan id. MarcarCuotaPagada, Finalizar
 * and Cancelar then move instalments and the plan through their states. The plan's CuotasPagadas
 * counter is only advanced by MarcarCuotaPagada, and DisponibleFraccionamiento relies on it. All
 * reads map rows through Mapear or MovimientoService.MapearPublico.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using HomeManager.Models;
using HomeManager.Repositories;  using HomeManager.Helpers;

namespace HomeManager.Services;

/// <summary>
/// Gestión de fraccionamientos de crédito sobre tarjetas de crédito.
/// </summary>
public static class FraccionamientoService
{
    // ═════════════════════════════════════════════════════════════════════════
    // CONSULTAS
    // ═════════════════════════════════════════════════════════════════════════

    public static List<FraccionamientoCredito> ObtenerTodos(int idAmbito)
    {
        // Lists every plan still flagged Activo in the scope, whatever its Estado, newest first.
        // Completed plans (Estado 2) stay in this list, while cancelled ones (Activo 0) drop out.
        // The LEFT JOIN keeps a plan even when its account row is gone; NombreCuenta is then null
        // and Mapear turns it into an empty string.
        return EjecutarLista(
            "SELECT f.*, c.Nombre AS NombreCuenta\r\n                        FROM FraccionamientoCredito f\r\n                        LEFT JOIN Cuenta c ON f.IdCuenta = c.IdCuenta\r\n                        WHERE f.IdAmbito = @idAmbito AND f.Activo = 1\r\n                        ORDER BY f.FechaCreacion DESC;",
            new() { ["@idAmbito"] = idAmbito });
    }

    public static List<FraccionamientoCredito> ObtenerActivos(int idAmbito)
    {
        // Same as ObtenerTodos but restricted to Estado 1, the state Crear writes, so completed
        // and cancelled plans are excluded; ordered by first instalment date so the
        // earliest-running plans come first.
        return EjecutarLista(
            "SELECT f.*, c.Nombre AS NombreCuenta\r\n                        FROM FraccionamientoCredito f\r\n                        LEFT JOIN Cuenta c ON f.IdCuenta = c.IdCuenta\r\n                        WHERE f.IdAmbito = @idAmbito AND f.Activo = 1 AND f.Estado = 1\r\n                        ORDER BY f.FechaPrimeraCuota ASC;",
            new() { ["@idAmbito"] = idAmbito });
    }

    public static List<FraccionamientoCredito> ObtenerPorCuenta(int idCuenta)
    {
        // Filters by account instead of scope; it includes completed plans but not cancelled ones,
        // since Cancelar clears Activo.
        return EjecutarLista(
            "SELECT f.*, c.Nombre AS NombreCuenta\r\n                        FROM FraccionamientoCredito f\r\n                        LEFT JOIN Cuenta c ON f.IdCuenta = c.IdCuenta\r\n                        WHERE f.IdCuenta = @idCuenta AND f.Activo = 1\r\n                        ORDER BY f.FechaCreacion DESC;",
            new() { ["@idCuenta"] = idCuenta });
    }


    public static FraccionamientoCredito? ObtenerPorId(int id)
    {
        // Reads the row regardless of Activo or Estado, so cancelled and completed plans are still
        // returned. There is no join here, so the mapped NombreCuenta is always an empty string.
        const string sql =
            "SELECT * FROM FraccionamientoCredito\r\n                        WHERE IdFraccionamiento = @id;";
        var tabla = DataProviderFactory.Instancia
            .EjecutarConsulta(sql, new() { ["@id"] = id });
        return tabla.Rows.Count == 0 ? null : Mapear(tabla.Rows[0]);
    }

    /// <summary>
    /// Obtiene los movimientos generados para un fraccionamiento.
    /// </summary>
    public static List<Movimiento> ObtenerCuotas(int idFraccionamiento)
    {
        // The subquery excludes the source purchase, which MarcarOrigenPublico also links to the
        // plan through IdFraccionamiento. COALESCE to 0 keeps NOT IN from matching nothing when
        // IdMovimientoOrigen is null. An adjustment movement created by Finalizar carries the same
        // IdFraccionamiento, so it is listed here too.
        const string sql =
            "SELECT * FROM Movimiento\r\n                        WHERE IdFraccionamiento = @id\r\n                          AND IdMovimiento NOT IN (SELECT COALESCE(IdMovimientoOrigen, 0) FROM FraccionamientoCredito WHERE IdFraccionamiento = @id)\r\n                        ORDER BY FechaPrevista ASC;";
        var tabla = DataProviderFactory.Instancia
            .EjecutarConsulta(sql, new() { ["@id"] = idFraccionamiento });
        var lista = new List<Movimiento>();
        foreach (DataRow fila in tabla.Rows)
            lista.Add(MovimientoService.MapearPublico(fila));
        return lista;
    }

    /// <summary>
    /// Crédito disponible para fraccionar = límite fraccionamiento - fraccionado activo.
    /// </summary>
    public static decimal DisponibleFraccionamiento(int idCuenta)
    {
        var cuenta = CuentaService.ObtenerPorId(idCuenta);
        // A missing account or an account without a fractioning limit yields 0 available.
        if (cuenta?.LimiteFraccionamiento == null) return 0;

        // Outstanding debt is the unpaid instalment count times the plan's stored ImporteCuota,
        // over the account's open plans only (Estado 1, Activo 1). Edits made through
        // ActualizarImporteCuota change the Movimiento rows, not ImporteCuota, so they do not
        // affect this sum.
        const string sql =
            "SELECT COALESCE(SUM((NumCuotas - CuotasPagadas) * ImporteCuota), 0)\r\n                        FROM FraccionamientoCredito\r\n                        WHERE IdCuenta = @idCuenta AND Estado = 1 AND Activo = 1;";
        var total = DataProviderFactory.Instancia
            .EjecutarEscalar(sql, new() { ["@idCuenta"] = idCuenta });
        decimal usado = total != null ? Convert.ToDecimal(total) : 0m;
        // Example: limit 1000 and one open plan with 6 instalments of 50, 2 paid, gives used
        // 4*50=200 and available 800. If used exceeds the limit, the result is clamped to 0
        // instead of going negative.
        return Math.Max(0, cuenta.LimiteFraccionamiento.Value - usado);
    }

    // ═════════════════════════════════════════════════════════════════════════
    // CREAR
    // ═════════════════════════════════════════════════════════════════════════

    public static ResultadoOperacion Crear(FraccionamientoCredito f, int idUsuario)
    {
        try
        {
            // Validation failures are returned as they are, before any database work.
            var val = Validar(f);
            if (!val.Exitoso) return val;

            // Schema migrations are attempted before the insert, and any exception they raise is
            // swallowed so that creation can still proceed.
            try { HomeManager.Services.InicializacionService.AplicarMigracionesIncrementales(); } catch { }

            // CuotasPagadas, Estado and Activo are fixed to 0, 1 and 1 in the SQL itself, so
            // values set on the incoming object for them are ignored. Dates go in as yyyy-MM-dd
            // text, while FechaCreacion is passed as a DateTime.
            const string sqlInsert =
                "INSERT INTO FraccionamientoCredito (\r\n                                IdTenant, IdAmbito, IdCuenta,\r\n                                IdMovimientoOrigen, IdCategoria,\r\n                                Descripcion, Notas,\r\n                                ImporteTotal, NumCuotas,\r\n                                TasaInteresAnual, ImporteCuota,\r\n                                FechaPrimeraCuota, CuotasPagadas,\r\n                                ModoCuota, EsPromocion, FechaFinPromocion,\r\n                                Estado, Activo, FechaCreacion)\r\n                            VALUES (\r\n                                @idTenant, @idAmbito, @idCuenta,\r\n                                @idMovimientoOrigen, @idCategoria,\r\n                                @descripcion, @notas,\r\n                                @importeTotal, @numCuotas,\r\n                                @tasaInteresAnual, @importeCuota,\r\n                                @fechaPrimeraCuota, 0,\r\n                                @modoCuota, @esPromocion, @fechaFinPromocion,\r\n                                1, 1, @fechaCreacion);";

            DataProviderFactory.Instancia.EjecutarComando(sqlInsert, new()
            {
                ["@idTenant"]             = f.IdTenant,
                ["@idAmbito"]             = f.IdAmbito,
                ["@idCuenta"]             = f.IdCuenta,
                ["@idMovimientoOrigen"]   = (object?)f.IdMovimientoOrigen ?? DBNull.Value,
                ["@idCategoria"]          = f.IdCategoria,
                ["@descripcion"]          = f.Descripcion,
                ["@notas"]                = (object?)f.Notas ?? DBNull.Value,
                ["@importeTotal"]         = f.ImporteTotal,
                ["@numCuotas"]            = f.NumCuotas,
                ["@tasaInteresAnual"]     = f.TasaInteresAnual,
                ["@importeCuota"]         = f.ImporteCuota,
                ["@fechaPrimeraCuota"]    = f.FechaPrimeraCuota.ToString("yyyy-MM-dd"),
                ["@modoCuota"]            = f.ModoCuota,
                ["@esPromocion"]          = f.EsPromocion ? 1 : 0,
                ["@fechaFinPromocion"]    = (object?)f.FechaFinPromocion?.ToString("yyyy-MM-dd") ?? DBNull.Value,
                ["@fechaCreacion"]        = DateTime.Now,
            });

            // The new plan id is read immediately after the insert. GenerarCuotas and
            // MarcarMovimientoOrigenFraccionado both use it to link their movements to this plan.
            int idFrac = (int)DataProviderFactory.Instancia.UltimoIdInsertado();

            // ── Generar cuotas como Movimientos ────────────────────────────────
            GenerarCuotas(f, idFrac, idUsuario);

            // ── Marcar movimiento origen como convertido ───────────────────────
            if (f.IdMovimientoOrigen.HasValue)
                MarcarMovimientoOrigenFraccionado(f.IdMovimientoOrigen.Value, idFrac);

            // The log is written only after the instalments and the origin link succeed. Any
            // exception along the way is caught below and reported as a failed result instead of
            // propagating.
            LogService.Crear(f.IdTenant, idUsuario, "FraccionamientoCredito", idFrac, f.IdAmbito);
            return ResultadoOperacion.Ok("Fraccionamiento creado correctamente.", idFrac);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion.Fallo("Error al crear el fraccionamiento: " + ex.Message, ex);
        }
    }

    // ═════════════════════════════════════════════════════════════════════════
    // CUOTAS — acciones
    // ═════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Acceso autorizado para actualizar el importe de una cuota en la UI.
    /// </summary>
    
    public static ResultadoOperacion ActualizarImporteCuota(
        int idMovimientoCuota, decimal nuevoImporte, int idUsuario)
    {
        try
        {
            // Zero and negative amounts are rejected; the update itself does not check that the id
            // belongs to an instalment or to any particular plan.
            if (nuevoImporte <= 0)
                return ResultadoOperacion.Fallo("El importe de la cuota debe ser mayor que cero.");

            // Only the Movimiento amount changes. Finalizar sums these real amounts, so edits here
            // feed straight into the adjustment it computes.
            const string sql =
                "UPDATE Movimiento SET Importe = @importe\r\n                            WHERE IdMovimiento = @id;";
            DataProviderFactory.Instancia.EjecutarComando(sql, new()
            {
                ["@importe"] = nuevoImporte,
                ["@id"]      = idMovimientoCuota,
            });
            return ResultadoOperacion.Ok("Cuota actualizada.");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion.Fallo("Error al actualizar la cuota: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Marca una cuota como pagada al confirmar el Pago del movimiento.
    /// Llamar desde FraccionamientoPage cuando el usuario confirma la cuota.
    /// </summary>
    public static ResultadoOperacion MarcarCuotaPagada(
        int idMovimientoCuota, int idFraccionamiento, int idUsuario)
    {
        try
        {
            // Confirmar el movimiento de cuota (Tentativo → Pagado)
            const string sqlMov =
                "UPDATE Movimiento\r\n                               SET Estado = 3, FechaConfirmacion = @hoy\r\n                               WHERE IdMovimiento = @id;";
            // The instalment is set to state 3 with today's date as confirmation. Finalizar later
            // sums exactly the movements in state 3.
            DataProviderFactory.Instancia.EjecutarComando(sqlMov, new()
            {
                ["@hoy"] = DateTime.Today.ToString("yyyy-MM-dd"),
                ["@id"]  = idMovimientoCuota,
            });

            // Incrementar contador del fraccionamiento
            const string sqlFrac =
                "UPDATE FraccionamientoCredito\r\n                                SET CuotasPagadas = CuotasPagadas + 1\r\n                                WHERE IdFraccionamiento = @id;";
            // The counter is incremented on each call with no check of the movement's previous
            // state, so calling twice for the same instalment counts it twice.
            DataProviderFactory.Instancia.EjecutarComando(sqlFrac, new()
            {
                ["@id"] = idFraccionamiento,
            });

            // Si todas pagadas → completar automáticamente
            var frac = ObtenerPorId(idFraccionamiento);
            // The plan is reloaded so the comparison uses the incremented counter. Example:
            // NumCuotas 3 and the third call brings CuotasPagadas to 3, so the plan moves to
            // Estado 2 (completed).
            if (frac != null && frac.CuotasPagadas >= frac.NumCuotas)
                MarcarCompletado(idFraccionamiento);

            return ResultadoOperacion.Ok("Cuota marcada como pagada.");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion.Fallo("Error al marcar la cuota: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Finaliza el fraccionamiento: calcula ajuste por cuotas no pagadas,
    /// crea movimiento de ajuste si es necesario, cambia estado a Completado.
    /// </summary>
    public static ResultadoOperacion Finalizar(
        int idFraccionamiento, int idCategoria, int idUsuario)
    {
        try
        {
            // A missing plan and a plan whose EstaActivo is false both return a failure before
            // anything is changed.
            var frac = ObtenerPorId(idFraccionamiento);
            if (frac == null) return ResultadoOperacion.Fallo("Fraccionamiento no encontrado.");
            if (!frac.EstaActivo) return ResultadoOperacion.Fallo("El fraccionamiento no está activo.");

            // Calcular total realmente pagado en cuotas confirmadas
            const string sqlPagado =
                "SELECT COALESCE(SUM(Importe), 0)\r\n                                  FROM Movimiento\r\n                                  WHERE IdFraccionamiento = @id AND Estado = 3;";
            var pagado = DataProviderFactory.Instancia
                .EjecutarEscalar(sqlPagado, new() { ["@id"] = idFraccionamiento });
            // The paid total covers every state-3 movement linked to the plan; the source purchase
            // is in state 4 and is not counted. Example: ImporteTotal 600 and two paid instalments
            // of 210 give pagadoTotal 420 and diferencia -180.
            decimal pagadoTotal = pagado != null ? Convert.ToDecimal(pagado) : 0m;

            // Diferencia con lo originalmente previsto
            decimal diferencia = pagadoTotal - frac.ImporteTotal;

            // Cancelar cuotas pendientes (las no pagadas)
            CancelarCuotasPendientes(idFraccionamiento);

            // Crear movimiento de ajuste si hay diferencia significativa
            if (Math.Abs(diferencia) > 0.001m)
            {
                // The fetched account is not used in the movement built below.
                var cuenta = CuentaService.ObtenerPorId(frac.IdCuenta);
                // A positive diferencia creates a Tipo 1 movement, a negative one a Tipo 2
                // movement, in both cases for the absolute amount. In the example above, -180
                // produces a Tipo 2 movement of 180 dated today and already in state 3.
                bool esIngreso = diferencia > 0; // pagaste de más → ingreso de ajuste
                MovimientoService.Crear(new Movimiento
                {
                    IdTenant      = frac.IdTenant,
                    IdAmbito      = frac.IdAmbito,
                    IdCuenta      = frac.IdCuenta,
                    IdCategoria   = idCategoria,
                    IdUsuario     = idUsuario,
                    Tipo          = esIngreso ? 1 : 2,   // 1=Ingreso, 2=Gasto
                    Importe       = Math.Abs(diferencia),
                    Descripcion   = "Ajuste fraccionamiento — " + frac.Descripcion,
                    Estado        = 3,  // Pagado
                    FechaPrevista = DateTime.Today,
                    Periodicidad  = 0,
                    EsPlantilla   = false,
                    IdFraccionamiento = idFraccionamiento,
                    FechaCreacion = DateTime.Now,
                });
            }

            // Pending instalments were already moved to state 4 earlier, so once the plan is
            // completed only the paid instalments and any adjustment remain in state 3.
            MarcarCompletado(idFraccionamiento);

            // The 0.001 threshold matches the one that decided whether to create the adjustment,
            // so the message mentions an amount only when a movement was actually created. The
            // format string always shows a sign and two decimals, for example -180.00.
            string msgAjuste = Math.Abs(diferencia) > 0.001m
                ? $"Fraccionamiento finalizado. Ajuste de {diferencia:+0.00;-0.00} €."
                : "Fraccionamiento finalizado sin ajuste.";
            return ResultadoOperacion.Ok(msgAjuste);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion.Fallo("Error al finalizar: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Cancela el fraccionamiento y todas sus cuotas pendientes.
    /// El movimiento origen NO se restaura (el gasto original no se ejecutó en ningún momento).
    /// </summary>
    public static ResultadoOperacion Cancelar(int idFraccionamiento, int idUsuario)
    {
        try
        {
            var frac = ObtenerPorId(idFraccionamiento);
            if (frac == null) return ResultadoOperacion.Fallo("Fraccionamiento no encontrado.");

            // No EstaActivo check is made here, so an already completed or cancelled plan can be
            // cancelled again. Instalments already paid (state 3) are left untouched.
            CancelarCuotasPendientes(idFraccionamiento);

            // Estado 3 together with Activo 0 removes the plan from ObtenerTodos, ObtenerActivos,
            // ObtenerPorCuenta and the DisponibleFraccionamiento sum.
            const string sql =
                "UPDATE FraccionamientoCredito\r\n                            SET Estado = 3, Activo = 0\r\n                            WHERE IdFraccionamiento = @id;";
            DataProviderFactory.Instancia.EjecutarComando(sql, new() { ["@id"] = idFraccionamiento });

            // The cancellation is logged with LogService.Eliminar, the same entry as a deletion.
            LogService.Eliminar(frac.IdTenant, idUsuario, "FraccionamientoCredito", idFraccionamiento);
            return ResultadoOperacion.Ok("Fraccionamiento cancelado.");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion.Fallo("Error al cancelar: " + ex.Message, ex);
        }
    }

    // ═════════════════════════════════════════════════════════════════════════
    // PRIVADOS
    // ═════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Genera N movimientos de cuota a partir del fraccionamiento.
    /// Cada cuota es un Gasto con Estado=2 (Tentativo) fechado en cada mes correspondiente.
    /// Se referencia el padre via IdFraccionamiento (no IdMovimientoOrigen, que es para el original).
    /// </summary>
    private static void GenerarCuotas(
        FraccionamientoCredito f, int idFraccionamiento, int idUsuario)
    {
        // One movement is created per instalment, numbered from 1 to NumCuotas. Each movement's
        // description ends in (i/N), for example (2/6).
        for (int i = 1; i <= f.NumCuotas; i++)
        {
            // The offset is always taken from the first date, not from the previous instalment, so
            // month-end dates do not drift. Example: a first instalment on 31 January gives the
            // last day of February for i=2 and 31 March for i=3.
            var fechaCuota = f.FechaPrimeraCuota.AddMonths(i - 1);
            // Every instalment uses the plan's single ImporteCuota, so rounding between
            // ImporteTotal and NumCuotas*ImporteCuota is not corrected on any of them.
            MovimientoService.Crear(new Movimiento
            {
                IdTenant          = f.IdTenant,
                IdAmbito          = f.IdAmbito,
                IdCuenta          = f.IdCuenta,
                IdCategoria       = f.IdCategoria,
                IdUsuario         = idUsuario,
                Tipo              = 1,       // En Cuenta Virtual siempre Ingreso (es crédito)
                Importe           = f.ImporteCuota,
                Descripcion       = $"{f.Descripcion} ({i}/{f.NumCuotas})",
                Estado            = 2,       // Tentativo
                FechaPrevista     = fechaCuota,
                Periodicidad      = 0,
                EsPlantilla       = false,
                EsCuotaTarjeta    = true,
                NumeroCuotaTarjeta = i,
                TotalCuotasTarjeta = f.NumCuotas,
                IdFraccionamiento = idFraccionamiento,  // FK al fraccionamiento PADRE
            });
        }
    }

    private static void MarcarMovimientoOrigenFraccionado(int idMovimiento, int idFraccionamiento)
        => MarcarOrigenPublico(idMovimiento, idFraccionamiento);

    /// <summary>Marca un movimiento como origen de un fraccionamiento (Estado=4, IdFraccionamiento=X).</summary>
    public static void MarcarOrigenPublico(int idMovimiento, int idFraccionamiento)
    {
        // Sets the purchase to state 4 and links it to the plan. ObtenerCuotas excludes this
        // movement by id, and ObtenerMovimientosParaFraccionar stops offering it.
        const string sql =
            "UPDATE Movimiento\r\n                        SET IdFraccionamiento = @idFrac, Estado = 4\r\n                        WHERE IdMovimiento = @id;";
        DataProviderFactory.Instancia.EjecutarComando(sql, new()
        {
            ["@idFrac"] = idFraccionamiento,
            ["@id"]     = idMovimiento,
        });
    }

    /// <summary>Obtiene compras recientes no fraccionadas y no canceladas para la pantalla de fraccionamiento.</summary>
    public static List<Movimiento> ObtenerMovimientosParaFraccionar(int idCuenta)
    {
        // The database engine is read from the connection settings file on each call. When the
        // file is missing or names another engine, the SQL falls back to the LIMIT syntax.
        var config = ConfiguracionHelper.LeerJson<HomeManager.Repositories.ConexionConfig>(ConfiguracionHelper.RutaFicheroConexion);
        bool esSqlServer = config?.Motor == "SqlServer";
        var inicioSelect = esSqlServer ? "SELECT TOP 200" : "SELECT";
        var sufijo = esSqlServer ? "" : "\r\n                    LIMIT 200";

        // Offers only Tipo 1 movements of the account that are not in state 4 and are not yet
        // linked to any plan (null or 0), capped at the 200 with the latest FechaPrevista.
        string sql = $"{inicioSelect} * FROM Movimiento\r\n                    WHERE IdCuenta = @idCuenta\r\n                      AND Tipo = 1 AND Estado != 4\r\n                      AND (IdFraccionamiento IS NULL OR IdFraccionamiento = 0)\r\n                    ORDER BY FechaPrevista DESC{sufijo};";
        var tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql,
            new() { ["@idCuenta"] = idCuenta });
        // Rows are mapped with the same public mapper used for instalments in ObtenerCuotas.
        return tabla.Rows.Cast<DataRow>()
            .Select(MovimientoService.MapearPublico)
            .ToList();
    }

        /// <summary>Actualiza los campos editables de un fraccionamiento sin alterar cuotas ya generadas.</summary>
    public static ResultadoOperacion Editar(FraccionamientoCredito f, int idUsuario)
    {
        try
        {
            // Account, total amount, instalment count, first date, mode and counters are left out,
            // and the Movimiento rows already generated keep their amounts. A new ImporteCuota
            // therefore affects only DisponibleFraccionamiento.
            const string sql =
                "UPDATE FraccionamientoCredito\r\n                            SET IdCategoria      = @idCategoria,\r\n                                Descripcion      = @descripcion,\r\n                                Notas            = @notas,\r\n                                TasaInteresAnual = @tasa,\r\n                                ImporteCuota     = @cuota,\r\n                                EsPromocion      = @esPromocion,\r\n                                FechaFinPromocion = @fechaFinPromo\r\n                            WHERE IdFraccionamiento = @id;";

            // A null Notas or FechaFinPromocion is written as a database NULL. The flag is stored
            // as 1 or 0, as in Crear.
            DataProviderFactory.Instancia.EjecutarComando(sql, new()
            {
                ["@idCategoria"]  = f.IdCategoria,
                ["@descripcion"]  = f.Descripcion,
                ["@notas"]        = (object?)f.Notas ?? System.DBNull.Value,
                ["@tasa"]         = f.TasaInteresAnual,
                ["@cuota"]        = f.ImporteCuota,
                ["@esPromocion"]  = f.EsPromocion ? 1 : 0,
                ["@fechaFinPromo"]= (object?)f.FechaFinPromocion?.ToString("yyyy-MM-dd")
                                    ?? System.DBNull.Value,
                ["@id"]           = f.IdFraccionamiento,
            });

            // Logged with action code 2 through the general Registrar entry, unlike Crear and
            // Cancelar, which use dedicated log calls.
            LogService.Registrar(f.IdTenant, idUsuario, 2, "FraccionamientoCredito", f.IdAmbito, f.IdFraccionamiento);
            return ResultadoOperacion.Ok("Fraccionamiento actualizado correctamente.");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion.Fallo("Error al editar el fraccionamiento: " + ex.Message, ex);
        }
    }

    private static void CancelarCuotasPendientes(int idFraccionamiento)
    {
        // Moves only instalments in state 1 or 2 to state 4, leaving paid ones (state 3) as they
        // are. Both Finalizar and Cancelar call it before changing the plan's state.
        const string sql =
            "UPDATE Movimiento\r\n                        SET Estado = 4\r\n                        WHERE IdFraccionamiento = @id AND Estado IN (1, 2);";
        DataProviderFactory.Instancia.EjecutarComando(sql, new() { ["@id"] = idFraccionamiento });
    }

    private static void MarcarCompletado(int idFraccionamiento)
    {
        // Writes only Estado; Activo stays 1, so completed plans still appear in ObtenerTodos and
        // ObtenerPorCuenta.
        const string sql =
            "UPDATE FraccionamientoCredito\r\n                        SET Estado = 2\r\n                        WHERE IdFraccionamiento = @id;";
        DataProviderFactory.Instancia.EjecutarComando(sql, new() { ["@id"] = idFraccionamiento });
    }

    private static ResultadoOperacion Validar(FraccionamientoCredito f)
    {
        // Checks run in order and return the first failure, so only one message is reported at a
        // time.
        if (string.IsNullOrWhiteSpace(f.Descripcion))
            return ResultadoOperacion.Fallo("La descripción es obligatoria.");
        if (f.IdCuenta <= 0)
            return ResultadoOperacion.Fallo("Debe asociarse a una tarjeta de crédito.");
        if (f.IdCategoria <= 0)
            return ResultadoOperacion.Fallo("La categoría es obligatoria.");
        if (f.ImporteTotal <= 0)
            return ResultadoOperacion.Fallo("El importe total debe ser mayor que cero.");
        // A plan with fewer than 2 instalments is rejected. ImporteCuota is not checked against
        // ImporteTotal divided by NumCuotas.
        if (f.NumCuotas < 2)
            return ResultadoOperacion.Fallo("El mínimo son 2 cuotas.");
        if (f.ImporteCuota <= 0)
            return ResultadoOperacion.Fallo("El importe por cuota debe ser mayor que cero.");
        if (f.TasaInteresAnual < 0)
            return ResultadoOperacion.Fallo("La tasa de interés no puede ser negativa.");
        return ResultadoOperacion.Ok();
    }

    /// <summary>
    /// Shared by the three list queries; an empty result gives an empty list, not null.
    /// </summary>
    private static List<FraccionamientoCredito> EjecutarLista(
        string sql, Dictionary<string, object> parametros)
    {
        var tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, parametros);
        var lista = new List<FraccionamientoCredito>();
        foreach (DataRow fila in tabla.Rows)
            lista.Add(Mapear(fila));
        return lista;
    }

    private static FraccionamientoCredito Mapear(DataRow fila)
    {
        // Columns that can be null in the database become null properties. NombreCuenta is read
        // only when the query supplied it through the join and falls back to an empty string
        // otherwise, which is what ObtenerPorId always gets.
        return new FraccionamientoCredito
        {
            IdFraccionamiento  = Convert.ToInt32(fila["IdFraccionamiento"]),
            IdTenant           = Convert.ToInt32(fila["IdTenant"]),
            IdAmbito           = Convert.ToInt32(fila["IdAmbito"]),
            IdCuenta           = Convert.ToInt32(fila["IdCuenta"]),
            IdMovimientoOrigen = fila["IdMovimientoOrigen"] != DBNull.Value
                                     ? Convert.ToInt32(fila["IdMovimientoOrigen"]) : null,
            IdCategoria        = Convert.ToInt32(fila["IdCategoria"]),
            Descripcion        = fila["Descripcion"].ToString()!,
            Notas              = fila["Notas"] == DBNull.Value ? null : fila["Notas"].ToString(),
            ImporteTotal       = Convert.ToDecimal(fila["ImporteTotal"]),
            NumCuotas          = Convert.ToInt32(fila["NumCuotas"]),
            TasaInteresAnual   = Convert.ToDecimal(fila["TasaInteresAnual"]),
            ImporteCuota       = Convert.ToDecimal(fila["ImporteCuota"]),
            FechaPrimeraCuota  = Convert.ToDateTime(fila["FechaPrimeraCuota"]),
            CuotasPagadas      = Convert.ToInt32(fila["CuotasPagadas"]),
            ModoCuota          = Convert.ToInt32(fila["ModoCuota"]),
            EsPromocion        = Convert.ToBoolean(fila["EsPromocion"]),
            FechaFinPromocion  = fila["FechaFinPromocion"] != DBNull.Value
                                     ? Convert.ToDateTime(fila["FechaFinPromocion"]) : null,
            Estado             = Convert.ToInt32(fila["Estado"]),
            Activo             = Convert.ToBoolean(fila["Activo"]),
            FechaCreacion      = Convert.ToDateTime(fila["FechaCreacion"]),
            NombreCuenta       = fila.Table.Columns.Contains("NombreCuenta") && fila["NombreCuenta"] != DBNull.Value ? fila["NombreCuenta"].ToString()! : string.Empty,
        };
    }
}
