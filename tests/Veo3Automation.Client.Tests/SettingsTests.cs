/*
 * Checks the client settings store inside the temporary local data folder that TestEnvironment
 * sets up. Values round-trip after trimming and path normalisation. The two connection environment
 * variables override the saved connection only while they are set. An unreadable settings file
 * yields defaults and is rewritten. All tests share one settings file and run one at a time, so
 * each test writes the state it then reads.
 */
using Veo3Automation.Client;

namespace Veo3Automation.Client.Tests;

public sealed class SettingsTests
{
    [Fact]
    public void Connection_video_folder_and_text_history_cutoff_are_saved_and_loaded()
    {
        var folder = Path.Combine(Path.GetTempPath(), "veo3-videos");
        var cutoff = new DateTime(2026, 12, 1, 8, 30, 0, DateTimeKind.Utc);

        // Surrounding spaces in the URL and key are stripped on save, and the folder is stored as
        // a full path.
        ClientSettingsStore.SaveConnection(" http://127.0.0.1:5080 ", " key-1 ");
        ClientSettingsStore.SaveVideoFolder(folder);
        ClientSettingsStore.SaveTextHistoryClearedBefore(cutoff);
        var loaded = ClientSettingsStore.Load();

        Assert.Equal("http://127.0.0.1:5080", loaded.ServerUrl);
        Assert.Equal("key-1", loaded.ApiKey);
        Assert.Equal(Path.GetFullPath(folder), loaded.VideoSaveFolder);
        Assert.Equal(cutoff, loaded.TextHistoryClearedBeforeUtc);
        Assert.True(File.Exists(ClientSettingsStore.SettingsPath));
    }

    [Fact]
    public void Environment_variables_take_precedence_over_the_saved_connection()
    {
        ClientSettingsStore.SaveConnection("http://saved.invalid", "saved-key");
        try
        {
            Environment.SetEnvironmentVariable("VEO3_SERVER_URL", "http://127.0.0.1:6000");
            Environment.SetEnvironmentVariable("VEO3_API_KEY", " env-key ");
            var loaded = ClientSettingsStore.Load();
            Assert.Equal("http://127.0.0.1:6000", loaded.ServerUrl);
            Assert.Equal("env-key", loaded.ApiKey);

            // Saving the video folder or the text history cutoff keeps the saved connection.
            ClientSettingsStore.SaveVideoFolder(Path.Combine(Path.GetTempPath(), "veo3-env-videos"));
            ClientSettingsStore.SaveTextHistoryClearedBefore(DateTime.UtcNow);
        }
        finally
        {
            Environment.SetEnvironmentVariable("VEO3_SERVER_URL", null);
            Environment.SetEnvironmentVariable("VEO3_API_KEY", null);
        }

        // With the variables cleared, Load returns the saved connection again. So the two saves
        // made while the overrides were active did not write the environment values into the file.
        var saved = ClientSettingsStore.Load();
        Assert.Equal("http://saved.invalid", saved.ServerUrl);
        Assert.Equal("saved-key", saved.ApiKey);
    }

    [Fact]
    public void A_corrupt_settings_file_loads_defaults_and_is_rewritten()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ClientSettingsStore.SettingsPath)!);
        File.WriteAllText(ClientSettingsStore.SettingsPath, "{ not json");

        var loaded = ClientSettingsStore.Load();

        Assert.Equal(string.Empty, loaded.ServerUrl);
        Assert.Equal(string.Empty, loaded.ApiKey);
        Assert.Equal(ClientSettingsStore.NormalizeVideoSaveFolder(null), loaded.VideoSaveFolder);
        Assert.Equal(DateTime.MinValue, loaded.TextHistoryClearedBeforeUtc);
        // After Load, the corrupt text is gone from the file, replaced by the default values.
        Assert.DoesNotContain("not json", File.ReadAllText(ClientSettingsStore.SettingsPath));
    }
}
