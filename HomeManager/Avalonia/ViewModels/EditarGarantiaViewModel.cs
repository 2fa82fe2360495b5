/*
 * Backs a form that either creates a product warranty or edits an existing one, depending on
 * whether a Garantia is passed in. The constructor fills the bound fields from that record, or
 * picks the first type, and builds a document manager keyed by the record's id. Guardar checks the
 * name, parses the price text and turns blank optional text into null. It then runs the create or
 * edit service call on a worker thread. On success it calls the close callback, otherwise it shows
 * the service's message; Cancelar calls the same callback without saving.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels;

/// <summary>
/// VM del formulario de alta/edición de garantía de producto.
/// </summary>
public partial class EditarGarantiaViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;
    /// <summary>
    /// Null means create mode. In edit mode Guardar writes the form values straight into this same
    /// instance before handing it to the edit service, so the caller's object is changed whether or
    /// not the save succeeds.
    /// </summary>
    private readonly Garantia?            _original;
    /// <summary>
    /// The view model never closes itself; the owner closes it when this runs after a successful
    /// save or on cancel.
    /// </summary>
    private readonly Action               _onCerrado;

    public string Titulo => _original is null
        ? IdiomaHelper.T("Gar_NuevaTitulo")
        : IdiomaHelper.T("Gar_EditarTitulo");

    [ObservableProperty] private string _nombre      = string.Empty;
    [ObservableProperty] private string _descripcion = string.Empty;
    [ObservableProperty] private string _marca       = string.Empty;
    [ObservableProperty] private string _modelo      = string.Empty;
    [ObservableProperty] private string _numeroSerie = string.Empty;
    /// <summary>
    /// Kept as text so the user can type either decimal separator; Guardar converts it to a
    /// decimal.
    /// </summary>
    [ObservableProperty] private string _precioCompra = string.Empty;
    /// <summary>
    /// Defaults for a new warranty are bought today with coverage ending two years later.
    /// RellenarDesde overwrites them in edit mode, and Guardar falls back to the same values when a
    /// date is cleared.
    /// </summary>
    [ObservableProperty] private DateTime? _fechaCompra = DateTime.Today;
    [ObservableProperty] private DateTime? _fechaFinGarantia = DateTime.Today.AddYears(2);
    [ObservableProperty] private DateTime? _fechaFinGarantiaExtendida;
    [ObservableProperty] private string _tienda       = string.Empty;
    [ObservableProperty] private string _proveedor    = string.Empty;
    [ObservableProperty] private string _telefono     = string.Empty;
    [ObservableProperty] private string _numeroContrato = string.Empty;

    /// <summary>
    /// The ids are what gets stored in Garantia.Tipo. Tipos[0] (id 1) is the default for new
    /// records and for stored ids not in this list, while Guardar stores 10 when nothing is
    /// selected.
    /// </summary>
    public ObservableCollection<FiltroItem> Tipos { get; } = new()
    {
        new(1, "Electrodoméstico"),
        new(2, "Electrónica"),
        new(3, "Informática"),
        new(4, "Móvil y tablet"),
        new(5, "Vehículo"),
        new(6, "Hogar y bricolaje"),
        new(7, "Muebles"),
        new(8, "Ropa y calzado"),
        new(9, "Juguetes"),
        new(10, "Otro"),
    };

    [ObservableProperty] private FiltroItem? _tipoSeleccionado;

    /// <summary>
    /// True while a save is running; it is reset in the finally block, so it clears even if the
    /// service call throws.
    /// </summary>
    [ObservableProperty] private bool   _guardando;
    [ObservableProperty] private string _mensajeError = string.Empty;

    public EditarGarantiaViewModel(MainWindowViewModel main, Garantia? garantia, Action onCerrado)
    {
        _main      = main;
        _original  = garantia;
        _onCerrado = onCerrado;

        if (garantia is not null) RellenarDesde(garantia);
        else TipoSeleccionado = Tipos[0];

        // A new warranty passes 0 because it has no id yet. The manager keeps the id it was built
        // with, since the property is set only here.
        Documentos = new DocumentosViewModel(
            TipoEntidadDocumento.Garantia,
            garantia?.IdGarantia ?? 0);
    }

    /// <summary>Gestor documental de la garantía.</summary>
    public DocumentosViewModel Documentos { get; }

    private void RellenarDesde(Garantia g)
    {
        Nombre      = g.Nombre;
        Descripcion = g.Descripcion ?? string.Empty;
        Marca       = g.Marca       ?? string.Empty;
        Modelo      = g.Modelo      ?? string.Empty;
        NumeroSerie = g.NumeroSerie ?? string.Empty;
        // Written with two decimals and no grouping in the current culture, e.g. 1234.5 becomes
        // "1234,50" where the comma is the decimal separator. Guardar reads that text back through
        // its culture branch as 1234.50.
        PrecioCompra = g.PrecioCompra?.ToString("F2", System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
        FechaCompra  = g.FechaCompra;
        FechaFinGarantia = g.FechaFinGarantia;
        FechaFinGarantiaExtendida = g.FechaFinGarantiaExtendida;
        Tienda      = g.Tienda     ?? string.Empty;
        Proveedor   = g.Proveedor  ?? string.Empty;
        Telefono    = g.Telefono   ?? string.Empty;
        NumeroContrato = g.NumeroContrato ?? string.Empty;

        // An unknown stored type id falls back to the first entry.
        TipoSeleccionado = System.Linq.Enumerable.FirstOrDefault(Tipos, t => t.Id == g.Tipo) ?? Tipos[0];
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task Guardar()
    {
        MensajeError = string.Empty;
        // The name is the only required field; the other text fields may be blank.
        if (string.IsNullOrWhiteSpace(Nombre))
        {
            MensajeError = IdiomaHelper.T("Gar_ErrorNombre"); return;
        }

        // A text holding the current culture's decimal separator, or a whole amount grouped with
        // the culture's dots like "1.000", is parsed in that culture, so
        // thousands separators such as "1.234,56" are read correctly and the F2 text that
        // RellenarDesde writes reads back. Otherwise commas become dots and the text is parsed
        // with the invariant culture, so "12,50" and "12.50" both read as 12.50. A text that
        // fails to parse, or is empty, gives 0.
        var cultura = System.Globalization.CultureInfo.CurrentCulture;
        var precio = (PrecioCompra.Contains(cultura.NumberFormat.NumberDecimalSeparator) || EsEnteroAgrupadoConPunto(PrecioCompra))
            && decimal.TryParse(PrecioCompra, System.Globalization.NumberStyles.Number, cultura, out var pc) ? pc
            : decimal.TryParse(PrecioCompra.Replace(',', '.'),
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : 0m;

        // Set only after validation passes, so a missing name never shows the busy state.
        Guardando = true;
        try
        {
            ResultadoOperacion res;
            if (_original is null)
            {
                // New records are tied to the current user's tenant, scope and user id, marked
                // active and stamped with local time.
                var nueva = new Garantia
                {
                    IdTenant       = _main.Usuario.IdTenant,
                    IdAmbito       = _main.Ambito.IdAmbito,
                    IdUsuario      = _main.Usuario.IdUsuario,
                    Nombre         = Nombre.Trim(),
                    Descripcion    = string.IsNullOrWhiteSpace(Descripcion)    ? null : Descripcion.Trim(),
                    Marca          = string.IsNullOrWhiteSpace(Marca)          ? null : Marca.Trim(),
                    Modelo         = string.IsNullOrWhiteSpace(Modelo)         ? null : Modelo.Trim(),
                    NumeroSerie    = string.IsNullOrWhiteSpace(NumeroSerie)    ? null : NumeroSerie.Trim(),
                    PrecioCompra   = precio > 0 ? precio : null,
                    FechaCompra    = FechaCompra ?? DateTime.Today,
                    FechaFinGarantia = FechaFinGarantia ?? DateTime.Today.AddYears(2),
                    FechaFinGarantiaExtendida = FechaFinGarantiaExtendida,
                    Tienda         = string.IsNullOrWhiteSpace(Tienda)         ? null : Tienda.Trim(),
                    Proveedor      = string.IsNullOrWhiteSpace(Proveedor)      ? null : Proveedor.Trim(),
                    Telefono       = string.IsNullOrWhiteSpace(Telefono)       ? null : Telefono.Trim(),
                    NumeroContrato = string.IsNullOrWhiteSpace(NumeroContrato) ? null : NumeroContrato.Trim(),
                    Tipo           = TipoSeleccionado?.Id ?? 10,
                    Activo         = true,
                    FechaCreacion  = DateTime.Now
                };
                // Task.Run moves the service's synchronous work off the calling thread; the await
                // returns to the caller's context before the result is read.
                res = await System.Threading.Tasks.Task.Run(() => GarantiaService.Crear(nueva));
            }
            else
            {
                // Only the form's fields are copied. Tenant, scope, user, Activo and FechaCreacion
                // keep the values they were loaded with.
                _original.Nombre      = Nombre.Trim();
                _original.Descripcion = string.IsNullOrWhiteSpace(Descripcion) ? null : Descripcion.Trim();
                _original.Marca       = string.IsNullOrWhiteSpace(Marca)       ? null : Marca.Trim();
                _original.Modelo      = string.IsNullOrWhiteSpace(Modelo)      ? null : Modelo.Trim();
                _original.NumeroSerie = string.IsNullOrWhiteSpace(NumeroSerie) ? null : NumeroSerie.Trim();
                _original.PrecioCompra  = precio > 0 ? precio : null;
                _original.FechaCompra   = FechaCompra ?? DateTime.Today;
                _original.FechaFinGarantia = FechaFinGarantia ?? DateTime.Today.AddYears(2);
                _original.FechaFinGarantiaExtendida = FechaFinGarantiaExtendida;
                _original.Tienda        = string.IsNullOrWhiteSpace(Tienda) ? null : Tienda.Trim();
                _original.Proveedor     = string.IsNullOrWhiteSpace(Proveedor) ? null : Proveedor.Trim();
                _original.Telefono      = string.IsNullOrWhiteSpace(Telefono) ? null : Telefono.Trim();
                _original.NumeroContrato= string.IsNullOrWhiteSpace(NumeroContrato) ? null : NumeroContrato.Trim();
                _original.Tipo          = TipoSeleccionado?.Id ?? 10;
                res = await System.Threading.Tasks.Task.Run(() => GarantiaService.Editar(_original));
            }

            // On failure the form stays open with the service's message and the user's input
            // intact.
            if (res.Exitoso) _onCerrado();
            else             MensajeError = res.Mensaje;
        }
        finally { Guardando = false; }
    }

    /// <summary>
    /// Discards the input without calling any service. In edit mode _original is unchanged, because
    /// form values reach it only inside Guardar.
    /// </summary>
    [RelayCommand]
    private void Cancelar() => _onCerrado();
}
