/*
 * Edits the SMTP settings kept in a JSON file: the constructor loads them, and the user can send a
 * test email or save. The password is handled only in encrypted form. The encrypted value from the
 * file, or from the last save, is kept apart so that saving with the new-password fields left
 * blank keeps the stored one. Testing and saving both build their settings through
 * ConstruirConfig. The callback passed to the constructor runs after each successful save.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels;

public partial class ConfiguracionSmtpViewModel : ViewModelBase
{
    private readonly Action _onGuardado;

    [ObservableProperty] private string _servidor = string.Empty;
    /// <summary>
    /// Default used when no settings file exists; Cargar overwrites it otherwise.
    /// </summary>
    [ObservableProperty] private int _puerto = 587;
    [ObservableProperty] private string _usuario = string.Empty;
    [ObservableProperty] private string _emailRemitente = string.Empty;
    [ObservableProperty] private bool _usarSSL = true;
    [ObservableProperty] private string _nuevaPassword = string.Empty;
    [ObservableProperty] private string _confirmarPassword = string.Empty;
    /// <summary>
    /// Not bound to the view; it holds the stored encrypted password so it can be reused without
    /// asking for it again.
    /// </summary>
    private string _passwordCifradaActual = string.Empty;

    [ObservableProperty] private string _mensajeExito = string.Empty;
    [ObservableProperty] private string _mensajeError = string.Empty;
    [ObservableProperty] private bool _guardando = false;
    [ObservableProperty] private bool _probando = false;

    public ConfiguracionSmtpViewModel(Action onGuardado)
    {
        _onGuardado = onGuardado;
        Cargar();
    }

    private void Cargar()
    {
        var cfg = ConfiguracionHelper.LeerJson<SmtpConfig>(ConfiguracionHelper.RutaFicheroSmtp);
        // With no settings read, every field keeps its default value.
        if (cfg == null) return;

        Servidor = cfg.Servidor;
        Puerto = cfg.Puerto;
        Usuario = cfg.Usuario;
        EmailRemitente = cfg.EmailRemitente;
        UsarSSL = cfg.UsarSSL;
        _passwordCifradaActual = cfg.PasswordCifrada;
    }

    [RelayCommand]
    private async Task Probar()
    {
        MensajeError = string.Empty;
        MensajeExito = string.Empty;

        // A blank new password skips this check, meaning the stored password is used for the test.
        if (!string.IsNullOrEmpty(NuevaPassword) && NuevaPassword != ConfirmarPassword)
        {
            MensajeError = "Las contraseñas no coinciden.";
            return;
        }

        Probando = true;
        try
        {
            // ConstruirConfig runs inside the worker lambda, reading the properties there; a null
            // result means the test email was sent.
            string? error = await Task.Run(() => SmtpService.ProbarConexion(ConstruirConfig()));

            if (error == null)
                MensajeExito = "Email de prueba enviado correctamente. Revisa tu bandeja de entrada.";
            else
                MensajeError = error;
        }
        catch (Exception ex)
        {
            MensajeError = ex.Message;
        }
        finally
        {
            Probando = false;
        }
    }

    [RelayCommand]
    private async Task Guardar()
    {
        MensajeError = string.Empty;
        MensajeExito = string.Empty;

        if (!string.IsNullOrEmpty(NuevaPassword) && NuevaPassword != ConfirmarPassword)
        {
            MensajeError = "Las contraseñas no coinciden.";
            return;
        }

        // Only the first save needs a password; after that, blank fields keep the stored one.
        if (string.IsNullOrEmpty(_passwordCifradaActual) && string.IsNullOrEmpty(NuevaPassword))
        {
            MensajeError = "Introduce la contraseña SMTP para guardar.";
            return;
        }

        Guardando = true;
        try
        {
            // Built before Task.Run, so cfg is a snapshot of the form at the moment Guardar runs.
            var cfg = ConstruirConfig();
            await Task.Run(() => ConfiguracionHelper.GuardarJson(ConfiguracionHelper.RutaFicheroSmtp, cfg));

            // The saved encrypted value becomes current, so later tests and saves reuse it once
            // the entry fields are cleared.
            _passwordCifradaActual = cfg.PasswordCifrada;
            NuevaPassword = string.Empty;
            ConfirmarPassword = string.Empty;
            MensajeExito = "Configuración SMTP guardada correctamente.";
            // Runs only after the file was written; an exception it throws is caught below and
            // shown as an error.
            _onGuardado();
        }
        catch (Exception ex)
        {
            MensajeError = ex.Message;
        }
        finally
        {
            Guardando = false;
        }
    }

    private SmtpConfig ConstruirConfig()
    {
        var cfg = new SmtpConfig
        {
            Servidor = Servidor.Trim(),
            Puerto = Puerto,
            Usuario = Usuario.Trim(),
            EmailRemitente = EmailRemitente.Trim(),
            UsarSSL = UsarSSL,
            PasswordCifrada = _passwordCifradaActual,
        };

        // Without a new password, PasswordCifrada keeps the stored value; a typed password is
        // passed to EstablecerPassword instead.
        if (!string.IsNullOrEmpty(NuevaPassword))
            cfg.EstablecerPassword(NuevaPassword);

        return cfg;
    }
}
