/*
 * Answers budget questions for an ambit: which active budgets apply to a given year and month, how
 * much has been spent against each, and how many are fine, near their limit or over it. Reads go
 * through DataProviderFactory.Instancia with named parameters, and MapearPresupuesto turns each
 * row into a Presupuesto. ObtenerConGasto and ResumenEstado build on ObtenerPorAmbito and
 * CalcularGasto. Writes return a ResultadoOperacion instead of throwing and are recorded through
 * LogService. Creation runs Validar and then Existe before inserting, while removal only sets
 * Activo to 0, so the listing and duplicate queries filter on Activo = 1.
 */
using System.Data;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Repositories;

namespace HomeManager.Services;

/// <summary>
/// Servicio de gestión de presupuestos. Calcula el gasto real consultando
/// los movimientos y cruza con el presupuesto configurado.
/// </summary>
public static class PresupuestoService
{

    // =========================================================
    // CONSULTAS
    // =========================================================

    /// <summary>
    /// Obtiene todos los presupuestos activos de un ámbito
    /// que son relevantes para el periodo dado.
    /// </summary>
    public static List<Presupuesto> ObtenerPorAmbito(
        int idAmbito, int anio, int mes)
    {
        // Periodo 1 matches only the exact month and 3 matches the whole year. Periodo 2 matches
        // when the requested month falls in the quarter that contains the stored Mes. Where the
        // engine divides integers without a fraction, a stored Mes of 5 gives the range 4 to 6, so
        // requests for April, May or June all return that budget.
        const string sql = @"
            SELECT * FROM Presupuesto
            WHERE IdAmbito = @idAmbito AND Activo = 1
              AND (
                (Periodo = 1 AND Mes = @mes AND Anio = @anio)
                OR (Periodo = 2 AND Anio = @anio
                    AND @mes BETWEEN ((((Mes-1)/3)*3)+1)
                                AND  ((((Mes-1)/3)*3)+3))
                OR (Periodo = 3 AND Anio = @anio)
              )
            ORDER BY IdCategoria;";

        var parametros = new Dictionary<string, object>
        {
            { "@idAmbito", idAmbito },
            { "@anio",     anio     },
            { "@mes",      mes      }
        };

        // Each returned row becomes one Presupuesto, in IdCategoria order; no match yields an
        // empty list, not null.
        DataTable tabla = DataProviderFactory.Instancia
            .EjecutarConsulta(sql, parametros);

        var lista = new List<Presupuesto>();
        foreach (DataRow fila in tabla.Rows)
            lista.Add(MapearPresupuesto(fila));

        return lista;
    }

    /// <summary>
    /// Obtiene los presupuestos de un ámbito con el gasto
    /// calculado del periodo indicado.
    /// </summary>
    public static List<Presupuesto> ObtenerConGasto(
        int idAmbito, int anio, int mes)
    {
        // One extra scalar query runs per budget, so the cost grows with the number of budgets in
        // the ambit.
        List<Presupuesto> presupuestos = ObtenerPorAmbito(idAmbito, anio, mes);

        // ImporteGastado is filled in place on the objects just loaded, so callers get the budgets
        // and their spending in a single list.
        foreach (Presupuesto p in presupuestos)
            p.ImporteGastado = CalcularGasto(p, anio, mes);

        return presupuestos;
    }

    /// <summary>
    /// Obtiene un presupuesto por su ID.
    /// </summary>
    public static Presupuesto? ObtenerPorId(int idPresupuesto)
    {
        const string sql = @"SELECT * FROM Presupuesto
                        WHERE IdPresupuesto = @id;";

        var parametros = new Dictionary<string, object> { { "@id", idPresupuesto } };
        DataTable tabla = DataProviderFactory.Instancia.EjecutarConsulta(sql, parametros);

        // An unknown id returns null; an inactive row is still returned, since this query does not
        // filter on Activo.
        if (tabla.Rows.Count == 0) return null;
        return MapearPresupuesto(tabla.Rows[0]);
    }

    /// <summary>
    /// Comprueba si ya existe un presupuesto activo para
    /// la combinación ámbito+categoría+periodo+fecha indicada.
    /// </summary>
    public static bool Existe(int idAmbito, int idCategoria,
        int periodo, int anio, int mes)
    {
        // Periodo is compared with @periodo, so only budgets of the same kind count as duplicates:
        // annual ones clash on the year alone, quarterly ones on any month of the same quarter,
        // and the rest on the exact month.
        const string sql = @"SELECT COUNT(*) FROM Presupuesto
                        WHERE IdAmbito = @idAmbito
                          AND IdCategoria = @idCategoria
                          AND Periodo = @periodo
                          AND Anio = @anio
                          AND (Periodo = 3
                               OR (Periodo = 2 AND Mes BETWEEN @mesInicio AND @mesFin)
                               OR (Periodo <> 2 AND Periodo <> 3 AND Mes = @mes))
                          AND Activo = 1;";

        // This is the first month of the quarter that holds mes. For mes 8, (7 / 3) * 3 + 1 = 7,
        // so @mesInicio is 7 and @mesFin is 9.
        int mesInicioTrimestre = ((mes - 1) / 3) * 3 + 1;

        var parametros = new Dictionary<string, object>
        {
            { "@idAmbito",    idAmbito    },
            { "@idCategoria", idCategoria },
            { "@periodo",     periodo     },
            { "@anio",        anio        },
            { "@mes",         mes         },
            { "@mesInicio",   mesInicioTrimestre     },
            { "@mesFin",      mesInicioTrimestre + 2 }
        };

        // COUNT(*) comes back as one value whose numeric type depends on the provider, so
        // Convert.ToInt32 normalises it before the comparison.
        object? r = DataProviderFactory.Instancia.EjecutarEscalar(sql, parametros);
        return Convert.ToInt32(r) > 0;
    }

    /// <summary>
    /// Calcula cuánto se ha gastado en una categoría dentro
    /// de un ámbito para el periodo indicado.
    /// Solo cuenta movimientos de tipo Gasto que estén aprobados o aplicados.
    /// Tipo=1 (Gasto), Estado: 2=Aprobado, 3=Aplicado.
    /// </summary>
    public static decimal CalcularGasto(
        Presupuesto presupuesto, int anio, int mes)
    {
        // El motor de base de datos determina las funciones de fecha
        ConexionConfig? config = ConfiguracionHelper.LeerJson<ConexionConfig>(
            ConfiguracionHelper.RutaFicheroConexion);
        // The engine name is read from the connection file on every call. A null config or any
        // other Motor value leaves both flags false and selects the strftime branch.
        bool esSqlServer = config?.Motor == "SqlServer";
        bool esMySql = config?.Motor == "MariaDB" || config?.Motor == "MySQL";
        bool usaFuncionesFecha = esSqlServer || esMySql;

        // Filtro de fecha según periodo del presupuesto
        string filtroFecha;
        if (usaFuncionesFecha)
        {
            // Unknown Periodo values fall back to the monthly filter in both branches.
            switch (presupuesto.Periodo)
            {
                case Presupuesto.PeriodoMensual:
                    filtroFecha = "AND YEAR(m.FechaPrevista) = @anio " +
                                  "AND MONTH(m.FechaPrevista) = @mes";
                    break;
                case Presupuesto.PeriodoTrimestral:
                    filtroFecha = "AND YEAR(m.FechaPrevista) = @anio " +
                                  "AND MONTH(m.FechaPrevista) BETWEEN @mesInicio AND @mesFin";
                    break;
                case Presupuesto.PeriodoAnual:
                    filtroFecha = "AND YEAR(m.FechaPrevista) = @anio";
                    break;
                default:
                    filtroFecha = "AND YEAR(m.FechaPrevista) = @anio " +
                                  "AND MONTH(m.FechaPrevista) = @mes";
                    break;
            }
        }
        else
        {
            // strftime returns text, so year and month are compared as zero-padded strings such as
            // '2024' and '03'. That is why the parameters below are formatted with D4 and D2 for
            // this branch.
            switch (presupuesto.Periodo)
            {
                case Presupuesto.PeriodoMensual:
                    filtroFecha = "AND strftime('%Y', m.FechaPrevista) = @anio " +
                                  "AND strftime('%m', m.FechaPrevista) = @mes";
                    break;
                // The month text is cast to an integer here because BETWEEN compares it with the
                // integer quarter bounds.
                case Presupuesto.PeriodoTrimestral:
                    // Calcular los 3 meses del trimestre al que pertenece el mes actual
                    filtroFecha = "AND strftime('%Y', m.FechaPrevista) = @anio " +
                                  "AND CAST(strftime('%m', m.FechaPrevista) AS INTEGER) " +
                                  "BETWEEN @mesInicio AND @mesFin";
                    break;
                case Presupuesto.PeriodoAnual:
                    filtroFecha = "AND strftime('%Y', m.FechaPrevista) = @anio";
                    break;
                default:
                    filtroFecha = "AND strftime('%Y', m.FechaPrevista) = @anio " +
                                  "AND strftime('%m', m.FechaPrevista) = @mes";
                    break;
            }
        }

        // Only movements with Tipo 1 and Estado 2 or 3 are summed, matching the budget's category
        // and accounts of its ambit. COALESCE turns the NULL of an empty sum into 0.
        string sql = @"SELECT COALESCE(SUM(m.Importe), 0)
                         FROM Movimiento m
                         INNER JOIN Cuenta c ON m.IdCuenta = c.IdCuenta
                         WHERE c.IdAmbito = @idAmbito
                           AND m.IdCategoria = @idCategoria
                           AND m.Tipo = 1
                           AND m.Estado IN (2, 3)
                           " + filtroFecha + ";";

        // SUM() siempre devuelve una fila aunque no haya resultados
        // por eso no hace falta comprobar Rows.Count
        var parametros = new Dictionary<string, object>
        {
            { "@idAmbito",    presupuesto.IdAmbito    },
            { "@idCategoria", presupuesto.IdCategoria },
            { "@anio",        usaFuncionesFecha ? (object)anio : anio.ToString("D4") },
            { "@mes",         usaFuncionesFecha ? (object)mes  : mes.ToString("D2")  }
        };

        // Para el trimestral añadimos los meses del trimestre
        if (presupuesto.Periodo == Presupuesto.PeriodoTrimestral)
        {
            // The quarter is the one containing the budget's stored Mes, not the month that was
            // requested. A stored Mes of 4, 5 or 6 therefore sums months 4 to 6.
            int mesInicio = ((presupuesto.Mes - 1) / 3) * 3 + 1;
            // The quarterly filter reads only @mesInicio and @mesFin. These are passed as integers
            // in both branches, matching MONTH() and the CAST in the strftime filter.
            parametros["@mes"] = usaFuncionesFecha ? (object)0 : "00";
            parametros.Add("@mesInicio", mesInicio);
            parametros.Add("@mesFin", mesInicio + 2);
        }

        // ExecuteScalar devuelve un valor sin DataTable
        object? resultado = DataProviderFactory.Instancia
            .EjecutarEscalar(sql, parametros);

        // Convert.ToDecimal accepts whatever numeric type the provider returns for SUM; a null or
        // DBNull result is reported as no spending.
        if (resultado != null && resultado != DBNull.Value)
            return Convert.ToDecimal(resultado);

        return 0m;
    }

    /// <summary>
    /// Cuenta los presupuestos en estado Ok,
    /// En aviso y Excedido del ámbito.
    /// </summary>
    public static (int ok, int enAviso, int excedido) ResumenEstado(
        int idAmbito, int anio, int mes)
    {
        List<Presupuesto> presupuestos = ObtenerConGasto(idAmbito, anio, mes);

        int ok = 0, enAviso = 0, excedido = 0;

        foreach (Presupuesto p in presupuestos)
        {
            // The checks run in order, so a budget that is both exceeded and in warning counts
            // only as exceeded. The three totals add up to the number of budgets loaded.
            if (p.EstaExcedido) excedido++;
            else if (p.EstaEnAviso) enAviso++;
            else ok++;
        }

        return (ok, enAviso, excedido);
    }

    // =========================================================
    // CRUD
    // =========================================================

    /// <summary>
    /// Crea un nuevo presupuesto. Comprueba que no exista
    /// ya uno activo para la misma combinación.
    /// </summary>
    public static ResultadoOperacion Crear(Presupuesto presupuesto)
    {
        try
        {
            // Validaciones
            ResultadoOperacion validacion = Validar(presupuesto);
            // Validation failures return before any database access.
            if (!validacion.Exitoso) return validacion;

            // Comprobar duplicado
            if (Existe(presupuesto.IdAmbito, presupuesto.IdCategoria,
                presupuesto.Periodo, presupuesto.Anio, presupuesto.Mes))
            {
                // Existe receives the budget's own month, so for a quarterly budget any active
                // quarterly one in the same quarter blocks the insert.
                return ResultadoOperacion.Fallo(
                    "Ya existe un presupuesto para esa categoría en ese periodo.");
            }

            // New rows are always inserted as active, and FechaCreacion takes local time from
            // DateTime.Now.
            const string sql = @"INSERT INTO Presupuesto (
                                IdTenant, IdAmbito, IdCategoria,
                                IdUsuario, Importe, Periodo,
                                Mes, Anio, Activo, FechaCreacion)
                            VALUES (
                                @idTenant, @idAmbito, @idCategoria,
                                @idUsuario, @importe, @periodo,
                                @mes, @anio, 1, @fechaCreacion);";

            var parametros = new Dictionary<string, object>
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

            DataProviderFactory.Instancia.EjecutarComando(sql, parametros);
            // The new id is read right after the insert on the same provider instance, so these
            // two calls must stay in this order.
            int idNuevo = (int)DataProviderFactory.Instancia.UltimoIdInsertado();

            // An exception from LogService.Crear is also caught below and returned as Fallo.
            LogService.Crear(
                presupuesto.IdTenant, presupuesto.IdUsuario,
                "Presupuesto", idNuevo, presupuesto.IdAmbito);

            return ResultadoOperacion.Ok("Presupuesto creado correctamente.", idNuevo);
        }
        catch (Exception ex)
        {
            // Any exception becomes a Fallo that carries the exception, so callers check Exitoso
            // rather than catching.
            return ResultadoOperacion.Fallo(
                $"Error al crear el presupuesto: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Actualiza el importe de un presupuesto existente.
    /// </summary>
    public static ResultadoOperacion Editar(Presupuesto presupuesto)
    {
        try
        {
            // Only the amount is validated and written; ambit, category, period and dates stay as
            // they were created.
            if (presupuesto.Importe <= 0)
                return ResultadoOperacion.Fallo("El importe debe ser mayor que cero.");

            const string sql = @"UPDATE Presupuesto SET Importe = @importe
                            WHERE IdPresupuesto = @id;";

            var parametros = new Dictionary<string, object>
            {
                { "@importe", presupuesto.Importe       },
                { "@id",      presupuesto.IdPresupuesto }
            };

            DataProviderFactory.Instancia.EjecutarComando(sql, parametros);

            // The log uses the IdTenant, IdUsuario and IdAmbito carried by the passed object, not
            // values read back from the database.
            LogService.Modificar(presupuesto.IdTenant, presupuesto.IdUsuario,
                "Presupuesto", presupuesto.IdPresupuesto,
                null, null, presupuesto.IdAmbito);

            return ResultadoOperacion.Ok("Presupuesto actualizado correctamente.");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion.Fallo(
                $"Error al editar el presupuesto: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Desactiva un presupuesto (borrado lógico).
    /// </summary>
    public static ResultadoOperacion Desactivar(int idPresupuesto)
    {
        try
        {
            // Obtener el presupuesto para el log
            Presupuesto? p = ObtenerPorId(idPresupuesto);

            // The row was loaded first because its tenant, user and ambit are needed for the log
            // entry after the update.
            const string sql = @"UPDATE Presupuesto SET Activo = 0
                            WHERE IdPresupuesto = @id;";

            var parametros = new Dictionary<string, object> { { "@id", idPresupuesto } };
            DataProviderFactory.Instancia.EjecutarComando(sql, parametros);

            // When the id does not exist, the update changes nothing, no log entry is written and
            // Ok is still returned.
            if (p != null)
                LogService.Eliminar(p.IdTenant, p.IdUsuario,
                    "Presupuesto", idPresupuesto, p.IdAmbito);

            return ResultadoOperacion.Ok("Presupuesto eliminado correctamente.");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion.Fallo(
                $"Error al eliminar el presupuesto: {ex.Message}", ex);
        }
    }

    // =========================================================
    // PRIVADOS
    // =========================================================

    /// <summary>
    /// Valida los datos mínimos antes de crear un presupuesto.
    /// </summary>
    private static ResultadoOperacion Validar(Presupuesto p)
    {
        // Checks run in this order and return the first failure; IdAmbito is not checked here.
        if (p.IdCategoria <= 0)
            return ResultadoOperacion.Fallo("Debes seleccionar una categoría.");

        if (p.Importe <= 0)
            return ResultadoOperacion.Fallo("El importe debe ser mayor que cero.");

        // Periodo must be 1, 2 or 3, the values the SQL filters above distinguish.
        if (p.Periodo < 1 || p.Periodo > 3)
            return ResultadoOperacion.Fallo("El periodo no es válido.");

        // The year range is inclusive, so both 2000 and 2100 pass.
        if (p.Anio < 2000 || p.Anio > 2100)
            return ResultadoOperacion.Fallo("El año no es válido.");

        // Mes is range-checked only for monthly budgets. Quarterly and annual budgets store it
        // unchecked, yet a quarterly budget's Mes still decides which quarter it covers.
        if (p.Periodo == Presupuesto.PeriodoMensual)
        {
            if (p.Mes < 1 || p.Mes > 12)
                return ResultadoOperacion.Fallo("El mes no es válido.");
        }

        // MapearPresupuesto needs every mapped column to be non-null, because Convert throws on
        // DBNull for these types.
        return ResultadoOperacion.Ok();
    }

    /// <summary>
    /// Mapea una fila de DataRow a un objeto Presupuesto.
    /// </summary>
    private static Presupuesto MapearPresupuesto(DataRow fila) => new()
    {
        IdPresupuesto = Convert.ToInt32(fila["IdPresupuesto"]),
        IdTenant = Convert.ToInt32(fila["IdTenant"]),
        IdAmbito = Convert.ToInt32(fila["IdAmbito"]),
        IdCategoria = Convert.ToInt32(fila["IdCategoria"]),
        IdUsuario = Convert.ToInt32(fila["IdUsuario"]),
        Importe = Convert.ToDecimal(fila["Importe"]),
        Periodo = Convert.ToInt32(fila["Periodo"]),
        Mes = Convert.ToInt32(fila["Mes"]),
        Anio = Convert.ToInt32(fila["Anio"]),
        Activo = Convert.ToBoolean(fila["Activo"]),
        FechaCreacion = Convert.ToDateTime(fila["FechaCreacion"])
    };
}
