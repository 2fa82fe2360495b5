using System.Data;
using System.Reflection;

using HomeManager.Repositories;

namespace HomeManager.Services;

/// <summary>
/// Migra todos los datos de la BD ACTIVA a un nuevo destino.
/// Lee TODO con el proveedor actual (origen) y escribe con uno nuevo (destino).
/// Solo se llama cuando el nuevo destino funciona correctamente.
/// </summary>
public static class MigracionBDService
{
    // Orden de tablas respetando dependencias de claves foráneas
    static readonly string[] OrdenTablas =
    [
        "Tenant",
        "Usuario",
        "Ambito",
        "UsuarioAmbito",
        "Categoria",
        "Cuenta",
        "CuentaUsuario",
        "CierreCredito",
        "Meta",
        "Movimiento",
        "TransferenciaInterna",
        "Alerta",
        "LogActividad",
        "Configuracion",
        "Presupuesto",
        "Deuda",
        "Garantia",
        "MovimientoPeriodico",
        "PlanPagoPeriodico",
        "MovimientoDeuda",
        "FraccionamientoCredito",
        "CuotaDeuda",
        "Documento"
    ];

    /// <summary>
    /// Realiza la migración. onProgreso es opcional y recibe (tablaActual, totalTablas, nombreTabla).
    /// Retorna null si tuvo éxito o un mensaje de error.
    /// </summary>
    public static string? Migrar(ConexionConfig configDestino, Action<ProgresoMigracion>? onProgreso = null)
    {
        var origen  = DataProviderFactory.Instancia;
        var destino = DataProviderFactory.CrearProveedor(configDestino);

        if (destino == null)
            return "No se pudo conectar al destino. Verifica los parámetros.";

        try
        {
            // 0. Destruir todo lo preexistente en el destino (esquema + datos).
            LimpiarDestino(destino, configDestino.Motor);

            // 1. Crear esquema en destino desde script embebido
            var scriptSql = ObtenerScript(configDestino.Motor);
            if (string.IsNullOrWhiteSpace(scriptSql))
                return $"No hay script SQL para el motor '{configDestino.Motor}'.";

            destino.EjecutarScript(scriptSql);
            InicializacionService.AplicarMigracionesIncrementales(destino, configDestino.Motor);

            // Borrar datos iniciales (insertados por el script) para poder copiar los del origen
            BorrarDatosIniciales(destino, configDestino.Motor);

            // 2. Transacción única → si algo falla, revertimos todo
            bool esSqlServer = configDestino.Motor == "SqlServer";
            destino.IniciarTransaccion();
            try
            {
                DesactivarFK(destino, configDestino.Motor);

                var tablas = OrdenTablas
                    .Where(t => origen.ExisteTabla(t))
                    .ToArray();

                for (int i = 0; i < tablas.Length; i++)
                {
                    var tabla = tablas[i];
                    var filas = MigrarTabla(origen, destino, tabla, esSqlServer);
                    onProgreso?.Invoke(new ProgresoMigracion
                    {
                        Tabla = tabla,
                        Filas = filas,
                        TablaActual = i + 1,
                        TotalTablas = tablas.Length
                    });
                }

                ReactivarFK(destino, configDestino.Motor);
                destino.ConfirmarTransaccion();
            }
            catch
            {
                destino.RevertirTransaccion();
                throw;
            }

            return null;
        }
        catch (Exception ex)
        {
            return $"Error durante la migración: {ex.Message}";
        }
    }

    // ── Migrar una tabla ──────────────────────────────────────────────────────
    private static int MigrarTabla(IDataProvider origen, IDataProvider destino,
                                    string tabla, bool esSqlServer)
    {
        var datos = origen.EjecutarConsulta($"SELECT * FROM {tabla};");
        if (datos.Rows.Count == 0) return 0;

        var columnas = datos.Columns.Cast<DataColumn>()
            .Select(c => c.ColumnName)
            .ToList();

        // En SQL Server los nombres van entre corchetes (Tenant.Plan es palabra reservada)
        var nombres   = string.Join(", ", esSqlServer ? columnas.Select(c => $"[{c}]") : columnas);
        var parametros = string.Join(", ", columnas.Select(c => $"@{c}"));

        if (esSqlServer)
            destino.EjecutarComando($"SET IDENTITY_INSERT {tabla} ON;");

        var sql = $"INSERT INTO {tabla} ({nombres}) VALUES ({parametros});";

        foreach (DataRow fila in datos.Rows)
        {
            var diccionario = new Dictionary<string, object?>();
            foreach (var col in columnas)
                diccionario[$"@{col}"] = fila[col] is DBNull ? (object)DBNull.Value : fila[col];

            destino.EjecutarComando(sql, diccionario);
        }

        if (esSqlServer)
            destino.EjecutarComando($"SET IDENTITY_INSERT {tabla} OFF;");

        return datos.Rows.Count;
    }

    // ── Borrar datos iniciales del destino ────────────────────────────────────
    private static void BorrarDatosIniciales(IDataProvider p, string motor)
    {
        DesactivarFK(p, motor);
        try
        {
            foreach (var tabla in Enumerable.Reverse(OrdenTablas))
            {
                if (!p.ExisteTabla(tabla)) continue;

                var sql = motor switch
                {
                    "SqlServer"          => $"DELETE FROM [{tabla}];",
                    "MariaDB" or "MySQL" => $"DELETE FROM `{tabla}`;",
                    _                    => $"DELETE FROM \"{tabla}\";"
                };
                try { p.EjecutarComando(sql); } catch { }
            }
        }
        finally
        {
            ReactivarFK(p, motor);
        }
    }

    // ── Destruir todo el esquema preexistente en el destino ───────────────────
    // Antes de crear el esquema fresco, el destino debe quedar en blanco: sin
    // restos de migraciones antiguas (índices, columnas, tablas) que descuadren
    // con la BD origen. Solo se llama justo antes de copiar, cuando el destino
    // ya está validado.
    private static void LimpiarDestino(IDataProvider p, string motor)
    {
        // Quitar las FK primero: son las que bloquean el borrado por orden.
        EliminarForeignKeys(p, motor);
        DesactivarFK(p, motor);
        try
        {
            foreach (var tabla in ObtenerTodasLasTablas(p, motor))
            {
                var sql = motor switch
                {
                    "SqlServer"          => $"DROP TABLE IF EXISTS [{tabla}];",
                    "MariaDB" or "MySQL" => $"DROP TABLE IF EXISTS `{tabla}`;",
                    _ => $"DROP TABLE IF EXISTS \"{tabla}\";"
                };
                try { p.EjecutarComando(sql); } catch { }
            }
        }
        finally
        {
            ReactivarFK(p, motor);
        }
    }

    // ── Listar TODAS las tablas de usuario del destino (no solo las migradas) ─
    // Incluye incluso tablas obsoletas o de migraciones antiguas para poder
    // destruir todo el esquema preexistente antes de copiar.
    private static List<string> ObtenerTodasLasTablas(IDataProvider p, string motor)
    {
        var sql = motor switch
        {
            "SqlServer" => "SELECT name FROM sys.tables WHERE type = 'U';",
            "MariaDB" or "MySQL" =>
                "SELECT table_name FROM information_schema.tables WHERE table_schema = DATABASE() AND table_type = 'BASE TABLE';",
            _ => "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%';"
        };

        var dt = p.EjecutarConsulta(sql);
        var lista = new List<string>();
        foreach (DataRow fila in dt.Rows)
            lista.Add(fila[0]!.ToString()!);
        return lista;
    }

    // ── Eliminar todas las claves foráneas del destino ────────────────────────
    private static void EliminarForeignKeys(IDataProvider p, string motor)
    {
        try
        {
            if (motor == "SqlServer")
            {
                var sql = """
                              SELECT f.name AS fk_name, t.name AS tabla
                              FROM sys.foreign_keys f
                              JOIN sys.tables t ON f.parent_object_id = t.object_id;
                              """;
                var dt = p.EjecutarConsulta(sql);
                foreach (DataRow fila in dt.Rows)
                {
                    var fkName = fila["fk_name"].ToString()!;
                    var tabla  = fila["tabla"].ToString()!;
                    try { p.EjecutarComando($"ALTER TABLE [{tabla}] DROP CONSTRAINT [{fkName}];"); } catch { }
                }
            }
            else if (motor is "MariaDB" or "MySQL")
            {
                var sql = """
                              SELECT constraint_name, table_name
                              FROM information_schema.table_constraints
                              WHERE constraint_type = 'FOREIGN KEY'
                              AND   table_schema = DATABASE();
                              """;
                var dt = p.EjecutarConsulta(sql);
                foreach (DataRow fila in dt.Rows)
                {
                    var fkName = fila["constraint_name"].ToString()!;
                    var tabla  = fila["table_name"].ToString()!;
                    try { p.EjecutarComando($"ALTER TABLE `{tabla}` DROP FOREIGN KEY `{fkName}`;"); } catch { }
                }
            }
        }
        catch { }
    }

    // ── Desactivar FK durante la copia ────────────────────────────────────────
    private static void DesactivarFK(IDataProvider p, string motor)
    {
        try
        {
            if (motor == "SQLite")
                p.EjecutarComando("PRAGMA foreign_keys = OFF;");
            else if (motor is "MariaDB" or "MySQL")
                p.EjecutarComando("SET FOREIGN_KEY_CHECKS = 0;");
        }
        catch { }
    }

    private static void ReactivarFK(IDataProvider p, string motor)
    {
        try
        {
            if (motor == "SQLite")
                p.EjecutarComando("PRAGMA foreign_keys = ON;");
            else if (motor is "MariaDB" or "MySQL")
                p.EjecutarComando("SET FOREIGN_KEY_CHECKS = 1;");
        }
        catch { }
    }

    // ── Leer script SQL embebido ──────────────────────────────────────────────
    private static string? ObtenerScript(string motor)
    {
        var nombreFichero = motor switch
        {
            "SQLite"    => "script_sqlite.sql",
            "MariaDB" or "MySQL" => "script_mariadb.sql",
            "SqlServer" => "script_sqlserver.sql",
            _           => null
        };

        if (nombreFichero == null) return null;

        var assembly    = typeof(MigracionBDService).Assembly;
        var nombreRecurso = $"HomeManager.SQL.{nombreFichero}";

        using var stream = assembly.GetManifestResourceStream(nombreRecurso);
        if (stream == null) return null;

        using var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }

    public class ProgresoMigracion
    {
        public string Tabla       { get; init; } = string.Empty;
        public int    Filas       { get; init; }
        public int    TablaActual { get; init; }
        public int    TotalTablas { get; init; }
    }
}
