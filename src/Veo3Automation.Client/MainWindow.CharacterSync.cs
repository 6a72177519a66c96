/*
 * Runs the client side of Character Sync: a locally persisted FIFO of entries that is released to
 * the server one request at a time, a refresh that merges local entries with the server's requests
 * into the list view, and a shared once-only auto-download of finished videos. Each local state
 * change goes through TouchAndSave before the next network step, so a restart resumes from the
 * last recorded phase. The queue pass is serialized by _characterQueueGate and downloads by
 * _autoDownloadGate. The same download path also serves text-to-video jobs and image-to-video
 * requests, and the file picker handlers feed the selected image used by new entries.
 */
using System.Net;
using System.Net.Http;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Veo3Automation.Client.Api;
using Veo3Automation.Contracts;

namespace Veo3Automation.Client;

public sealed partial class MainWindow
{
    /// <summary>
    /// Advances the FIFO by at most one release per call. It takes the oldest non-terminal entry
    /// and checks it against the server. An entry that already has a server id only has its phase
    /// synced. An entry without an id first adopts a still-active server request that has the same
    /// idempotency key. Only when no request from this client is active does it upload the image
    /// and create the request.
    /// </summary>
    private async Task ProcessCharacterSyncLocalQueueAsync()
    {
        if (_api is null) return;

        // The gate keeps two concurrent passes from releasing the same head twice.
        await _characterQueueGate.WaitAsync();
        try
        {
            CharacterSyncLocalQueueEntry? head;
            IReadOnlyList<CharacterSyncRequestDto> activeRemote;
            while (true)
            {
                head = _characterLocalQueue
                    .Where(x => !IsLocalTerminal(x.Phase))
                    .OrderBy(x => x.CreatedAtUtc)
                    .FirstOrDefault();

                if (head is null) return;
                // A Blocked head halts the whole queue, so every later entry waits behind it until
                // it is dealt with elsewhere.
                if (head.Phase == CharacterSyncLocalPhase.Blocked) return;

                if (!string.IsNullOrWhiteSpace(head.ServerRequestId))
                {
                    var remote = await _api.GetCharacterSyncRequestAsync(head.ServerRequestId);
                    // A null result means the server does not know a recorded id. Blocking here,
                    // instead of creating a new request, keeps one entry from producing two server
                    // requests.
                    if (remote is null)
                    {
                        head.Phase = CharacterSyncLocalPhase.Blocked;
                        head.LastError = "Request đã có RequestId nhưng Server trả 404. Local FIFO dừng để tránh duplicate.";
                        TouchAndSave(head);
                        return;
                    }

                    if (IsRemoteTerminal(remote.Status))
                    {
                        // Any other terminal status leaves the phase as it was; only the error
                        // text is copied.
                        head.Phase = remote.Status switch
                        {
                            CharacterSyncRequestStatus.Completed => CharacterSyncLocalPhase.Completed,
                            CharacterSyncRequestStatus.Failed => CharacterSyncLocalPhase.Failed,
                            CharacterSyncRequestStatus.NeedsReview => CharacterSyncLocalPhase.NeedsReview,
                            _ => head.Phase
                        };
                        head.LastError = remote.Error;
                        TouchAndSave(head);
                        // The entry is now settled, so the loop goes back and selects the next
                        // head.
                        continue;
                    }

                    // The request is still running on the server, so the pass ends here and later
                    // entries keep waiting.
                    head.Phase = CharacterSyncLocalPhase.ServerActive;
                    head.LastError = remote.Error;
                    TouchAndSave(head);
                    return;
                }

                // The same fetched list is reused after the loop to test for other active requests
                // from this client.
                activeRemote = await _api.GetMyCharacterSyncRequestsAsync(300);
                // Matches an active request created for this entry whose id is not yet recorded
                // locally, using ordinal comparison of the idempotency key. After adoption, the
                // next iteration takes the ServerRequestId branch above.
                var activeRequest = activeRemote.FirstOrDefault(x => !IsRemoteTerminal(x.Status) && string.Equals(x.IdempotencyKey, head.IdempotencyKey, StringComparison.Ordinal));
                if (activeRequest is null)
                {
                    break;
                }

                head.ServerRequestId = activeRequest.RequestId;
                head.Phase = CharacterSyncLocalPhase.ServerActive;
                head.LastError = activeRequest.Error;
                TouchAndSave(head);
            }

            // Any other active request from this client holds the head back, so the server never
            // has more than one of this client's requests in progress from this queue.
            if (activeRemote.Any(x => !IsRemoteTerminal(x.Status)))
            {
                head.LastError = "Đang có Character Sync request khác của Client trên Server; request local tiếp tục chờ FIFO.";
                TouchAndSave(head);
                return;
            }

            // Releasing is saved before any network call, so an interruption still shows that the
            // release was under way.
            head.Phase = CharacterSyncLocalPhase.Releasing;
            head.LastError = null;
            TouchAndSave(head);

            try
            {
                // A retry after a failed create reuses the image id saved from an earlier upload
                // instead of uploading again.
                if (string.IsNullOrWhiteSpace(head.UploadedImageId))
                {
                    var uploaded = await _api.UploadCharacterSyncImageAsync(head.ImagePath);
                    head.UploadedImageId = uploaded.ImageId;
                    TouchAndSave(head);
                }

                // Every attempt sends the same idempotency key, which is also what the lookup
                // above matches on.
                var created = await _api.CreateCharacterSyncRequestAsync(head.UploadedImageId, head.CharacterName, head.Prompts, head.IdempotencyKey);
                head.ServerRequestId = created.Request.RequestId;
                head.Phase = CharacterSyncLocalPhase.ServerActive;
                head.LastError = null;
                TouchAndSave(head);
            }
            catch (Veo3ApiException ex) when (ex.StatusCode == HttpStatusCode.Conflict)
            {
                // On a 409 Conflict the entry is blocked rather than retried.
                head.Phase = CharacterSyncLocalPhase.Blocked;
                head.LastError = "Server trả 409 khi release local FIFO. Đã dừng an toàn để tránh tạo request trùng. " + ex.Message;
                TouchAndSave(head);
            }
            catch (Exception ex)
            {
                // Other errors leave the entry in Releasing with the message. Because it still has
                // no server id, the next pass repeats the idempotency lookup before creating
                // again.
                head.Phase = CharacterSyncLocalPhase.Releasing;
                head.LastError = ex.Message;
                TouchAndSave(head);
            }
        }
        finally
        {
            _characterQueueGate.Release();
            // Runs even on early returns and exceptions, so the summary always reflects the saved
            // state.
            UpdateCharacterLocalQueueSummary();
        }
    }

    /// <summary>
    /// Rebuilds the request list. It fetches up to 300 server requests and auto-downloads their
    /// finished items. It then builds one row per local entry, joined to its server request when
    /// linked, plus one row per server request that no local entry links to. The rows are sorted
    /// newest first and merged in place into the bound collection, and the counters and the Clear
    /// button are updated.
    /// </summary>
    private async Task RefreshCharacterSyncCoreAsync()
    {
        if (_api is null) return;

        // The selection key is captured before the collection changes, since moves and removals
        // can clear the selection.
        var selectedKey = (CharacterRequestsListView.SelectedItem as CharacterSyncRequestViewModel)?.Key;
        var remoteRequests = await _api.GetMyCharacterSyncRequestsAsync(300);
        await AutoDownloadCharacterRequestsAsync(remoteRequests);

        // RequestIds must be unique in the response, because ToDictionary throws on a repeated
        // key.
        var remoteById = remoteRequests.ToDictionary(x => x.RequestId, StringComparer.Ordinal);
        // Server requests linked to a local entry appear only through that entry's row, not a
        // second time.
        var linkedRequestIds = new HashSet<string>(
            _characterLocalQueue.Where(x => !string.IsNullOrWhiteSpace(x.ServerRequestId)).Select(x => x.ServerRequestId!),
            StringComparer.Ordinal);

        var desired = new List<CharacterSyncRequestViewModel>();

        foreach (var local in _characterLocalQueue.OrderByDescending(x => x.CreatedAtUtc))
        {
            var localRowKey = "local:" + local.LocalId;
            // The hidden set holds both "local:"-prefixed keys and server request ids, and either
            // one hides the row.
            if (_characterHiddenRequestIds.Contains(localRowKey)) continue;
            if (!string.IsNullOrWhiteSpace(local.ServerRequestId) && _characterHiddenRequestIds.Contains(local.ServerRequestId)) continue;

            CharacterSyncRequestDto? remote = null;
            if (!string.IsNullOrWhiteSpace(local.ServerRequestId))
            {
                remoteById.TryGetValue(local.ServerRequestId, out remote);
            }

            var queueNumber = 0;
            // The queue number is the 1-based position among unreleased entries (non-terminal, no
            // server id), ordered by creation. With A, B and C in that order, B gets 2. An entry
            // absent from that list gets -1 + 1 = 0.
            if (local.Phase is CharacterSyncLocalPhase.LocalQueued or CharacterSyncLocalPhase.Releasing)
            {
                queueNumber = _characterLocalQueue
                    .Where(x => !IsLocalTerminal(x.Phase) && string.IsNullOrWhiteSpace(x.ServerRequestId))
                    .OrderBy(x => x.CreatedAtUtc)
                    .ToList()
                    .FindIndex(x => x.LocalId == local.LocalId) + 1;
            }

            desired.Add(CharacterSyncRequestViewModel.From(local, remote, queueNumber));
        }

        foreach (var remote in remoteRequests.Where(x => !linkedRequestIds.Contains(x.RequestId) && !_characterHiddenRequestIds.Contains(x.RequestId)).OrderByDescending(x => x.CreatedAtUtc))
        {
            desired.Add(CharacterSyncRequestViewModel.FromRemote(remote));
        }

        // Local and remote rows were appended in separate passes, so the merged list is sorted
        // again.
        desired = desired.OrderByDescending(x => x.CreatedAtUtc).ToList();

        ReconcileCharacterRequests(desired);
        ReconcileCharacterItemCaches(desired);

        // Selection is restored only when the reconciliation actually lost it.
        if (!string.IsNullOrWhiteSpace(selectedKey) && CharacterRequestsListView.SelectedItem is null)
        {
            CharacterRequestsListView.SelectedItem = _characterRequests.FirstOrDefault(x => x.Key == selectedKey);
        }

        var localActive = _characterLocalQueue.Count(x => x.Phase is CharacterSyncLocalPhase.LocalQueued or CharacterSyncLocalPhase.Releasing);
        // The local count ignores hidden rows. The failed count adds server Failed and NeedsReview
        // requests to Blocked local entries that are not hidden by either key.
        var serverActive = remoteRequests.Count(x => x.Status is CharacterSyncRequestStatus.Claimed or CharacterSyncRequestStatus.Queued or CharacterSyncRequestStatus.Running);
        var completed = remoteRequests.Count(x => x.Status == CharacterSyncRequestStatus.Completed && !_characterHiddenRequestIds.Contains(x.RequestId));
        var failed = remoteRequests.Count(x => x.Status is CharacterSyncRequestStatus.Failed or CharacterSyncRequestStatus.NeedsReview && !_characterHiddenRequestIds.Contains(x.RequestId))
            + _characterLocalQueue.Count(x => x.Phase == CharacterSyncLocalPhase.Blocked && !_characterHiddenRequestIds.Contains("local:" + x.LocalId) && (string.IsNullOrWhiteSpace(x.ServerRequestId) || !_characterHiddenRequestIds.Contains(x.ServerRequestId)));

        SetTextIfChanged(CharacterLocalCountText, localActive.ToString());
        SetTextIfChanged(CharacterServerActiveCountText, serverActive.ToString());
        SetTextIfChanged(CharacterCompletedCountText, completed.ToString());
        SetTextIfChanged(CharacterFailedCountText, failed.ToString());
        SetTextIfChanged(CharacterSummaryText, $"Local {localActive} · Server active {serverActive} · Hoàn thành {completed} · Lỗi/review {failed}");
        UpdateCharacterLocalQueueSummary();

        // Clearing is offered only when nothing is pending: every server request is terminal, and
        // each local entry is terminal or linked to a listed request that is terminal.
        CharacterClearRequestsButton.IsEnabled =
            _api is not null &&
            !_busy &&
            desired.Count > 0 &&
            remoteRequests.All(r => IsRemoteTerminal(r.Status)) &&
            _characterLocalQueue.All(l => IsLocalTerminal(l.Phase) || (!string.IsNullOrWhiteSpace(l.ServerRequestId) && remoteById.TryGetValue(l.ServerRequestId, out var r) && IsRemoteTerminal(r.Status)));

        UpdateCharacterSelectedRequest();
    }

    /// <summary>
    /// Edits the observable collection in place so that its keys follow desired. At each position
    /// it keeps a matching item, moves a later match forward, or inserts a new one, then trims the
    /// tail. Example: [A,B,C] to [B,C] gives [B,A,C], then [B,C,A], then A is removed.
    /// </summary>
    private void ReconcileCharacterRequests(IReadOnlyList<CharacterSyncRequestViewModel> desired)
    {
        for (var targetIndex = 0; targetIndex < desired.Count; targetIndex++)
        {
            var desiredItem = desired[targetIndex];

            if (targetIndex < _characterRequests.Count &&
                string.Equals(_characterRequests[targetIndex].Key, desiredItem.Key, StringComparison.Ordinal))
            {
                // UpdateFrom refreshes the existing instance, so bound rows and the selection
                // survive.
                _characterRequests[targetIndex].UpdateFrom(desiredItem);
                continue;
            }

            var found = -1;
            // Positions before targetIndex are already settled, so the search starts after it.
            for (var sourceIndex = targetIndex + 1; sourceIndex < _characterRequests.Count; sourceIndex++)
            {
                if (string.Equals(_characterRequests[sourceIndex].Key, desiredItem.Key, StringComparison.Ordinal))
                {
                    found = sourceIndex;
                    break;
                }
            }

            if (found >= 0)
            {
                _characterRequests.Move(found, targetIndex);
                _characterRequests[targetIndex].UpdateFrom(desiredItem);
            }
            else
            {
                _characterRequests.Insert(targetIndex, desiredItem);
            }
        }

        while (_characterRequests.Count > desired.Count)
        {
            _characterRequests.RemoveAt(_characterRequests.Count - 1);
        }
    }

    /// <summary>
    /// Only completed jobs with an artifact are downloaded, and only if they finished at or after
    /// _autoDownloadStartUtc. UpdatedAtUtc stands in when CompletedAtUtc is missing, so older
    /// results are not fetched again.
    /// </summary>
    private async Task AutoDownloadTextJobsAsync(IReadOnlyList<JobDto> jobs)
    {
        if (_api is null) return;

        foreach (var job in jobs.Where(x =>
                     x.Status == JobStatus.Completed &&
                     !string.IsNullOrWhiteSpace(x.OutputArtifactId) &&
                     (x.CompletedAtUtc ?? x.UpdatedAtUtc) >= _autoDownloadStartUtc))
        {
            var key = "text:" + job.JobId;
            await AutoDownloadOnceAsync(
                key,
                $"TextToVideo-{ShortId(job.JobId)}-{(job.CompletedAtUtc?.ToLocalTime()):yyyyMMdd-HHmmss}.mp4",
                destination => _api.DownloadVideoAsync(job.JobId, destination));
        }
    }

    private async Task AutoDownloadCharacterRequestsAsync(IReadOnlyList<CharacterSyncRequestDto> requests)
    {
        if (_api is null) return;

        // The filter works per request on UpdatedAtUtc, and the key includes the item ordinal, so
        // each finished item is saved separately.
        foreach (var request in requests.Where(x => x.UpdatedAtUtc >= _autoDownloadStartUtc))
        {
            foreach (var item in request.Items.Where(x => x.Status == CharacterSyncItemStatus.Completed && !string.IsNullOrWhiteSpace(x.OutputArtifactId)))
            {
                var key = $"character:{request.RequestId}:{item.Ordinal}";
                await AutoDownloadOnceAsync(
                    key,
                    $"CharacterSync-{ShortId(request.RequestId)}-{item.Ordinal:000}.mp4",
                    destination => _api.DownloadCharacterSyncVideoAsync(request.RequestId, item.Ordinal, destination));
            }
        }
    }

    private async Task AutoDownloadImageRequestsAsync(IReadOnlyList<ImageToVideoRequestDto> requests)
    {
        if (_api is null) return;

        foreach (var request in requests.Where(x => x.UpdatedAtUtc >= _autoDownloadStartUtc))
        {
            // Mirrors the Character Sync path with an "image:" key prefix, so keys from the two
            // kinds of request cannot collide.
            foreach (var item in request.Items.Where(x => x.Status == ImageToVideoItemStatus.Completed && !string.IsNullOrWhiteSpace(x.OutputArtifactId)))
            {
                var key = $"image:{request.RequestId}:{item.Ordinal}";
                await AutoDownloadOnceAsync(
                    key,
                    $"ImageToVideo-{ShortId(request.RequestId)}-{item.Ordinal:000}.mp4",
                    destination => _api.DownloadImageToVideoAsync(request.RequestId, item.Ordinal, destination));
            }
        }
    }

    /// <summary>
    /// Saves a video once per key. It downloads into a hidden ".part" file in the save folder, then
    /// moves it to a unique final name. The check before the gate is a fast path; the check inside
    /// covers a caller that finished the same key while this one waited.
    /// </summary>
    private async Task AutoDownloadOnceAsync(string key, string fallbackFileName, Func<string, Task<VideoDownloadResult>> download)
    {
        if (_videoAutoDownloadStore.Contains(key))
        {
            return;
        }

        await _autoDownloadGate.WaitAsync();
        try
        {
            if (_videoAutoDownloadStore.Contains(key))
            {
                return;
            }

            // The folder is normalized and created on every call, so a changed setting takes
            // effect on the next download.
            var folder = ClientSettingsStore.NormalizeVideoSaveFolder(_videoSaveFolder);
            Directory.CreateDirectory(folder);

            // A Guid-based name keeps temp files of separate downloads apart.
            var tempPath = Path.Combine(folder, $".veo3-{Guid.NewGuid():N}.part");
            try
            {
                var result = await download(tempPath);
                var fileName = NormalizeDownloadedFileName(result.ResponseFileName, fallbackFileName);
                var destination = GetUniqueDestinationPath(folder, fileName);

                File.Move(tempPath, destination);
                // The key is recorded only after the move succeeds, so any failure leaves it
                // unmarked and it is tried again on a later refresh.
                _videoAutoDownloadStore.MarkDownloaded(key, destination);
                VideoFolderStatusText.Text = $"Tự động lưu gần nhất: {Path.GetFileName(destination)}";
                FooterStatusText.Text = $"Đã tự động lưu video: {destination}";
            }
            catch (Exception ex)
            {
                // Cleanup errors are swallowed so that the status shows the original failure.
                try
                {
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                }
                catch
                {
                }

                VideoFolderStatusText.Text = "Tự động lưu lỗi: " + ex.Message;
            }
        }
        finally
        {
            _autoDownloadGate.Release();
        }
    }

    /// <summary>
    /// Prefers the server's name, keeping only its file-name part, replacing invalid characters
    /// with '_' and adding ".mp4" when there is no extension. Example: "out/clip" becomes
    /// "clip.mp4".
    /// </summary>
    private static string NormalizeDownloadedFileName(string? serverFileName, string fallbackFileName)
    {
        var name = string.IsNullOrWhiteSpace(serverFileName)
            ? fallbackFileName
            : Path.GetFileName(serverFileName.Trim());

        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(invalid, '_');
        }

        if (string.IsNullOrWhiteSpace(Path.GetExtension(name)))
        {
            name += ".mp4";
        }

        return name;
    }

    /// <summary>
    /// When "clip.mp4" exists it tries "clip (2).mp4" up to "clip (9999).mp4", then falls back to a
    /// Guid suffix.
    /// </summary>
    private static string GetUniqueDestinationPath(string folder, string fileName)
    {
        var candidate = Path.Combine(folder, fileName);
        if (!File.Exists(candidate)) return candidate;

        var baseName = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);

        for (var i = 2; i < 10000; i++)
        {
            candidate = Path.Combine(folder, $"{baseName} ({i}){extension}");
            if (!File.Exists(candidate)) return candidate;
        }

        return Path.Combine(folder, $"{baseName}-{Guid.NewGuid():N}{extension}");
    }

    private static void SetTextIfChanged(Microsoft.UI.Xaml.Controls.TextBlock target, string value)
    {
        // Skips assignments that would not change the text, since refreshes repeat often.
        if (!string.Equals(target.Text, value, StringComparison.Ordinal))
        {
            target.Text = value;
        }
    }

    /// <summary>
    /// Resets both the stored path and every preview control, then lets UpdateCharacterInputState
    /// recompute what the user can submit.
    /// </summary>
    private void ClearSelectedCharacterImage()
    {
        _selectedCharacterImagePath = null;
        CharacterImagePreview.Source = null;
        CharacterImagePlaceholder.Visibility = Visibility.Visible;
        CharacterImageNameText.Text = string.Empty;
        ClearCharacterImageButton.Visibility = Visibility.Collapsed;
        UpdateCharacterInputState();
    }

    private void ClearCharacterImageButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while busy so the image cannot change during a submit.
        if (_busy) return;
        ClearSelectedCharacterImage();
    }

    private async void ChooseCharacterImageButton_Click(object sender, RoutedEventArgs e)
    {
        var picker = CreateFilePicker();
        picker.FileTypeFilter.Add(".png");
        picker.FileTypeFilter.Add(".jpg");
        picker.FileTypeFilter.Add(".jpeg");
        picker.FileTypeFilter.Add(".webp");

        var file = await picker.PickSingleFileAsync();
        // A cancelled picker leaves any earlier selection in place and only reports on the status
        // line.
        if (file is null)
        {
            FooterStatusText.Text = "Chưa chọn ảnh Character Sync.";
            return;
        }

        _selectedCharacterImagePath = file.Path;
        CharacterImagePreview.Source = new BitmapImage(new Uri(file.Path));
        CharacterImagePlaceholder.Visibility = Visibility.Collapsed;
        CharacterImageNameText.Text = file.Name;
        ClearCharacterImageButton.Visibility = Visibility.Visible;
        UpdateCharacterInputState();
    }

    private FileOpenPicker CreateFilePicker()
    {
        var picker = new FileOpenPicker();
        // In a desktop WinUI app a picker must be tied to the window handle before it is shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        return picker;
    }
}
