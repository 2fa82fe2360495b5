/*
 * Backs a dialog that records a payment against one debt. It shows the debt's name and the amount
 * still owed, parses the amount typed into Importe, and passes a positive value to
 * DeudaService.RegistrarPago on a worker thread. The caller's onCerrado callback closes the
 * dialog; it runs on success or on cancel, while a failure keeps the dialog open with the
 * service's message.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels
{
    public partial class RegistrarPagoDeudaViewModel : ViewModelBase
    {
        private readonly MainWindowViewModel _main;
        private readonly Deuda _deuda;
        /// <summary>
        /// Supplied by the caller and invoked both after a successful save and on cancel.
        /// </summary>
        private readonly Action _onCerrado;

        public string Titulo => HomeManager.Helpers.IdiomaHelper.T("Deu_RegistrarPagoTitulo");
        public string NombreDeuda => _deuda.Nombre;
        /// <summary>
        /// Uses the current culture: with a total of 100 and 37.5 paid, it shows 62.50 with that
        /// culture's separators.
        /// </summary>
        public string PendienteFormateado => $"{_deuda.ImporteTotal - _deuda.ImportePagado:N2} €";

        /// <summary>
        /// The default parses to zero, so saving without typing an amount is rejected.
        /// </summary>
        [ObservableProperty]
        private string _importe = "0,00";

        [ObservableProperty]
        private string _mensajeError = string.Empty;

        [ObservableProperty]
        private bool _guardando;

        public RegistrarPagoDeudaViewModel(MainWindowViewModel main, Deuda deuda, Action onCerrado)
        {
            _main = main;
            _deuda = deuda;
            _onCerrado = onCerrado;
        }

        [RelayCommand]
        private async Task Guardar()
        {
            MensajeError = string.Empty;

            // Commas become dots, so "12,50" parses as 12.50 with the invariant culture.
            // "1.234,56" fails here and falls through to the current-culture parse.
            // A whole amount grouped with the culture's dots, such as "1.234", goes straight there.
            var normalizado = Importe.Replace(',', '.');
            // A zero or negative invariant result also falls through to the current-culture parse.
            // For "0,00" that parse yields zero as well, so the error is shown.
            if (EsEnteroAgrupadoConPunto(Importe) || !decimal.TryParse(normalizado,
                    System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var importe) || importe <= 0)
            {
                // When this parse succeeds, it overwrites importe, and its value is the one sent.
                if (!decimal.TryParse(Importe,
                        System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.CurrentCulture,
                        out importe) || importe <= 0)
                {
                    MensajeError = HomeManager.Helpers.IdiomaHelper.T("Deu_ErrorImporte");
                    return;
                }
            }

            Guardando = true;

            try
            {
                var resultado = await Task.Run(() =>
                    DeudaService.RegistrarPago(_deuda.IdDeuda, importe, null)
                );

                // Success hands control back to the caller, while a failure keeps the dialog open
                // showing the service's message.
                if (resultado.Exitoso)
                    _onCerrado();
                else
                    MensajeError = resultado.Mensaje;
            }
            finally
            {
                Guardando = false;
            }
        }

        [RelayCommand]
        private void Cancelar() => _onCerrado();
    }
}
