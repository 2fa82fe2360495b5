/*
 * Runs a C43 bank-statement import as a four-step wizard, with Paso selecting the visible step
 * through the EsPaso flags. AnalizarFichero parses the chosen file on a background thread and
 * builds one MapeoC43Item per statement, suggesting an account by IBAN. IrAPreview requires an
 * account for every statement and one shared category, can flag probable duplicates, and lists
 * every movement with an Incluir flag. Importar sends each statement's included movements to the
 * service and sums the results. The commands are meant to run in order after SetRutaFichero, and
 * Procesando stays true during each awaited step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using HomeManager.Avalonia.ViewModels;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Services;
using System.Collections.ObjectModel;
using Avalonia.Platform.Storage;

namespace HomeManager.Avalonia.ViewModels
{
    public partial class ImportadorC43ViewModel : ViewModelBase
    {
        /// <summary>
        /// Supplies the ambito and user ids; when Ambito or Usuario is null, the id 0 is used
        /// instead.
        /// </summary>
        private readonly MainWindowViewModel _main;

        /// <summary>
        /// Paso actual del asistente (0 = selección fichero, 1 = mapeo cuentas, 2 = preview, 3 = resultado)
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EsPaso0))]
        [NotifyPropertyChangedFor(nameof(EsPaso1))]
        [NotifyPropertyChangedFor(nameof(EsPaso2))]
        [NotifyPropertyChangedFor(nameof(EsPaso3))]
        private int _paso = 0;

        /// <summary>
        /// Setting this also raises TieneFichero, which AnalizarFichero checks before it parses.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TieneFichero))]
        private string _rutaFichero = string.Empty;
        [ObservableProperty] private string _mensajeError = string.Empty;
        [ObservableProperty] private bool _procesando = false;

        /// <summary>Lista de cuentas extraidas del C43 con su cuenta mapeada</summary>
        public ObservableCollection<MapeoC43Item> Mapeos { get; } = new();

        /// <summary>Cuentas disponibles del ambito actual</summary>
        public ObservableCollection<Cuenta> Cuentas { get; } = new();

        /// <summary>Categorias disponibles</summary>
        public ObservableCollection<Categoria> Categorias { get; } = new();

        /// <summary>Categoria seleccionada para todos los movimientos a importar</summary>
        [ObservableProperty] private Categoria? _categoriaSeleccionada;

        /// <summary>Marcar duplicados automaticamente</summary>
        [ObservableProperty] private bool _omitirDuplicados = true;

        /// <summary>Lista para preview de movimientos</summary>
        public ObservableCollection<MovimientoC43Item> MovimientosPreview { get; } = new();

        [ObservableProperty] private string _resumenPreview = string.Empty;

        // Resultado final
        [ObservableProperty] private string _textoResultado = string.Empty;
        [ObservableProperty] private bool _resultadoExitoso;

        // Helpers de paso
        public bool EsPaso0 => Paso == 0;
        public bool EsPaso1 => Paso == 1;
        public bool EsPaso2 => Paso == 2;
        public bool EsPaso3 => Paso == 3;
        public bool TieneFichero => !string.IsNullOrWhiteSpace(RutaFichero);

        /// <summary>
        /// Holds the statements from the last parse; the mappings built from them keep references
        /// to the same objects.
        /// </summary>
        private List<CuentaExtracto> _extractosParsados = new();

        public ImportadorC43ViewModel(MainWindowViewModel main)
        {
            _main = main;
            // Accounts and categories load only here, so they reflect the ambito that was active
            // when the view model was created.
            CargarDatosBase();
        }

        private void CargarDatosBase()
        {
            int idAmbito = _main.Ambito?.IdAmbito ?? 0;
            // Any exception is swallowed, and the collections stay as far as they were filled.
            try
            {
                Cuentas.Clear();
                foreach (var c in CuentaService.ObtenerTodas(idAmbito))
                    Cuentas.Add(c);

                Categorias.Clear();
                foreach (var c in CategoriaService.ObtenerTodas(idAmbito))
                    Categorias.Add(c);
            }
            catch { }
        }

        /// <summary>
        /// Recibe la ruta del fichero seleccionado en el code-behind (patron Avalonia vista->VM)
        /// </summary>
        public void SetRutaFichero(string ruta)
        {
            RutaFichero = ruta;
            // Clears an earlier error so that a new selection starts clean.
            MensajeError = string.Empty;
        }

        // ---- PASO 0: Analizar fichero ----

        [RelayCommand]
        private async Task AnalizarFichero()
        {
            // Without a path the command does nothing and leaves Procesando unchanged.
            if (!TieneFichero) return;
            MensajeError = string.Empty;
            Procesando = true;

            try
            {
                // Parsear en thread background
                _extractosParsados = await Task.Run(() =>
                    ImportadorC43Service.Parsear(RutaFichero));

                // An empty parse keeps the wizard on step 0; the finally block still resets
                // Procesando.
                if (_extractosParsados.Count == 0)
                {
                    MensajeError = IdiomaHelper.T("C43_ErrorFormatoVacio");
                    return;
                }

                // Construir mapeos (auto-match por IBAN)
                Mapeos.Clear();
                // The suggestion is the first account whose IBAN, with spaces removed, contains
                // the statement's account number. For example, "ES00 1111 2222" becomes
                // "ES0011112222" and matches "11112222". With no match the selection stays null
                // and must be chosen by hand.
                foreach (var ext in _extractosParsados)
                {
                    // Intentar match por numero de cuenta dentro del IBAN
                    var sugerida = Cuentas.FirstOrDefault(c =>
                        !string.IsNullOrEmpty(c.IBAN) &&
                        c.IBAN.Replace(" ", "").Contains(ext.NumeroCuenta));

                    // Every mapping shares the same Cuentas collection as its list of choices.
                    Mapeos.Add(new MapeoC43Item
                    {
                        Extracto = ext,
                        CuentasDisponibles = Cuentas,
                        CuentaSeleccionada = sugerida
                    });
                }

                // The step advances only after all mappings are built.
                Paso = 1;
            }
            catch (Exception ex)
            {
                // Parse exceptions are shown with their message, and the wizard stays on step 0.
                MensajeError = $"{IdiomaHelper.T("C43_ErrorParseo")}: {ex.Message}";
            }
            finally
            {
                Procesando = false;
            }
        }

        // ---- PASO 1 -> 2: Ir al preview ----

        [RelayCommand]
        private async Task IrAPreview()
        {
            MensajeError = string.Empty;
            // Every statement must be mapped to an account, and one category applies to all
            // movements.
            if (Mapeos.Any(m => m.CuentaSeleccionada == null))
            {
                MensajeError = IdiomaHelper.T("C43_ErrorSinCuentaMapeada");
                return;
            }
            if (CategoriaSeleccionada == null)
            {
                MensajeError = IdiomaHelper.T("C43_ErrorSinCategoria");
                return;
            }

            Procesando = true;
            // There is no catch here, so an exception leaves the step unchanged and propagates
            // once Procesando is reset.
            try
            {
                // Marcar duplicados en thread background
                if (OmitirDuplicados)
                {
                    // Duplicate marking runs only when OmitirDuplicados is set, once per statement
                    // and against that statement's chosen account.
                    await Task.Run(() =>
                    {
                        foreach (var mapeo in Mapeos)
                            ImportadorC43Service.MarcarDuplicados(
                                mapeo.Extracto,
                                mapeo.CuentaSeleccionada!.IdCuenta);
                    });
                }

                // Construir lista preview
                MovimientosPreview.Clear();
                foreach (var mapeo in Mapeos)
                {
                    foreach (var mov in mapeo.Extracto.Movimientos)
                    {
                        // Incluir is false only when duplicates are omitted and the movement is
                        // flagged; for example, OmitirDuplicados true with EsDuplicadoProbable
                        // true gives false.
                        MovimientosPreview.Add(new MovimientoC43Item
                        {
                            Movimiento = mov,
                            NombreCuenta = mapeo.CuentaSeleccionada!.Nombre,
                            Incluir = !OmitirDuplicados || !mov.EsDuplicadoProbable
                        });
                    }
                }

                int total = MovimientosPreview.Count(x => x.Incluir);
                int duplicados = MovimientosPreview.Count(x => x.EsDuplicado);
                // The included count and the duplicate count fill the first and second
                // placeholders of the localized summary.
                ResumenPreview = string.Format(IdiomaHelper.T("C43_ResumenPreview"), total, duplicados);
                Paso = 2;
            }
            finally
            {
                Procesando = false;
            }
        }

        // ---- PASO 2 -> 3: Importar ----

        [RelayCommand]
        private async Task Importar()
        {
            MensajeError = string.Empty;
            Procesando = true;

            int totalImportados = 0;
            int totalOmitidos = 0;
            int totalErrores = 0;

            try
            {
                // Missing ambito or user data falls back to id 0.
                int idAmbito = _main.Ambito?.IdAmbito ?? 0;
                int idTenant = _main.Usuario?.IdTenant ?? 0;
                int idUsuario = _main.Usuario?.IdUsuario ?? 0;
                // The category cannot be null here, because IrAPreview refuses to reach step 2
                // without one.
                int idCateg = CategoriaSeleccionada!.IdCategoria;

                foreach (var mapeo in Mapeos)
                {
                    int idCuenta = mapeo.CuentaSeleccionada!.IdCuenta;

                    // Filtrar solo los movimientos marcados para incluir de esta cuenta
                    var movsAImportar = MovimientosPreview
                        .Where(p => p.Incluir && mapeo.Extracto.Movimientos.Contains(p.Movimiento))
                        .Select(p => p.Movimiento)
                        .ToList();

                    // Preview items are traced back to their statement by checking whether the
                    // statement's movement list contains them.
                    int omitidos = MovimientosPreview.Count(
                        p => !p.Incluir && mapeo.Extracto.Movimientos.Contains(p.Movimiento));
                    totalOmitidos += omitidos;

                    // Accounts with nothing included skip the service call, but their omitted
                    // movements are still counted.
                    if (movsAImportar.Count == 0) continue;

                    // Each account is imported in its own background call, using that account's id
                    // and the shared category.
                    var resultado = await Task.Run(() =>
                        ImportadorC43Service.ImportarMovimientos(
                            movsAImportar, idCuenta, idCateg,
                            idAmbito, idTenant, idUsuario));

                    totalImportados += resultado.Importados;
                    totalErrores += resultado.Errores;

                    // The first failing account stops the loop. Earlier imports stay counted, and
                    // later accounts are neither imported nor counted as omitted.
                    if (!resultado.Exitoso)
                    {
                        MensajeError = resultado.MensajeError;
                        break;
                    }
                }

                // The summary is built even after a break, so it reports what was done up to the
                // failure.
                TextoResultado = string.Format(
                    IdiomaHelper.T("C43_Resultado"), totalImportados, totalOmitidos);

                if (totalErrores > 0)
                    TextoResultado += $"  ({totalErrores} errores)";

                // Success needs both zero reported errors and no service error message.
                ResultadoExitoso = totalErrores == 0 && string.IsNullOrEmpty(MensajeError);
                // Step 3 is shown whether or not the import succeeded.
                Paso = 3;
            }
            catch (Exception ex)
            {
                // An exception keeps the wizard on step 2 and shows only its message.
                MensajeError = ex.Message;
            }
            finally
            {
                Procesando = false;
            }
        }

        [RelayCommand]
        private void NuevoFichero()
        {
            RutaFichero = string.Empty;
            MensajeError = string.Empty;
            TextoResultado = string.Empty;
            // Accounts, categories, the chosen category and OmitirDuplicados are kept for the next
            // file.
            _extractosParsados.Clear();
            Mapeos.Clear();
            MovimientosPreview.Clear();
            Paso = 0;
        }

        [RelayCommand]
        private void Retroceder()
        {
            // Going back only changes the step; mappings and preview stay until their command runs
            // again.
            if (Paso > 0)
                Paso--;
        }
    }
}
