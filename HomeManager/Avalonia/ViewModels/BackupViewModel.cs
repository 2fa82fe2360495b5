/*
 * Runs a full backup into a folder the user picks and reports progress, success and errors through
 * observable properties bound to the view. On construction the last folder stored in the backup
 * config is loaded into RutaBackup. The command falls back to Documents/HomeManager/Backups when
 * that path is blank, runs the backup on a worker thread, and then writes the folder it used back
 * into the config.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels;

public partial class BackupViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;

    // ── Propiedades observables ──────────────────────────────────────────────

    [ObservableProperty] private string _rutaBackup = string.Empty;
    [ObservableProperty] private string _ultimoBackup = string.Empty;
    [ObservableProperty] private bool _ejecutando;
    [ObservableProperty] private string _progresoTexto = string.Empty;
    [ObservableProperty] private string _mensajeExito = string.Empty;
    [ObservableProperty] private string _mensajeError = string.Empty;

    // ── Constructor ──────────────────────────────────────────────────────────

    public BackupViewModel(MainWindowViewModel main)
    {
        _main = main;
        CargarConfig();
    }

    private void CargarConfig()
    {
        try
        {
            var cfg = BackupService.CargarConfig();
            // Any failure while loading the config is swallowed and leaves RutaBackup empty, so
            // the default folder is used instead.
            RutaBackup = cfg.UltimaCarpetaAdmin;
        }
        catch { /* config opcional, no es crítico */ }
    }

    // ── Comandos ─────────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task EjecutarBackup()
    {
        MensajeError = string.Empty;
        MensajeExito = string.Empty;

        var carpeta = RutaBackup;
        if (string.IsNullOrWhiteSpace(carpeta))
        {
            carpeta = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "HomeManager", "Backups");
        }

        Ejecutando = true;
        ProgresoTexto = IdiomaHelper.T("Bak_Ejecutando");

        try
        {
            // Progress<T> captures the current synchronization context when it is created here, so
            // messages reported from the worker thread update ProgresoTexto on that context.
            var progreso = new Progress<string>(msg => ProgresoTexto = msg);

            await Task.Run(() =>
                BackupService.EjecutarBackupCompleto(carpeta, incluirFicheros: false, progreso));

            UltimoBackup = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            MensajeExito = IdiomaHelper.T("Bak_Exito");

            // Persistir última carpeta
            var cfg = BackupService.CargarConfig();
            // If reloading or saving the config throws, the catch shows that error even though the
            // backup finished and MensajeExito is already set.
            cfg.UltimaCarpetaAdmin = carpeta;
            BackupService.GuardarConfig(cfg);
        }
        catch (Exception ex)
        {
            MensajeError = ex.Message;
        }
        finally
        {
            Ejecutando = false;
            ProgresoTexto = string.Empty;
        }
    }
}
