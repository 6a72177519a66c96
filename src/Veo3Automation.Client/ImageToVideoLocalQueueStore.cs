/*
 * Persists a local FIFO of image-to-video requests as one JSON file under
 * LocalApplicationData\Veo3Automation\Client\<folderName>. Each request's images are copied into a
 * requests\<localId> subfolder. LocalQueueStore provides Load and Save for the whole list,
 * serialized by a per-instance lock. Save rewrites the file from the collection it is given, so
 * any entry left out of that collection is removed from disk.
 * ImageToVideoLocalQueueStore.CreateEntry copies the source images and builds a new LocalQueued
 * entry, but it does not save it.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Veo3Automation.Client;

public sealed class ImageToVideoLocalQueueItem
{
    public int Ordinal { get; set; }
    public string? UploadedImageId { get; set; }
    public string ImagePath { get; set; } = string.Empty;
    public string OriginalImageName { get; set; } = string.Empty;
    public string Prompt { get; set; } = string.Empty;
}

public sealed class ImageToVideoLocalQueueEntry
{
    public string? ServerRequestId { get; set; }
    public string? LastError { get; set; }
    /// <summary>
    /// The default is a 32-hex-digit GUID with no dashes. CreateEntry replaces it with the GUID
    /// that also names the request folder.
    /// </summary>
    public string LocalId { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    public ImageToVideoLocalQueueItem[] Items { get; set; } = Array.Empty<ImageToVideoLocalQueueItem>();
    /// <summary>
    /// CreateEntry builds this key from LocalId, so the key stays the same for the life of the
    /// entry, including across reloads.
    /// </summary>
    public string IdempotencyKey { get; set; } = $"image-client-{Guid.NewGuid():N}";
    public ImageToVideoLocalPhase Phase { get; set; } = ImageToVideoLocalPhase.LocalQueued;
}

public abstract class LocalQueueStore<TEntry>(string folderName)
{
    /// <summary>
    /// The lock belongs to one store instance. Two instances that point at the same folder do not
    /// exclude each other.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Enums are written by member name, so Phase appears as text in queue.json. Renaming a phase
    /// member makes older files fail to deserialize and go down the corrupt-file path.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public string RootFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Veo3Automation", "Client", folderName);

    public string QueuePath => Path.Combine(RootFolder, "queue.json");

    public string RequestFolder => Path.Combine(RootFolder, "requests");

    public IReadOnlyList<TEntry> Load()
    {
        lock (_gate)
        {
            Directory.CreateDirectory(RootFolder);
            Directory.CreateDirectory(RequestFolder);

            // A missing file, as on first run, means an empty queue.
            if (!File.Exists(QueuePath)) return [];

            try
            {
                // A file that contains the JSON literal null also yields an empty queue.
                return JsonSerializer.Deserialize<List<TEntry>>(
                           File.ReadAllText(QueuePath), _jsonOptions) ?? [];
            }
            catch
            {
                // The backup name ends with local time in yyyyMMdd-HHmmss format. The unreadable
                // queue.json itself stays in place until the next Save overwrites it.
                var corruptPath = QueuePath + ".corrupt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                // Because overwrite is false, a second failure within the same second keeps the
                // first backup. A failed copy is ignored, and the empty queue is still returned.
                try { File.Copy(QueuePath, corruptPath, overwrite: false); } catch { }
                return [];
            }
        }
    }

    public void Save(IReadOnlyCollection<TEntry> entries)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(RootFolder);
            Directory.CreateDirectory(RequestFolder);

            // The new content is written to a temporary file and then moved over queue.json. A
            // crash during the write leaves the previous queue.json intact, with only the .tmp
            // file partial.
            var tempPath = QueuePath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(entries, _jsonOptions));
            File.Move(tempPath, QueuePath, overwrite: true);
        }
    }
}

public sealed class ImageToVideoLocalQueueStore() : LocalQueueStore<ImageToVideoLocalQueueEntry>("ImageToVideoQueue")
{
    public ImageToVideoLocalQueueEntry CreateEntry(
        IReadOnlyList<string> sourceImagePaths,
        IReadOnlyList<string> prompts)
    {
        // Image and prompt lists are paired by index, so their counts must match and be at least
        // one.
        if (sourceImagePaths.Count != prompts.Count || sourceImagePaths.Count == 0)
            throw new InvalidOperationException("Số ảnh và prompt phải bằng nhau và lớn hơn 0.");

        // This single GUID names the request folder and also becomes the entry's LocalId and the
        // suffix of its IdempotencyKey.
        var localId = Guid.NewGuid().ToString("N");
        var requestFolder = Path.Combine(RequestFolder, localId);
        Directory.CreateDirectory(requestFolder);

        var items = new List<ImageToVideoLocalQueueItem>(sourceImagePaths.Count);
        for (var index = 0; index < sourceImagePaths.Count; index++)
        {
            var source = new FileInfo(Path.GetFullPath(sourceImagePaths[index]));
            // Refresh makes Exists and Length reflect the file as it is on disk now.
            source.Refresh();
            // Both missing files and zero-byte files are rejected.
            if (!source.Exists || source.Length <= 0L)
                throw new FileNotFoundException("Ảnh Image→Video không tồn tại hoặc rỗng.", source.FullName);

            // For example, a third image named Photo.JPG is copied as 003.jpg, and a file with no
            // extension gets .img. If a later image throws, copies already made stay in the folder
            // and no entry is returned.
            var extension = string.IsNullOrWhiteSpace(source.Extension) ? ".img" : source.Extension.ToLowerInvariant();
            var destinationPath = Path.Combine(requestFolder, $"{index + 1:000}{extension}");
            File.Copy(source.FullName, destinationPath, overwrite: false);

            // Ordinal is 1-based to match the copied file name. The prompt is trimmed of
            // surrounding whitespace.
            items.Add(new ImageToVideoLocalQueueItem
            {
                Ordinal = index + 1,
                ImagePath = destinationPath,
                OriginalImageName = source.Name,
                Prompt = prompts[index].Trim()
            });
        }

        return new ImageToVideoLocalQueueEntry
        {
            LocalId = localId,
            CreatedAtUtc = DateTime.UtcNow,
            UpdatedAtUtc = DateTime.UtcNow,
            Items = items.ToArray(),
            IdempotencyKey = "image-client-" + localId,
            Phase = ImageToVideoLocalPhase.LocalQueued
        };
    }
}
