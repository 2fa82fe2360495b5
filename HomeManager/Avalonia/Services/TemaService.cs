/*
 * Loads the light or dark colour set from the bundled tema.json asset and publishes each colour
 * into an Avalonia resource dictionary as both a Color and a SolidColorBrush. Aplicar reads the
 * asset and keeps the chosen mode's JSON object in _colores. It then walks the fixed key-to-token
 * table in AplicarRecursos, where Set resolves each token through Hex: the JSON value wins,
 * otherwise FallbackHex supplies a built-in colour. Finally the application's theme variant is
 * switched to match.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;

namespace HomeManager.Avalonia.Services;

public static class TemaService
{
    /// <summary>
    /// JSON object of the mode chosen by the last Aplicar call. It is null before any call, when
    /// loading failed, or when the mode key is absent, and then every lookup falls through to
    /// FallbackHex.
    /// </summary>
    private static JsonObject? _colores;

    /// <summary>
    /// Records the mode last requested, even when the asset could not be read.
    /// </summary>
    public static bool ModoOscuroActual { get; private set; } = false;

    // Mapeo: clave de recurso → token JSON del modo activo
    private static void AplicarRecursos(IResourceDictionary r)
    {
        Set(r, "Primario",           "primario");
        Set(r, "PrimarioOscuro",     "primario_oscuro");
        Set(r, "PrimarioClaro",      "primario_claro");
        Set(r, "PrimarioTexto",      "primario_texto");
        Set(r, "Fondo",              "fondo");
        Set(r, "Superficie",         "superficie");
        Set(r, "Borde",              "borde");
        Set(r, "NavFondo",           "fondo_nav");
        Set(r, "NavTexto",           "nav_texto");
        Set(r, "NavItemHover",       "nav_item_hover");
        Set(r, "NavItemActivo",      "nav_item_activo");
        Set(r, "NavItemActivoTexto", "nav_item_activo_texto");
        Set(r, "TextoPrincipal",     "texto_principal");
        Set(r, "TextoPrimario",      "texto_principal");
        // Alias: Texto gets the same colour as TextoPrincipal.
        Set(r, "Texto",              "texto_principal");
        Set(r, "TextoSecundario",    "texto_secundario");
        Set(r, "BadgeBetaFondo",     "badge_beta_fondo");
        Set(r, "BadgeBetaTexto",     "badge_beta_texto");
        Set(r, "BadgeSoonFondo",     "badge_soon_fondo");
        Set(r, "BadgeSoonTexto",     "badge_soon_texto");
        Set(r, "ColorError",         "error");
        Set(r, "ColorExito",         "exito");
        Set(r, "ColorAdvertencia",   "advertencia");
        Set(r, "ColorInfo",          "info");
        Set(r, "BannerBetaFondo",    "banner_beta_fondo");
        Set(r, "BannerBetaBorde",    "banner_beta_borde");
        Set(r, "BannerBetaTexto",    "banner_beta_texto");
    }

    public static void Aplicar(IResourceDictionary recursos, bool modoOscuro = false)
    {
        ModoOscuroActual = modoOscuro;

        try
        {
            using var stream = AssetLoader.Open(new Uri("avares://HomeManager/Assets/tema.json"));
            using var reader = new StreamReader(stream);
            var root         = JsonNode.Parse(reader.ReadToEnd());
            // A root without the requested key also leaves _colores null; any read or parse error
            // is caught below with the same result.
            _colores = root?[modoOscuro ? "oscuro" : "claro"]?.AsObject();
        }
        catch
        {
            _colores = null; // Fallback a defaults hardcodeados
        }

        // Must run after _colores is set, since Set reads it through Hex.
        AplicarRecursos(recursos);
        // Los controles de Fluent y los textos sin color propio siguen la variante clara u oscura.
        global::Avalonia.Application.Current!.RequestedThemeVariant = modoOscuro ? ThemeVariant.Dark : ThemeVariant.Light;
    }

    /// <summary>
    /// Writes two entries per key, e.g. "Fondo" becomes "FondoColor" and "FondoBrush"; when the
    /// token resolves to null the dictionary is left as it was for that key.
    /// </summary>
    private static void Set(IResourceDictionary r, string clave, string tokenJson)
    {
        var hex = Hex(tokenJson);
        if (hex == null) return;
        var color = Color.Parse(hex);
        r[clave + "Color"] = color;
        r[clave + "Brush"] = new SolidColorBrush(color);
    }

    /// <summary>
    /// Example: with no JSON loaded, "borde" resolves to "#D6E8DC", while "info" and
    /// "primario_claro", absent from the fallback table, resolve to null and are skipped by Set.
    /// </summary>
    private static string? Hex(string token) =>
        _colores?[token]?.GetValue<string>() ?? FallbackHex(token);

    /// <summary>
    /// One table serves both modes, so a dark request whose JSON could not be loaded gets these
    /// same values.
    /// </summary>
    private static string? FallbackHex(string token) => token switch
    {
        "primario"             => "#2E9E6B",
        "primario_oscuro"      => "#1A5C3A",
        "primario_texto"       => "#FFFFFF",
        "fondo"                => "#F4F7F5",
        "fondo_nav"            => "#1E3A2E",
        "nav_texto"            => "#D4EDE0",
        "nav_item_activo"      => "#2E9E6B",
        "nav_item_activo_texto"=> "#FFFFFF",
        "nav_item_hover"       => "#2A4A38",
        "superficie"           => "#FFFFFF",
        "borde"                => "#D6E8DC",
        "texto_principal"      => "#1A2820",
        "texto_secundario"     => "#4A7060",
        "badge_beta_fondo"     => "#E07B00",
        "badge_beta_texto"     => "#FFFFFF",
        "badge_soon_fondo"     => "#757575",
        "badge_soon_texto"     => "#FFFFFF",
        "error"                => "#C62828",
        "exito"                => "#2E9E6B",
        "advertencia"          => "#E65100",
        "banner_beta_fondo"    => "#FFF3E0",
        "banner_beta_borde"    => "#E07B00",
        "banner_beta_texto"    => "#7A3800",
        _                      => null,
    };
}
