/*
 * Entry point: runs Velopack's startup hook and the client's diagnostics reset and pending-update
 * step before WinUI starts, then starts the app on a thread whose synchronization context posts to
 * its DispatcherQueue.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Velopack;

namespace Veo3Automation.Client;

public static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        VelopackApp.Build().Run();
        StartupDiagnostics.Reset();
        ClientAutoUpdate.ApplyPendingOnStartup();

        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App();
        });
    }
}
