using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace EvlaVo;

internal static class Program
{
    // The XAML compiler's generated Main is off (no .xaml here), so the WinUI start is written out.
    [STAThread]
    private static void Main()
    {
        // Velopack's install, update and uninstall hooks run here and may exit the process; the
        // uninstall hook asks a running copy to quit through its named event.
        Velopack.VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ =>
            {
                if (EventWaitHandle.TryOpenExisting(EvlaVo.Services.System.UninstallQuitSignal.EventName, out var signal))
                    using (signal) signal.Set();
            })
            .Run();
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App();
        });
    }
}
