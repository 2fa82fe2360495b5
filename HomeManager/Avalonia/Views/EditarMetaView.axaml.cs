using Avalonia.Controls;

namespace HomeManager.Avalonia.Views;

/// <summary>
/// Vista del formulario de la meta y del paso que ofrece crear su movimiento periódico.
/// </summary>
public partial class EditarMetaView : UserControl
{
    public EditarMetaView()
    {
        InitializeComponent();
    }
}
