/*
 * Checks translation texts. It scans the repository for literal keys passed to T(...) or used in
 * views with Tr, and requires each one to have Spanish text. IdiomaHelper.T returns the key itself
 * when no text exists, and that is how missing text is detected. The tests also check that a
 * format string takes its arguments and that each offered language translates a known key. The
 * current language is global state, so every test sets it and restores es-ES.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using HomeManager.Helpers;

namespace HomeManager.Tests;

public class TextosTests
{
    /// <summary>
    /// CallerFilePath fills in this source file's path at compile time, and the loop walks up the
    /// parent folders until it finds HomeManager.sln.
    /// </summary>
    private static string RaizRepositorio([System.Runtime.CompilerServices.CallerFilePath] string fuente = "")
    {
        var dir = new DirectoryInfo(Path.GetDirectoryName(fuente)!);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "HomeManager.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("HomeManager.sln");
    }

    /// <summary>Las claves literales que el código pasa a T(...) y las vistas a {Tr ...}.</summary>
    private static IEnumerable<string> ClavesUsadas()
    {
        // A key counts only as a string literal made of letters, an underscore, then word
        // characters or ñ, so keys passed in a variable are not found.
        var llamada = new Regex(@"\bT\(\s*""([A-Za-z]+_[\wñÑ]+)""\s*\)");
        // Matches forms such as {Tr Nav_Cuentas}, {x:Tr 'Nav_Cuentas'} and {Tr Key=Nav_Cuentas}.
        var marcado = new Regex(@"\{(?:\w+:)?Tr\s+(?:Key=)?'?([A-Za-z]+_[\wñÑ]+)'?\s*\}");
        var raiz = RaizRepositorio();
        foreach (var f in Directory.EnumerateFiles(raiz, "*.*", SearchOption.AllDirectories)
                     .Where(f => f.EndsWith(".cs") || f.EndsWith(".axaml"))
                     .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")
                              && !f.Contains($"{Path.DirectorySeparatorChar}tests{Path.DirectorySeparatorChar}")))
        {
            var texto = File.ReadAllText(f);
            foreach (Match m in llamada.Matches(texto)) yield return m.Groups[1].Value;
            foreach (Match m in marcado.Matches(texto)) yield return m.Groups[1].Value;
        }
    }

    [Fact]
    public void Cada_clave_que_usa_el_codigo_tiene_texto()
    {
        IdiomaHelper.CambiarIdioma("es-ES");
        var claves = ClavesUsadas().Distinct().ToList();
        // The floor of 500 stops the test from passing when the search finds almost nothing, for
        // example because a pattern or path is broken.
        Assert.True(claves.Count > 500, $"solo {claves.Count} claves encontradas");
        var sinTexto = claves.Where(c => IdiomaHelper.T(c) == c).ToList();
        Assert.True(sinTexto.Count == 0, "Sin texto: " + string.Join(", ", sinTexto));
    }

    [Fact]
    public void Texto_con_formato_recibe_sus_argumentos()
    {
        IdiomaHelper.CambiarIdioma("es-ES");
        Assert.Equal("Movimientos importados: 7. Omitidos: 2.",
            string.Format(IdiomaHelper.T("C43_Resultado"), 7, 2));
        Assert.Equal("Clave_Inexistente", IdiomaHelper.T("Clave_Inexistente"));
    }

    [Theory]
    [InlineData("es-ES", "Cuentas")]
    [InlineData("en-US", "Accounts")]
    [InlineData("fr-FR", "Comptes")]
    [InlineData("de-DE", "Konten")]
    public void Cada_idioma_ofrecido_tiene_sus_textos(string idioma, string esperado)
    {
        Assert.Contains(IdiomaHelper.IdiomasDisponibles, i => i.codigo == idioma);
        IdiomaHelper.CambiarIdioma(idioma);
        // finally puts Spanish back so the language change does not leak into other tests.
        try { Assert.Equal(esperado, IdiomaHelper.T("Nav_Cuentas")); }
        finally { IdiomaHelper.CambiarIdioma("es-ES"); }
    }
}
