using System;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Serilog;

namespace HomeManager.Services;

/// <summary>
/// Servicio de comprobación de actualizaciones desde Gitea releases.
/// </summary>
public static class UpdateService
{
    private const string UrlVersionJson = "https://git.example/app/homemanager-releases/raw/branch/main/version.json";

    /// <summary>
    /// Versión actual de la aplicación definida en el ensamblado.
    /// </summary>
    public static readonly string VersionActual = 
        (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version?.ToString(4) 
        ?? "Desconocida";

    private static readonly TimeSpan TimeoutHttp = TimeSpan.FromSeconds(5);

    public static ResultadoUpdate? UltimoResultado { get; private set; }

    /// <summary>
    /// Comprueba si hay una actualización disponible.
    /// Retorna ResultadoUpdate o null si ocurre un error (fallo silencioso).
    /// </summary>
    public static async Task<ResultadoUpdate?> ComprobarAsync()
    {
        try
        {
            Log.Information("[UpdateService] Comprobando actualizaciones. Versión actual: {Version}", VersionActual);

            using var cliente = new HttpClient { Timeout = TimeoutHttp };
            // Caching is disabled so a freshly published version.json is read rather than a cached
            // copy.
            cliente.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };

            // La variable de entorno HOMEMANAGER_UPDATE_URL, si existe, sustituye a la URL por defecto.
            string json = await cliente.GetStringAsync(
                Environment.GetEnvironmentVariable("HOMEMANAGER_UPDATE_URL") ?? UrlVersionJson);
            var versionInfo = JsonSerializer.Deserialize<VersionInfo>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            if (versionInfo == null)
            {
                Log.Warning("[UpdateService] No se pudo deserializar version.json");
                return null;
            }

            bool hay = EsVersionMayor(versionInfo.Version, VersionActual);
            var resultado = new ResultadoUpdate
            {
                HayActualizacion = hay,
                VersionDisponible = versionInfo.Version,
                VersionActual = VersionActual,
                Fecha = versionInfo.Fecha,
                Notas = versionInfo.Notas,
                UrlDescarga = versionInfo.UrlDescarga,
                UrlRelease = versionInfo.UrlRelease,
                Obligatoria = versionInfo.Obligatoria
            };

            // Only successful checks are stored here; a failed check leaves the previous result in
            // place.
            UltimoResultado = resultado;

            if (hay)
            {
                Log.Information("[UpdateService] Nueva versión disponible: {Version}", versionInfo.Version);
            }
            else
            {
                Log.Information("[UpdateService] Aplicación actualizada. Versión remota: {Version}", versionInfo.Version);
            }

            return resultado;
        }
        catch (TaskCanceledException)
        {
            // Timeout excedido
            Log.Warning("[UpdateService] Timeout al comprobar actualizaciones.");
            return null;
        }
        catch (HttpRequestException ex)
        {
            // Error de red/conectividad específico
            Log.Warning("[UpdateService] Sin conexión al comprobar actualizaciones: {Mensaje}", ex.Message);
            return null;
        }
        catch (Exception ex)
        {
            // Otros errores
            Log.Error(ex, "[UpdateService] Error inesperado al comprobar actualizaciones.");
            return null;
        }
    }

    /// <summary>
    /// Abre la URL indicada en el navegador por defecto del sistema usando Process.Start.
    /// </summary>
    public static void AbrirDescarga(string url)
    {
        try
        {
            // UseShellExecute is needed so a URL is opened with the default handler instead of
            // being run as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
            Log.Information("[UpdateService] Abriendo descarga: {Url}", url);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[UpdateService] Error al abrir la URL de descarga.");
        }
    }

    /// <summary>
    /// Compara dos cadenas de versiones  (ej. "1.2.0.1").
    /// </summary>
    private static bool EsVersionMayor(string remota, string local)
    {
        // The remote version string is parsed as-is; an empty or malformed value means no update.
        if (!Version.TryParse(remota, out Version? vRemota)) return false;
        if (!Version.TryParse(local, out Version? vLocal)) return false;
        return vRemota > vLocal;
    }
}

/// <summary>
/// Objeto que representa la información del archivo version.json en el servidor.
/// </summary>
public class VersionInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("fecha")]
    public string Fecha { get; set; } = string.Empty;

    [JsonPropertyName("notas")]
    public string Notas { get; set; } = string.Empty;

    [JsonPropertyName("url_descarga")]
    public string UrlDescarga { get; set; } = string.Empty;

    [JsonPropertyName("url_release")]
    public string UrlRelease { get; set; } = string.Empty;

    /// <summary>
    /// A missing field deserializes to false.
    /// </summary>
    [JsonPropertyName("obligatoria")]
    public bool Obligatoria { get; set; }
}

/// <summary>
/// Objeto con el resultado formateado de la comprobación de actualizaciones.
/// </summary>
public class ResultadoUpdate
{
    public bool HayActualizacion { get; set; }
    public string VersionDisponible { get; set; } = string.Empty;
    public string VersionActual { get; set; } = string.Empty;
    public string Fecha { get; set; } = string.Empty;
    public string Notas { get; set; } = string.Empty;
    public string UrlDescarga { get; set; } = string.Empty;
    public string UrlRelease { get; set; } = string.Empty;
    public bool Obligatoria { get; set; }
}
