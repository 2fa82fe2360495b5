/*
 * Code-behind for a dashboard user control whose constructor only loads its markup-defined layout.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using HomeManager.Avalonia.ViewModels;

namespace HomeManager.Avalonia.Views
{
    public partial class DashboardView : UserControl
    {
        public DashboardView()
        {
            // Loads the controls declared in the paired AXAML file into this control.
            InitializeComponent();
        }
    }
}
