/*
 * Wraps one bank-statement movement as a preview row, with read-only display text plus an editable
 * include flag and account name.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using HomeManager.Helpers;
using HomeManager.Models;

namespace HomeManager.Avalonia.ViewModels;

/// <summary>
/// Item de la tabla de previsualización del fichero C43.
/// </summary>
public class MovimientoC43Item : ObservableObject
{
    public MovimientoExtracto Movimiento { get; set; } = null!;
    /// <summary>
    /// Movimiento must be assigned before any read, since these getters dereference it and raise no
    /// change notification.
    /// </summary>
    public string FechaTexto => Movimiento.FechaOperacion.ToString("dd/MM/yyyy");
    public string TipoTexto => Movimiento.EsIngreso ? IdiomaHelper.T("Mov_TipoIngreso") : IdiomaHelper.T("Mov_TipoGasto");
    public decimal Importe => Movimiento.Importe;
    public string ImporteTexto => Movimiento.ImporteFormateado;
    public string Descripcion => Movimiento.Descripcion;
    public string NombreCuenta { get; set; } = string.Empty;

    private bool _incluir = true;
    /// <summary>
    /// Starts true so every row is included, and SetProperty notifies only when the value changes.
    /// </summary>
    public bool Incluir { get => _incluir; set => SetProperty(ref _incluir, value); }

    public bool EsDuplicado => Movimiento.EsDuplicadoProbable;
}
