/*
 * Runs a single-use password recovery code. GenerarYEnviarToken checks the user and the SMTP
 * settings, writes one code with its email and UTC expiry to a JSON file, and mails the code.
 * ValidarToken reads that file back and checks the email, the expiry and the code, and
 * RestablecerPassword validates again before changing the password. The file is the only shared
 * state, so only one code exists at a time and each new request overwrites the previous one. Every
 * public method returns null on success or a message for the user.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using HomeManager.Helpers;
using HomeManager.Models;

namespace HomeManager.Services
{
    /// <summary>
    /// Gestiona la generación, persistencia en fichero y validación del token
    /// de recuperación de contraseña.
    ///
    /// El token se guarda en el fichero de token de recuperación gestionado por
    /// ConfiguracionHelper. El fichero se elimina una vez usado o expirado,
    /// evitando que el token persista en disco indefinidamente.
    /// </summary>
    public static class RecuperacionService
    {
        /// <summary>
        /// Lifetime of a code in minutes, used both for the stored expiry and in the email text.
        /// </summary>
        private const int TTL_MINUTOS = 15;

        /// <summary>Estructura del fichero de token persistido.</summary>
        private record TokenData(string Email, string Token, DateTime Expiry);

        /// <summary>
        /// Genera un token de 6 dígitos, lo persiste en fichero y lo envía por email.
        /// </summary>
        public static string? GenerarYEnviarToken(string email)
        {
            // 1. Verificar que el usuario existe
            var usuario = UsuarioService.ObtenerPorEmail(email.Trim().ToLower());
            // The email is trimmed and lowercased before lookup, and the stored record uses the
            // same normalised form.
            if (usuario == null)
                return "No existe ninguna cuenta con ese email.";

            // 2. Verificar que el SMTP está configurado
            var smtp = ConfiguracionHelper.LeerJson<HomeManager.Models.SmtpConfig>(
                           ConfiguracionHelper.RutaFicheroSmtp);
            if (smtp == null || !smtp.EstaConfigurado)
                return "El servidor de correo no está configurado. Pide al administrador que configure el SMTP en Configuración.";

            // 3. Generar token
            string token  = GenerarToken6Digitos();
            // The expiry is kept in UTC and compared with DateTime.UtcNow in ValidarToken, so the
            // machine's time zone does not shift it.
            DateTime exp  = DateTime.UtcNow.AddMinutes(TTL_MINUTOS);
            var data      = new TokenData(email.Trim().ToLower(), token, exp);

            // 4. Persistir en fichero (reemplaza cualquier token anterior)
            ConfiguracionHelper.GuardarJson(
                ConfiguracionHelper.RutaFicheroTokenRecuperacion, data);

            // 5. Enviar email
            const string asunto = "HomeManager — Código de recuperación de contraseña";
            string cuerpo =
                $"Hola {usuario.Nombre}," + Environment.NewLine +
                Environment.NewLine +
                "Tu código de recuperación es:" + Environment.NewLine +
                Environment.NewLine +
                $"    {token}" + Environment.NewLine +
                Environment.NewLine +
                $"Este código caduca en {TTL_MINUTOS} minutos." + Environment.NewLine +
                "Si no solicitaste restablecer tu contraseña, ignora este mensaje." + Environment.NewLine +
                Environment.NewLine +
                "HomeManager";

            // The message goes to the email as typed, while the file holds the normalised form.
            string? error = SmtpService.Enviar(smtp, email, asunto, cuerpo);
            if (error != null)
            {
                // The code is deleted when sending fails, so a code the user never received can
                // never be validated.
                LimpiarToken();
                return "No se pudo enviar el email: " + error;
            }

            return null; // éxito
        }

        /// <summary>
        /// Valida el token introducido: existe el fichero, no ha caducado y coincide el email.
        /// </summary>
        public static string? ValidarToken(string email, string tokenIntroducido)
        {
            var data = LeerToken();
            if (data == null)
                return "No hay ningún código de recuperación activo. Solicita uno nuevo.";

            // A mismatched email returns an error but leaves the file in place, so the person who
            // requested the code can still use it.
            if (!data.Email.Equals(email.Trim().ToLower(), StringComparison.OrdinalIgnoreCase))
                return "El email no coincide con el que solicitó el código.";

            // Past expiry the file is deleted, so later calls report that there is no active code
            // rather than an expired one.
            if (DateTime.UtcNow > data.Expiry)
            {
                LimpiarToken();
                return "El código ha expirado. Solicita uno nuevo.";
            }

            // A wrong code also deletes the file, so each code allows a single attempt and the
            // user must request a new one.
            if (data.Token != tokenIntroducido.Trim())
            {
                LimpiarToken();
                return "El código introducido no es correcto. Solicita uno nuevo.";
            }

            return null; // válido
        }

        /// <summary>
        /// Cambia la contraseña del usuario y elimina el token del fichero.
        /// </summary>
        public static string? RestablecerPassword(
            string email, string token, string nuevaPassword)
        {
            // The code is checked again here because a successful ValidarToken call does not
            // consume it.
            string? valido = ValidarToken(email, token);
            if (valido != null) return valido;

            var usuario = UsuarioService.ObtenerPorEmail(email.Trim().ToLower());
            if (usuario == null) return "Usuario no encontrado.";

            var resultado = UsuarioService.RestablecerPassword(
                usuario.IdUsuario, nuevaPassword);

            // If the password change fails, the file is kept, so the same code can be retried
            // until it expires.
            if (!resultado.Exitoso) return resultado.Mensaje;

            LimpiarToken();
            return null; // éxito
        }

        // ── Privados ─────────────────────────────────────────────────

        private static string GenerarToken6Digitos()
        {
            var bytes = new byte[4];
            RandomNumberGenerator.Create().GetBytes(bytes);
            // The four random bytes form a signed int, and its absolute value modulo 1,000,000 is
            // padded to six digits: 42 becomes "000042" and 1,234,567,890 becomes "567890".
            var numero = Math.Abs(BitConverter.ToInt32(bytes, 0)) % 1_000_000;
            return numero.ToString("D6");
        }

        private static TokenData? LeerToken()
        {
            try
            {
                // Any read or deserialisation error is treated as no active code.
                return ConfiguracionHelper.LeerJson<TokenData>(
                    ConfiguracionHelper.RutaFicheroTokenRecuperacion);
            }
            catch { return null; }
        }

        /// <summary>
        /// Public so that other code can discard the pending code; errors are swallowed, so
        /// deletion is best effort.
        /// </summary>
        public static void LimpiarToken()
        {
            try
            {
                string ruta = ConfiguracionHelper.RutaFicheroTokenRecuperacion;
                if (File.Exists(ruta)) File.Delete(ruta);
            }
            catch { /* ignorar */ }
        }
    }
}
