using System.Text;

namespace HomeManager.Helpers;

/// <summary>
/// Validación de IBAN por algoritmo MOD 97
/// </summary>
public static class IbanHelper
{
    /// <summary>
    /// Valida un IBAN por longitud y algoritmo MOD 97
    /// </summary>
    public static bool EsValido(string iban)
    {
        if (string.IsNullOrWhiteSpace(iban))
            return false;

        // Limpiar
        var limpio = iban.Trim().Replace(" ", "").ToUpper();

        // Longitud mínima y máxima
        if (limpio.Length < 15 || limpio.Length > 34)
            return false;

        // Primeros dos caracteres deben ser letras
        if (!char.IsLetter(limpio[0]) || !char.IsLetter(limpio[1]))
            return false;

        // Tercer y cuarto caracteres deben ser dígitos (dígito de control)
        if (!char.IsDigit(limpio[2]) || !char.IsDigit(limpio[3]))
            return false;

        // Mover los cuatro primeros caracteres al final
        var reordenado = limpio.Substring(4) + limpio.Substring(0, 4);

        // Convertir letras a números (A=10, B=11, ... Z=35)
        var sb = new StringBuilder();
        // Letters become two digits, A=10 to Z=35; "ES91..." moves "ES91" to the end, becoming
        // "...142891".
        foreach (var c in reordenado)
        {
            if (char.IsLetter(c))
                sb.Append(c - 'A' + 10);
            else
                sb.Append(c);
        }

        // Calcular MOD 97
        var numerStr = sb.ToString();
        // Folding one digit at a time keeps resto below 97, so strings up to 34 characters (about
        // 68 digits) never overflow an int.
        var resto = 0;
        foreach (var c in numerStr)
        {
            resto = (resto * 10 + (c - '0')) % 97;
        }

        // Under the MOD 97 rule a correct IBAN leaves remainder 1.
        return resto == 1;
    }

    /// <summary>
    /// Formatea un IBAN con espacios cada 4 caracteres
    /// </summary>
    public static string Formatear(string iban)
    {
        var limpio = iban.Trim().Replace(" ", "").ToUpper();
        var sb = new StringBuilder();
        for (int i = 0; i < limpio.Length; i++)
        {
            // A space goes before every fourth character except the first:
            // "ES9121000418450200051332" becomes "ES91 2100 0418 4502 0005 1332".
            if (i > 0 && i % 4 == 0)
                sb.Append(' ');
            sb.Append(limpio[i]);
        }
        return sb.ToString();
    }
}
