/*
 * Backs a dialog that checks and saves a savings goal (Meta), creating a new one or updating the
 * instance it was given. After a new goal is saved, it switches to a second step that offers a
 * monthly recurring movement toward that goal. Guardar parses the amount and calls MetaService on
 * a pool thread. For a new goal it keeps the saved object, loads the account and category lists
 * and a suggested monthly amount, then flips MostrarWizardPeriodico so the view swaps panels.
 * ConfirmarPeriodico builds the recurring movement from that state and the form dates. Closing is
 * left to the callback passed in.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace HomeManager.Avalonia.ViewModels
{
    /// <summary>
    /// ViewModel del modal de crear/editar meta, incluyendo el wizard para ofrecer
    /// crear un movimiento periódico automático al guardar una meta nueva.
    /// </summary>
    public partial class EditarMetaViewModel : ViewModelBase
    {
        /// <summary>
        /// Holds the current user and scope; Guardar and ConfirmarPeriodico read the tenant, scope
        /// and user ids from it when they save, not when the dialog is built.
        /// </summary>
        private readonly MainWindowViewModel _main;
        /// <summary>
        /// Null means create mode, which decides Titulo and which branch Guardar takes. In edit
        /// mode this object is changed in place before MetaService.Editar runs, so the caller's
        /// instance holds the new values even when the edit is rejected.
        /// </summary>
        private readonly Meta? _original;
        /// <summary>
        /// Closes the dialog. It is called by a successful edit, by the wizard commands and by
        /// Cancelar.
        /// </summary>
        private readonly Action _onCerrado;

        // ------------------------------------------------------------------
        // Campos del formulario de la meta
        // ------------------------------------------------------------------

        [ObservableProperty]
        private string _nombre = string.Empty;

        [ObservableProperty]
        private string _descripcion = string.Empty;

        /// <summary>
        /// Kept as text so the user can type either decimal separator; Guardar turns it into a
        /// decimal and rejects zero or negative values.
        /// </summary>
        [ObservableProperty]
        private string _importeObjetivo = "0,00";

        [ObservableProperty]
        private DateTime? _fechaInicio = DateTime.Today;

        /// <summary>
        /// Also feeds the wizard: TextoFechaFinWizard, the monthly suggestion and the FechaFin of
        /// the recurring movement all come from it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TextoFechaFinWizard))]
        private DateTime? _fechaObjetivo;

        [ObservableProperty]
        private string _icono = string.Empty;

        [ObservableProperty]
        private string _color = string.Empty;

        /// <summary>
        /// True only while Guardar runs; the finally block resets it even if a service call throws.
        /// </summary>
        [ObservableProperty]
        private bool _guardando;

        /// <summary>
        /// Cleared at the start of Guardar; ConfirmarPeriodico also sets it when the wizard amount
        /// is invalid.
        /// </summary>
        [ObservableProperty]
        private string _mensajeError = string.Empty;

        /// <summary>
        /// Computed from _original, a readonly field, so the title cannot change and needs no
        /// change notification.
        /// </summary>
        public string Titulo => _original == null
            ? IdiomaHelper.T("Meta_NuevaTitulo")
            : IdiomaHelper.T("Meta_EditarTitulo");

        // ------------------------------------------------------------------
        // Estado del wizard de movimiento periódico
        // ------------------------------------------------------------------

        /// <summary>True cuando se está mostrando el paso del wizard de periódico (panel derecho).</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(MostrarFormulario))]
        private bool _mostrarWizardPeriodico = false;

        /// <summary>
        /// Plain inverse of MostrarWizardPeriodico and refreshed through its
        /// NotifyPropertyChangedFor, so the form and the wizard panel are never visible together.
        /// </summary>
        public bool MostrarFormulario => !MostrarWizardPeriodico;

        /// <summary>
        /// Each list starts with an Id 0 placeholder, and ConfirmarPeriodico treats Id 0 as nothing
        /// chosen.
        /// </summary>
        public ObservableCollection<FiltroItem> WizardCuentas { get; } = new();
        public ObservableCollection<FiltroItem> WizardCategorias { get; } = new();

        [ObservableProperty]
        private FiltroItem? _wizardCuentaSeleccionada;

        [ObservableProperty]
        private FiltroItem? _wizardCategoriaSeleccionada;

        /// <summary>
        /// CargarDatosWizard fills this with the suggested monthly amount, and ConfirmarPeriodico
        /// parses it with the same two-step rules as the goal amount.
        /// </summary>
        [ObservableProperty]
        private string _wizardImporte = "0,00";

        /// <summary>
        /// Free text; ConfirmarPeriodico falls back to day 1 when it is not a whole number from 1
        /// to 31, so "40" becomes 1.
        /// </summary>
        [ObservableProperty]
        private string _wizardDia = "1";

        /// <summary>
        /// Texto explicativo que se muestra cuando la meta tiene fecha objetivo:
        /// el periódico finalizará el mismo día que la meta.
        /// </summary>
        public string TextoFechaFinWizard
        {
            get
            {
                // With no target date the movement gets no end date, so there is nothing to
                // explain. The slashes in the format take the current culture's date separator.
                if (FechaObjetivo == null) return string.Empty;
                return $"El periódico finalizará el {FechaObjetivo.Value:dd/MM/yyyy} (fecha objetivo de la meta).";
            }
        }

        /// <summary>
        /// Set only after a successful create; while it is null, ConfirmarPeriodico just closes.
        /// </summary>
        private Meta? _metaGuardada; // meta recién guardada, para usar su Id en el periódico

        public EditarMetaViewModel(MainWindowViewModel main, Meta? meta, Action onCerrado)
        {
            _main = main;
            _original = meta;
            _onCerrado = onCerrado;

            // In create mode the defaults stay: today as the start date and "0,00" as the amount.
            if (meta != null) RellenarDesde(meta);
        }

        private void RellenarDesde(Meta m)
        {
            Nombre = m.Nombre;
            Descripcion = m.Descripcion ?? string.Empty;
            // "N2" uses the current culture, so 1200 can show as "1.200,00". Guardar's invariant
            // parse of "1.200.00" then fails, and the culture parse reads it back as 1200.
            ImporteObjetivo = m.ImporteObjetivo.ToString("N2");
            FechaInicio = m.FechaInicio;
            FechaObjetivo = m.FechaObjetivo;
            Icono = m.Icono ?? string.Empty;
            Color = m.Color ?? string.Empty;
        }

        // ------------------------------------------------------------------
        // Guardar la meta y transicionar al wizard si corresponde
        // ------------------------------------------------------------------

        [RelayCommand]
        private async Task Guardar()
        {
            MensajeError = string.Empty;

            // Each check returns early with a localized message and leaves Guardando untouched, so
            // the user can correct the input and retry.
            if (string.IsNullOrWhiteSpace(Nombre))
            {
                MensajeError = IdiomaHelper.T("Meta_ErrorNombre");
                return;
            }
            // The comma is turned into a dot before the invariant parse, so "12,50" reads as
            // 12.50. Input with thousands separators such as "1.200,50" becomes "1.200.50", fails,
            // and falls back to the current culture, as does a whole amount grouped with the
            // culture's dots, like "1.000".
            if (EsEnteroAgrupadoConPunto(ImporteObjetivo) || !decimal.TryParse(ImporteObjetivo.Replace(',', '.'),
                    System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var importe)
                || importe <= 0)
            {
                // For example, "0" parses as 0 both ways and is rejected, and "abc" fails both
                // parses.
                if (!decimal.TryParse(ImporteObjetivo,
                        System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.CurrentCulture, out importe)
                    || importe <= 0)
                {
                    MensajeError = IdiomaHelper.T("Meta_ErrorImporte");
                    return;
                }
            }

            Guardando = true;
            try
            {
                if (_original == null)
                {
                    // ---------- CREAR nueva meta ----------
                    var nueva = new Meta
                    {
                        IdTenant = _main.Usuario!.IdTenant,
                        IdAmbito = _main.Ambito!.IdAmbito,
                        IdUsuario = _main.Usuario!.IdUsuario,
                        Nombre = Nombre.Trim(),
                        Descripcion = string.IsNullOrWhiteSpace(Descripcion) ? null : Descripcion.Trim(),
                        ImporteObjetivo = importe,
                        FechaInicio = FechaInicio ?? DateTime.Today,
                        FechaObjetivo = FechaObjetivo,
                        Estado = 1, // Activa
                        Icono = string.IsNullOrWhiteSpace(Icono) ? null : Icono.Trim(),
                        Color = string.IsNullOrWhiteSpace(Color) ? null : Color.Trim(),
                        Activo = true,
                        FechaCreacion = DateTime.Now,
                    };

                    // The service call runs on a pool thread so the UI stays responsive; the
                    // result's Exitoso and Mensaje decide what happens next.
                    var resultado = await Task.Run(() => MetaService.Crear(nueva));
                    if (resultado.Exitoso)
                    {
                        // The dialog stays open here; it ends through a wizard command or
                        // Cancelar.
                        _metaGuardada = nueva;
                        // Pasar al wizard de periódico en lugar de cerrar
                        await CargarDatosWizard(importe);
                        // Set after the lists are loaded, so the wizard appears already filled in.
                        MostrarWizardPeriodico = true;
                    }
                    else
                    {
                        MensajeError = resultado.Mensaje;
                    }
                }
                else
                {
                    // ---------- EDITAR meta existente ----------
                    _original.Nombre = Nombre.Trim();
                    _original.Descripcion = string.IsNullOrWhiteSpace(Descripcion) ? null : Descripcion.Trim();
                    _original.ImporteObjetivo = importe;
                    _original.FechaInicio = FechaInicio ?? DateTime.Today;
                    _original.FechaObjetivo = FechaObjetivo;
                    _original.Icono = string.IsNullOrWhiteSpace(Icono) ? null : Icono.Trim();
                    _original.Color = string.IsNullOrWhiteSpace(Color) ? null : Color.Trim();

                    var resultado = await Task.Run(() => MetaService.Editar(_original));
                    // Only a successful edit closes the dialog; on failure the form stays open and
                    // shows the service message.
                    if (resultado.Exitoso)
                        _onCerrado();
                    else
                        MensajeError = resultado.Mensaje;
                }
            }
            finally
            {
                Guardando = false;
            }
        }

        /// <summary>
        /// Rellena los ComboBox del wizard y precalcula el importe mensual
        /// sugerido a partir del objetivo y la duración de la meta.
        /// </summary>
        private async Task CargarDatosWizard(decimal importeMeta)
        {
            // Without a scope the lists stay empty and no amount is suggested, though Guardar
            // still shows the wizard.
            if (_main.Ambito == null) return;
            int idAmbito = _main.Ambito.IdAmbito;

            var (cuentas, categorias) = await Task.Run(() =>
            {
                // Both lists are built on a pool thread and are copied into the bound collections
                // only after the await.
                var listaCuentas = new List<FiltroItem> { new(0, "— Sin cuenta —") };
                // A service failure is swallowed, which leaves just the placeholder, so the user
                // can still get past the wizard.
                try
                {
                    foreach (var c in CuentaService.ObtenerTodas(idAmbito)
                                 .OrderBy(x => x.Nombre))
                        listaCuentas.Add(new FiltroItem(c.IdCuenta, c.NombreCorto));
                }
                catch { }

                var listaCategorias = new List<FiltroItem> { new(0, "— Sin categoría —") };
                try
                {
                    foreach (var cat in CategoriaService.ObtenerTodas(idAmbito, 1)
                                 .OrderBy(x => x.Nombre))
                        listaCategorias.Add(new FiltroItem(cat.IdCategoria, cat.Nombre));
                }
                catch { }

                return (listaCuentas, listaCategorias);
            });

            // Cleared first so that repeated loads do not pile up entries.
            WizardCuentas.Clear();
            foreach (var c in cuentas) WizardCuentas.Add(c);

            WizardCategorias.Clear();
            foreach (var cat in categorias) WizardCategorias.Add(cat);

            // Selects the placeholders, so confirming without picking both an account and a
            // category closes without creating a movement.
            WizardCuentaSeleccionada = WizardCuentas.FirstOrDefault();
            WizardCategoriaSeleccionada = WizardCategorias.FirstOrDefault();

            // Sugerencia: importe mensual = objetivo / meses de duración (si hay fecha objetivo)
            decimal importeSugerido = importeMeta;
            if (FechaObjetivo != null)
            {
                var inicio = FechaInicio ?? DateTime.Today;
                // The day of the month is ignored. A start in January and a target in July of the
                // same year give 6, so a 1200 target suggests 200.00, and 1000 over 3 months
                // rounds to 333.33.
                var meses = ((FechaObjetivo.Value.Year - inicio.Year) * 12)
                            + FechaObjetivo.Value.Month - inicio.Month;
                // At one month or less, including a target date before the start, the suggestion
                // stays the full target amount.
                if (meses > 1)
                    importeSugerido = Math.Round(importeMeta / meses, 2);
            }
            WizardImporte = importeSugerido.ToString("N2");
            WizardDia = "1";
        }

        // ------------------------------------------------------------------
        // Confirmar creación del periódico desde el wizard
        // ------------------------------------------------------------------

        [RelayCommand]
        private async Task ConfirmarPeriodico()
        {
            // If the create step never succeeded or the session data is gone, the wizard closes
            // without creating anything.
            if (_metaGuardada == null || _main.Ambito == null || _main.Usuario == null)
            {
                _onCerrado();
                return;
            }

            // Parsear importe
            if (EsEnteroAgrupadoConPunto(WizardImporte) || !decimal.TryParse(WizardImporte.Replace(',', '.'),
                    System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var importe)
                || importe <= 0)
            {
                // As in Guardar, a second attempt uses the user's culture; a failed or
                // non-positive result is rejected.
                if (!decimal.TryParse(WizardImporte,
                        System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.CurrentCulture, out importe)
                    || importe <= 0)
                {
                    // Unlike the other exits here, an invalid amount keeps the wizard open so the
                    // user can fix it.
                    MensajeError = IdiomaHelper.T("Meta_ErrorImporte");
                    return;
                }
            }

            // Parsear día
            if (!int.TryParse(WizardDia, out int dia) || dia < 1 || dia > 31)
                dia = 1;

            // A null selection and the placeholder both give 0.
            int idCuenta = WizardCuentaSeleccionada?.Id ?? 0;
            int idCategoria = WizardCategoriaSeleccionada?.Id ?? 0;

            if (idCuenta <= 0 || idCategoria <= 0)
            {
                // Sin cuenta/categoría seleccionada, cerramos sin crear el periódico
                _onCerrado();
                return;
            }

            // The dates come from the form fields, which still hold the values just saved with the
            // goal.
            var periodico = new MovimientoPeriodico
            {
                IdTenant = _main.Usuario.IdTenant,
                IdAmbito = _main.Ambito.IdAmbito,
                IdUsuario = _main.Usuario.IdUsuario,
                Nombre = "Ahorro: " + _metaGuardada.Nombre,
                IdCategoria = idCategoria,
                IdCuenta = idCuenta,
                TipoMovimiento = 1, // Gasto
                ImporteBase = importe,
                TipoPeriodicidad = 1, // Mensual
                DiaDelMes = dia,
                FechaInicio = FechaInicio ?? DateTime.Today,
                FechaFin = FechaObjetivo, // fin = fecha objetivo de la meta (si existe)
                DiasAntelacionAviso = 7,
            };

            try
            {
                // Any exception is swallowed and the dialog closes either way, so a failure leaves
                // the goal without a movement and shows no message.
                await Task.Run(() => PeriodicoService.Crear(periodico));
            }
            catch { /* la meta ya está guardada; el periódico es opcional */ }

            _onCerrado();
        }

        // ------------------------------------------------------------------
        // Omitir periódico: cerrar sin crear movimiento automático
        // ------------------------------------------------------------------

        [RelayCommand]
        private void OmitirPeriodico()
        {
            // The goal is already saved by this point, so skipping only drops the recurring
            // movement.
            _onCerrado();
        }

        /// <summary>
        /// In the wizard step this also closes without creating the movement, and the goal that was
        /// already saved stays saved.
        /// </summary>
        [RelayCommand]
        private void Cancelar() => _onCerrado();
    }
}
