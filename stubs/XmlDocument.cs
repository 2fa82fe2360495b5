// Stand-in: not the Windows API. Replaces Windows.Data.Xml.Dom.XmlDocument with System.Xml's
// document, which already has the LoadXml that NotificacionService calls.
namespace Windows.Data.Xml.Dom
{
    public sealed class XmlDocument : System.Xml.XmlDocument
    {
    }
}
