using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.UI.Xaml;
using Veo3Automation.Client;
using Veo3Automation.Contracts;
using static Veo3Automation.Client.Tests.TestEnvironment;

namespace Veo3Automation.Client.Tests;

[Collection(nameof(StandInServer))]
public sealed class CharacterSyncTests(StandInServer server)
{
    [Fact]
    public async Task A_queued_character_request_is_uploaded_created_listed_and_downloaded()
    {
        using var api = server.CreateClient();
        var store = new CharacterSyncLocalQueueStore();
        var original = WriteFile("linh.png", Encoding.UTF8.GetBytes("FACE-OF-LINH"));
        var prompts = CallMainWindow<string[]>("ParsePrompts", "Linh đi dạo\nLinh uống trà ");
        // The padded name checks that CreateEntry trims it.
        var entry = store.CreateEntry(original, " Linh ", prompts);
        store.Save([entry]);
        // Deleting the source after saving shows that the entry depends only on its own copy of
        // the image.
        File.Delete(original);
        entry = store.Load().Single(x => x.LocalId == entry.LocalId);
        Assert.Equal(("Linh", 2, CharacterSyncLocalPhase.LocalQueued), (entry.CharacterName, entry.Prompts.Length, entry.Phase));
        // The copied image lies in a folder named by LocalId under RequestFolder.
        Assert.StartsWith(Path.Combine(store.RequestFolder, entry.LocalId), entry.ImagePath);

        // As the local FIFO releases its head: upload the image, then create with the entry's key.
        entry.UploadedImageId = (await api.UploadCharacterSyncImageAsync(entry.ImagePath)).ImageId;
        var created = await api.CreateCharacterSyncRequestAsync(entry.UploadedImageId, entry.CharacterName, entry.Prompts, entry.IdempotencyKey);
        Assert.True(created.Created);
        entry.ServerRequestId = created.Request.RequestId;
        entry.Phase = CharacterSyncLocalPhase.ServerActive;

        var listed = await WaitForAsync(() => api.GetMyCharacterSyncRequestsAsync(300),
            list => list.Any(x => x.RequestId == entry.ServerRequestId && x.Status == CharacterSyncRequestStatus.Completed));
        var remote = listed.Single(x => x.RequestId == entry.ServerRequestId);
        // With a remote request, the status text comes from the server, so Completed gives "Hoàn
        // thành". ThumbnailVisibility is Visible because the local copy still exists.
        var request = CharacterSyncRequestViewModel.From(entry, remote, 0);
        Assert.Equal(("local:" + entry.LocalId, remote.RequestId, "Hoàn thành"), (request.Key, request.ServerRequestId, request.StatusText));
        Assert.Equal(("linh.png", "Linh", Visibility.Visible), (request.ImageName, request.CharacterName, request.ThumbnailVisibility));

        var item = CharacterSyncItemViewModel.From(remote.RequestId, remote.Items[1]);
        Assert.True(item.CanDownload);
        var video = await api.DownloadCharacterSyncVideoAsync(item.RequestId, item.Ordinal, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "2.mp4"));
        var content = File.ReadAllText(video.FilePath);
        Assert.Contains("Linh uống trà", content);
        Assert.Contains("FACE-OF-LINH", content);
        Assert.Equal(CharacterSyncRequestStatus.Completed, (await api.GetCharacterSyncRequestAsync(remote.RequestId))!.Status);
    }

    [Fact]
    public async Task The_local_FIFO_waits_for_another_active_request_then_submits_its_own()
    {
        using var api = server.CreateClient();
        var other = await api.CreateCharacterSyncRequestAsync(
            (await api.UploadCharacterSyncImageAsync(WriteFile("an.png", [1]))).ImageId, "An", ["An 1", "An 2", "An 3"], "other-key");
        var store = new CharacterSyncLocalQueueStore();
        var entry = store.CreateEntry(WriteFile("binh.png", [2]), "Binh", ["Binh cười"]);

        // The FIFO is MainWindow's own; only the fields it reads are set, as the window's constructor would.
        var window = (MainWindow)RuntimeHelpers.GetUninitializedObject(typeof(MainWindow));
        foreach (var (field, value) in new (string, object)[] { ("_api", api), ("_characterQueueGate", new SemaphoreSlim(1, 1)),
                     ("_characterLocalQueue", new List<CharacterSyncLocalQueueEntry> { entry }), ("_characterQueueStore", store) })
            typeof(MainWindow).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, value);
        // The method is private, so it is found and invoked by reflection; the returned Task is
        // what the assertions await.
        var process = () => (Task)typeof(MainWindow).GetMethod("ProcessCharacterSyncLocalQueueAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(window, null)!;

        // Its last step writes the queue summary into the window's text, which only a real window has.
        await Assert.ThrowsAsync<NullReferenceException>(process);
        // The first pass runs while the other request is unfinished. It leaves the entry queued
        // with no server id and records the refusal in LastError.
        Assert.Equal((null, CharacterSyncLocalPhase.LocalQueued), (entry.ServerRequestId, entry.Phase));
        Assert.StartsWith("Đang có Character Sync request khác", entry.LastError);

        // Once the other request completes, a second pass submits the entry and moves it to
        // ServerActive.
        await WaitForAsync(() => api.GetCharacterSyncRequestAsync(other.Request.RequestId), x => x!.Status == CharacterSyncRequestStatus.Completed);
        await Assert.ThrowsAsync<NullReferenceException>(process);
        Assert.Equal(CharacterSyncLocalPhase.ServerActive, entry.Phase);
        var own = await WaitForAsync(() => api.GetCharacterSyncRequestAsync(entry.ServerRequestId!), x => x!.Status == CharacterSyncRequestStatus.Completed);
        // The server holds the request under the entry's own idempotency key.
        Assert.Equal(("Binh", entry.IdempotencyKey), (own!.CharacterName, own.IdempotencyKey));
    }

    [Fact]
    public void Prompt_check_marks_the_lines_that_miss_the_character_name()
    {
        // The result [2] marks the cat prompt, the only one without the name; LINH and linh still
        // count as matching Linh, so the check ignores case.
        var prompts = CallMainWindow<string[]>("ParsePrompts", "1. LINH chạy\n\n2. Một con mèo\n3. linh cười");
        Assert.Equal([2], CallMainWindow<List<int>>("FindCharacterPromptMismatchLines", prompts, "Linh"));
        // A blank character name gives no mismatches.
        Assert.Empty(CallMainWindow<List<int>>("FindCharacterPromptMismatchLines", prompts, " "));
    }

    [Fact]
    public void Request_view_model_reads_a_local_entry_and_a_server_only_request()
    {
        // The image path does not exist, so the row has no thumbnail; with no remote request,
        // LastError becomes the error text.
        var local = new CharacterSyncLocalQueueEntry { ImagePath = "/gone/mai.png", CharacterName = "Mai", Prompts = ["a"], LastError = "mạng lỗi" };
        var waiting = CharacterSyncRequestViewModel.From(local, null, 3);
        Assert.Equal(("Chờ trên máy · vị trí 3", null, "mạng lỗi"), (waiting.StatusText, waiting.ServerRequestId, waiting.ErrorText));
        Assert.Equal((Visibility.Visible, Visibility.Collapsed), (waiting.ErrorVisibility, waiting.ThumbnailVisibility));

        var now = DateTime.UtcNow;
        var remote = new CharacterSyncRequestDto("req-1", "u", "c", "img-9", "Mai", CharacterSyncRequestStatus.Running, now, now,
            now, null, null, 1, null, [new CharacterSyncRequestItemDto("i", 1, "a", CharacterSyncItemStatus.Claimed, null, null)]);
        // Running maps to "Đang xử lý", and one item with AttemptCount 1 gives "1 video · Lần 1".
        // The row is keyed by RequestId and shows ImageId as its image name.
        var serverOnly = CharacterSyncRequestViewModel.FromRemote(remote);
        Assert.Equal(("req-1", "req-1", "img-9", "Đang xử lý"), (serverOnly.Key, serverOnly.ServerRequestId, serverOnly.ImageName, serverOnly.StatusText));
        Assert.Equal(("1 video · Lần 1", Visibility.Visible), (serverOnly.DetailText, serverOnly.ThumbnailFallbackVisibility));

        // Copying the server-only row in brings its empty error, which hides the error, and its
        // CreatedAtUtc, which replaces the local one.
        waiting.UpdateFrom(serverOnly);
        Assert.Equal(("Đang xử lý", Visibility.Collapsed, now), (waiting.StatusText, waiting.ErrorVisibility, waiting.CreatedAtUtc));
    }
}
