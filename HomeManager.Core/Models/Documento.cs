/*
 * Holds an uploaded file's name, path, size and MIME type. It can be attached through optional ids
 * to a movement, debt, warranty or recurring item. Computed properties choose an icon from the
 * MIME type and format the size.
 */
using System;
using System.Linq;

namespace HomeManager.Models;

public class Documento
{
    public int IdDocumento { get; set; }
    public int IdTenant { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string? Descripcion { get; set; }
    public string RutaFichero { get; set; } = string.Empty;
    public long TamanioBytes { get; set; }
    public string? TipoMime { get; set; }
    public DateTime FechaSubida { get; set; } = DateTime.Now;

    // Asociacion
    public int? IdMovimiento { get; set; }
    public int? IdDeuda { get; set; }
    public int? IdGarantia { get; set; }
    public int? IdPeriodico { get; set; }

    // Propiedads calculadas
    public string Icono => TipoMime switch
    {
        _ when TipoMime?.StartsWith("image/") == true => "🖼",
        _ when TipoMime == "application/pdf" => "📄",
        _ when TipoMime?.Contains("word") == true => "📝",
        _ when TipoMime?.Contains("excel") == true ||
               TipoMime?.Contains("spreadsheet") == true => "📊",
        _ => "📎"
    };

    /// <summary>
    /// The limits are 1024 and 1048576 bytes. For example, 1536 bytes gives "1.5 KB" (the decimal
    /// mark follows the culture). Sizes from 1 MiB up show in MB, with no larger unit.
    /// </summary>
    public string TamanioFormateado =>
        TamanioBytes < 1024 ? $"{TamanioBytes} B" :
        TamanioBytes < 1048576 ? $"{TamanioBytes / 1024.0:N1} KB" :
        $"{TamanioBytes / 1048576.0:N1} MB";
}
