/*
 * Checks a remote JSON file for a newer release and lets the UI open the download link.
 * ComprobarAsync downloads the file and deserialises it into VersionInfo. It then compares that
 * version with the running assembly's through EsVersionMayor and copies everything into a
 * ResultadoUpdate, which it also keeps in UltimoResultado. Timeout, network and parsing errors are
 * logged through Serilog and produce a null result rather than an exception.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace HomeManager.Services;

public static class UpdateService
{
    private const string UrlVersionJson =
        "https://gitea.calbevio.example/jalnelia/homemanager-releases/raw/branch/main/version.json";

    /// <summary>
    /// When this time elapses, HttpClient throws TaskCanceledException, which ComprobarAsync logs
    /// as a timeout.
    /// </summary>
    private static readonly TimeSpan TimeoutHttp = TimeSpan.FromSeconds(5);

    /// <summary>Última comprobación realizada. Null si no se ha comprobado aún.</summary>
    public static ResultadoUpdate? UltimoResultado { get; private set; }

    /// <summary>
    /// This holds a four-part form such as 1.2.0.0. If the assembly has no version, the text
    /// Desconocida cannot be parsed, so no update is ever reported.
    /// </summary>
    public static readonly string VersionActual =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(4) ?? "Desconocida";

    /// <summary>Comprueba si hay una versión nueva en el remoto.</summary>
    public static async Task<ResultadoUpdate?> ComprobarAsync()
    {
        try
        {
            Log.Information("[UpdateService] Comprobando actualizaciones. Versión actual: {Version}", VersionActual);

            // A new client is created for each check and disposed when the method returns.
            using var cliente = new HttpClient { Timeout = TimeoutHttp };
            // The no-cache and no-store headers ask intermediaries for a fresh copy instead of a
            // cached one.
            cliente.DefaultRequestHeaders.CacheControl =
                new System.Net.Http.Headers.CacheControlHeaderValue
                    { NoCache = true, NoStore = true };

            string json = await cliente.GetStringAsync(UrlVersionJson);

            var remoto = JsonSerializer.Deserialize<VersionInfo>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // Deserialize yields null when the body is the JSON literal null. In that case null is
            // returned and UltimoResultado keeps its previous value.
            if (remoto == null)
            {
                Log.Warning("[UpdateService] No se pudo deserializar version.json");
                return null;
            }

            bool hayNueva = EsVersionMayor(remoto.Version, VersionActual);

            var resultado = new ResultadoUpdate
            {
                HayActualizacion  = hayNueva,
                VersionDisponible = remoto.Version,
                VersionActual     = VersionActual,
                Fecha             = remoto.Fecha,
                Notas             = remoto.Notas,
                UrlDescarga       = remoto.UrlDescarga,
                UrlRelease        = remoto.UrlRelease,
                Obligatoria       = remoto.Obligatoria
            };

            // This is set only on a successful check; failures leave the earlier result in place.
            UltimoResultado = resultado;

            if (hayNueva)
                Log.Information("[UpdateService] Nueva versión disponible: {Version}", remoto.Version);
            else
                Log.Information("[UpdateService] Aplicación actualizada. Versión remota: {Version}", remoto.Version);

            return resultado;
        }
        catch (TaskCanceledException)
        {
            Log.Warning("[UpdateService] Timeout al comprobar actualizaciones.");
        }
        catch (HttpRequestException ex)
        {
            Log.Warning("[UpdateService] Sin conexión al comprobar actualizaciones: {Mensaje}", ex.Message);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[UpdateService] Error inesperado al comprobar actualizaciones.");
        }

        return null;
    }

    /// <summary>Abre la URL de descarga en el navegador del sistema.</summary>
    public static void AbrirDescarga(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the operating system, which opens it with its
            // default handler, such as the browser.
            Process.Start(new ProcessStartInfo
            {
                FileName        = url,
                UseShellExecute = true
            });
            Log.Information("[UpdateService] Abriendo descarga: {Url}", url);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[UpdateService] Error al abrir la URL de descarga.");
        }
    }

    private static bool EsVersionMayor(string remota, string local)
    {
        if (!Version.TryParse(remota, out Version? vRemota)) return false;
        if (!Version.TryParse(local,  out Version? vLocal))  return false;
        return vRemota > vLocal;
    }
}

/// <summary>
/// Keys map to lowercase and snake_case JSON names; absent keys keep their empty strings and false.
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

    [JsonPropertyName("obligatoria")]
    public bool Obligatoria { get; set; }
}

/// <summary>
/// Holds the remote data plus the local version; it is returned to callers and cached in
/// UltimoResultado.
/// </summary>
public class ResultadoUpdate
{
    public bool HayActualizacion { get; set; }
    public bool Obligatoria { get; set; }
    public string VersionDisponible { get; set; } = string.Empty;
    public string VersionActual { get; set; } = string.Empty;
    public string Fecha { get; set; } = string.Empty;
    public string Notas { get; set; } = string.Empty;
    public string UrlDescarga { get; set; } = string.Empty;
    public string UrlRelease { get; set; } = string.Empty;
}
