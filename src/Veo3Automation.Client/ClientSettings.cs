using System.IO;
using System.Text.Json;

namespace Veo3Automation.Client;

public sealed record ClientSettings(string ServerUrl, string ApiKey, string VideoSaveFolder,
    DateTime AutoDownloadStartUtc, DateTime TextHistoryClearedBeforeUtc);

public static class ClientSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                      "Veo3Automation", "Client", "clientsettings.json");

    public static string DefaultVideoSaveFolder
    {
        get
        {
            // The default is a "Veo3" folder at the root of the system drive, such as "C:\Veo3".
            // It falls back to C:\ when no root is found.
            var root = Path.GetPathRoot(Environment.SystemDirectory);
            if (string.IsNullOrWhiteSpace(root)) root = "C:\\";
            return Path.Combine(root, "Veo3");
        }
    }

    public static ClientSettings Load(bool useEnvironment = true)
    {
        // Environment values override the file for this run only. They are never written back by
        // Load.
        var envServer = useEnvironment ? Environment.GetEnvironmentVariable("VEO3_SERVER_URL") : null;
        var envKey = useEnvironment ? Environment.GetEnvironmentVariable("VEO3_API_KEY") : null;
        ClientSettings? persisted = null;

        try
        {
            if (File.Exists(SettingsPath))
                persisted = JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(SettingsPath), JsonOptions);
        }
        catch
        {
            // A corrupt local settings file should not stop the app from launching.
        }

        var now = DateTime.UtcNow;
        var server = !string.IsNullOrWhiteSpace(envServer) ? envServer.Trim() : NormalizeServerUrl(persisted?.ServerUrl);
        var key = !string.IsNullOrWhiteSpace(envKey) ? envKey.Trim() : (persisted?.ApiKey ?? string.Empty).Trim();
        var folder = NormalizeVideoSaveFolder(persisted?.VideoSaveFolder);
        // A missing start time becomes now and is saved below, fixing it at first load.
        var startUtc = persisted is null || persisted.AutoDownloadStartUtc == default
            ? now
            : DateTime.SpecifyKind(persisted.AutoDownloadStartUtc, DateTimeKind.Utc);
        // MinValue means history has never been cleared.
        var clearedBeforeUtc = persisted is null || persisted.TextHistoryClearedBeforeUtc == default
            ? DateTime.MinValue
            : DateTime.SpecifyKind(persisted.TextHistoryClearedBeforeUtc, DateTimeKind.Utc);

        var settings = new ClientSettings(server, key, folder, startUtc, clearedBeforeUtc);
        // The file is rewritten on first run, when the folder normalizes differently, or when the
        // start time was missing. Later loads then return the same values.
        if (persisted is null ||
            !string.Equals(persisted.VideoSaveFolder, settings.VideoSaveFolder, StringComparison.OrdinalIgnoreCase) ||
            persisted.AutoDownloadStartUtc == default)
        {
            // The persisted server and key are saved, not the environment ones, so overrides never
            // leak into the file.
            Save(new ClientSettings(NormalizeServerUrl(persisted?.ServerUrl),
                (persisted?.ApiKey ?? string.Empty).Trim(), settings.VideoSaveFolder, settings.AutoDownloadStartUtc,
                settings.TextHistoryClearedBeforeUtc));
        }
        return settings;
    }

    public static void Save(ClientSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // ToUniversalTime treats Unspecified values as local time and shifts them, whereas Load
        // only relabels them.
        var normalized = settings with
        {
            ServerUrl = NormalizeServerUrl(settings.ServerUrl),
            ApiKey = settings.ApiKey?.Trim() ?? string.Empty,
            VideoSaveFolder = NormalizeVideoSaveFolder(settings.VideoSaveFolder),
            AutoDownloadStartUtc = settings.AutoDownloadStartUtc == default ? DateTime.UtcNow : settings.AutoDownloadStartUtc.ToUniversalTime(),
            TextHistoryClearedBeforeUtc = settings.TextHistoryClearedBeforeUtc == default ? DateTime.MinValue : settings.TextHistoryClearedBeforeUtc.ToUniversalTime()
        };
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(normalized, JsonOptions));
    }

    public static ClientSettings SaveConnection(string serverUrl, string apiKey)
    {
        // The other fields come from Load. The server and key arguments replace any environment
        // overrides.
        var current = Load();
        var updated = current with { ServerUrl = NormalizeServerUrl(serverUrl), ApiKey = apiKey?.Trim() ?? string.Empty };
        Save(updated);
        return updated;
    }

    public static ClientSettings SaveVideoFolder(string videoSaveFolder)
    {
        // The environment is ignored so that override values are not written into the file along
        // with the folder.
        var current = Load(useEnvironment: false);
        var updated = current with { VideoSaveFolder = NormalizeVideoSaveFolder(videoSaveFolder) };
        Save(updated);
        return updated;
    }

    public static ClientSettings SaveTextHistoryClearedBefore(DateTime clearedBeforeUtc)
    {
        var current = Load(useEnvironment: false);
        var updated = current with
        {
            TextHistoryClearedBeforeUtc = clearedBeforeUtc == default ? DateTime.MinValue : clearedBeforeUtc.ToUniversalTime()
        };
        Save(updated);
        return updated;
    }


    public static string NormalizeVideoSaveFolder(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return DefaultVideoSaveFolder;

        // Variables are expanded and the result made absolute, for example "%USERPROFILE%\Videos"
        // becomes that user's full path. A relative value resolves against the current directory.
        return Path.GetFullPath(Environment.ExpandEnvironmentVariables(value.Trim()));
    }


    private static string NormalizeServerUrl(string? value)
    {
        // There is no URL validation here; the API client constructor checks the URL.
        return !string.IsNullOrWhiteSpace(value) ? value.Trim() : string.Empty;
    }
}
