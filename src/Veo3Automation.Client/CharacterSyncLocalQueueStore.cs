/*
 * Builds entries for a character-sync queue kept on this machine. Each entry holds a character
 * name, its trimmed prompts, a private copy of the source image and its phase toward the server.
 * Storage comes from LocalQueueStore under the name CharacterSyncQueue: RequestFolder here, and
 * Save and Load as the tests use them. CreateEntry only builds an entry and copies its image, so
 * the caller must add the entry to the queue and save it.
 */
using System.IO;

namespace Veo3Automation.Client;

public sealed class CharacterSyncLocalQueueEntry
{
    public string? ServerRequestId { get; set; }
    public string? LastError { get; set; }
    /// <summary>
    /// These defaults give LocalId and IdempotencyKey unrelated ids; CreateEntry replaces both with
    /// one shared id.
    /// </summary>
    public string LocalId { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    public string? UploadedImageId { get; set; }
    public string ImagePath { get; set; } = string.Empty;
    public string CharacterName { get; set; } = string.Empty;
    public string[] Prompts { get; set; } = Array.Empty<string>();
    public string IdempotencyKey { get; set; } = $"character-client-{Guid.NewGuid():N}";
    public CharacterSyncLocalPhase Phase { get; set; } = CharacterSyncLocalPhase.LocalQueued;
}

public sealed class CharacterSyncLocalQueueStore() : LocalQueueStore<CharacterSyncLocalQueueEntry>("CharacterSyncQueue")
{
    public CharacterSyncLocalQueueEntry CreateEntry(
        string sourceImagePath,
        string characterName,
        IReadOnlyList<string> prompts)
    {
        var source = new FileInfo(Path.GetFullPath(sourceImagePath));
        source.Refresh();
        // A missing or zero-byte image is refused before any folder is made, so no request folder
        // is left behind for it.
        if (!source.Exists || source.Length <= 0L)
            throw new FileNotFoundException("Ảnh nhân vật không tồn tại hoặc rỗng.", source.FullName);

        // One new id names the entry's folder, its LocalId and its idempotency key; id abc gives
        // RequestFolder/abc/photo.png and key character-client-abc.
        var localId = Guid.NewGuid().ToString("N");
        var requestFolder = Path.Combine(RequestFolder, localId);
        Directory.CreateDirectory(requestFolder);
        var destinationPath = Path.Combine(requestFolder, source.Name);
        // The folder is brand new, so overwrite false only matters on a clash, which throws. The
        // copy lets the entry outlive the deletion of the source file, as the tests check.
        File.Copy(source.FullName, destinationPath, overwrite: false);

        return new CharacterSyncLocalQueueEntry
        {
            LocalId = localId,
            CreatedAtUtc = DateTime.UtcNow,
            UpdatedAtUtc = DateTime.UtcNow,
            ImagePath = destinationPath,
            CharacterName = characterName.Trim(),
            Prompts = prompts.Select(x => x.Trim()).ToArray(),
            IdempotencyKey = "character-client-" + localId,
            Phase = CharacterSyncLocalPhase.LocalQueued
        };
    }
}
