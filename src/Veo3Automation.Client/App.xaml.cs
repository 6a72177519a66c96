/*
 * Starts the WinUI app: launching creates and activates the main window, keeps it in a field, then
 * calls ClientAutoUpdate.DownloadInBackground.
 */
using Microsoft.UI.Xaml;

namespace Veo3Automation.Client;

public partial class App : Application
{
    private Window? _window;

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        _window = new MainWindow();
        _window.Activate();
        ClientAutoUpdate.DownloadInBackground();
    }
}
