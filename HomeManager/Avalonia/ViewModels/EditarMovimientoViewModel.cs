using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels;

/// <summary>
/// ViewModel para crear o editar un movimiento (gasto o ingreso).
/// Tipo = Gasto | Ingreso
/// MetodoPago = No especificado | Domiciliación | Débito | Crédito | Transferencia | Efectivo | Bizum | Cheque | Otro
/// Estados: 1 Previsto, 2 Pendiente, 3 Confirmado, 4 Anulado
/// </summary>
public partial class EditarMovimientoViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;
    private readonly Movimiento? _movimientoOriginal;
    private readonly Action _onCerrado;

    public EditarMovimientoViewModel(MainWindowViewModel main, Movimiento? movimiento, Action onCerrado)
    {
        _main = main;
        _movimientoOriginal = movimiento;
        _onCerrado = onCerrado;

        // Lists are loaded before the form is filled, so the lookups in RellenarDesdeMovimiento
        // and the defaults in InicializarDefectos can find their items; filling first would leave
        // the selections null.
        CargarCuentas();
        // A new entry loads expense categories (tipo 1), which matches the default type Tipos[0].
        CargarCategorias(movimiento?.Tipo ?? 1);
        CargarMetas();
        CargarDeudas();

        if (movimiento != null)
            RellenarDesdeMovimiento(movimiento);
        else
            InicializarDefectos();

        // A new entry passes id 0 to the documents view model because it has no IdMovimiento yet.
        Documentos = new DocumentosViewModel(
            TipoEntidadDocumento.Movimiento,
            movimiento?.IdMovimiento ?? 0);
    }

    public DocumentosViewModel Documentos { get; }

    private void CargarCuentas()
    {
        // With no Ambito, every Cargar method returns early and leaves its collection empty, so
        // the later lookups give null or fall back to their defaults.
        if (_main.Ambito == null) return;
        Cuentas.Clear();
        _tipoCuentaPorId.Clear();
        foreach (var c in CuentaService.ObtenerTodas(_main.Ambito.IdAmbito))
        {
            Cuentas.Add(new FiltroItem(c.IdCuenta, c.NombreCorto));
            // The account type is recorded here for the payment-method auto-selection and for
            // MostrarBotonFraccionar.
            _tipoCuentaPorId[c.IdCuenta] = c.Tipo;
        }
    }

    private void CargarCategorias(int tipo)
    {
        if (_main.Ambito == null) return;
        Categorias.Clear();

        // Only 1 and 2 filter by category type; any other value passes null, which hands the
        // filter choice to CategoriaService.
        int? tipoCategoría = tipo == 2 ? 2 : tipo == 1 ? 1 : null;

        foreach (var c in CategoriaService.ObtenerTodas(_main.Ambito.IdAmbito, tipoCategoría))
            Categorias.Add(new FiltroItem(c.IdCategoria, c.Nombre));
    }

    private void InicializarDefectos()
    {
        TipoSeleccionado      = Tipos[0];
        // Estados[1] is id 2, Pendiente; the same item is the fallback in RellenarDesdeMovimiento
        // and in Guardar.
        EstadoSeleccionado    = Estados[1]; // Pendiente
        MetodoPagoSeleccionado = MetodosPago[0];
        CuentaSeleccionada    = Cuentas.Count > 0 ? Cuentas[0] : null;
        CategoriaSeleccionada = Categorias.Count > 0 ? Categorias[0] : null;
    }

    private void RellenarDesdeMovimiento(Movimiento m)
    {
        // Tipo is 1-based and Tipos is 0-based: Tipo 2 maps to Tipos[1]. Any Tipo above the list
        // size falls back to Gasto, but a Tipo of 0 or less gives a negative index.
        TipoSeleccionado       = Tipos.Count > m.Tipo - 1 ? Tipos[m.Tipo - 1] : Tipos[0];
        Descripcion            = m.Descripcion;
        Importe                = m.Importe.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
        FechaPrevista          = m.FechaPrevista;
        Notas                  = m.Notas ?? string.Empty;
        // If the stored account or category is no longer in the loaded list, the selection stays
        // null, and Guardar then refuses to save until the user picks one.
        CuentaSeleccionada     = Cuentas.FirstOrDefault(c => c.Id == m.IdCuenta);
        CategoriaSeleccionada  = Categorias.FirstOrDefault(c => c.Id == m.IdCategoria);
        EstadoSeleccionado     = Estados.FirstOrDefault(e => e.Id == m.Estado) ?? Estados[1];
        MetodoPagoSeleccionado = m.MetodoPago.HasValue
            ? MetodosPago.FirstOrDefault(mp => mp.Id == m.MetodoPago.Value) ?? MetodosPago[0]
            : MetodosPago[0];
        // Metas[0] is the "no goal" entry, so a goal that is no longer in progress shows as no
        // goal.
        if (m.IdMeta.HasValue)
            MetaSeleccionada = Metas.FirstOrDefault(x => x.Id == m.IdMeta.Value) ?? Metas[0];

        // Deuda vinculada
        var vinculo = MovimientoDeudaService.ObtenerPorMovimiento(m.IdMovimiento);
        // Deudas[0] is the "no debt" entry, so a link to a debt that is no longer pending shows as
        // no debt.
        if (vinculo.HasValue)
            DeudaSeleccionada = Deudas.FirstOrDefault(x => x.Id == vinculo.Value.IdDeuda) ?? Deudas[0];
    }

    // -------------------------------------------------------------------------
    // PROPIEDADES
    // -------------------------------------------------------------------------

    public string Titulo => _movimientoOriginal == null
        ? IdiomaHelper.T("Mov_NuevoTitulo")
        : IdiomaHelper.T("Mov_EditarTitulo");

    public bool EsNuevo => _movimientoOriginal == null;
    /// <summary>
    /// Metas always holds the placeholder item with id 0, so a count of 1 means there are no real
    /// goals.
    /// </summary>
    public bool HayMetas => Metas.Count > 1; // más de solo la opción --
    /// <summary>
    /// Only expenses (tipo 1) can be linked to a debt. Changing the type raises this property from
    /// OnTipoSeleccionadoChanged.
    /// </summary>
    public bool MostrarDeuda => _hayDeudas && TipoSeleccionado?.Id == 1; // solo para gastos con deudas disponibles
    /// <summary>
    /// The split button appears only when editing an expense that is not already split and whose
    /// account is type 4; the account must be in the loaded map.
    /// </summary>
    public bool MostrarBotonFraccionar =>
        _movimientoOriginal is { Tipo: 1 } &&
        _movimientoOriginal.IdFraccionamiento == null &&
        _tipoCuentaPorId.TryGetValue(_movimientoOriginal.IdCuenta, out var tipoCta) &&
        tipoCta == 4; // CreditoCompras

    /// <summary>
    /// Cuando no es null, se muestra un diálogo incrustado (alta de cuenta, categoría,
    /// meta, deuda o fraccionamiento) dentro del formulario.
    /// </summary>
    [ObservableProperty]
    private ViewModelBase? _inlineDialog;

    public bool HayAvisoSaldo => !string.IsNullOrEmpty(AvisoSaldoNegativo);

    public ObservableCollection<FiltroItem> Tipos { get; } = new()
    {
        new FiltroItem(1, IdiomaHelper.T("Mov_TipoGasto")),
        new FiltroItem(2, IdiomaHelper.T("Mov_TipoIngreso")),
    };

    /// <summary>
    /// The Tipo handler in the Commands file reloads categories every time this value changes,
    /// including when the form is first filled.
    /// </summary>
    [ObservableProperty]             private FiltroItem? _tipoSeleccionado;
    [ObservableProperty]             private string _descripcion = string.Empty;
    /// <summary>
    /// The literal uses a comma decimal; Guardar accepts both comma and dot.
    /// </summary>
    [ObservableProperty]             private string _importe = "0,00";
    [ObservableProperty]             private DateTime? _fechaPrevista = DateTime.Today;
    public ObservableCollection<FiltroItem> Cuentas { get; } = new();
    [ObservableProperty]             private FiltroItem? _cuentaSeleccionada;
    public ObservableCollection<FiltroItem> Categorias { get; } = new();
    [ObservableProperty]             private FiltroItem? _categoriaSeleccionada;
    public ObservableCollection<FiltroItem> Estados { get; } = new()
    {
        new FiltroItem(1, IdiomaHelper.T("Mov_EstadoPrevisto")),
        new FiltroItem(2, IdiomaHelper.T("Mov_EstadoPendiente")),
        new FiltroItem(3, IdiomaHelper.T("Mov_EstadoConfirmado")),
        new FiltroItem(4, IdiomaHelper.T("Mov_EstadoAnulado")),
    };
    [ObservableProperty]             private FiltroItem? _estadoSeleccionado;
    public ObservableCollection<FiltroItem> MetodosPago { get; } = new()
    {
        new FiltroItem(0, IdiomaHelper.T("Mov_MetNoEspecificado")),
        new FiltroItem(1, IdiomaHelper.T("Mov_MetDomiciliacion")),
        new FiltroItem(2, IdiomaHelper.T("Mov_MetDebito")),
        new FiltroItem(3, IdiomaHelper.T("Mov_MetCredito")),
        new FiltroItem(4, IdiomaHelper.T("Mov_MetTransferencia")),
        new FiltroItem(5, IdiomaHelper.T("Mov_MetEfectivo")),
        new FiltroItem(6, IdiomaHelper.T("Mov_MetBizum")),
        new FiltroItem(7, IdiomaHelper.T("Mov_MetCheque")),
        new FiltroItem(8, IdiomaHelper.T("Mov_MetOtro")),
    };
    [ObservableProperty]             private FiltroItem? _metodoPagoSeleccionado;
    [ObservableProperty]             private string _notas = string.Empty;
    public ObservableCollection<FiltroItem> Metas { get; } = new();
    [ObservableProperty]             private FiltroItem? _metaSeleccionada;
    public ObservableCollection<FiltroItem> Deudas { get; } = new();
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostrarDeuda))]
    private FiltroItem? _deudaSeleccionada;

    private bool _hayDeudas = false;
    /// <summary>
    /// Set only by ConfirmarSaldoNegativo. Guardar clears it once the warning check has passed, so
    /// each save asks again.
    /// </summary>
    private bool _saldoNegativoConfirmado = false;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HayAvisoSaldo))]
    private string _avisoSaldoNegativo = string.Empty;

    /// <summary>
    /// Mapa id de cuenta seleccionable → tipo de la cuenta, usado para auto-seleccionar
    /// el método de pago según la cuenta en movimientos nuevos. Solo dos casos aportan
    /// información útil al usuario: una cuenta Débito (tipo 3) implica el método 2 (Débito);
    /// idem con crédito de compras (4 → 3, Crédito).
    /// En los demás casos se mantiene la última selección del usuario (que por defecto es 0).
    /// </summary>
    private readonly Dictionary<int, int> _tipoCuentaPorId = new();

    [ObservableProperty]             private bool _guardando;
    [ObservableProperty]             private string _mensajeError = string.Empty;

    // -------------------------------------------------------------------------
    // COMANDO GUARDAR
    // -------------------------------------------------------------------------

    [RelayCommand]
    private async Task Guardar()
    {
        MensajeError = string.Empty;

        if (string.IsNullOrWhiteSpace(Descripcion))
        {
            MensajeError = IdiomaHelper.T("Mov_ErrorDescripcion");
            return;
        }

        // The first parse turns commas into dots and reads the text as invariant, so "12,50"
        // becomes 12.50. If that parse fails or gives zero or less, the text is parsed again with
        // the current culture, as is at once a whole amount grouped with the culture's dots, like
        // "1.000". Only an amount above zero is accepted.
        if (EsEnteroAgrupadoConPunto(Importe) || !decimal.TryParse(Importe.Replace(',', '.'),
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture,
                out var importeDecimal) || importeDecimal <= 0)
        {
            if (!decimal.TryParse(Importe,
                    System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.CurrentCulture,
                    out importeDecimal) || importeDecimal <= 0)
            {
                MensajeError = IdiomaHelper.T("Mov_ErrorImporte");
                return;
            }
        }

        if (CuentaSeleccionada == null)
        {
            MensajeError = IdiomaHelper.T("Mov_ErrorCuenta");
            return;
        }

        if (CategoriaSeleccionada == null)
        {
            MensajeError = IdiomaHelper.T("Mov_ErrorCategoria");
            return;
        }

        // Ids are copied before the awaits below, so a selection changed during the balance check
        // does not change what gets saved.
        int cuentaId   = CuentaSeleccionada.Id;
        int categoriaId = CategoriaSeleccionada.Id;

        // Aviso de saldo negativo en la cuenta vinculada a una cuenta de débito.
        // Si el usuario ya confirmó continuar, pasar directamente.
        if (!_saldoNegativoConfirmado && CuentaSeleccionada != null)
        {
            // The check runs only for expenses from a type 3 account that has a linked account. If
            // the linked balance minus the amount goes below 0, for example 50 - 80 = -30, the
            // save stops and shows the warning.
            if (TipoSeleccionado?.Id == 1)
            {
                var cuentaObjeto = await Task.Run(() =>
                    CuentaService.ObtenerPorId(CuentaSeleccionada.Id));
                if (cuentaObjeto?.Tipo == 3 &&
                    cuentaObjeto.IdCuentaVinculada.HasValue)
                {
                    var saldoVinculada = await Task.Run(() =>
                        CuentaService.CalcularSaldoActual(cuentaObjeto.IdCuentaVinculada.Value));
                    // The check uses the amount parsed above, the same that will be saved.
                    if (saldoVinculada - importeDecimal < 0)
                    {
                        var nombreVinculada = await Task.Run(() =>
                            CuentaService.ObtenerPorId(cuentaObjeto.IdCuentaVinculada.Value)?.Nombre ?? "cuenta vinculada");
                        AvisoSaldoNegativo = $"El saldo de «{nombreVinculada}» quedaría en {saldoVinculada - importeDecimal:N2} €. ¿Deseas continuar igualmente?";
                        // Returning leaves Guardando false, so the user can confirm through
                        // ConfirmarSaldoNegativo, which calls Guardar again with the flag set.
                        return;
                    }
                }
            }
        }
        _saldoNegativoConfirmado = false;

        Guardando = true;
        try
        {
            // The placeholder id 0 in the lists means "none" and is stored as null, the same as
            // payment method 0.
            int? idMetaFinal = MetaSeleccionada?.Id == 0 ? null : MetaSeleccionada?.Id;
            // A debt is ignored when MostrarDeuda is false, so switching to income drops any debt
            // that was selected earlier.
            int? idDeudaFinal = MostrarDeuda && DeudaSeleccionada?.Id != 0 ? DeudaSeleccionada?.Id : null;

            ResultadoOperacion resultado;
            if (_movimientoOriginal == null)
            {
                var mov = new Movimiento
                {
                    IdTenant           = _main.Usuario!.IdTenant,
                    IdAmbito           = _main.Ambito!.IdAmbito,
                    IdCuenta           = cuentaId,
                    IdCategoria        = categoriaId,
                    IdUsuario          = _main.Usuario.IdUsuario,
                    Tipo               = TipoSeleccionado?.Id ?? 1,
                    Importe            = importeDecimal,
                    Descripcion        = Descripcion.Trim(),
                    MetodoPago         = MetodoPagoSeleccionado?.Id == 0 ? null : MetodoPagoSeleccionado?.Id,
                    Notas              = string.IsNullOrWhiteSpace(Notas) ? null : Notas.Trim(),
                    Estado             = EstadoSeleccionado?.Id ?? 2,
                    FechaPrevista      = FechaPrevista ?? DateTime.Today,
                    Periodicidad       = 0,
                    EsPlantilla        = false,
                    IdMeta             = idMetaFinal,
                };
                resultado = await Task.Run(() => MovimientoService.Crear(mov));
            }
            else
            {
                // This changes the caller's Movimiento object in place before Editar runs, so the
                // caller's copy already holds the new values even if the save fails.
                _movimientoOriginal.IdCuenta      = cuentaId;
                _movimientoOriginal.IdCategoria   = categoriaId;
                _movimientoOriginal.Tipo          = TipoSeleccionado?.Id ?? 1;
                _movimientoOriginal.Importe       = importeDecimal;
                _movimientoOriginal.Descripcion   = Descripcion.Trim();
                _movimientoOriginal.MetodoPago    = MetodoPagoSeleccionado?.Id == 0 ? null : MetodoPagoSeleccionado?.Id;
                _movimientoOriginal.Notas         = string.IsNullOrWhiteSpace(Notas) ? null : Notas.Trim();
                _movimientoOriginal.Estado        = EstadoSeleccionado?.Id ?? 2;
                _movimientoOriginal.FechaPrevista = FechaPrevista ?? DateTime.Today;
                _movimientoOriginal.IdMeta        = idMetaFinal;
                resultado = await Task.Run(() => MovimientoService.Editar(_movimientoOriginal));
            }

            // If saving fails, the form stays open with the service message and no debt link is
            // made.
            if (!resultado.Exitoso)
            {
                MensajeError = resultado.Mensaje;
                return;
            }

            // Vincular deuda si procede (solo para gastos con deuda seleccionada).
            // Si el movimiento ya tenía un vínculo previo, revertir el importe antes de registrar
            // el nuevo para no duplicar el pago, o aunque ya no haya deuda seleccionada.
            if (idDeudaFinal.HasValue || _movimientoOriginal != null)
            {
                // A new entry uses the id returned by Crear; an edited one keeps its own id.
                var idMovimiento = _movimientoOriginal?.IdMovimiento ?? resultado.IdGenerado;
                // Without a debt chosen, only a link to a listed debt is undone: a settled debt is
                // not in Deudas, so the form showed no debt for it.
                var idsDeudas = Deudas.Select(d => d.Id).ToList();
                var errorPago = await Task.Run(() =>
                {
                    // Any earlier payment for this movement is reverted before a new one is
                    // recorded, so editing the amount does not count the payment twice.
                    if (_movimientoOriginal != null && (idDeudaFinal.HasValue
                            || idsDeudas.Contains(MovimientoDeudaService.ObtenerPorMovimiento(idMovimiento)?.IdDeuda ?? -1)))
                        MovimientoDeudaService.RevertirPagoSiVinculado(idMovimiento);

                    if (!idDeudaFinal.HasValue) return null;

                    var pago = DeudaService.RegistrarPago(idDeudaFinal.Value, importeDecimal, idMovimiento);
                    if (!pago.Exitoso) return pago.Mensaje;
                    if (pago.Mensaje.Contains("liquidada", StringComparison.OrdinalIgnoreCase))
                    {
                        MensajeError = string.Empty;
                    }
                    return null;
                });
                // An edited entry stays open with the message, since saving it again edits the
                // same movement; a new one closes, as a second save would create it twice.
                if (errorPago != null && _movimientoOriginal != null)
                {
                    MensajeError = errorPago;
                    return;
                }
            }

            // The form closes only after the entry is saved and any debt payment has run.
            _onCerrado.Invoke();
        }
        finally
        {
            Guardando = false;
        }
    }

    [RelayCommand]
    private void Cancelar() => _onCerrado.Invoke();

    [RelayCommand]
    private void Fraccionar()
    {
        if (_movimientoOriginal == null) return;
        // When the split dialog closes, this form closes too.
        InlineDialog = new EditarFraccionamientoViewModel(
            _main, null, _movimientoOriginal,
            () =>
            {
                InlineDialog = null;
                _onCerrado.Invoke();
            });
    }

    [RelayCommand]
    private async Task ConfirmarSaldoNegativo()
    {
        _saldoNegativoConfirmado = true;
        AvisoSaldoNegativo = string.Empty;
        // Guardar runs the full validation again; the flag skips only the negative-balance check.
        await Guardar();
    }

    [RelayCommand]
    private void DescartarAvisoSaldo()
    {
        _saldoNegativoConfirmado = false;
        AvisoSaldoNegativo = string.Empty;
    }

    // -------------------------------------------------------------------------
    // CREAR ENTIDADES NUEVAS DESDE EL PROPIO FORM
    // -------------------------------------------------------------------------

    // Patrón: capturamos el set de IDs ya cargados antes de abrir el modal del nuevo ítem,
    // y al cerrar preseleccionamos el que no estaba (= el que se acaba de crear).
    // Esto evita borrar lo que el usuario había tecleado en el form de movimiento.

    [RelayCommand]
    private void AbrirNuevaCuenta()
    {
        // The ids are captured before the dialog opens. After reload, the first id not in this set
        // is selected; if the user cancels, nothing is new and the selection is kept.
        var idsAntes = Cuentas.Select(c => c.Id).ToHashSet();
        InlineDialog = new EditarCuentaViewModel(_main, null, () =>
        {
            CargarCuentas();
            var nueva = Cuentas.FirstOrDefault(c => !idsAntes.Contains(c.Id));
            if (nueva != null) CuentaSeleccionada = nueva;
            InlineDialog = null;
        });
    }

    [RelayCommand]
    private void AbrirNuevaCategoria()
    {
        // The type is captured when the dialog opens, so the reload uses that type even if the
        // selector changes meanwhile.
        var tipoActual = TipoSeleccionado?.Id ?? 1;
        var idsAntes = Categorias.Select(c => c.Id).ToHashSet();
        InlineDialog = new EditarCategoriaViewModel(_main, null, () =>
        {
            CargarCategorias(tipoActual);
            var nueva = Categorias.FirstOrDefault(c => !idsAntes.Contains(c.Id));
            if (nueva != null) CategoriaSeleccionada = nueva;
            InlineDialog = null;
        });
    }

    [RelayCommand]
    private void AbrirNuevaMeta()
    {
        var idsAntes = Metas.Select(m => m.Id).ToHashSet();
        InlineDialog = new EditarMetaViewModel(_main, null, () =>
        {
            CargarMetas();
            var nueva = Metas.FirstOrDefault(m => !idsAntes.Contains(m.Id));
            if (nueva != null) MetaSeleccionada = nueva;
            InlineDialog = null;
        });
    }

    [RelayCommand]
    private void AbrirNuevaDeuda()
    {
        var idsAntes = Deudas.Select(d => d.Id).ToHashSet();
        InlineDialog = new EditarDeudaViewModel(_main, null, () =>
        {
            CargarDeudas();
            var nueva = Deudas.FirstOrDefault(d => !idsAntes.Contains(d.Id));
            if (nueva != null) DeudaSeleccionada = nueva;
            InlineDialog = null;
        });
    }

    private void CargarMetas()
    {
        if (_main.Ambito == null) return;
        Metas.Clear();
        // The item with id 0 means no goal. Guardar maps it to null and HayMetas does not count
        // it.
        Metas.Add(new FiltroItem(0, IdiomaHelper.T("Mov_SinMeta")));
        foreach (var m in MetaService.ObtenerEnProgreso(_main.Ambito.IdAmbito))
            Metas.Add(new FiltroItem(m.IdMeta, m.Nombre));

        OnPropertyChanged(nameof(HayMetas));
        // Reloading resets the choice to no goal; AbrirNuevaMeta and RellenarDesdeMovimiento set
        // their own selection afterwards.
        MetaSeleccionada = Metas[0];
    }

    private void CargarDeudas()
    {
        if (_main.Ambito == null) return;
        Deudas.Clear();
        Deudas.Add(new FiltroItem(0, IdiomaHelper.T("Mov_SinDeuda")));
        foreach (var d in DeudaService.ObtenerPendientes(_main.Ambito.IdAmbito))
            Deudas.Add(new FiltroItem(d.IdDeuda, d.Nombre));
        // _hayDeudas is a plain field, so MostrarDeuda must be raised by hand here.
        _hayDeudas = Deudas.Count > 1;
        OnPropertyChanged(nameof(MostrarDeuda));
        // Reloading resets the choice to no debt, as CargarMetas does for goals.
        DeudaSeleccionada = Deudas[0];
    }
}
