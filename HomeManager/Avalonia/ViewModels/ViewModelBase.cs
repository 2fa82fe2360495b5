using System.Globalization;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;

namespace HomeManager.Avalonia.ViewModels;

/// <summary>
/// Shared base so any page or dialog view model can be stored as ViewModelBase and raise change
/// notifications.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
    /// <summary>
    /// Whole amount grouped in thousands with the current culture's dot, such as "1.000" in
    /// es-ES: the invariant parse would read it as 1, so it is left to the current culture.
    /// </summary>
    protected static bool EsEnteroAgrupadoConPunto(string texto)
        => CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator == "."
           && Regex.IsMatch(texto.Trim(), @"^[1-9]\d{0,2}(\.\d{3})+$");
}
