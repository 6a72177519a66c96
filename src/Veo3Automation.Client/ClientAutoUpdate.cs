/*
 * Handles self-updates through the Velopack update manager, split into two steps. During the app
 * session, DownloadInBackground checks the feed and downloads a newer release without applying it.
 * On a later start, ApplyPendingOnStartup finds that staged release, applies it and restarts the
 * process. Both steps do nothing when the app is not running from a Velopack install. Any
 * exception is only appended to a local error log.
 */
using System.IO;
using Velopack;

namespace Veo3Automation.Client;

internal static class ClientAutoUpdate
{
    private const string FeedUrl = "https://veo3-updates.example/releases/win-x64";

    internal static void ApplyPendingOnStartup()
    {
        try
        {
            var manager = new UpdateManager(FeedUrl);
            // IsInstalled is false when the app runs outside a Velopack install, so no update work
            // is attempted.
            if (!manager.IsInstalled) return;
            var pending = manager.UpdatePendingRestart;
            if (pending != null)
            {
                manager.ApplyUpdatesAndRestart(pending);
            }
        }
        catch (Exception ex)
        {
            Log(ex);
        }
    }

    internal static void DownloadInBackground()
    {
        // The task is discarded and never awaited, so the caller is not blocked. Every exception
        // is caught inside the lambda.
        _ = Task.Run(async () =>
        {
            try
            {
                var mgr = new UpdateManager(FeedUrl);
                // An update that is already downloaded is left for ApplyPendingOnStartup, so
                // nothing is checked again until a restart.
                if (!mgr.IsInstalled || mgr.UpdatePendingRestart != null)
                    return;
                var update = await mgr.CheckForUpdatesAsync().ConfigureAwait(false);
                if (update is not null)
                    await mgr.DownloadUpdatesAsync(update).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log(ex);
            }
        });
    }

    private static void Log(Exception ex)
    {
        // The empty catch means a failure while logging is also swallowed, so neither update path
        // can throw.
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Veo3Automation", "Client");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "update-error.log"), $"{DateTimeOffset.Now:o} {ex}\n");
        }
        catch { }
    }
}
