namespace HomeManager.Helpers;

/// <summary>
/// Utilidades para hash y verificación de contraseñas usando BCrypt
/// </summary>
public static class HashHelper
{
    /// <summary>
    /// Genera un hash BCrypt de una contraseña en texto plano
    /// </summary>
    public static string GenerarHash(string contraseña)
        => BCrypt.Net.BCrypt.HashPassword(contraseña);

    /// <summary>
    /// Verifica si una contraseña en texto plano coincide con un hash BCrypt
    /// </summary>
    public static bool VerificarHash(string contraseña, string hash)
        => BCrypt.Net.BCrypt.Verify(contraseña, hash);

    /// <summary>
    /// Valida que una contraseña cumpla los requisitos mínimos de seguridad
    /// </summary>
    public static (bool esValido, string mensaje) ValidarContraseña(string contraseña)
    {
        // Rules are checked in order and only the first failure is reported.
        if (string.IsNullOrWhiteSpace(contraseña))
            return (false, "La contraseña no puede estar vacía");

        if (contraseña.Length < 8)
            return (false, "La contraseña debe tener al menos 8 caracteres");

        // char.IsUpper and IsLower accept any Unicode letter, so accented letters such as Ñ count.
        if (!contraseña.Any(char.IsUpper))
            return (false, "La contraseña debe tener al menos una mayúscula");

        if (!contraseña.Any(char.IsLower))
            return (false, "La contraseña debe tener al menos una minúscula");

        if (!contraseña.Any(char.IsDigit))
            return (false, "La contraseña debe tener al menos un número");

        return (true, "Contraseña válida");
    }
}
