/*
 * Code-behind that lets the user choose one file through the platform picker and hands its local
 * path to the view model; the button handler is attached on load and detached on unload.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using HomeManager.Avalonia.ViewModels;

namespace HomeManager.Avalonia.Views;

public partial class ImportadorC43View : UserControl
{
    public ImportadorC43View()
    {
        InitializeComponent();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        // Attaching here and detaching in OnUnloaded pairs each subscription with its removal, so
        // reloading the view does not stack handlers.
        if (BtnSeleccionarFichero != null)
            BtnSeleccionarFichero.Click += OnSeleccionarFichero;
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        base.OnUnloaded(e);

        if (BtnSeleccionarFichero != null)
            BtnSeleccionarFichero.Click -= OnSeleccionarFichero;
    }

    private async void OnSeleccionarFichero(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        // A control not attached to a window has no top level and therefore no storage provider,
        // so the click does nothing.
        if (topLevel == null) return;

        var storageProvider = topLevel.StorageProvider;
        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Seleccionar fichero Cuaderno43",
            AllowMultiple = false,
            FileTypeFilter = new List<FilePickerFileType>
            {
                new("Cuaderno 43")
                {
                    Patterns = new[] { "*.c43", "*.43", "*.txt" }
                },
                new("Todos los ficheros")
                {
                    Patterns = new[] { "*.*" }
                }
            }
        });

        // Cancelling the picker yields an empty list; without the expected view model as
        // DataContext the selection is dropped.
        if (files.Count > 0 && DataContext is ImportadorC43ViewModel vm)
        {
            // LocalPath converts the file URI into a filesystem path.
            vm.SetRutaFichero(files[0].Path.LocalPath);
        }
    }
}
