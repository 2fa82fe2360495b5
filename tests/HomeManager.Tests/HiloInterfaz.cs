using System.Collections.Concurrent;
using Avalonia.Threading;

namespace HomeManager.Tests;

/// <summary>
/// El Dispatcher de Avalonia pertenece al primer hilo que lo usa: las pruebas de view models corren
/// todas en ese mismo hilo, sin SynchronizationContext, y ejecutan lo publicado con RunJobs.
/// </summary>
internal static class HiloInterfaz
{
    private static readonly BlockingCollection<Action> Cola = new();

    static HiloInterfaz()
    {
        using var listo = new ManualResetEventSlim();
        new Thread(() =>
        {
            _ = Dispatcher.UIThread;
            listo.Set();
            foreach (var accion in Cola.GetConsumingEnumerable()) accion();
        }) { IsBackground = true }.Start();
        listo.Wait();
    }

    public static void Ejecutar(Action prueba)
    {
        var fin = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Cola.Add(() =>
        {
            try { prueba(); fin.SetResult(); }
            catch (Exception ex) { fin.SetException(ex); }
            finally { Dispatcher.UIThread.RunJobs(null); }
        });
        fin.Task.GetAwaiter().GetResult();
    }
}
