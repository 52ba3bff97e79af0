/*
 * The entry point. WinUI runs on this thread with a dispatcher synchronization context, so every
 * await in the window comes back to the UI thread, and App is created inside Application.Start.
 */
using Microsoft.UI.Dispatching;

namespace VelsaRel;

public static class Program
{
    [STAThread]
    private static void Main()
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(start =>
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}
