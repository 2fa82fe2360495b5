/*
 * Code-behind for an Avalonia user control whose content InitializeComponent builds.
 */
namespace HomeManager.Avalonia.Views;

public partial class EditarGarantiaView : global::Avalonia.Controls.UserControl {
	public EditarGarantiaView() {
		InitializeComponent(true);
	}
}
