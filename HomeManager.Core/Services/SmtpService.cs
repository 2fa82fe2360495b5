/*
 * Sends a plain-text mail over SMTP with the settings in SmtpConfig and reports the outcome as a
 * string: null on success, otherwise an error text. ProbarConexion reuses Enviar to mail the
 * sender's own address.
 */
using System;
using System.Net;
using System.Net.Mail;
using HomeManager.Models;

namespace HomeManager.Services
{
    /// <summary>
    /// Servicio de envío de correos vía SMTP.
    /// Todos los métodos retornan el mensaje de error, o null si el envío fue correcto.
    /// </summary>
    public static class SmtpService
    {
        public static string Enviar(SmtpConfig cfg, string destinatario, string asunto, string cuerpo)
        {
            try
            {
                string password = cfg.PasswordDescifrada;
                // An empty or undecryptable password returns a fixed message before any connection
                // is attempted.
                if (string.IsNullOrEmpty(password))
                    return "La contraseña SMTP no está configurada o no se puede descifrar.";

                // Timeout is in milliseconds, so a send waits at most 15 seconds. The client and
                // the message are disposed when the method returns.
                using var client = new SmtpClient(cfg.Servidor, cfg.Puerto)
                {
                    EnableSsl             = cfg.UsarSSL,
                    Credentials           = new NetworkCredential(cfg.Usuario, password),
                    DeliveryMethod        = SmtpDeliveryMethod.Network,
                    Timeout               = 15_000
                };

                // The sender falls back to Usuario when EmailRemitente is blank; ProbarConexion
                // picks its recipient by the same rule.
                using var msg = new MailMessage(
                    from:    string.IsNullOrWhiteSpace(cfg.EmailRemitente) ? cfg.Usuario : cfg.EmailRemitente,
                    to:      destinatario,
                    subject: asunto,
                    body:    cuerpo
                )
                { IsBodyHtml = false };

                client.Send(msg);
                return null; // éxito
            }
            catch (Exception ex)
            {
                // Any exception ends here and becomes the return value, with the inner exception's
                // message used when one exists.
                return ex.InnerException?.Message ?? ex.Message;
            }
        }

        /// <summary>Envía un correo de prueba al email remitente de la propia configuración.</summary>
        public static string ProbarConexion(SmtpConfig cfg)
        {
            string para = string.IsNullOrWhiteSpace(cfg.EmailRemitente) ? cfg.Usuario : cfg.EmailRemitente;
            return Enviar(cfg, para,
                "HomeManager — prueba de conexión SMTP",
                "Si recibes este mensaje, la configuración SMTP funciona correctamente.");
        }
    }
}
