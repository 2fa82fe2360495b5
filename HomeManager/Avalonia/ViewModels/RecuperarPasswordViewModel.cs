/*
 * Drives a three-step password recovery flow: step 1 asks the service to send a code to the given
 * email, step 2 submits that code together with a new password typed twice, and step 3 confirms
 * success. Paso holds the current step, and the EnPaso1, EnPaso2 and EnPaso3 flags are derived
 * from it. Each service call runs on a worker thread through Task.Run while Ocupado is true. A
 * non-null string returned by the service is shown as MensajeError and keeps the user on the same
 * step. VolverAlLogin clears the service's token and swaps the main window's page for a new login
 * view model.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels
{
    public partial class RecuperarPasswordViewModel : ViewModelBase
    {
        /// <summary>
        /// Navigation goes through this instance by replacing its PaginaActual.
        /// </summary>
        private readonly MainWindowViewModel _main;

        [ObservableProperty]
        private string _email = string.Empty;

        [ObservableProperty]
        private string _token = string.Empty;

        [ObservableProperty]
        private string _nuevaPassword = string.Empty;

        [ObservableProperty]
        private string _confirmarPassword = string.Empty;

        /// <summary>
        /// Without the extra notifications, views bound to the EnPaso flags would not refresh when
        /// Paso changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EnPaso1), nameof(EnPaso2), nameof(EnPaso3))]
        private int _paso = 1;

        [ObservableProperty]
        private string _mensajeError = string.Empty;

        [ObservableProperty]
        private bool _ocupado;

        public bool EnPaso1 => Paso == 1;
        public bool EnPaso2 => Paso == 2;
        public bool EnPaso3 => Paso == 3;

        public RecuperarPasswordViewModel(MainWindowViewModel main)
        {
            _main = main;
        }

        [RelayCommand]
        private async Task SolicitarCodigo()
        {
            // Cleared first so a message from an earlier attempt does not linger after a retry
            // that succeeds.
            MensajeError = string.Empty;

            if (string.IsNullOrWhiteSpace(Email))
            {
                MensajeError = "Introduce tu email.";
                return;
            }

            Ocupado = true;

            try
            {
                // The service returns null on success or an error message otherwise. Only the
                // success path falls through to advance the step.
                string? error = await Task.Run(() => RecuperacionService.GenerarYEnviarToken(Email.Trim()));

                if (error != null)
                {
                    MensajeError = error;
                    return;
                }

                Paso = 2;
            }
            catch (Exception ex)
            {
                MensajeError = ex.Message;
            }
            finally
            {
                Ocupado = false;
            }
        }

        [RelayCommand]
        private async Task ConfirmarCodigo()
        {
            MensajeError = string.Empty;

            // Checks run in order (code, new password, match), and only the first failure is
            // shown. The match check is an exact, case-sensitive comparison.
            if (string.IsNullOrWhiteSpace(Token))
            {
                MensajeError = "Introduce el código que recibiste por email.";
                return;
            }

            if (string.IsNullOrWhiteSpace(NuevaPassword))
            {
                MensajeError = "Introduce la nueva contraseña.";
                return;
            }

            if (NuevaPassword != ConfirmarPassword)
            {
                MensajeError = "Las contraseñas no coinciden.";
                return;
            }

            Ocupado = true;

            try
            {
                // Email and code are trimmed, but the password is sent as typed, so leading or
                // trailing spaces become part of it.
                string? error = await Task.Run(() =>
                    RecuperacionService.RestablecerPassword(Email.Trim(), Token.Trim(), NuevaPassword)
                );

                if (error != null)
                {
                    MensajeError = error;
                    return;
                }

                Paso = 3;
            }
            catch (Exception ex)
            {
                MensajeError = ex.Message;
            }
            finally
            {
                Ocupado = false;
            }
        }

        [RelayCommand]
        private async Task ReenviarCodigo()
        {
            MensajeError = string.Empty;
            // Unlike SolicitarCodigo, this skips the empty-email check and leaves Paso unchanged,
            // so the user stays on step 2.
            Ocupado = true;

            try
            {
                string? error = await Task.Run(() => RecuperacionService.GenerarYEnviarToken(Email.Trim()));

                if (error != null)
                    MensajeError = error;
            }
            catch (Exception ex)
            {
                MensajeError = ex.Message;
            }
            finally
            {
                Ocupado = false;
            }
        }

        [RelayCommand]
        private void VolverAlLogin()
        {
            RecuperacionService.LimpiarToken();
            _main.PaginaActual = new LoginViewModel(_main);
        }
    }
}
