using System.Collections.ObjectModel;
using System.Text;
using Veo3Automation.Client;
using Veo3Automation.Client.Api;
using Veo3Automation.Contracts;
using static Veo3Automation.Client.Tests.TestEnvironment;

namespace Veo3Automation.Client.Tests;

[Collection(nameof(StandInServer))]
public sealed class ImageToVideoTests(StandInServer server)
{
    [Fact]
    public async Task A_queued_request_is_uploaded_created_listed_and_downloaded()
    {
        using var api = server.CreateClient();
        var store = new ImageToVideoLocalQueueStore();
        var first = WriteFile("first.png", Encoding.UTF8.GetBytes("IMAGE-ONE"));
        // The two images pair with the two prompts by position, and the first prompt's surrounding
        // spaces are trimmed, as the assertion after reload shows.
        var entry = store.CreateEntry([first, WriteFile("second.jpg", [1, 2, 3])], [" sunrise ", "rain"]);
        store.Save([entry]);
        // Deleting the source after Save shows the entry no longer depends on it. The reloaded
        // item's path must lie under the store's RequestFolder, so the image was copied there.
        File.Delete(first);
        entry = store.Load().Single(x => x.LocalId == entry.LocalId);
        Assert.Equal("sunrise", entry.Items[0].Prompt);
        Assert.StartsWith(store.RequestFolder, entry.Items[0].ImagePath);

        // As the local FIFO releases its head: upload every image, then create with the entry's key.
        foreach (var item in entry.Items) item.UploadedImageId = (await api.UploadImageToVideoImageAsync(item.ImagePath)).ImageId;
        var created = await api.CreateImageToVideoRequestAsync(
            entry.Items.Select(x => new CreateImageToVideoRequestItem(x.UploadedImageId!, x.Prompt)).ToArray(), entry.IdempotencyKey);
        // The idempotency key ties the local entry to the server request. The caller's request
        // list must hold exactly one request with that key, and that request must carry the
        // created id.
        var mine = await api.GetMyImageToVideoRequestsAsync(300);
        Assert.Equal(created.Request.RequestId, mine.Single(x => x.IdempotencyKey == entry.IdempotencyKey).RequestId);
        entry.ServerRequestId = created.Request.RequestId;
        entry.Phase = ImageToVideoLocalPhase.ServerActive;

        var remote = await WaitForAsync(() => api.GetImageToVideoRequestAsync(entry.ServerRequestId),
            x => x!.Status == ImageToVideoRequestStatus.Completed);
        // Combines the local entry with the server DTO. The status text follows the remote
        // Completed state, while IsLocalActive stays true for an entry in the ServerActive phase.
        var request = ImageToVideoRequestViewModel.From(entry, remote, 0);
        Assert.Equal("Hoàn thành", request.StatusText);
        Assert.Equal("2 video · Lần 1", request.DetailText);
        Assert.True(request.IsLocalActive);

        var item1 = ImageToVideoItemViewModel.From(remote!.RequestId, remote.Items[0]);
        Assert.True(item1.CanDownload);
        Assert.Equal("001.png", item1.ImageName);
        var video = await api.DownloadImageToVideoAsync(item1.RequestId, item1.Ordinal, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "1.mp4"));
        var content = File.ReadAllText(video.FilePath);
        Assert.Contains("sunrise", content);
        Assert.Contains("IMAGE-ONE", content);
    }

    [Fact]
    public async Task A_refresh_brings_the_selected_requests_video_rows_up_to_date_in_place()
    {
        using var api = server.CreateClient();
        var images = new[] { WriteFile("a.png", [1]), WriteFile("b.png", [2]) };
        var items = new List<CreateImageToVideoRequestItem>();
        // Prompts are numbered from the list's count before each add, giving "p 0" and "p 1".
        foreach (var image in images) items.Add(new((await api.UploadImageToVideoImageAsync(image)).ImageId, "p " + items.Count));
        var created = (await api.CreateImageToVideoRequestAsync(items.ToArray(), Guid.NewGuid().ToString("N"))).Request;
        var rows = new ObservableCollection<ImageToVideoItemViewModel>();
        // ReconcileImageItems is a private static MainWindow helper called by reflection. Here it
        // fills the empty collection from the freshly created request, which is still waiting.
        CallMainWindow<object?>("ReconcileImageItems", rows, created);
        var first = rows[0];
        Assert.Equal(("Đang chờ", false), (first.StatusText, first.CanDownload));

        var done = await WaitForAsync(() => api.GetImageToVideoRequestAsync(created.RequestId),
            x => x!.Status == ImageToVideoRequestStatus.Completed);
        CallMainWindow<object?>("ReconcileImageItems", rows, done);
        // The existing row object is updated in place rather than replaced.
        Assert.Same(first, rows[0]);
        Assert.Equal(("Hoàn thành", true), (first.StatusText, first.CanDownload));

        // A request holding only item 2 removes the row for item 1, and a null request clears
        // every row.
        CallMainWindow<object?>("ReconcileImageItems", rows, done! with { Items = [done.Items[1]] });
        Assert.Equal([2], rows.Select(x => x.Ordinal));
        CallMainWindow<object?>("ReconcileImageItems", rows, null);
        Assert.Empty(rows);
    }

    [Fact]
    public void Request_view_model_reads_local_and_server_only_requests()
    {
        // This entry was never sent to the server, so no remote DTO is passed. The texts come from
        // the local entry, its LastError and its queue position 2.
        var local = new ImageToVideoLocalQueueEntry { Items = [new ImageToVideoLocalQueueItem { Ordinal = 1 }], LastError = "mạng lỗi" };
        var waiting = ImageToVideoRequestViewModel.From(local, null, 2);
        Assert.Equal("Chờ trên máy · vị trí 2", waiting.StatusText);
        Assert.Equal("Chưa gửi lên Server", waiting.DetailText);
        Assert.Equal("mạng lỗi", waiting.ErrorText);
        Assert.Equal((ImageToVideoLocalPhase.LocalQueued, true, local.CreatedAtUtc), (waiting.Phase, waiting.IsLocalActive, waiting.CreatedAtUtc));

        local.Phase = ImageToVideoLocalPhase.Failed;
        // Failed is a finished local phase, so the entry is no longer locally active.
        Assert.False(ImageToVideoRequestViewModel.From(local, null, 0).IsLocalActive);

        var running = ImageToVideoRequestViewModel.FromRemote(Request(ImageToVideoRequestStatus.Running));
        Assert.Equal("Đang xử lý", running.StatusText);
        Assert.Equal((ImageToVideoLocalPhase.ServerActive, false), (running.Phase, running.IsLocalActive));

        var review = ImageToVideoRequestViewModel.FromRemote(Request(ImageToVideoRequestStatus.NeedsReview));
        // UpdateFrom copies the phase, the activity flag and the creation time from the
        // server-only model onto the existing one.
        waiting.UpdateFrom(review);
        Assert.Equal((ImageToVideoLocalPhase.NeedsReview, false, review.CreatedAtUtc), (waiting.Phase, waiting.IsLocalActive, waiting.CreatedAtUtc));
        Assert.Equal("Cần kiểm tra", waiting.StatusText);
    }

    [Fact]
    public void Queue_store_refuses_unpaired_or_missing_images_and_sets_a_corrupt_queue_aside()
    {
        var store = new ImageToVideoLocalQueueStore();
        var image = WriteFile("a.png", [1]);
        // Two images with only one prompt are refused, and so is an image path that does not
        // exist.
        Assert.Throws<InvalidOperationException>(() => store.CreateEntry([image, image], ["only one"]));
        Assert.Throws<FileNotFoundException>(() => store.CreateEntry([image + ".missing"], ["p"]));

        Directory.CreateDirectory(store.RootFolder);
        // An unparsable queue file loads as empty and is kept aside under a name starting with
        // queue.json.corrupt-.
        File.WriteAllText(store.QueuePath, "[ broken");
        Assert.Empty(store.Load());
        Assert.Single(Directory.GetFiles(store.RootFolder, "queue.json.corrupt-*"));
    }

    [Fact]
    public async Task An_upload_that_takes_longer_than_thirty_seconds_is_not_cancelled()
    {
        // A slow link: the image needs 31 s to reach the stand-in.
        using var http = new HttpClient(new SlowLinkHandler());
        using var api = new Veo3ApiClient(server.BaseUrl, StandInServer.ApiKey, http);
        var uploaded = await api.UploadImageToVideoImageAsync(WriteFile("large.png", [7]));
        Assert.False(string.IsNullOrWhiteSpace(uploaded.ImageId));
    }

    /// <summary>
    /// Delays each request 31 seconds before handing it to a real HttpClientHandler. The
    /// cancellation token is forwarded, so any client-side timeout shorter than that would cancel
    /// the delay and fail the upload.
    /// </summary>
    private sealed class SlowLinkHandler() : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            await Task.Delay(TimeSpan.FromSeconds(31), cancellationToken);
            return await base.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>
    /// Builds a server-side request DTO with a random id and timestamps one minute apart, holding
    /// only the items passed in. It is internal so other test classes in the assembly can reuse it.
    /// </summary>
    internal static ImageToVideoRequestDto Request(ImageToVideoRequestStatus status, params ImageToVideoRequestItemDto[] items)
        => new("request-" + Guid.NewGuid().ToString("N"), "user", "client", status, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow,
            null, null, null, 1, "key", items);
}
