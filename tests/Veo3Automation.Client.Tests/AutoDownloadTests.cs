/*
 * Checks that VideoAutoDownloadStore keeps marked keys across new instances, which act as
 * restarts. Through TestEnvironment.CallMainWindow it also checks how MainWindow's private helpers
 * clean file names from the server and pick a destination path that does not reuse an existing
 * file.
 */
using Veo3Automation.Client;
using static Veo3Automation.Client.Tests.TestEnvironment;

namespace Veo3Automation.Client.Tests;

public sealed class AutoDownloadTests
{
    [Fact]
    public void A_saved_video_is_still_known_after_a_restart()
    {
        // A fresh key per run stops entries already in the shared file under local app data from
        // breaking the first assertion.
        var key = "image:" + Guid.NewGuid().ToString("N") + ":1";
        Assert.False(new VideoAutoDownloadStore().Contains(key));

        new VideoAutoDownloadStore().MarkDownloaded(key, "/videos/ImageToVideo-1.mp4");

        var afterRestart = new VideoAutoDownloadStore();
        Assert.True(afterRestart.Contains(key));
        // Lookup is exact: the same key with one extra character is not found.
        Assert.False(afterRestart.Contains(key + "0"));
    }

    [Fact]
    public void Saved_file_names_from_the_server_are_cleaned_and_never_overwrite()
    {
        // Folder parts are stripped, leaving only the file name.
        Assert.Equal("CharacterSync-1.mp4", CallMainWindow<string>("NormalizeDownloadedFileName", "../x/CharacterSync-1.mp4", "fallback.mp4"));
        Assert.Equal("fallback.mp4", CallMainWindow<string>("NormalizeDownloadedFileName", " ", "fallback.mp4"));
        // The null character is replaced by an underscore.
        Assert.Equal("a_b.mp4", CallMainWindow<string>("NormalizeDownloadedFileName", "a\0b", "fallback.mp4"));

        var folder = Path.GetDirectoryName(WriteFile("v.mp4", [1]))!;
        Assert.Equal(Path.Combine(folder, "new.mp4"), CallMainWindow<string>("GetUniqueDestinationPath", folder, "new.mp4"));
        // v.mp4 exists, so the first free name is "v (2).mp4"; once that file is written, the
        // result moves on to "v (3).mp4".
        Assert.Equal(Path.Combine(folder, "v (2).mp4"), CallMainWindow<string>("GetUniqueDestinationPath", folder, "v.mp4"));
        File.WriteAllBytes(Path.Combine(folder, "v (2).mp4"), [1]);
        Assert.Equal(Path.Combine(folder, "v (3).mp4"), CallMainWindow<string>("GetUniqueDestinationPath", folder, "v.mp4"));
    }
}
