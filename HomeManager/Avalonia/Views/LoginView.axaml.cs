/*
 * Loads the login control's markup and gives the email box keyboard focus once the control is
 * shown.
 */
using Avalonia.Controls;
using Avalonia.Threading;

namespace HomeManager.Avalonia.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
        // Posting at Loaded priority defers focusing until queued higher-priority UI work has run.
        Loaded += (_, _) => Dispatcher.UIThread.Post(() => TxtEmail.Focus(), DispatcherPriority.Loaded);
    }
}
