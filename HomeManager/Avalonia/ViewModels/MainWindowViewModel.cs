/*
 * Drives the main window shell: it holds the logged-in user and scope, the sidebar menu and the
 * page shown in the content area. The window starts on a login page, and OnLoginExitoso then
 * stores the user, applies the saved theme, opens the first menu entry and starts background
 * startup work without awaiting it. Every menu move goes through NavegarA or its variants, which
 * replace PaginaActual with a page built by the entry's factory. CerrarSesion clears the session
 * and returns to login. ConstruirNav runs in the constructor, so NavItems is filled before any
 * login.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json;
using System.IO;
using HomeManager.Avalonia.Services;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Services;
using Avalonia;

namespace HomeManager.Avalonia.ViewModels;

// ── ViewModel principal ───────────────────────────────────────────

public partial class MainWindowViewModel : ViewModelBase
{
    [ObservableProperty]
    private Usuario? _usuario;

    [ObservableProperty]
    private Ambito? _ambito;

    [ObservableProperty]
    private bool _estaLogueado;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HayActualizacion))]
    private ResultadoUpdate? _actualizacion;

    /// <summary>
    /// Null counts as no update. The NotifyPropertyChangedFor on _actualizacion raises the change
    /// event for this property whenever the result is replaced or dismissed.
    /// </summary>
    public bool HayActualizacion => Actualizacion?.HayActualizacion == true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HayAlertas))]
    private int _numAlertasPendientes;

    /// <summary>
    /// For example, 3 pending alerts gives true and 0 gives false.
    /// </summary>
    public bool HayAlertas => NumAlertasPendientes > 0;

    [RelayCommand]
    private void IrAAlertas()
    {
        // The lookup uses the literal title, so it must match the entry built in ConstruirNav. If
        // nothing matches, the command does nothing.
        var navItem = NavItems.FirstOrDefault(n => n.Titulo == "Alertas");
        if (navItem == null) return;
        // Every flag is cleared here, not just the active item's flag.
        foreach (var n in NavItems) n.EsSeleccionado = false;
        navItem.EsSeleccionado = true;
        ItemActivo = navItem;
        NavegarA(navItem);
    }

    [ObservableProperty]
    private ViewModelBase _paginaActual;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TituloActual))]
    private NavItemViewModel? _itemActivo;

    [ObservableProperty]
    private bool _navAbierto;

    [ObservableProperty]
    private bool _navLateralVisible = true;

    /// <summary>
    /// Falls back to "HomeManager" when no entry is active, such as on the login page after
    /// CerrarSesion.
    /// </summary>
    public string TituloActual => ItemActivo?.Titulo ?? "HomeManager";

    [RelayCommand]
    private void ToggleNav() => NavAbierto = !NavAbierto;

    [RelayCommand]
    private void ToggleNavLateral() => NavLateralVisible = !NavLateralVisible;

    [RelayCommand]
    private void DismissActualizacion() => Actualizacion = null;

    [RelayCommand]
    private void DescargarActualizacion()
    {
        // If there is no update result or its URL is empty, nothing is opened.
        var url = Actualizacion?.UrlRelease;
        if (!string.IsNullOrEmpty(url))
            UpdateService.AbrirDescarga(url);
    }

    /// <summary>
    /// The order of insertion sets the sidebar order, and index 0 (Dashboard) is the page
    /// OnLoginExitoso opens first.
    /// </summary>
    public ObservableCollection<NavItemViewModel> NavItems { get; } = [];

    // ── Constructor ───────────────────────────────────────────────

    public MainWindowViewModel()
    {
        // The login page receives this shell instance.
        PaginaActual = new LoginViewModel(this);
        ConstruirNav();
    }

    // ── Login exitoso → mostrar dashboard ─────────────────────────

    public void OnLoginExitoso(Usuario usuario, Ambito? ambito)
    {
        Usuario     = usuario;
        Ambito      = ambito;
        EstaLogueado = true;

        // Any failure while reading the setting or applying the theme is swallowed, so login
        // continues with the current theme.
        try
        {
            var cfgTema = HomeManager.Services.ConfiguracionAppService.ObtenerUsuario(
                usuario.IdTenant, usuario.IdUsuario, "Cfg_Tema");
            // Only the exact value "oscuro" selects the dark theme. Any other value, including
            // null, selects the light theme.
            TemaService.Aplicar(global::Avalonia.Application.Current!.Resources,
                cfgTema == "oscuro");
        }
        catch { /* config inicial; ignorar */ }

        // Relies on NavItems being non-empty, which the constructor's ConstruirNav call ensures.
        var primero = NavItems[0];
        primero.EsSeleccionado = true;
        NavegarA(ItemActivo = primero);

        // The call is fire-and-forget. Exceptions are caught inside EjecutarArranqueAsync, so none
        // escape from the discarded task.
        _ = EjecutarArranqueAsync(usuario, ambito);
    }

    private async Task EjecutarArranqueAsync(Usuario usuario, Ambito? ambito)
    {
        // A failure in any step skips the remaining steps. For example, an alert error means the
        // update check never runs.
        try
        {
            // Written inside the worker lambda and read only after the await completes.
            int numAlertas = 0;
            // The file write and the service calls run on a thread-pool thread, keeping them off
            // the UI thread.
            await Task.Run(() =>
            {
                GuardarSesionLocal(usuario, ambito);
                // Without an ambito, no periodic items or alerts are generated and the count stays
                // 0.
                if (ambito != null)
                {
                    PeriodicoService.GenerarPendientes(ambito.IdAmbito, usuario.IdTenant, usuario.IdUsuario);
                    AlertaService.GenerarTodasLasAlertas(usuario.IdTenant, usuario.IdUsuario, ambito.IdAmbito);
                    numAlertas = AlertaService.ContarPendientes(usuario.IdUsuario);
                }
            });
            NumAlertasPendientes = numAlertas;

            var resultado = await UpdateService.ComprobarAsync();
            // Only a positive result is shown. The assignment is posted to the UI thread because
            // it raises notifications that the view binds to.
            if (resultado?.HayActualizacion == true)
                Dispatcher.UIThread.Post(() => Actualizacion = resultado);
        }
        catch { /* error de arranque; ignorar */ }
    }

    /// <summary>
    /// Overwrites the file at ConfiguracionHelper.RutaSesionLocal with a JSON snapshot of the
    /// session, and any write error is ignored.
    /// </summary>
    private static void GuardarSesionLocal(Usuario usuario, Ambito? ambito)
    {
        try
        {
            var data = JsonSerializer.Serialize(new
            {
                userId   = usuario.IdUsuario,
                tenantId = usuario.IdTenant,
                ambitoId = ambito?.IdAmbito ?? 0,
                nombre   = usuario.Nombre,
                email    = usuario.Email,
                savedAt  = DateTime.Now.ToString("o")
            });
            File.WriteAllText(ConfiguracionHelper.RutaSesionLocal, data);
        }
        catch { /* no se puede guardar la sesión; no es un error fatal */ }
    }

    // ── Navegación ────────────────────────────────────────────────

    [RelayCommand]
    public void NavegarA(NavItemViewModel item)
    {
        // Null entries, separators and inactive entries are ignored and no state changes.
        if (item == null || item.EsSeparador || !item.EsActivo)
            return;

        // Entries without a factory are also ignored, so the current selection stays as it is.
        if (item.DestinoConstructor == null) return;

        if (ItemActivo != null)
            ItemActivo.EsSeleccionado = false;

        ItemActivo = item;
        item.EsSeleccionado = true;
        // Each navigation builds a new page object, and the previous page instance is dropped.
        PaginaActual = item.DestinoConstructor.Invoke();
        // Closing the collapsible panel after a choice returns focus to the page.
        NavAbierto = false;
    }

    /// <summary>Navega a Movimientos con un filtro pre-aplicado.</summary>
    public void NavegarAMovimientos(
        int tipoFiltro = 0, int anio = 0, int mes = 0, int estadoFiltro = 0)
    {
        // Builds the page directly with the given filters, because the menu factory always passes
        // 0 for all four. Unlike NavegarA, this path does not check EsActivo.
        var item = NavItems.FirstOrDefault(i => !i.EsSeparador && i.Titulo == "Movimientos");
        if (item == null) return;
        if (ItemActivo != null) ItemActivo.EsSeleccionado = false;
        ItemActivo = item;
        item.EsSeleccionado = true;
        PaginaActual = new MovimientosViewModel(this, tipoFiltro, anio, mes, estadoFiltro);
        NavAbierto = false;
    }

    /// <summary>Navega a la sección cuyo título coincida (útil desde el dashboard).</summary>
    public void NavegarASeccion(string titulo)
    {
        // Passing through NavegarA applies its separator, active and factory checks.
        var item = NavItems.FirstOrDefault(i => !i.EsSeparador && i.Titulo == titulo);
        if (item != null) NavegarA(item);
    }

    [RelayCommand]
    public void CerrarSesion()
    {
        // The highlight must be cleared before ItemActivo is nulled, otherwise the old entry stays
        // marked. NumAlertasPendientes, Actualizacion and NavLateralVisible keep their values.
        if (ItemActivo != null) ItemActivo.EsSeleccionado = false;
        Usuario      = null;
        Ambito       = null;
        EstaLogueado = false;
        ItemActivo   = null;
        NavAbierto   = false;
        PaginaActual = new LoginViewModel(this);
    }

    // ── Construcción del menú de navegación ───────────────────────

    private void ConstruirNav()
    {
        NavItems.Add(new NavItemViewModel
        {
            Icono = "📊", Titulo = "Dashboard",
            DestinoConstructor = () => new DashboardViewModel(this)
        });
        NavItems.Add(new NavItemViewModel
        {
            Icono = "💳", Titulo = "Movimientos",
            DestinoConstructor = () => new MovimientosViewModel(this, 0, 0, 0, 0)
        });
        NavItems.Add(new NavItemViewModel
        {
            Icono = "🏦", Titulo = "Cuentas",
            DestinoConstructor = () => new CuentasViewModel(this)
        });
        NavItems.Add(new NavItemViewModel
        {
            Icono = "🏷", Titulo = "Categorías",
            DestinoConstructor = () => new CategoriasViewModel(this)
        });
        NavItems.Add(new NavItemViewModel
        {
            Icono = "🔁", Titulo = "Periódicos",
            DestinoConstructor = () => new PeriodicosViewModel(this)
        });
        NavItems.Add(new NavItemViewModel
        {
            Icono = "💸", Titulo = "Deudas",
            DestinoConstructor = () => new DeudasViewModel(this)
        });
        NavItems.Add(new NavItemViewModel
        {
            Icono = "💳", Titulo = "Fraccionamientos",
            DestinoConstructor = () => new FraccionamientosViewModel(this)
        });
        NavItems.Add(new NavItemViewModel
        {
            Icono = "🎯", Titulo = "Metas",
            DestinoConstructor = () => new MetasViewModel(this)
        });
        NavItems.Add(new NavItemViewModel
        {
            Icono = "🔔", Titulo = "Alertas",
            DestinoConstructor = () => new AlertasViewModel(this)
        });

        // This separator splits the core entries above from the entries below that carry a
        // ModuloId.
        NavItems.Add(NavItemViewModel.CrearSeparador("MÓDULOS"));

        NavItems.Add(new NavItemViewModel
        {
            Icono    = "🛡",  Titulo = "Garantías",      ModuloId = "garantias",
            DestinoConstructor = () => new GarantiasViewModel(this)
        });
        NavItems.Add(new NavItemViewModel
        {
            Icono    = "📅",  Titulo = "Presupuestos",   ModuloId = "presupuestos",
            DestinoConstructor = () => new PresupuestosViewModel(this)
        });
        NavItems.Add(new NavItemViewModel
        {
            Icono    = "📥",  Titulo = "Importar extractos", ModuloId = "importador_c43",
            DestinoConstructor = () => new ImportadorC43ViewModel(this)
        });
        NavItems.Add(new NavItemViewModel
        {
            Icono    = "📈",  Titulo = "Informes",        ModuloId = "informes",
            DestinoConstructor = () => new InformesViewModel(this)
        });

        // A separator created with a null label.
        NavItems.Add(NavItemViewModel.CrearSeparador(null));

        NavItems.Add(new NavItemViewModel
        {
            Icono = "👤", Titulo = "Mi perfil",
            DestinoConstructor = () => new PerfilViewModel(this)
        });
        NavItems.Add(new NavItemViewModel
        {
            Icono = "🏠", Titulo = "Ámbitos",
            DestinoConstructor = () => new AmbitosViewModel(this)
        });
        // This is the only factory that does not pass the shell to its page.
        NavItems.Add(new NavItemViewModel
        {
            Icono = "⚙", Titulo = "Configuración",
            DestinoConstructor = () => new ConfiguracionViewModel()
        });
        NavItems.Add(new NavItemViewModel
        {
            Icono = "👥", Titulo = "Usuarios",
            DestinoConstructor = () => new UsuariosViewModel(this)
        });
        NavItems.Add(new NavItemViewModel
        {
            Icono = "💾", Titulo = "Backup",
            DestinoConstructor = () => new BackupViewModel(this)
        });
    }
}
