/*
 * Manages file attachments linked to a movement, debt, guarantee or periodic record. It copies
 * files into configured folders, stores their metadata in the Documento table, reads them back,
 * deletes them and opens them with the system viewer. Every database call goes through
 * DataProviderFactory.Instancia. Every path passes through ConfiguracionHelper, which turns the
 * absolute path of the copy into the stored RutaFichero and back again. Adjuntar creates both the
 * copy and the row. The ObtenerPor methods share Consultar and Mapear to rebuild Documento
 * objects. Eliminar and AbrirFichero work from a Documento whose RutaFichero came from such a row.
 */
using System.Data;
using HomeManager.Models;
using HomeManager.Repositories;

namespace HomeManager.Services;

public static class DocumentoService
{
    // ── Consultas ─────────────────────────────────────────────────────────

    public static List<Documento> ObtenerPorMovimiento(int idMovimiento)
        => Consultar("IdMovimiento", idMovimiento);

    /// <summary>
    /// Each lookup passes a fixed column name, so the interpolated column in Consultar only ever
    /// takes one of these four values.
    /// </summary>
    public static List<Documento> ObtenerPorDeuda(int idDeuda)
        => Consultar("IdDeuda", idDeuda);

    public static List<Documento> ObtenerPorGarantia(int idGarantia)
        => Consultar("IdGarantia", idGarantia);

    public static List<Documento> ObtenerPorPeriodico(int idPeriodico)
        => Consultar("IdPeriodico", idPeriodico);

    private static List<Documento> Consultar(string columna, int id)
    {
        // The column name is interpolated while the id is bound as @id. Rows come newest first by
        // FechaSubida, which Adjuntar writes as yyyy-MM-dd HH:mm:ss text, a format whose text
        // order matches time order.
        string sql = $@"SELECT * FROM Documento
                         WHERE {columna} = @id
                         ORDER BY FechaSubida DESC;";

        var tabla = DataProviderFactory
            .Instancia
            .EjecutarConsulta(sql, new Dictionary<string, object?>
            {
                { "@id", id }
            });

        var lista = new List<Documento>();
        // An id with no documents yields an empty list, never null.
        foreach (DataRow fila in tabla.Rows)
        {
            lista.Add(Mapear(fila));
        }

        return lista;
    }

    // ── Operaciones de fichero ────────────────────────────────────────────

    /// <summary>
    /// Copia un fichero al directorio de documentos y registra
    /// el documento en BBDD.
    /// Solo se asocia a una entidad: pasa solo uno de los ids.
    /// </summary>
    public static Documento Adjuntar(
        string rutaOrigen,
        string? descripcion,
        int? idMovimiento,
        int? idDeuda,
        int? idGarantia,
        int? idPeriodico,
        int idTenant = 1)
    {
        // Checked before any folder is created or row written, so a missing source leaves nothing
        // behind on disk or in the table.
        if (!File.Exists(rutaOrigen))
            throw new FileNotFoundException(
                "El fichero de origen no existe.", rutaOrigen);

        // Determinar carpeta destino según la entidad
        string carpetaDestino = ResolverCarpeta(
            idMovimiento, idDeuda, idGarantia, idPeriodico);

        // Creates the whole folder chain if it is absent and does nothing if it already exists.
        Directory.CreateDirectory(carpetaDestino);

        // Nombre único basado en fecha + nombre original
        string extension = Path.GetExtension(rutaOrigen);
        string nombreBase = Path.GetFileNameWithoutExtension(rutaOrigen);
        // For example, factura.pdf becomes yyyyMMdd_HHmmss_factura.pdf using the current local
        // time. The same name attached twice within one second produces the same destination name.
        string nombreDestino = $"{DateTime.Now:yyyyMMdd_HHmmss}" +
                               $"_{nombreBase}{extension}";
        string rutaCompleta = Path.Combine(carpetaDestino, nombreDestino);

        // With overwrite false, an existing destination name makes File.Copy throw IOException
        // before any row is inserted.
        File.Copy(rutaOrigen, rutaCompleta, overwrite: false);

        // The size is taken from the copy, not from the source.
        var fileInfo = new FileInfo(rutaCompleta);

        // All four ids are stored as given even if several are set; only the folder choice follows
        // ResolverCarpeta's priority. Nombre keeps the original file name, while RutaFichero holds
        // the relative path of the timestamped copy.
        var documento = new Documento
        {
            IdTenant = idTenant,
            IdMovimiento = idMovimiento,
            IdDeuda = idDeuda,
            IdGarantia = idGarantia,
            IdPeriodico = idPeriodico,
            Nombre = Path.GetFileName(rutaOrigen),
            RutaFichero = HomeManager.Helpers.ConfiguracionHelper
                              .ARutaRelativa(rutaCompleta),
            Descripcion = descripcion,
            TamanioBytes = fileInfo.Length,
            TipoMime = ResolverMime(extension),
            FechaSubida = DateTime.Now
        };

        const string sql =
            @"INSERT INTO Documento
                        (IdTenant, IdMovimiento, IdDeuda, IdGarantia, IdPeriodico,
                         Nombre, RutaFichero, Descripcion, TamanioBytes, TipoMime, FechaSubida)
                        VALUES
                        (@idTenant, @idMovimiento, @idDeuda, @idGarantia, @idPeriodico,
                         @nombre, @ruta, @desc, @tam, @mime, @fecha);";

        // Null ids, description and MIME type are sent as DBNull so those columns receive SQL
        // NULL.
        DataProviderFactory.Instancia.EjecutarComando(sql, new Dictionary<string, object?>
        {
            { "@idTenant",     idTenant },
            { "@idMovimiento", (object?)idMovimiento ?? DBNull.Value },
            { "@idDeuda",      (object?)idDeuda      ?? DBNull.Value },
            { "@idGarantia",   (object?)idGarantia   ?? DBNull.Value },
            { "@idPeriodico",  (object?)idPeriodico  ?? DBNull.Value },
            { "@nombre",       documento.Nombre },
            { "@ruta",         documento.RutaFichero },
            { "@desc",         (object?)documento.Descripcion         ?? DBNull.Value },
            { "@tam",          documento.TamanioBytes },
            { "@mime",         (object?)documento.TipoMime            ?? DBNull.Value },
            { "@fecha",        documento.FechaSubida.ToString("yyyy-MM-dd HH:mm:ss") }
        });

        // Read right after the INSERT and cast to int. The object returned is the one built above,
        // not reloaded from the table.
        documento.IdDocumento = (int)DataProviderFactory
                                    .Instancia
                                    .UltimoIdInsertado();

        return documento;
    }

    /// <summary>
    /// Elimina el fichero físico y el registro en BBDD.
    /// </summary>
    public static void Eliminar(Documento doc)
    {
        // RutaFichero is stored as a relative path, so it is resolved back to an absolute path
        // before touching the disk.
        string rutaAbsoluta = HomeManager.Helpers.ConfiguracionHelper
                                 .ARutaAbsoluta(doc.RutaFichero);

        // A file that is already gone is skipped, so the row is still deleted.
        if (File.Exists(rutaAbsoluta))
            File.Delete(rutaAbsoluta);

        DataProviderFactory.Instancia.EjecutarComando(
            "DELETE FROM Documento WHERE IdDocumento = @id;",
            new Dictionary<string, object?> { { "@id", doc.IdDocumento } });
    }

    // ── Apertura ──────────────────────────────────────────────────────────

    /// <summary>
    /// Abre el fichero con la aplicación predeterminada del SO.
    /// </summary>
    public static void AbrirFichero(Documento doc)
    {
        string rutaAbsoluta = HomeManager.Helpers.ConfiguracionHelper
                                 .ARutaAbsoluta(doc.RutaFichero);

        // A missing file returns silently, with no error for the caller.
        if (!File.Exists(rutaAbsoluta))
            return;

        // UseShellExecute lets Windows open the file with its associated application instead of
        // trying to run it as a program.
        var info = new System.Diagnostics.ProcessStartInfo(rutaAbsoluta)
        {
            UseShellExecute = true
        };
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                    System.Runtime.InteropServices.OSPlatform.Windows))
        {
            System.Diagnostics.Process.Start(info);
            return;
        }

        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                    System.Runtime.InteropServices.OSPlatform.OSX))
        {
            // The path is wrapped in quotes so spaces do not split it into several arguments.
            System.Diagnostics.Process.Start("open", $"\"{rutaAbsoluta}\"");
            return;
        }

        // Any platform that is neither Windows nor macOS falls through to xdg-open.
        System.Diagnostics.Process.Start("xdg-open", $"\"{rutaAbsoluta}\"");
    }

    // ── Helpers internos ──────────────────────────────────────────────────

    private static string ResolverCarpeta(
        int? idMovimiento,
        int? idDeuda,
        int? idGarantia,
        int? idPeriodico)
    {
        // Checked in a fixed order, so when several ids are set, the first of movement, debt,
        // guarantee and periodic decides. Movement attachments go to the current month's folder.
        // With no id at all, files land in the root documents folder.
        if (idMovimiento.HasValue)
            return HomeManager.Helpers.ConfiguracionHelper
                        .RutaMesActual();

        if (idDeuda.HasValue)
            return HomeManager.Helpers.ConfiguracionHelper
                        .RutaDocumentosDeudas;

        if (idGarantia.HasValue)
            return HomeManager.Helpers.ConfiguracionHelper
                        .RutaDocumentosGarantias;

        if (idPeriodico.HasValue)
            return HomeManager.Helpers.ConfiguracionHelper
                        .RutaDocumentosPeriodicos;

        return HomeManager.Helpers.ConfiguracionHelper.RutaDocumentos;
    }

    /// <summary>
    /// Matching is case-insensitive, so .PDF maps like .pdf. Any unlisted extension, or the empty
    /// one from a file without an extension, gives application/octet-stream, so Adjuntar never
    /// stores a null TipoMime.
    /// </summary>
    private static string ResolverMime(string extension) =>
        extension.ToLowerInvariant() switch
        {
            ".pdf" => "application/pdf",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".doc" => "application/msword",
            ".docx" => "application/vnd.openxmlformats-officedocument" +
                                        ".wordprocessingml.document",
            ".xls" => "application/vnd.ms-excel",
            ".xlsx" => "application/vnd.openxmlformats-officedocument" +
                                        ".spreadsheetml.sheet",
            ".txt" => "text/plain",
            ".csv" => "text/csv",
            ".zip" => "application/zip",
            ".rar" => "application/x-rar-compressed",
            _ => "application/octet-stream"
        };

    /// <summary>
    /// Nullable columns turn DBNull into null, while Nombre and RutaFichero are read as always
    /// present. FechaSubida is converted back from the stored value by Convert.ToDateTime.
    /// </summary>
    private static Documento Mapear(DataRow fila) => new()
    {
        IdDocumento = Convert.ToInt32(fila["IdDocumento"]),
        IdTenant = Convert.ToInt32(fila["IdTenant"]),
        IdMovimiento = fila["IdMovimiento"] is DBNull ? null : Convert.ToInt32(fila["IdMovimiento"]),
        IdDeuda = fila["IdDeuda"] is DBNull ? null : Convert.ToInt32(fila["IdDeuda"]),
        IdGarantia = fila["IdGarantia"] is DBNull ? null : Convert.ToInt32(fila["IdGarantia"]),
        IdPeriodico = fila["IdPeriodico"] is DBNull ? null : Convert.ToInt32(fila["IdPeriodico"]),
        Nombre = fila["Nombre"].ToString()!,
        RutaFichero = fila["RutaFichero"].ToString()!,
        Descripcion = fila["Descripcion"] is DBNull ? null : fila["Descripcion"].ToString(),
        TamanioBytes = Convert.ToInt64(fila["TamanioBytes"]),
        TipoMime = fila["TipoMime"] is DBNull ? null : fila["TipoMime"].ToString(),
        FechaSubida = Convert.ToDateTime(fila["FechaSubida"])
    };
}
