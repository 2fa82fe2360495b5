using System.Runtime.InteropServices;

namespace HomeManager;

/// <summary>
/// Equivalentes en net48 de miembros que el código usa y que solo existen en .NET moderno.
/// </summary>
internal static class Net48Compat
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    private const int EM_SETCUEBANNER = 0x1501;

    extension(Environment)
    {
        /// <summary>Ruta del ejecutable del proceso (Environment.ProcessPath en .NET moderno).</summary>
        public static string? ProcessPath => System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
    }

    extension(Math)
    {
        public static int Clamp(int valor, int min, int max) => Math.Min(Math.Max(valor, min), max);
    }

    extension(string texto)
    {
        public string[] Split(char separador, StringSplitOptions opciones) => texto.Split(new[] { separador }, opciones);
    }

    extension(TextBox caja)
    {
        /// <summary>
        /// Texto de ayuda de la caja vacía (TextBox.PlaceholderText en .NET moderno): en net48 es el
        /// "cue banner" de Windows; Mono no lo tiene, así que allí no se muestra.
        /// </summary>
        public string PlaceholderText
        {
            set
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
                if (caja.IsHandleCreated)
                    SendMessage(caja.Handle, EM_SETCUEBANNER, IntPtr.Zero, value);
                else
                    caja.HandleCreated += (_, _) => SendMessage(caja.Handle, EM_SETCUEBANNER, IntPtr.Zero, value);
            }
        }
    }
}
