/*
 * Avalonia user control whose constructor only loads its compiled markup.
 */
using Avalonia.Controls;

namespace HomeManager.Avalonia.Views;

public partial class EditarCategoriaView : UserControl
{
    public EditarCategoriaView()
    {
        InitializeComponent();
    }
}
