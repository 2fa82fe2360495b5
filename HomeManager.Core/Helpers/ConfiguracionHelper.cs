using System.IO;
using System.Text;
using System.Text.Json;

namespace HomeManager.Helpers;

/// <summary>
/// Gestión de rutas de ficheros de configuración, datos y logs
/// </summary>
public static class ConfiguracionHelper
{
    // Ruta base configurable — se puede cambiar para modo portable
    private static string? _directorioBase;

    /// <summary>
    /// Establece el directorio base (para modo portable o sincronizado)
    /// </summary>
    public static void SetDirectorioBase(string ruta)
    {
        // Every path property below is computed from RutaBase on each read, so this takes effect
        // for all later lookups; paths already handed out keep the old base.
        _directorioBase = ruta;
    }

    /// <summary>
    /// Directorio base de la aplicación
    /// </summary>
    public static string RutaBase => _directorioBase ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "HomeManager");

    /// <summary>Ruta del fichero de configuración de conexión</summary>
    public static string RutaFicheroConexion => Path.Combine(RutaBase, "conexion.json");

    /// <summary>Ruta del fichero de configuración de backup</summary>
    public static string RutaFicheroBackup => Path.Combine(RutaBase, "backup.json");

    /// <summary>Ruta del fichero de configuración de SMTP</summary>
    public static string RutaFicheroSmtp => Path.Combine(RutaBase, "smtp.json");

    /// <summary>Ruta del fichero de tokens de recuperación temporales</summary>
    public static string RutaFicheroTokenRecuperacion => Path.Combine(RutaBase, "token_recuperacion.json");

    /// <summary>Ruta del fichero de sesión local (solo si cerrar sesión al salir)</summary>
    public static string RutaSesionLocal => Path.Combine(RutaBase, "sesion_local.json");

    /// <summary>Ruta de la base de datos SQLite por defecto</summary>
    public static string RutaSQLiteDefecto => Path.Combine(RutaBase, "homemanager.db");

    /// <summary>Ruta de la carpeta de logs</summary>
    public static string RutaLogs => Path.Combine(RutaBase, "Logs");

    /// <summary>Ruta de la carpeta de backups</summary>
    public static string RutaBackups => Path.Combine(RutaBase, "Backups");

    /// <summary>Ruta de la carpeta de imágenes</summary>
    public static string RutaImagenes => Path.Combine(RutaBase, "Imagenes");

    /// <summary>Ruta de imágenes de avatares</summary>
    public static string RutaImagenesAvatares => Path.Combine(RutaImagenes, "Avatares");

    /// <summary>Ruta de imágenes de ámbitos</summary>
    public static string RutaImagenesAmbitos => Path.Combine(RutaImagenes, "Ambitos");

    /// <summary>Ruta de imágenes de cuentas</summary>
    public static string RutaImagenesCuentas => Path.Combine(RutaImagenes, "Cuentas");

    /// <summary>Ruta de imágenes de categorías</summary>
    public static string RutaImagenesCategorias => Path.Combine(RutaImagenes, "Categorias");

    /// <summary>Ruta de imágenes de mascotas</summary>
    public static string RutaImagenesMascotas => Path.Combine(RutaImagenes, "Mascotas");

    /// <summary>Ruta de imágenes de metas</summary>
    public static string RutaImagenesMetas => Path.Combine(RutaImagenes, "Metas");

    /// <summary>Ruta de la carpeta de documentos</summary>
    public static string RutaDocumentos => Path.Combine(RutaBase, "Documentos");

    /// <summary>Ruta de documentos de economía</summary>
    public static string RutaDocumentosEconomia => Path.Combine(RutaDocumentos, "Economia");

    /// <summary>Ruta de documentos de deudas</summary>
    public static string RutaDocumentosDeudas => Path.Combine(RutaDocumentos, "Deudas");

    /// <summary>Ruta de documentos de garantías</summary>
    public static string RutaDocumentosGarantias => Path.Combine(RutaDocumentos, "Garantias");

    /// <summary>Ruta de documentos de periódicos</summary>
    public static string RutaDocumentosPeriodicos => Path.Combine(RutaDocumentos, "Periodicos");

    /// <summary>Ruta de documentos de mascotas</summary>
    public static string RutaDocumentosMascotas => Path.Combine(RutaDocumentos, "Mascotas");

    /// <summary>Ruta de documentos de salud</summary>
    public static string RutaDocumentosSalud => Path.Combine(RutaDocumentos, "Salud");

    /// <summary>Ruta de documentos del hogar</summary>
    public static string RutaDocumentosHogar => Path.Combine(RutaDocumentos, "Hogar");

    /// <summary>Ruta de documentos del inventario</summary>
    public static string RutaDocumentosInventario => Path.Combine(RutaDocumentos, "Inventario");

    // ==================== INICIALIZACIÓN ====================

    /// <summary>
    /// Crea todas las carpetas necesarias si no existen
    /// </summary>
    public static void InicializarCarpetas()
    {
        // CreateDirectory does nothing when the folder exists, so calling this on every start is
        // harmless; parents are created before children only for readability, since each call also
        // creates missing parents.
        Directory.CreateDirectory(RutaBase);
        Directory.CreateDirectory(RutaLogs);
        Directory.CreateDirectory(RutaBackups);
        Directory.CreateDirectory(RutaImagenes);
        Directory.CreateDirectory(RutaImagenesAvatares);
        Directory.CreateDirectory(RutaImagenesAmbitos);
        Directory.CreateDirectory(RutaImagenesCuentas);
        Directory.CreateDirectory(RutaImagenesCategorias);
        Directory.CreateDirectory(RutaImagenesMascotas);
        Directory.CreateDirectory(RutaImagenesMetas);
        Directory.CreateDirectory(RutaDocumentos);
        Directory.CreateDirectory(RutaDocumentosEconomia);
        Directory.CreateDirectory(RutaDocumentosDeudas);
        Directory.CreateDirectory(RutaDocumentosGarantias);
        Directory.CreateDirectory(RutaDocumentosPeriodicos);
        Directory.CreateDirectory(RutaDocumentosMascotas);
        Directory.CreateDirectory(RutaDocumentosSalud);
        Directory.CreateDirectory(RutaDocumentosHogar);
        Directory.CreateDirectory(RutaDocumentosInventario);

        // Crear subcarpetas del año actual en Economia
        CrearSubcarpetasAnio(RutaDocumentosEconomia, DateTime.Today.Year);
    }

    /// <summary>
    /// Crea las subcarpetas por mes para el año indicado
    /// </summary>
    public static void CrearSubcarpetasAnio(string rutaBase, int anio)
    {
        var rutaAnio = Path.Combine(rutaBase, anio.ToString());
        Directory.CreateDirectory(rutaAnio);

        // These names must match the list in RutaMesActual, or documents filed by month would land
        // in differently named folders.
        var meses = new[] { "01_Enero", "02_Febrero", "03_Marzo", "04_Abril", "05_Mayo", "06_Junio",
                            "07_Julio", "08_Agosto", "09_Septiembre", "10_Octubre", "11_Noviembre", "12_Diciembre" };

        foreach (var mes in meses)
        {
            Directory.CreateDirectory(Path.Combine(rutaAnio, mes));
        }
    }

    /// <summary>
    /// Obtiene la ruta de la carpeta del mes actual
    /// </summary>
    public static string RutaMesActual()
    {
        var meses = new[] { "01_Enero", "02_Febrero", "03_Marzo", "04_Abril", "05_Mayo", "06_Junio",
                            "07_Julio", "08_Agosto", "09_Septiembre", "10_Octubre", "11_Noviembre", "12_Diciembre" };

        // Month is 1..12, so subtracting 1 gives a valid index 0..11; for example March gives
        // meses[2], "03_Marzo".
        var mesActual = meses[DateTime.Today.Month - 1];
        var ruta = Path.Combine(RutaDocumentosEconomia, DateTime.Today.Year.ToString(), mesActual);
        // Creates the folder on demand, so the returned path always exists even if
        // InicializarCarpetas never ran for this year.
        Directory.CreateDirectory(ruta);
        return ruta;
    }

    /// <summary>
    /// Genera nombre de fichero normalizado: 00001_descripcion.ext
    /// </summary>
    public static string GenerarNombreFichero(int idRegistro, string descripcion, string extension)
    {
        // Spaces, the separators / \ : and any character invalid in file names are replaced, and
        // ToLower uses the current culture.
        var descLimpia = descripcion.ToLower()
            .Replace(" ", "_")
            .Replace("/", "_")
            .Replace("\\", "_")
            .Replace(":", "_");
        foreach (var c in Path.GetInvalidFileNameChars())
            descLimpia = descLimpia.Replace(c, '_');

        // Limitar longitud
        if (descLimpia.Length > 30)
            descLimpia = descLimpia.Substring(0, 30);

        // D5 pads the id to five digits, so 42, "Factura luz" and ".pdf" give
        // "00042_factura_luz.pdf"; ids above 99999 simply get longer.
        return $"{idRegistro:D5}_{descLimpia}.{extension.TrimStart('.')}";
    }

    // ==================== RUTAS RELATIVAS ====================

    /// <summary>
    /// Convierte una ruta absoluta a relativa respecto al directorio base
    /// </summary>
    public static string ARutaRelativa(string rutaAbsoluta)
    {
        // The test is a case-sensitive prefix match with no separator check, so a sibling folder
        // whose name starts with the base name is also cut.
        if (rutaAbsoluta.StartsWith(RutaBase))
            return rutaAbsoluta.Substring(RutaBase.Length).TrimStart('\\', '/');

        return rutaAbsoluta;
    }

    /// <summary>
    /// Convierte una ruta relativa a absoluta
    /// </summary>
    public static string ARutaAbsoluta(string rutaRelativa)
    {
        // Rooted paths are returned unchanged, so values stored before relativisation still
        // resolve.
        if (Path.IsPathRooted(rutaRelativa))
            return rutaRelativa;

        return Path.Combine(RutaBase, rutaRelativa);
    }

    // ==================== LECTURA/ESCRITURA DE JSON ====================

    /// <summary>
    /// Guarda un objeto en un fichero JSON
    /// </summary>
    public static void GuardarJson<T>(string ruta, T objeto)
    {
        var opciones = new JsonSerializerOptions { WriteIndented = true };
        var json = JsonSerializer.Serialize(objeto, opciones);
        // File.WriteAllText with Encoding.UTF8 writes a byte-order mark, and System.Text.Json
        // reads it back without trouble.
        File.WriteAllText(ruta, json, Encoding.UTF8);
    }

    /// <summary>
    /// Lee un objeto de un fichero JSON
    /// </summary>
    public static T? LeerJson<T>(string ruta)
    {
        // A missing file yields default (null for classes) instead of throwing; malformed JSON
        // still throws JsonException.
        if (!File.Exists(ruta))
            return default;

        var json = File.ReadAllText(ruta, Encoding.UTF8);
        return JsonSerializer.Deserialize<T>(json);
    }

    /// <summary>
    /// Verifica si existe el fichero de configuración de conexión
    /// </summary>
    public static bool ExisteConfiguracionConexion()
    {
        return File.Exists(RutaFicheroConexion);
    }
}
