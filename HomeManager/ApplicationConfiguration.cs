namespace HomeManager;

/// <summary>
/// La clase que el WinForms de .NET moderno genera para Program.Main; net48 no la tiene.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
