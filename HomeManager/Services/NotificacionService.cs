using System.Runtime.Versioning;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using Microsoft.Win32;
using HomeManager.Models;

namespace HomeManager.Services;

/// <summary>
/// Servicio de notificaciones toast para Windows.
/// Registra el AppUserModelId en el registro de Windows al primer uso
/// para que las notificaciones aparezcan en el Action Center.
/// </summary>
public static class NotificacionService
{
    /// <summary>
    /// The same identifier names the registry key and the toast notifier, so both uses must stay in
    /// step.
    /// </summary>
    private const string AppId = "GallaTor.HomeManager";
    private static bool _registrado = false;

    /// <summary>
    /// Registra la app en el registro de Windows para notificaciones toast.
    /// Solo se ejecuta una vez por sesión.
    /// </summary>
    public static void EnsureRegistrado()
    {
        // The flag is set only after the registry write succeeds, so a failed attempt is tried
        // again on the next toast.
        if (_registrado) return;

        try
        {
            string rutaExe = Environment.ProcessPath ?? string.Empty;

            // Registrar en HKCU — no requiere permisos de administrador
            using RegistryKey? key = Registry.CurrentUser.CreateSubKey(
                $@"Software\Classes\AppUserModelId\{AppId}");

            key.SetValue("DisplayName", "HomeManager");
            if (!string.IsNullOrEmpty(rutaExe))
                key.SetValue("IconUri", rutaExe);

            _registrado = true;
        }
        catch
        {
            // No es crítico
        }
    }

    /// <summary>
    /// Lanza una notificación toast para la alerta indicada.
    /// </summary>
    public static void MostrarToast(Alerta alerta)
    {
        string titulo  = $"{alerta.IconoTipo} {alerta.Titulo}";
        // When the alert has no text of its own, the days-remaining description is shown instead,
        // so the toast never has an empty second line.
        string mensaje = !string.IsNullOrWhiteSpace(alerta.Mensaje)
            ? alerta.Mensaje
            : alerta.DiasRestantesDescripcion;

        MostrarToast(titulo, mensaje);
    }

    /// <summary>
    /// Lanza una notificación toast con título y mensaje libres.
    /// </summary>
    public static void MostrarToast(string titulo, string mensaje)
    {
        try
        {
            EnsureRegistrado();

            // Both texts are escaped before they go into the template. Otherwise a "<" or "&" in a
            // category name would make LoadXml throw, and the toast would be dropped silently.
            string xml = $"""
                <toast>
                    <visual>
                        <binding template="ToastGeneric">
                            <text>{EscapeXml(titulo)}</text>
                            <text>{EscapeXml(mensaje)}</text>
                        </binding>
                    </visual>
                </toast>
                """;

            var doc = new XmlDocument();
            doc.LoadXml(xml);

            var notif = new ToastNotification(doc);
            // The notifier is created with the registered identifier so that Windows links the
            // toast to the Action Center entry.
            var mgr   = ToastNotificationManager.CreateToastNotifier(AppId);
            mgr.Show(notif);
        }
        catch
        {
            // Fallar silenciosamente — notificación no crítica
        }
    }

    /// <summary>
    /// Escapa caracteres especiales XML en el texto.
    /// </summary>
    private static string EscapeXml(string s) =>
        s.Replace("&",  "&amp;")
         .Replace("<",  "&lt;")
         .Replace(">",  "&gt;")
         .Replace("\"", "&quot;")
         .Replace("'",  "&apos;");
}
