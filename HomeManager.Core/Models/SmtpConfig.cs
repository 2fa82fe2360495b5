using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace HomeManager.Models;

/// <summary>
/// Configuración SMTP para el envío de correos electrónicos (recordatorios y tareas pendientes).
/// </summary>
public class SmtpConfig
{
    public string Servidor { get; set; } = string.Empty;
    public int Puerto { get; set; } = 587;
    public string Usuario { get; set; } = string.Empty;
    public string EmailRemitente { get; set; } = string.Empty;
    public bool UsarSSL { get; set; } = true;
    public string PasswordCifrada { get; set; } = string.Empty;

    /// <summary>
    /// Only checks that a password was stored, not that it can still be decrypted on this machine
    /// and account.
    /// </summary>
    public bool EstaConfigurado =>
        !string.IsNullOrWhiteSpace(Servidor) &&
        !string.IsNullOrWhiteSpace(Usuario) &&
        !string.IsNullOrWhiteSpace(PasswordCifrada);

    // Prefijo def para saber cuál de los cifradores usar
    private const string PrefixV2 = "v2:";

    public string PasswordDescifrada
    {
        get
        {
            if (string.IsNullOrEmpty(PasswordCifrada)) return string.Empty;
            // Values without the "v2:" prefix are treated as unreadable and give an empty password
            // rather than an error.
            if (!PasswordCifrada.StartsWith(PrefixV2, StringComparison.Ordinal)) return string.Empty;
            return DescifrarAes(PasswordCifrada[PrefixV2.Length..]);
        }
    }

    public void EstablecerPassword(string passwordPlana)
    {
        if (string.IsNullOrEmpty(passwordPlana)) { PasswordCifrada = string.Empty; return; }
        PasswordCifrada = PrefixV2 + CifrarAes(passwordPlana);
    }

    // ── Cifrado AES-256 con clave derivada de datos del sistema ──
    // La clave se deriva de MachineName + UserName via SHA-256.
    // El IV se genera aleatoriamente por cada cifrado y se antepone al resultado.

    private static byte[] DerivarClave()
    {
        // The key depends on the machine and Windows user, so a password stored elsewhere or by
        // another account decrypts to empty.
        string semilla = "HomeManager:" + Environment.MachineName + ":" + Environment.UserName;
        return SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(semilla));
    }

    private static string CifrarAes(string texto)
    {
        byte[] clave = DerivarClave();
        // A fresh 16-byte IV each time means the same password encrypts to a different string on
        // every call.
        byte[] iv = new byte[16];
        RandomNumberGenerator.Create().GetBytes(iv);
        byte[] datos = Encoding.UTF8.GetBytes(texto);

        using var aes = Aes.Create();
        aes.Key = clave;
        aes.IV = iv;

        // Layout is IV followed by ciphertext, all Base64; DescifrarAes reads the first 16 bytes
        // back as the IV.
        using var ms = new MemoryStream();
        // Escribir el IV al principio
        ms.Write(iv, 0, iv.Length);
        // Cifrar los datos
        using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
            cs.Write(datos, 0, datos.Length);

        return Convert.ToBase64String(ms.ToArray());
    }

    private static string DescifrarAes(string base64)
    {
        try
        {
            byte[] completo = Convert.FromBase64String(base64);
            // Anything shorter than the IV plus one byte cannot hold data and is rejected early.
            if (completo.Length < 17) return string.Empty; // 16 IV + mínimo datos

            byte[] clave = DerivarClave();
            byte[] iv = completo.Take(16).ToArray();
            byte[] cifrado = completo.Skip(16).ToArray();

            using var aes = Aes.Create();
            aes.Key = clave;
            aes.IV = iv;

            using var ms = new MemoryStream();
            using (var cs = new CryptoStream(new MemoryStream(cifrado), aes.CreateDecryptor(), CryptoStreamMode.Read))
                cs.CopyTo(ms);

            return Encoding.UTF8.GetString(ms.ToArray());
        }
        catch
        {
            return string.Empty;
        }
    }
}
