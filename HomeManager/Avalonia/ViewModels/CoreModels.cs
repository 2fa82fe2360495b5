using CommunityToolkit.Mvvm.ComponentModel;

namespace HomeManager.Avalonia.ViewModels;

/// <summary>Ítem genérico para ComboBox de filtros.</summary>
public sealed class FiltroItem
{
    public int Id { get; }
    public string Texto { get; }

    public FiltroItem(int id, string texto)
    {
        Id    = id;
        Texto = texto;
    }

    /// <summary>
    /// ComboBox displays items through ToString when no template is set, so this returns the
    /// visible text.
    /// </summary>
    public override string ToString() => Texto;
}

/// <summary>Ítem de navegación del sidebar.</summary>
public partial class NavItemViewModel : ViewModelBase
{
    public string Icono { get; init; } = string.Empty;
    public string Titulo { get; init; } = string.Empty;
    public string? ModuloId { get; init; }
    public Func<ViewModelBase>? DestinoConstructor { get; init; }
    /// <summary>
    /// A null ModuloId marks a core entry: it is always active and never shows a badge.
    /// </summary>
    public bool EsCore => ModuloId is null;
    public bool EsBeta => ModuloId is not null && HomeManager.Services.ModuloService.EstaEnBeta(ModuloId);
    public bool EsSoon => ModuloId is not null && HomeManager.Services.ModuloService.EsProximamente(ModuloId);
    public bool EsActivo => ModuloId is null || HomeManager.Services.ModuloService.EstaHabilitado(ModuloId);
    /// <summary>
    /// Each badge property recomputes from ModuloService on every read and raises no change
    /// notification, so the view sees a new status only when it rebinds.
    /// </summary>
    public string? BadgeTexto => ModuloId is not null ? HomeManager.Services.ModuloService.BadgeTexto(ModuloId) : null;
    public bool TieneBadge => BadgeTexto is not null;
    /// <summary>
    /// Only the exact texts "BETA" and "SOON" select a badge style; any other badge text gets
    /// neither flag.
    /// </summary>
    public bool BadgeEsBeta => BadgeTexto == "BETA";
    public bool BadgeEsSoon => BadgeTexto == "SOON";

    /// <summary>Cuando es true el ítem actúa como separador de sección, no como link navegable.</summary>
    public bool EsSeparador { get; init; }

    /// <summary>Etiqueta visible en el separador de sección (ej. RRHH, FINANZAS, MIS FIRMAS).</summary>
    public string? EtiquetaSeccion { get; init; }

    /// <summary>
    /// A separator carries no ModuloId, so it also reports EsCore and EsActivo as true.
    /// </summary>
    public static NavItemViewModel CrearSeparador(string? etiqueta = null) =>
        new() { EsSeparador = true, EtiquetaSeccion = etiqueta };

    [ObservableProperty]
    private bool _esSeleccionado;
}
