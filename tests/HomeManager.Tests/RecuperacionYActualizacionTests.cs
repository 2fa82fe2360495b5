/*
 * Tests password recovery by email and the update check against one-shot servers on 127.0.0.1.
 * ServidorSmtp and ComprobarContra each open a TcpListener on port 0, serve a single connection on
 * a background task, and the test awaits that task with a timeout. GuardarSmtp writes the SMTP
 * settings to the config file before RecuperacionService sends. The update URL reaches
 * UpdateService through the HOMEMANAGER_UPDATE_URL environment variable, which is cleared
 * afterwards. Tests in the same process share that variable and the config files.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager.Tests;

public class RecuperacionYActualizacionTests
{
    /// <summary>Servidor SMTP mínimo en 127.0.0.1: acepta un correo y devuelve su DATA.</summary>
    private static (int Puerto, Task<string> Correo) ServidorSmtp()
    {
        // Port 0 lets the system pick a free port, and reading LocalEndpoint after Start gives the
        // port actually assigned.
        var escucha = new TcpListener(IPAddress.Loopback, 0);
        escucha.Start();
        int puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
        var correo = Task.Run(async () =>
        {
            using var cliente = await escucha.AcceptTcpClientAsync();
            // Stopping the listener after the first client means each server accepts exactly one
            // mail session.
            escucha.Stop();
            var flujo = cliente.GetStream();
            var lector = new StreamReader(flujo, Encoding.ASCII);
            var escritor = new StreamWriter(flujo, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
            var datos = new StringBuilder();
            // The 220 greeting must come first, because an SMTP client waits for it before sending
            // any command.
            await escritor.WriteLineAsync("220 prueba");
            for (string? linea; (linea = await lector.ReadLineAsync()) != null;)
            {
                if (linea.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
                {
                    await escritor.WriteLineAsync("354 fin con .");
                    // Message lines are collected until the lone "." terminator and joined with
                    // '\n' rather than CRLF, which is why the caller splits headers from body on
                    // "\n\n".
                    while ((linea = await lector.ReadLineAsync()) != null && linea != ".")
                        datos.Append(linea).Append('\n');
                    await escritor.WriteLineAsync("250 aceptado");
                }
                else if (linea.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase))
                {
                    await escritor.WriteLineAsync("221 adios");
                    break;
                }
                else await escritor.WriteLineAsync("250 ok");
            }
            // Holds the DATA content, or an empty string if the client disconnected before sending
            // DATA.
            return datos.ToString();
        });
        return (puerto, correo);
    }

    private static void GuardarSmtp(int puerto)
    {
        // Lo que guarda Configuración → SMTP (ConfiguracionSmtpViewModel), sin SSL
        var cfg = new SmtpConfig
        {
            Servidor = "127.0.0.1", Puerto = puerto, Usuario = "homemanager",
            EmailRemitente = "homemanager@casa.test", UsarSSL = false
        };
        // The password is set through EstablecerPassword rather than a plain property.
        cfg.EstablecerPassword("clave-smtp");
        ConfiguracionHelper.GuardarJson(ConfiguracionHelper.RutaFicheroSmtp, cfg);
    }

    [Fact]
    public async Task El_codigo_del_correo_restablece_la_contrasena()
    {
        using var bd = new BaseDatosPrueba();
        // A fresh server is started on every call because each one accepts only one connection.
        async Task<string> PedirCodigo()
        {
            var (puerto, correo) = ServidorSmtp();
            GuardarSmtp(puerto);
            // Null means the token was generated and the mail was sent without error.
            Assert.Null(RecuperacionService.GenerarYEnviarToken(BaseDatosPrueba.EmailAdmin));
            // El cuerpo (UTF-8) va en base64 tras la línea en blanco que cierra las cabeceras
            string[] partes = (await correo.WaitAsync(TimeSpan.FromSeconds(20))).Split("\n\n", 2);
            Assert.Contains("To: " + BaseDatosPrueba.EmailAdmin, partes[0]);
            Assert.Contains("Content-Transfer-Encoding: base64", partes[0]);
            // The body's base64 was split across lines, so the newlines are removed before
            // decoding.
            string cuerpo = Encoding.UTF8.GetString(Convert.FromBase64String(partes[1].Replace("\n", "")));
            // The code is taken as the first standalone group of six digits in the decoded text.
            return Regex.Match(cuerpo, @"\b\d{6}\b").Value;
        }
        string token = await PedirCodigo();
        Assert.Equal(6, token.Length);

        // Un código equivocado anula el enviado: hay que pedir otro
        string otro = ((int.Parse(token) + 1) % 1_000_000).ToString("D6");
        Assert.Equal("El código introducido no es correcto. Solicita uno nuevo.",
            RecuperacionService.RestablecerPassword(BaseDatosPrueba.EmailAdmin, otro, "NuevaClave99!"));
        // Even the correct code is now refused, because the earlier wrong attempt discarded the
        // active token.
        Assert.Equal("No hay ningún código de recuperación activo. Solicita uno nuevo.",
            RecuperacionService.RestablecerPassword(BaseDatosPrueba.EmailAdmin, token, "NuevaClave99!"));
        token = await PedirCodigo();
        Assert.Null(RecuperacionService.RestablecerPassword(BaseDatosPrueba.EmailAdmin, token, "NuevaClave99!"));
        Assert.NotNull(UsuarioService.Login(BaseDatosPrueba.EmailAdmin, "NuevaClave99!"));
        // The old password must stop working once the reset succeeds.
        Assert.Null(UsuarioService.Login(BaseDatosPrueba.EmailAdmin, BaseDatosPrueba.PasswordAdmin));
        // El código ya usado no vale otra vez
        Assert.NotNull(RecuperacionService.RestablecerPassword(BaseDatosPrueba.EmailAdmin, token, "OtraClave99!"));
    }

    [Fact]
    public void Sin_servidor_SMTP_el_envio_devuelve_error()
    {
        using var bd = new BaseDatosPrueba();
        // Reserves a free port and then releases it, so nothing is listening there and the
        // connection is refused.
        var libre = new TcpListener(IPAddress.Loopback, 0);
        libre.Start();
        int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
        libre.Stop();
        GuardarSmtp(puerto);

        Assert.StartsWith("No se pudo enviar el email", RecuperacionService.GenerarYEnviarToken(BaseDatosPrueba.EmailAdmin));
        // A failed send must not leave a token file behind.
        Assert.False(File.Exists(ConfiguracionHelper.RutaFicheroTokenRecuperacion));
    }

    /// <summary>Sirve un version.json en 127.0.0.1 y comprueba a través de HOMEMANAGER_UPDATE_URL.</summary>
    private static async Task<ResultadoUpdate?> ComprobarContra(string version)
    {
        var escucha = new TcpListener(IPAddress.Loopback, 0);
        escucha.Start();
        int puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
        var servidor = Task.Run(async () =>
        {
            using var cliente = await escucha.AcceptTcpClientAsync();
            var flujo = cliente.GetStream();
            var lector = new StreamReader(flujo, Encoding.ASCII);
            // Request lines are read and discarded up to the blank line that ends the HTTP
            // headers.
            while (!string.IsNullOrEmpty(await lector.ReadLineAsync())) { }
            byte[] cuerpo = Encoding.UTF8.GetBytes(
                $"{{\"version\":\"{version}\",\"fecha\":\"2030-01-01\",\"notas\":\"prueba\"," +
                "\"url_descarga\":\"http://127.0.0.1/hm.zip\",\"url_release\":\"http://127.0.0.1/\",\"obligatoria\":false}");
            byte[] cabecera = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {cuerpo.Length}\r\nConnection: close\r\n\r\n");
            await flujo.WriteAsync(cabecera);
            await flujo.WriteAsync(cuerpo);
        });
        // The variable is process-wide, so it redirects UpdateService to this local server.
        Environment.SetEnvironmentVariable("HOMEMANAGER_UPDATE_URL", $"http://127.0.0.1:{puerto}/version.json");
        try { return await UpdateService.ComprobarAsync(); }
        finally
        {
            // Clearing it in finally keeps later tests from reaching a server that no longer
            // exists.
            Environment.SetEnvironmentVariable("HOMEMANAGER_UPDATE_URL", null);
            escucha.Stop();
            await servidor.WaitAsync(TimeSpan.FromSeconds(10));
        }
    }

    [Fact]
    public async Task Una_version_mayor_se_anuncia_y_una_menor_no()
    {
        var actual = Version.Parse(UpdateService.VersionActual);
        // Raises only the patch number. For example, a current version of 1.4.2 is served as
        // "1.4.3", which must be announced as an update.
        var mayor = await ComprobarContra($"{actual.Major}.{actual.Minor}.{actual.Build + 1}");
        Assert.NotNull(mayor);
        Assert.True(mayor!.HayActualizacion);
        Assert.Equal("http://127.0.0.1/hm.zip", mayor.UrlDescarga);

        // "0.9" is expected to be lower than the current version, so no update is reported.
        var menor = await ComprobarContra("0.9");
        Assert.NotNull(menor);
        Assert.False(menor!.HayActualizacion);
    }
}
