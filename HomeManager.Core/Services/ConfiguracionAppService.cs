/*
 * Stores and reads key/value settings in the Configuracion table through
 * DataProviderFactory.Instancia, either as tenant-wide rows with a NULL IdUsuario or as rows tied
 * to one user. A read returns the stored text, or the _defaults entry when no row exists or the
 * query throws, or an empty string for keys without a default. Writes count the matching rows
 * first and then update or insert, storing the modification time as formatted text.
 * GuardarConfiguracionCompleta issues one such write per setting. Read errors are swallowed, while
 * write errors reach the caller.
 */
using HomeManager.Repositories;

namespace HomeManager.Services;

/// <summary>
/// Gestiona las claves de configuración de la aplicación.
///
/// ARQUITECTURA DUAL:
///   • Clave GLOBAL  (IdUsuario = NULL): afecta a todos los usuarios del tenant.
///                   Ej: moneda, formato de fecha, alertas de aviso.
///
///   • Clave USUARIO (IdUsuario = X):    específica de un usuario concreto.
///                   Ej: idioma de la UI, tamaño de fuente.
///
/// Si una clave no existe en la tabla, se devuelve su valor por defecto.
///
/// CLAVES REGISTRADAS:
///   GLOBAL:
///     Cfg_Moneda            → "Euro (€)"
///     Cfg_SimboloMoneda     → "€"
///     Cfg_FormatoFecha      → "dd/MM/yyyy"
///     Cfg_FormatoNumero     → "1.234,56"
///     Cfg_PrimerDiaSemana   → "Lunes"
///     Cfg_DiasAvisoGarantia → "30"
///     Cfg_DiasAvisoDeuda    → "7"
///     Cfg_DiasAvisoTarjeta  → "5"
///     Cfg_DiasAvisoPresupuesto → "80"
///
///   USUARIO:
///     Cfg_Idioma            → "es-ES"
///     Cfg_TamañoFuente      → "Normal" | "Grande" | "Muy Grande"
/// </summary>
public static class ConfiguracionAppService
{
    // ── Constantes de clave (evitar strings mágicos) ──────────────────────
    public const string MONEDA                = "Cfg_Moneda";
    public const string SIMBOLO_MONEDA        = "Cfg_SimboloMoneda";
    public const string FORMATO_FECHA         = "Cfg_FormatoFecha";
    public const string FORMATO_NUMERO        = "Cfg_FormatoNumero";
    public const string PRIMER_DIA_SEMANA     = "Cfg_PrimerDiaSemana";
    public const string DIAS_AVISO_GARANTIA   = "Cfg_DiasAvisoGarantia";
    public const string DIAS_AVISO_DEUDA      = "Cfg_DiasAvisoDeuda";
    public const string DIAS_AVISO_TARJETA    = "Cfg_DiasAvisoTarjeta";
    /// <summary>
    /// Its default "80" and the description used when saving it treat this value as a percentage.
    /// </summary>
    public const string PCT_AVISO_PRESUPUESTO = "Cfg_DiasAvisoPresupuesto";
    public const string IDIOMA                = "Cfg_Idioma";
    public const string TAMAÑO_FUENTE         = "Cfg_TamañoFuente";
    /// <summary>
    /// This key has no entry in _defaults and is not written by GuardarConfiguracionCompleta, so
    /// reading it without a stored row returns string.Empty.
    /// </summary>
    public const string TEMA                  = "Cfg_Tema";

    // ── Valores por defecto ───────────────────────────────────────────────
    private static readonly Dictionary<string, string> _defaults = new()
    {
        { MONEDA,                "Euro (€)"  },
        { SIMBOLO_MONEDA,        "€"         },
        { FORMATO_FECHA,         "dd/MM/yyyy"},
        { FORMATO_NUMERO,        "1.234,56"  },
        { PRIMER_DIA_SEMANA,     "Lunes"     },
        { DIAS_AVISO_GARANTIA,   "30"        },
        { DIAS_AVISO_DEUDA,      "7"         },
        { DIAS_AVISO_TARJETA,    "5"         },
        { PCT_AVISO_PRESUPUESTO, "80"        },
        { IDIOMA,                "es-ES"     },
        { TAMAÑO_FUENTE,         "Normal"    },
    };

    /// <summary>
    /// Timestamps are stored as text in this layout, year first with a 24-hour clock, so string
    /// order matches time order.
    /// </summary>
    private const string FMT_DATETIME = "yyyy-MM-dd HH:mm:ss";

    // ════════════════════════════════════════════════════════════════════════
    // LECTURA
    // ════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Lee una configuración GLOBAL (IdUsuario IS NULL).
    /// Devuelve el valor por defecto si la clave no existe.
    /// </summary>
    public static string ObtenerGlobal(int idTenant, string clave)
    {
        try
        {
            // If several rows exist for the same tenant and key, LIMIT 1 takes one of them, and
            // without an ORDER BY which one is not fixed.
            const string sql = @"
                SELECT Valor FROM Configuracion
                WHERE IdTenant = @tenant AND Clave = @clave AND IdUsuario IS NULL
                LIMIT 1;";
            var param = new Dictionary<string, object>
            {
                { "@tenant", idTenant }, { "@clave", clave }
            };
            var val = DataProviderFactory.Instancia.EjecutarEscalar(sql, param);
            // A stored NULL Valor counts as missing and falls through to the default. Any stored
            // text, even an empty string, is returned as it is.
            if (val != null && val != DBNull.Value) return val.ToString()!;
        }
        catch { /* permitir que la app arranque aunque falle */ }

        // This line is reached on a missing row, a NULL value or any exception. The default
        // depends only on the key: DIAS_AVISO_DEUDA gives "7" and TEMA gives an empty string.
        return _defaults.TryGetValue(clave, out var def) ? def : string.Empty;
    }

    /// <summary>
    /// Lee una configuración de USUARIO específico.
    /// Devuelve el valor por defecto si el usuario no tiene valor propio.
    /// </summary>
    public static string ObtenerUsuario(int idTenant, int idUsuario, string clave)
    {
        try
        {
            // Only the user's own row is searched.
            const string sql = @"
                SELECT Valor FROM Configuracion
                WHERE IdTenant  = @tenant
                  AND IdUsuario   = @usuario
                  AND Clave       = @clave
                LIMIT 1;";
            var param = new Dictionary<string, object>
            {
                { "@tenant",  idTenant  },
                { "@usuario", idUsuario },
                { "@clave",   clave     }
            };
            var val = DataProviderFactory.Instancia.EjecutarEscalar(sql, param);
            // When the user has no row, the result is the built-in default, not the tenant's
            // global value for the same key.
            if (val != null && val != DBNull.Value) return val.ToString()!;
        }
        catch { /* ignorar */ }

        // Fallback: valor por defecto
        return _defaults.TryGetValue(clave, out var def) ? def : string.Empty;
    }

    /// <summary>
    /// Lee una configuración global entera con valor por defecto.
    /// </summary>
    public static int ObtenerGlobalEntero(int idTenant, string clave, int defecto = 0)
    {
        // defecto is used only when the text is not an integer. A missing DIAS_AVISO_DEUDA row
        // yields "7" and so 7 whatever defecto is, while a key with no default yields an empty
        // string and so defecto.
        return int.TryParse(ObtenerGlobal(idTenant, clave), out int v) ? v : defecto;
    }

    // ════════════════════════════════════════════════════════════════════════
    // ESCRITURA
    // ════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Guarda o actualiza una configuración GLOBAL.
    /// Comprueba si existe y hace UPDATE o INSERT según corresponda.
    /// </summary>
    public static void GuardarGlobal(int idTenant, string clave, string valor,
        string descripcion = "", int tipoDato = 1)
    {
        // Comprobar si ya existe
        const string sqlExiste = @"
            SELECT COUNT(*) FROM Configuracion
            WHERE IdTenant  = @tenant AND Clave       = @clave AND IdUsuario IS NULL;";
        var pExiste = new Dictionary<string, object>
        {
            { "@tenant", idTenant }, { "@clave", clave }
        };
        // There is no try/catch here, so a database error reaches the caller. The count and the
        // write that follows are separate commands.
        int count = Convert.ToInt32(
            DataProviderFactory.Instancia.EjecutarEscalar(sqlExiste, pExiste));

        // Any count above zero updates every global row that matches this tenant and key.
        if (count > 0)
        {
            // Only Valor and the timestamp change; TipoDato and Descripcion keep the values the
            // row was inserted with.
            const string sqlUpdate = @"
                UPDATE Configuracion
                SET Valor             = @valor,
                    FechaModificacion = @fecha
                WHERE IdTenant  = @tenant AND Clave       = @clave AND IdUsuario IS NULL;";
            DataProviderFactory.Instancia.EjecutarComando(sqlUpdate,
                new Dictionary<string, object>
                {
                    { "@valor", valor }, { "@fecha", DateTime.Now.ToString(FMT_DATETIME) },
                    { "@tenant", idTenant }, { "@clave", clave }
                });
        }
        else
        {
            // New rows are always marked EsEditable = 1 and get the caller's descripcion and
            // tipoDato, which default to an empty string and 1.
            const string sqlInsert = @"
                INSERT INTO Configuracion
                    (IdTenant, IdUsuario, Clave, Valor,  TipoDato, Descripcion, EsEditable,  FechaModificacion)
                VALUES
                    (@tenant, NULL, @clave, @valor,         @tipo, @desc, 1, @fecha);";
            DataProviderFactory.Instancia.EjecutarComando(sqlInsert,
                new Dictionary<string, object>
                {
                    { "@tenant", idTenant },  { "@clave",  clave },
                    { "@valor",  valor },      { "@tipo",   tipoDato },
                    { "@desc",   descripcion },{ "@fecha",  DateTime.Now.ToString(FMT_DATETIME) }
                });
        }
    }

    /// <summary>
    /// Guarda o actualiza una configuración de USUARIO específico.
    /// </summary>
    public static void GuardarUsuario(int idTenant, int idUsuario, string clave,
        string valor, string descripcion = "", int tipoDato = 1)
    {
        // The flow is the same as in GuardarGlobal, but the key is scoped to one user with
        // IdUsuario = @usuario instead of IdUsuario IS NULL.
        const string sqlExiste = @"
            SELECT COUNT(*) FROM Configuracion
            WHERE IdTenant  = @tenant AND IdUsuario   = @usuario AND Clave       = @clave;";
        var pExiste = new Dictionary<string, object>
        {
            { "@tenant", idTenant }, { "@usuario", idUsuario }, { "@clave", clave }
        };
        int count = Convert.ToInt32(
            DataProviderFactory.Instancia.EjecutarEscalar(sqlExiste, pExiste));

        if (count > 0)
        {
            const string sqlUpdate = @"
                UPDATE Configuracion
                SET Valor             = @valor,
                    FechaModificacion = @fecha
                WHERE IdTenant  = @tenant AND IdUsuario   = @usuario AND Clave       = @clave;";
            DataProviderFactory.Instancia.EjecutarComando(sqlUpdate,
                new Dictionary<string, object>
                {
                    { "@valor", valor }, { "@fecha", DateTime.Now.ToString(FMT_DATETIME) },
                    { "@tenant", idTenant }, { "@usuario", idUsuario }, { "@clave", clave }
                });
        }
        else
        {
            // The user Id is stored as given, and a global row with the same key is left
            // untouched.
            const string sqlInsert = @"
                INSERT INTO Configuracion
                    (IdTenant, IdUsuario, Clave, Valor,  TipoDato, Descripcion, EsEditable,  FechaModificacion)
                VALUES
                    (@tenant, @usuario, @clave, @valor,         @tipo, @desc, 1, @fecha);";
            DataProviderFactory.Instancia.EjecutarComando(sqlInsert,
                new Dictionary<string, object>
                {
                    { "@tenant", idTenant }, { "@usuario", idUsuario },
                    { "@clave",  clave },    { "@valor",   valor },
                    { "@tipo",   tipoDato }, { "@desc",    descripcion },
                    { "@fecha",  DateTime.Now.ToString(FMT_DATETIME) }
                });
        }
    }

    /// <summary>
    /// Guarda todos los ajustes de una vez.
    /// </summary>
    public static void GuardarConfiguracionCompleta(int idTenant, int idUsuario,
        string idioma, string tamanoFuente,
        string moneda, string simbolo, string formatoFecha, string formatoNumero, string primerDia,
        int diasGarantia, int diasDeuda, int diasTarjeta, int pctPresupuesto)
    {
        // Usuario
        GuardarUsuario(idTenant, idUsuario, IDIOMA,         idioma,       "Idioma de la UI",          1);
        // The two user settings are written first, then the nine global ones. Each call is an
        // independent count-and-write, so an exception partway through leaves the earlier settings
        // saved.
        GuardarUsuario(idTenant, idUsuario, TAMAÑO_FUENTE, tamanoFuente, "Tamaño de fuente",        1);

        // Global
        GuardarGlobal(idTenant, MONEDA,             moneda,        "Moneda de presentación",                1);
        GuardarGlobal(idTenant, SIMBOLO_MONEDA,     simbolo,       "Símbolo moneda",                         1);
        GuardarGlobal(idTenant, FORMATO_FECHA,       formatoFecha,  "Formato de fecha",                       1);
        GuardarGlobal(idTenant, FORMATO_NUMERO,      formatoNumero, "Formato de número",                      1);
        GuardarGlobal(idTenant, PRIMER_DIA_SEMANA,   primerDia,     "Primer día semana",                      1);
        // Numeric settings are turned into text with ToString and saved with tipoDato 2, while the
        // text settings use 1. ObtenerGlobalEntero parses them back to integers.
        GuardarGlobal(idTenant, DIAS_AVISO_GARANTIA,   diasGarantia.ToString(),   "Días aviso vencimiento garantía",   2);
        GuardarGlobal(idTenant, DIAS_AVISO_DEUDA,      diasDeuda.ToString(),      "Días aviso cuota deuda",             2);
        GuardarGlobal(idTenant, DIAS_AVISO_TARJETA,    diasTarjeta.ToString(),    "Días aviso cierre tarjeta crédito",  2);
        GuardarGlobal(idTenant, PCT_AVISO_PRESUPUESTO, pctPresupuesto.ToString(), "Porcentaje uso presupuesto para aviso", 2);
    }
}
