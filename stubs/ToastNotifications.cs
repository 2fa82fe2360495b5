// Stand-in: not the Windows API. Replaces Windows.UI.Notifications with only the members
// NotificacionService calls; Show prints the toast's texts to the console instead of showing them.
using System;
using Windows.Data.Xml.Dom;

namespace Windows.UI.Notifications
{
    public sealed class ToastNotification
    {
        public ToastNotification(XmlDocument content) => Content = content;

        internal XmlDocument Content { get; }
    }

    public static class ToastNotificationManager
    {
        public static ToastNotifier CreateToastNotifier(string applicationId) => new ToastNotifier(applicationId);
    }

    public sealed class ToastNotifier
    {
        private readonly string _applicationId;

        internal ToastNotifier(string applicationId) => _applicationId = applicationId;

        public void Show(ToastNotification notification)
        {
            Console.WriteLine("[toast " + _applicationId + "]");
            foreach (System.Xml.XmlNode texto in notification.Content.GetElementsByTagName("text"))
                Console.WriteLine(texto.InnerText);
        }
    }
}
