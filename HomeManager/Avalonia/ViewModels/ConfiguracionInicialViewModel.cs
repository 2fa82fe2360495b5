/*
 * Runs first-time setup: it collects a household name, an administrator account and a first scope
 * with its type, and checks them. On a worker thread it then creates the database structure, the
 * tenant, the administrator user and the scope, and loads default categories if needed. The
 * window's current page, held by the shared main view model, is switched to login on success or
 * back to the connection page by Volver. Creando is true while the creation runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels;

public partial class ConfiguracionInicialViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;

    [ObservableProperty] private string _nombreHogar = string.Empty;
    [ObservableProperty] private string _nombre = string.Empty;
    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private string _confirmar = string.Empty;
    [ObservableProperty] private string _nombreAmbito = string.Empty;
    /// <summary>
    /// Zero-based position in TiposAmbito; Crear adds 1 to get the scope type, so index 0 gives
    /// type 1 and index 2 gives type 3.
    /// </summary>
    [ObservableProperty] private int _tipoAmbitoIndice = 0;
    [ObservableProperty] private bool _creando = false;

    public ObservableCollection<FiltroItem> TiposAmbito { get; } = new();

    [ObservableProperty] private string _mensajeError = string.Empty;

    public ConfiguracionInicialViewModel(MainWindowViewModel main)
    {
        _main = main;
        // The order of these additions must match their ids, because the selected index plus one
        // is used as the type.
        TiposAmbito.Add(new FiltroItem(1, IdiomaHelper.T("Amb_TipoFamiliar")));
        TiposAmbito.Add(new FiltroItem(2, IdiomaHelper.T("Amb_TipoPersonal")));
        TiposAmbito.Add(new FiltroItem(3, IdiomaHelper.T("Amb_TipoInfantil")));
    }

    [RelayCommand]
    private void Volver() => _main.PaginaActual = new ConexionViewModel(_main);

    [RelayCommand]
    private async Task Crear()
    {
        MensajeError = string.Empty;

        if (string.IsNullOrWhiteSpace(NombreHogar) || string.IsNullOrWhiteSpace(Nombre) ||
            string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password) ||
            string.IsNullOrWhiteSpace(NombreAmbito))
        {
            MensajeError = IdiomaHelper.T("Err_CampoObligatorio");
            return;
        }

        // Exact comparison with no trimming, so a trailing space in only one field fails here.
        if (Password != Confirmar)
        {
            MensajeError = IdiomaHelper.T("Err_PasswordNoCoincide");
            return;
        }

        Creando = true;
        try
        {
            // Values are copied into locals before Task.Run, so the worker uses a snapshot and
            // never reads the bound properties. The password is kept untrimmed.
            string nombreHogar = NombreHogar.Trim();
            string nombre = Nombre.Trim();
            string email = Email.Trim();
            string password = Password;
            string nombreAmbito = NombreAmbito.Trim();
            int tipoAmbito = TipoAmbitoIndice + 1;

            var (ok, msg, _) = await Task.Run(() =>
            {
                // Structure comes first because the tenant, user and scope are stored in it; the
                // tenant id returned then links every later record.
                InicializacionService.CrearEstructuraBD();
                int idTenant = InicializacionService.CrearTenantSiNoExiste(nombreHogar);

                var usuario = new Usuario
                {
                    IdTenant = idTenant,
                    Nombre = nombre,
                    Email = email,
                    Rol = (int)RolUsuario.Administrador
                };

                var resultUsuario = UsuarioService.Crear(usuario, password);
                if (!resultUsuario.Exitoso)
                    return (false, resultUsuario.Mensaje, false);

                var ambito = new Ambito
                {
                    IdTenant = idTenant,
                    Nombre = nombreAmbito,
                    Tipo = tipoAmbito,
                    IdCreadoPor = resultUsuario.IdGenerado,
                    IdPropietario = resultUsuario.IdGenerado
                };

                var resultAmbito = AmbitoService.Crear(ambito);
                if (!resultAmbito.Exitoso)
                    return (false, resultAmbito.Mensaje, false);

                // Defaults are loaded only when the scope has no categories, so a repeated run
                // does not duplicate them.
                if (CategoriaService.ObtenerTodas(resultAmbito.IdGenerado).Count == 0)
                    DatosEjemploService.CargarCategoriasDefecto(idTenant, resultAmbito.IdGenerado);

                return (true, IdiomaHelper.T("Adm_ExitoCompleto"), true);
            });

            // On success the message is not shown; only failures put msg on screen.
            if (!ok)
            {
                MensajeError = msg;
                return;
            }

            _main.PaginaActual = new LoginViewModel(_main);
        }
        catch (Exception ex)
        {
            // Exceptions thrown inside Task.Run surface at the await and are shown as the error
            // text.
            MensajeError = ex.Message;
        }
        finally
        {
            Creando = false;
        }
    }
}
