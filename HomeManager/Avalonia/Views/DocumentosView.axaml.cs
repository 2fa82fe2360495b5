/*
 * Code-behind whose attach-button handler hands the storage provider of the hosting top level to
 * the view model's attach command.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using HomeManager.Avalonia.ViewModels;
namespace HomeManager.Avalonia.Views;
public partial class DocumentosView : UserControl
{
    public DocumentosView() { InitializeComponent(); }
    private void OnAdjuntarClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not DocumentosViewModel vm) return;
        var topLevel = TopLevel.GetTopLevel(this);
        // Returns without acting when the view has no top level or storage provider.
        if (topLevel?.StorageProvider is not IStorageProvider sp) return;
        vm.AdjuntarCommand.ExecuteAsync(sp);
    }
}
