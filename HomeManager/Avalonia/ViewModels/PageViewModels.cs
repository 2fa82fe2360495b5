/*
 * View models and small display items for the debts screen, a reusable attached-documents panel,
 * and the balance and yearly report views. DeudasViewModel loads every debt of the current scope
 * off the UI thread into a private collection. It exposes a filtered copy that is rebuilt whenever
 * the direction filter or the data changes, and each dialog it opens reloads the list when it
 * closes. DocumentosViewModel picks a service query by entity type and loads only when the entity
 * id is positive. It adds picked files through the document service and inserts each result on the
 * UI thread. The item classes derive their flags and formatted text from constructor values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels;

/// <summary>
/// Tarjeta de saldo por cuenta del panel de balance, con el importe pendiente de pagar/cobrar.
/// </summary>
public sealed class CuentaBalanceItem
{
    public string Nombre { get; }
    public decimal Saldo { get; }
    /// <summary>
    /// Zero counts as positive, so an empty balance gets the positive styling.
    /// </summary>
    public bool Positivo => Saldo >= 0;
    public string SaldoFormateado => $"{Saldo:N2} €";
    public decimal Pendiente { get; }
    public bool TienePendiente => Pendiente != 0;
    /// <summary>Pendiente = por pagar o por cobrar; el signo depende de esto.</summary>
    public bool PendientePositivo => Pendiente >= 0;
    /// <summary>
    /// Only non-negative amounts get an explicit plus; negatives keep the minus from N2 formatting.
    /// In a point-decimal culture, 12.5 gives "+12.50 €" and -3 gives "-3.00 €".
    /// </summary>
    public string PendienteFormateado => $"{(PendientePositivo ? "+" : "")}{Pendiente:N2} €";

    public CuentaBalanceItem(string nombre, decimal saldo, decimal pendiente)
    {
        Nombre = nombre;
        Saldo = saldo;
        Pendiente = pendiente;
    }
}

/// <summary>
/// Cabecera de una columna del informe anual de movimientos (una por mes del año).
/// </summary>
public sealed class MesHeaderItem
{
    public string Nombre { get; }

    /// <summary>True si es un mes proyectado.</summary>
    public bool EsProyectado { get; }

    public MesHeaderItem(string nombre, bool esProyectado)
    {
        Nombre = nombre;
        EsProyectado = esProyectado;
    }
}

/// <summary>Una celda del informe anual: el importe del concepto para ese mes (o vacío si no hubo).</summary>
public sealed class CeldaAnualItem
{
    public string Texto { get; }
    /// <summary>Hubo movimiento ese mes.</summary>
    public bool TieneImporte { get; }
    public bool EsIngreso { get; }
    public bool EsIngresoConImporte => TieneImporte && EsIngreso;
    public bool EsGastoConImporte => TieneImporte && !EsIngreso;

    public CeldaAnualItem(decimal importe, bool esIngreso)
    {
        // A zero amount means no movement. The cell shows an em dash instead of "0.00", and both
        // colour flags stay false.
        TieneImporte = importe != 0;
        EsIngreso = esIngreso;
        Texto = TieneImporte ? $"{importe:N2}" : "—";
    }
}

/// <summary>
/// Fila del informe anual: un concepto con sus celdas mensuales y su total. El texto del total
/// puede sustituirse por uno ya formateado.
/// </summary>
public sealed class FilaConceptoAnualItem
{
    public string Nombre { get; }
    public bool EsTotal { get; }
    public ObservableCollection<CeldaAnualItem> Celdas { get; } = new();
    public string TotalTexto { get; }
    /// <summary>
    /// True si el total es un ingreso.
    /// </summary>
    public bool TotalEsIngreso { get; }

    public FilaConceptoAnualItem(string nombre, bool esTotal,
        IEnumerable<(decimal importe, bool esIngreso)> celdas, decimal total,
        bool totalEsIngreso, string? totalTextoOverride = null)
    {
        Nombre = nombre;
        EsTotal = esTotal;
        TotalEsIngreso = totalEsIngreso;
        // The override replaces the whole total text, euro sign included, and the numeric total is
        // then ignored.
        TotalTexto = totalTextoOverride ?? $"{total:N2} €";
        // Cells keep the order of the input sequence, so callers must pass months in the same
        // order as the header columns.
        foreach (var (importe, esIngreso) in celdas)
            Celdas.Add(new CeldaAnualItem(importe, esIngreso));
    }
}

/// <summary>
/// ViewModel de la pantalla de Deudas. Lista las deudas del ámbito con
/// filtro por dirección.
/// </summary>
public partial class DeudasViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;

    public ObservableCollection<FiltroItem> Direcciones { get; } = new();

    [ObservableProperty]
    private FiltroItem? _direccionSeleccionada;

    public ObservableCollection<Deuda> DeudasFiltradas
    {
        get
        {
            // A new collection is built on every read. The view refreshes only when
            // PropertyChanged is raised for DeudasFiltradas, not through changes to _todas.
            IEnumerable<Deuda> q = _todas;
            // Id 0, or no selection, means no filtering. Ids 1 and 2 are compared directly with
            // Deuda.Direccion.
            var dir = DireccionSeleccionada?.Id ?? 0;
            if (dir > 0) q = q.Where(d => d.Direccion == dir);
            return new ObservableCollection<Deuda>(q);
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HaySeleccion))]
    private Deuda? _deudaSeleccionada;

    public bool HaySeleccion => DeudaSeleccionada is not null;

    [ObservableProperty]
    private ViewModelBase? _dialog;

    [ObservableProperty]
    private bool _cargando;

    [ObservableProperty]
    private string _mensajeError = string.Empty;

    private readonly ObservableCollection<Deuda> _todas = new();

    public DeudasViewModel(MainWindowViewModel main)
    {
        _main = main;
        CargarFiltros();
        // The load runs fire-and-forget; its exceptions are caught inside CargarAsync and surfaced
        // through MensajeError.
        _ = CargarAsync();
    }

    private void CargarFiltros()
    {
        Direcciones.Add(new FiltroItem(0, HomeManager.Helpers.IdiomaHelper.T("Deu_FiltroTodas")));
        Direcciones.Add(new FiltroItem(1, HomeManager.Helpers.IdiomaHelper.T("Deu_DirPagar")));
        Direcciones.Add(new FiltroItem(2, HomeManager.Helpers.IdiomaHelper.T("Deu_DirCobrar")));
        // Selecting the first item raises the change handler while _todas is still empty, which
        // only yields an empty filtered list.
        DireccionSeleccionada = Direcciones[0];
    }

    private async Task CargarAsync()
    {
        // With no scope nothing is loaded and the previous error text is kept.
        if (_main.Ambito is null) return;
        MensajeError = string.Empty;
        Cargando = true;
        try
        {
            var idAmbito = _main.Ambito.IdAmbito;
            // The scope id is read before Task.Run, so the background call only receives a plain
            // int.
            var lista = await Task.Run(() => DeudaService.ObtenerTodas(idAmbito));
            // Refilling happens after the await, back on the caller's context. A single
            // notification then refreshes the filtered view once rather than per item.
            _todas.Clear();
            foreach (var d in lista) _todas.Add(d);
            OnPropertyChanged(nameof(DeudasFiltradas));
        }
        catch (Exception ex)
        {
            MensajeError = ex.Message;
        }
        finally
        {
            Cargando = false;
        }
    }

    partial void OnDireccionSeleccionadaChanged(FiltroItem? value)
        => OnPropertyChanged(nameof(DeudasFiltradas));

    [RelayCommand]
    private void Nueva()
    {
        // Every dialog callback clears Dialog and reloads, so new debts, edits and payments appear
        // without a manual refresh.
        Dialog = new EditarDeudaViewModel(_main, null, onCerrado: () => { Dialog = null; _ = CargarAsync(); });
    }

    [RelayCommand]
    private void Editar()
    {
        // Without a selected debt the command does nothing.
        if (DeudaSeleccionada is null) return;
        Dialog = new EditarDeudaViewModel(_main, DeudaSeleccionada,
            onCerrado: () => { Dialog = null; _ = CargarAsync(); });
    }

    [RelayCommand]
    private void RegistrarPago()
    {
        if (DeudaSeleccionada is null) return;
        Dialog = new RegistrarPagoDeudaViewModel(_main, DeudaSeleccionada,
            onCerrado: () => { Dialog = null; _ = CargarAsync(); });
    }

    [RelayCommand]
    private async Task Desactivar()
    {
        if (DeudaSeleccionada is null) return;
        var r = await Task.Run(() => DeudaService.Desactivar(DeudaSeleccionada.IdDeuda));
        // On success the list is reloaded; on failure the service message is shown and the list is
        // left unchanged.
        if (r.Exitoso) await CargarAsync();
        else MensajeError = r.Mensaje;
    }
}

/// <summary>Entidad a la que se adjuntan documentos (una columna de Documento cada una).</summary>
public enum TipoEntidadDocumento { Movimiento, Deuda, Garantia, Periodico }

/// <summary>
/// ViewModel reutilizable de los documentos adjuntos a una entidad (movimiento, deuda,
/// garantía o periódico): lista los documentos de esa entidad y permite adjuntar, abrir y eliminar.
/// </summary>
public partial class DocumentosViewModel : ViewModelBase
{
    private readonly TipoEntidadDocumento _tipo;
    /// <summary>
    /// A value of zero or less marks an entity not yet saved, for which nothing is loaded.
    /// </summary>
    private readonly int _idEntidad;

    public ObservableCollection<Documento> Documentos { get; } = new();

    [ObservableProperty]
    private string _mensajeError = string.Empty;

    [ObservableProperty]
    private bool _cargando;

    /// <summary>True si ya hay una entidad guardada a la que vincular documentos.</summary>
    public bool EntidadGuardada => _idEntidad > 0;

    public DocumentosViewModel(TipoEntidadDocumento tipo, int idEntidad)
    {
        _tipo = tipo;
        _idEntidad = idEntidad;
        if (EntidadGuardada) Cargar();
    }

    private void Cargar()
    {
        try
        {
            // Each entity type maps to its own service query; an unmatched enum value yields an
            // empty list.
            var lista = _tipo switch
            {
                TipoEntidadDocumento.Movimiento => DocumentoService.ObtenerPorMovimiento(_idEntidad),
                TipoEntidadDocumento.Deuda => DocumentoService.ObtenerPorDeuda(_idEntidad),
                TipoEntidadDocumento.Garantia => DocumentoService.ObtenerPorGarantia(_idEntidad),
                TipoEntidadDocumento.Periodico => DocumentoService.ObtenerPorPeriodico(_idEntidad),
                _ => new List<Documento>()
            };
            // The list is cleared only after the query returned, so a throwing query leaves the
            // earlier documents visible.
            Documentos.Clear();
            foreach (var d in lista) Documentos.Add(d);
        }
        catch (Exception ex)
        {
            MensajeError = ex.Message;
        }
    }

    [RelayCommand]
    private async Task Adjuntar(IStorageProvider? storageProvider)
    {
        MensajeError = string.Empty;
        try
        {
            var options = new FilePickerOpenOptions
            {
                Title = IdiomaHelper.T("Doc_SeleccionarFichero"),
                AllowMultiple = true,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Documentos")
                    {
                        // The second filter lets the user switch to any file type.
                        Patterns = new[] { "*.pdf", "*.jpg", "*.jpeg", "*.png", "*.doc", "*.docx", "*.xls", "*.xlsx", "*.txt", "*.csv", "*.zip", "*.rar", "*.gif", "*.webp" }
                    },
                    FilePickerFileTypes.All
                }
            };

            var archivos = await storageProvider!.OpenFilePickerAsync(options);
            // A cancelled picker returns no files; nothing changes and Cargando is never set.
            if (archivos.Count == 0) return;

            Cargando = true;
            await Task.Run(() =>
            {
                foreach (var archivo in archivos)
                {
                    var ruta = archivo.TryGetLocalPath();
                    // Files without a local path are skipped without any message.
                    if (ruta is null) continue;
                    // Only the foreign id matching _tipo is set and the other three are null,
                    // which links the document to exactly one entity.
                    var doc = DocumentoService.Adjuntar(ruta, null,
                        idMovimiento: _tipo == TipoEntidadDocumento.Movimiento ? _idEntidad : null,
                        idDeuda: _tipo == TipoEntidadDocumento.Deuda ? _idEntidad : null,
                        idGarantia: _tipo == TipoEntidadDocumento.Garantia ? _idEntidad : null,
                        idPeriodico: _tipo == TipoEntidadDocumento.Periodico ? _idEntidad : null,
                        idTenant: 1);
                    // Documentos is bound to the UI, so inserts are posted to the UI thread, each
                    // new document going to the top. If one file throws, the files before it have
                    // already been posted and stay listed.
                    global::Avalonia.Threading.Dispatcher.UIThread.Post(() => Documentos.Insert(0, doc));
                }
            });
        }
        catch (Exception ex)
        {
            MensajeError = ex.Message;
        }
        finally
        {
            // Cargando is reset even when attaching fails partway.
            Cargando = false;
        }
    }

    [RelayCommand]
    private void Abrir(Documento? doc)
    {
        try { DocumentoService.AbrirFichero(doc!); }
        catch (Exception ex) { MensajeError = ex.Message; }
    }

    [RelayCommand]
    private void Eliminar(Documento? doc)
    {
        try
        {
            DocumentoService.Eliminar(doc!);
            // The document leaves the list only after the service call returns without throwing.
            Documentos.Remove(doc!);
        }
        catch (Exception ex) { MensajeError = ex.Message; }
    }
}
