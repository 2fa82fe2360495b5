using System.Linq;
using CommunityToolkit.Mvvm.Input;

namespace HomeManager.Avalonia.ViewModels;

public partial class EditarMovimientoViewModel
{
    partial void OnTipoSeleccionadoChanged(FiltroItem? value)
    {
        var tipoMovimiento = value?.Id ?? 1;
        // The current category is kept if it also exists for the new type; otherwise the first one
        // is chosen, or null if the list is empty.
        int? categoriaActual = CategoriaSeleccionada?.Id;
        CargarCategorias(tipoMovimiento);
        CategoriaSeleccionada = Categorias.FirstOrDefault(c => c.Id == categoriaActual)
                                ?? (Categorias.Count > 0 ? Categorias[0] : null);
        OnPropertyChanged(nameof(MostrarDeuda));
    }

    partial void OnCuentaSeleccionadaChanged(FiltroItem? value)
    {
        // The payment method is filled automatically only for new entries, so editing an entry
        // never changes its stored method.
        if (value == null || _movimientoOriginal != null) return;
        if (!_tipoCuentaPorId.TryGetValue(value.Id, out var tipoCuenta)) return;

        // Auto-selección del método de pago según el tipo de cuenta. Se limita a los dos
        // casos inequívocos que aportan información al usuario; en el resto se conserva
        // el método previo para no sobreescribir una elección manual.
        FiltroItem? metodo = tipoCuenta switch
        {
            3 => MetodosPago.FirstOrDefault(m => m.Id == 2), // Débito → Débito
            4 => MetodosPago.FirstOrDefault(m => m.Id == 3), // CreditoCompras → Crédito
            _ => MetodoPagoSeleccionado
        };
        // Any other account type keeps the previous method. If id 2 or 3 were missing from
        // MetodosPago, the method would become null.
        MetodoPagoSeleccionado = metodo;
    }
}
