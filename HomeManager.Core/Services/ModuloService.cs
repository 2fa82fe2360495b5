namespace HomeManager.Services;

/// <summary>
/// Estado de publicación de cada módulo.
/// En Android, todas las funciones premium se fuerzan a "estable" (sin BETA).
/// </summary>
public static class ModuloService
{
    public const string Garantias = "garantias";
    public const string Periodicos = "periodicos";
    public const string Deudas = "deudas";
    public const string Presupuestos = "presupuestos";
    public const string Metas = "metas";
    public const string Alertas = "alertas";
    public const string Informes = "informes";
    public const string ImportadorC43 = "importador_c43";
    public const string Mascotas = "mascotas";

    /// <summary>
    /// Indica si estamos en plataforma Android.
    /// </summary>
    public static bool EsAndroid => System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Create("ANDROID"));

    /// <summary>
    /// Devuelve true si el módulo está habilitado (siempre true en este caso).
    /// </summary>
    public static bool EstaHabilitado(string modulo)
    {
        // En el desarrollo actual, todos los módulos están habilitados.
        return true;
    }

    /// <summary>
    /// Devuelve true si el módulo está en fase beta.
    /// En Android, todos los módulos están en estado "estable" → siempre false.
    /// </summary>
    public static bool EstaEnBeta(string modulo)
    {
        if (EsAndroid)
            return false; // Android: todo es estable, sin BETA.

        return modulo != Mascotas;
    }

    /// <summary>
    /// Devuelve true si el módulo aún no está disponible (próximamente).
    /// </summary>
    public static bool EsProximamente(string modulo)
    {
        return modulo == Mascotas;
    }

    /// <summary>
    /// Texto del badge que se muestra sobre la card de un módulo en el menú.
    /// En Android, no se muestra ningún badge.
    /// </summary>
    public static string? BadgeTexto(string modulo)
    {
        if (EsAndroid)
            return null; // Android: sin badges.

        if (EsProximamente(modulo)) return "SOON";
        if (EstaEnBeta(modulo)) return "BETA";
        return null;
    }

    public static string AvisoBeta =>
        "Este módulo está en fase beta y es gratuito. En futuras versiones será de pago para financiar el desarrollo. ¡Gracias por tu apoyo!";

    // Lista ordenada de módulos
    public static readonly IReadOnlyList<string> TodosLosModulos =
    [
        Garantias, Periodicos, Deudas, Presupuestos, Metas, Alertas, Informes, ImportadorC43
    ];
}
