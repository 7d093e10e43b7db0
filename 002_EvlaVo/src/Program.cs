using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace EvlaVo;

internal static class Program
{
    // The XAML compiler's generated Main is off (no .xaml here), so the WinUI start is written out.
    [STAThread]
    private static void Main()
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App();
        });
    }
}
