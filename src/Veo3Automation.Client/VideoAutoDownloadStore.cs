/*
 * Keeps a key-to-destination map of saved videos in a JSON file under local application data. The
 * map is loaded once in the constructor and rewritten in full on each MarkDownloaded, with both
 * lookups and writes under one lock.
 */
using System.IO;
using System.Text.Json;

namespace Veo3Automation.Client;

// Remembers which finished videos were already saved to the video folder, across restarts.
public sealed class VideoAutoDownloadStore
{
    private readonly object _gate = new();
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Veo3Automation", "Client", "auto-downloaded-videos.json");
    private readonly Dictionary<string, string> _downloaded;

    public VideoAutoDownloadStore()
    {
        // A missing, unreadable or malformed file starts an empty map instead of failing
        // construction.
        try
        {
            _downloaded = File.Exists(_path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path)) ?? []
                : [];
        }
        catch
        {
            _downloaded = [];
        }
    }

    public bool Contains(string key)
    {
        lock (_gate) return _downloaded.ContainsKey(key);
    }

    public void MarkDownloaded(string key, string destination)
    {
        lock (_gate)
        {
            // A repeated key replaces its earlier destination.
            _downloaded[key] = destination;
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing a .tmp file and then moving it over the real one means an interrupted write
            // leaves the previous file in place rather than a truncated one.
            var tempPath = _path + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(_downloaded, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tempPath, _path, overwrite: true);
        }
    }
}
