/*
 * Pairs one pending C43 statement file with the account the user picks for it. Extracto and
 * CuentasDisponibles start as null! and must be assigned before DescripcionFichero is read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using HomeManager.Models;
using System.Collections.ObjectModel;

namespace HomeManager.Avalonia.ViewModels;

/// <summary>Representa un fichero C43 en espera de asignación de cuenta.</summary>
public partial class MapeoC43Item : ObservableObject
{
    public CuentaExtracto Extracto { get; set; } = null!;
    [ObservableProperty] private Cuenta? _cuentaSeleccionada;
    public ObservableCollection<Cuenta> CuentasDisponibles { get; set; } = null!;

    /// <summary>
    /// The label joins entity, office, both check digits run together, and account number with
    /// dashes, then appends the movement count.
    /// </summary>
    public string DescripcionFichero =>
        $"{Extracto.Entidad}-{Extracto.Oficina}-{Extracto.DC1}{Extracto.DC2}-{Extracto.NumeroCuenta}  ({Extracto.Movimientos.Count} movimientos)";
}
