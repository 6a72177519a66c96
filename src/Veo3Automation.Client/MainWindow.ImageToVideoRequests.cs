/*
 * Keeps the image-to-video request list, its live card panel and the selected request's video rows
 * in step with the server's request list and the local queue. RefreshImageToVideoCoreAsync fetches
 * remote requests and merges them with local queue entries into one list, newest first.
 * ReconcileImageRequests then edits _imageRequests in place, and RenderImageLiveRequests mirrors
 * that collection into card elements. A history cutoff time, stored in a file under local app
 * data, hides older server requests on this client only; the clear button sets it once nothing is
 * pending. Per-video buttons fetch files through the API inside RunBusyAsync.
 */
using System.Collections.ObjectModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;
using Velopack;
using Veo3Automation.Client.Api;
using Veo3Automation.Contracts;

namespace Veo3Automation.Client;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Does nothing without an API client. Each local entry becomes one row, joined to its server
    /// request when it has a ServerRequestId. Server requests not claimed by any local entry are
    /// added as remote-only rows. The result is filtered by the cutoff, sorted and reconciled into
    /// the bound collections, and then the counters and cards are refreshed.
    /// </summary>
    private async Task RefreshImageToVideoCoreAsync()
    {
        if (_api == null) return;
        // The key is read before reconciling, because moves and inserts in the bound collection
        // can clear the ListView selection.
        var selectedKey = (ImageRequestsListView.SelectedItem as ImageToVideoRequestViewModel)?.Key;
        var remotes = await _api.GetMyImageToVideoRequestsAsync();
        await AutoDownloadImageRequestsAsync(remotes);
        var byId = remotes.ToDictionary(x => x.RequestId, StringComparer.Ordinal);
        // Server ids already owned by a local entry, so the remote-only pass below does not list
        // the same request twice.
        var linked = new HashSet<string>(_imageLocalQueue
            .Where(x => !string.IsNullOrWhiteSpace(x.ServerRequestId))
            .Select(x => x.ServerRequestId!), StringComparer.Ordinal);
        var desired = new List<ImageToVideoRequestViewModel>();

        foreach (var local in _imageLocalQueue.OrderByDescending(x => x.CreatedAtUtc))
        {
            ImageToVideoRequestDto? remote = null;
            if (!string.IsNullOrWhiteSpace(local.ServerRequestId))
                byId.TryGetValue(local.ServerRequestId, out remote);
            var position = 0;
            // Position is the entry's 1-based place among waiting entries that are not terminal
            // and have no server id, oldest first. For example, entries created at 10:00, 10:05
            // and 10:10 get 1, 2 and 3. An entry missing from that list makes FindIndex return -1,
            // so its position is 0.
            if (local.Phase is ImageToVideoLocalPhase.LocalQueued or ImageToVideoLocalPhase.Releasing)
            {
                position = _imageLocalQueue
                    .Where(x => !IsImageLocalTerminal(x.Phase) && string.IsNullOrWhiteSpace(x.ServerRequestId))
                    .OrderBy(x => x.CreatedAtUtc)
                    .ToList()
                    .FindIndex(x => x.LocalId == local.LocalId) + 1;
            }
            desired.Add(ImageToVideoRequestViewModel.From(local, remote, position));
        }

        // Remote-only requests created before the cutoff are left out here.
        desired.AddRange(remotes.Where(x => !linked.Contains(x.RequestId) && x.CreatedAtUtc >= _imageHistoryCutoffUtc)
            .OrderByDescending(x => x.CreatedAtUtc)
            .Select(ImageToVideoRequestViewModel.FromRemote));

        // Local rows with no remote always pass. A local row whose linked server request is older
        // than the cutoff is dropped.
        desired = desired.Where(x => x.Remote == null || x.Remote.CreatedAtUtc >= _imageHistoryCutoffUtc)
            .OrderByDescending(x => x.CreatedAtUtc)
            .ToList();
        ReconcileImageRequests(desired);

        // Selection is restored by key only when reconciling lost it.
        if (!string.IsNullOrWhiteSpace(selectedKey) && ImageRequestsListView.SelectedItem == null)
            ImageRequestsListView.SelectedItem = _imageRequests.FirstOrDefault(x => x.Key == selectedKey);
        // With no selected request or no remote, the item rows are emptied.
        ReconcileImageItems(_imageItems, (ImageRequestsListView.SelectedItem as ImageToVideoRequestViewModel)?.Remote);
        UpdateImageSelectedItemActions();

        var localCount = desired.Count(x => !IsImageLocalTerminal(x.Phase));
        // A request counts as server-active while its remote status is Queued, Claimed or Running.
        var serverActive = desired.Count(x => x.Remote is { Status: ImageToVideoRequestStatus.Queued or ImageToVideoRequestStatus.Claimed or ImageToVideoRequestStatus.Running });
        var success = desired.Count(x => x.Phase == ImageToVideoLocalPhase.Completed || x.Remote?.Status == ImageToVideoRequestStatus.Completed);
        var failed = desired.Count(x => x.Remote is { Status: ImageToVideoRequestStatus.Failed or ImageToVideoRequestStatus.NeedsReview }
            || x.Phase == ImageToVideoLocalPhase.Failed);
        SetTextIfChanged(ImageLocalCountText, localCount.ToString());
        SetTextIfChanged(ImageServerActiveCountText, serverActive.ToString());
        SetTextIfChanged(ImageCompletedCountText, success.ToString());
        SetTextIfChanged(ImageFailedCountText, failed.ToString());
        SetTextIfChanged(ImageSummaryText, $"Local {localCount} · Server active {serverActive} · Hoàn thành {success} · Lỗi/review {failed}");
        UpdateImageLocalQueueSummary();
        RenderImageLiveRequests();
        // Clearing is offered only when idle, with rows present and none still active locally.
        ImageClearRequestsButton.IsEnabled = _api != null && !_busy
            && _imageRequests.Count > 0 && !_imageRequests.Any(x => x.IsLocalActive);
    }

    /// <summary>
    /// Holds the cutoff as a single round-trip ("O") timestamp written by the clear handler.
    /// </summary>
    private static string ImageHistoryCutoffPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Veo3Automation", "Client", "image-history-cutoff.txt");

    /// <summary>
    /// Any missing file, read error or unparsable text yields DateTime.MinValue, which hides
    /// nothing. RoundtripKind keeps the UTC kind from the "O" text, so ToUniversalTime does not
    /// shift it.
    /// </summary>
    private static DateTime LoadImageHistoryCutoff()
    {
        try
        {
            if (File.Exists(ImageHistoryCutoffPath)
                && DateTime.TryParse(File.ReadAllText(ImageHistoryCutoffPath), null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var value))
                return value.ToUniversalTime();
        }
        catch { }
        return DateTime.MinValue;
    }

    /// <summary>
    /// Hides history only on this client: it moves the cutoff forward and leaves server data alone.
    /// </summary>
    private async void ImageClearRequestsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_api == null || _busy) return;
        DateTime cutoff;
        try
        {
            // A fresh server list is fetched, so the check does not rely on the last refresh.
            var latest = await _api.GetMyImageToVideoRequestsAsync();
            // Refuses when any server request is not terminal. It also refuses when a non-terminal
            // local entry has no server id, or when its server request is not found terminal in
            // the fresh list.
            if (latest.Any(r => !IsImageRemoteTerminal(r.Status))
                || _imageLocalQueue.Any(l => !IsImageLocalTerminal(l.Phase)
                    && (string.IsNullOrWhiteSpace(l.ServerRequestId)
                        || !latest.Any(r => r.RequestId == l.ServerRequestId && IsImageRemoteTerminal(r.Status)))))
            {
                FooterStatusText.Text = "Không thể xóa khi còn Image → Video đang chờ hoặc xử lý.";
                return;
            }
            // The refresh keeps requests created at or after the cutoff (>=), so only those older
            // than this moment disappear.
            cutoff = DateTime.UtcNow;
            Directory.CreateDirectory(Path.GetDirectoryName(ImageHistoryCutoffPath)!);
            File.WriteAllText(ImageHistoryCutoffPath, cutoff.ToString("O"));
            _imageHistoryCutoffUtc = cutoff;
            // Refreshing straight away applies the new cutoff to the visible list.
            await RefreshImageToVideoCoreAsync();
            FooterStatusText.Text = "Đã ẩn lịch sử Image → Video trên Client này; dữ liệu Server vẫn được giữ nguyên.";
        }
        catch (Exception ex)
        {
            // Failures from the fetch, the directory or file write, or the refresh all end here.
            FooterStatusText.Text = "Không thể xóa lịch sử: " + ex.Message;
        }
    }

    /// <summary>
    /// Reuses an existing card unless its signature changed, and moves cards only when their index
    /// differs from _imageRequests.
    /// </summary>
    private void RenderImageLiveRequests()
    {
        // First removes cards whose request key no longer exists.
        var desiredKeys = _imageRequests.Select(r => r.Key).ToHashSet(StringComparer.Ordinal);
        foreach (var removedKey in _imageRenderedRequests.Keys.Where(k => !desiredKeys.Contains(k)).ToArray())
        {
            ImageLiveRequestPanel.Children.Remove(_imageRenderedRequests[removedKey].Card);
            _imageRenderedRequests.Remove(removedKey);
        }

        for (var desiredIndex = 0; desiredIndex < _imageRequests.Count; desiredIndex++)
        {
            var request = _imageRequests[desiredIndex];
            // The signature combines the header text, error text and each item's ordinal, status,
            // artifact id and error. A change to any of them rebuilds the card.
            string signature = $"{request.StatusText}|{request.DetailText}|{request.ErrorText}|{string.Join(";", request.Remote?.Items.OrderBy(x => x.Ordinal).Select(x => $"{x.Ordinal}:{x.Status}:{x.OutputArtifactId}:{x.Error}") ?? Array.Empty<string>())}";
            if (!_imageRenderedRequests.TryGetValue(request.Key, out var rendered) || rendered.Signature != signature)
            {
                // When the key is absent, TryGetValue leaves rendered at its default, so Card is
                // null and nothing is removed.
                if (rendered.Card != null) ImageLiveRequestPanel.Children.Remove(rendered.Card);
                _imageRenderedRequests[request.Key] = (BuildImageRequestCard(request), signature);
            }

            var card = _imageRenderedRequests[request.Key].Card;
            // Earlier slots already hold their cards, so inserting at desiredIndex is always in
            // range. A new card has index -1 and is only inserted.
            var currentIndex = ImageLiveRequestPanel.Children.IndexOf(card);
            if (currentIndex != desiredIndex)
            {
                if (currentIndex >= 0) ImageLiveRequestPanel.Children.RemoveAt(currentIndex);
                ImageLiveRequestPanel.Children.Insert(desiredIndex, card);
            }
        }
    }

    /// <summary>
    /// Builds a card from a header (status, video count, time, short id, detail) and an optional
    /// error line. Remote requests also get one row per video, ordered by Ordinal.
    /// </summary>
    private Border BuildImageRequestCard(ImageToVideoRequestViewModel request)
    {
        var card = new Border { Background = GetBrush("CardBrush"), BorderBrush = GetBrush("CardStrokeBrush"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(7), Margin = new Thickness(0, 0, 0, 3) };
        var layout = new StackPanel { Spacing = 5 };
        card.Child = layout;
        var header = new Border { Background = GetBrush("CardSubtleBrush"), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8, 10, 9) };
        var row = new Grid { ColumnSpacing = 6 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var text = new StackPanel { Spacing = 4 };
        text.Children.Add(new TextBlock { Text = $"{request.StatusText} · {request.ItemCountText} video", FontWeight = FontWeights.SemiBold, FontSize = 13 });
        text.Children.Add(new TextBlock { Text = $"{request.CreatedLocal} · {request.ShortId} · {request.DetailText}", Foreground = GetBrush("TextSecondaryBrush"), FontSize = 10, TextTrimming = TextTrimming.CharacterEllipsis });
        row.Children.Add(text);
        header.Child = row;
        layout.Children.Add(header);
        if (!string.IsNullOrWhiteSpace(request.ErrorText)) layout.Children.Add(new TextBlock { Text = request.ErrorText, Foreground = GetBrush("DangerBrush"), FontSize = 11, Margin = new Thickness(8, 3, 8, 3), TextWrapping = TextWrapping.Wrap });
        // Local-only requests have no items yet, so they show just the header and error.
        if (request.Remote == null) return card;
        var items = request.Remote.Items.OrderBy(x => x.Ordinal).ToArray();
        for (var itemIndex = 0; itemIndex < items.Length; itemIndex++)
        {
            var item = items[itemIndex];
            var itemViewModel = ImageToVideoItemViewModel.From(request.Remote.RequestId, item);
            // Even rows use CardBrush and odd rows CardSubtleBrush. Every row except the first
            // gets a half-pixel top border as a separator.
            var itemRow = new Border { Background = itemIndex % 2 == 0 ? GetBrush("CardBrush") : GetBrush("CardSubtleBrush"), CornerRadius = new CornerRadius(7), Padding = new Thickness(9, 8, 7, 8), BorderBrush = GetBrush("CardStrokeBrush"), BorderThickness = new Thickness(0, itemIndex == 0 ? 0 : .5, 0, 0) };
            var grid = new Grid { ColumnSpacing = 8 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var stack = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(new TextBlock { Text = $"{itemViewModel.NumberText} · {itemViewModel.StatusText} · {itemViewModel.ImageName}", FontSize = 11, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            stack.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(itemViewModel.ErrorText) ? itemViewModel.Prompt : itemViewModel.ErrorText, FontSize = 10, Foreground = GetBrush("TextSecondaryBrush"), TextTrimming = TextTrimming.CharacterEllipsis });
            grid.Children.Add(stack);
            // The preview button appears only for downloadable videos. Its DataContext carries the
            // item to the click handler through ResolveImageItem.
            if (itemViewModel.CanDownload)
            {
                var preview = CreateIconButton("\uE768", "Xem", "SecondaryActionButtonStyle");
                preview.DataContext = itemViewModel;
                preview.Click += ImageItemPreviewButton_Click;
                Grid.SetColumn(preview, 1);
                grid.Children.Add(preview);
            }
            itemRow.Child = grid;
            layout.Children.Add(itemRow);
        }
        return card;
    }

    /// <summary>
    /// Edits _imageRequests in place instead of replacing it, so the ListView keeps its selection
    /// and scroll. For example, current [A,B,C] and desired [B,C] gives index 0: B found at 1 and
    /// moved to 0, giving [B,A,C]; index 1: C moved, giving [B,C,A]; the trailing A is then
    /// removed.
    /// </summary>
    private void ReconcileImageRequests(IReadOnlyList<ImageToVideoRequestViewModel> desired)
    {
        for (var index = 0; index < desired.Count; index++)
        {
            var updated = desired[index];
            if (index < _imageRequests.Count && _imageRequests[index].Key == updated.Key)
            {
                _imageRequests[index].UpdateFrom(updated);
                continue;
            }
            var existing = -1;
            // The search starts after index because slots before it already match desired.
            for (var search = index + 1; search < _imageRequests.Count; search++)
            {
                if (_imageRequests[search].Key == updated.Key) { existing = search; break; }
            }
            if (existing >= 0)
            {
                _imageRequests.Move(existing, index);
                _imageRequests[index].UpdateFrom(updated);
            }
            else
            {
                _imageRequests.Insert(index, updated);
            }
        }
        while (_imageRequests.Count > desired.Count) _imageRequests.RemoveAt(_imageRequests.Count - 1);
    }

    private void ImageRequestsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateImageSelectedRequest();
    }

    private void ImageItemsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateImageSelectedItemActions();
    }

    private void UpdateImageSelectedItemActions()
    {
        var item = ImageItemsListView.SelectedItem as ImageToVideoItemViewModel;
        ImagePreviewButton.DataContext = item;
        ImageDownloadButton.DataContext = item;
        ImagePreviewButton.IsEnabled = item?.CanDownload == true;
        ImageDownloadButton.IsEnabled = item?.CanDownload == true;
    }

    /// <summary>
    /// Rebuilds the item rows from scratch when the selection changes, whereas ReconcileImageItems
    /// updates them in place during refreshes.
    /// </summary>
    private void UpdateImageSelectedRequest()
    {
        _imageItems.Clear();
        if (ImageRequestsListView.SelectedItem is not ImageToVideoRequestViewModel { Remote: { } remote }) return;
        foreach (var item in remote.Items.OrderBy(x => x.Ordinal))
            _imageItems.Add(ImageToVideoItemViewModel.From(remote.RequestId, item));
    }

    // Brings the selected request's video rows up to date in place, matched by Ordinal, so a selected video stays selected.
    private static void ReconcileImageItems(ObservableCollection<ImageToVideoItemViewModel> target, ImageToVideoRequestDto? remote)
    {
        var desired = remote?.Items.OrderBy(x => x.Ordinal).Select(x => ImageToVideoItemViewModel.From(remote.RequestId, x)).ToList() ?? [];
        // Rows whose ordinal no longer exists are dropped before the in-place pass.
        foreach (var removed in target.Where(x => desired.All(d => d.Ordinal != x.Ordinal)).ToArray()) target.Remove(removed);
        for (var index = 0; index < desired.Count; index++)
        {
            // A matching ordinal updates the existing row, keeping its selection; otherwise the
            // new row is inserted at this index.
            if (index < target.Count && target[index].Ordinal == desired[index].Ordinal) target[index].UpdateFrom(desired[index]);
            else target.Insert(index, desired[index]);
        }
    }

    private ImageToVideoItemViewModel? ResolveImageItem(object? sender)
        => (sender as FrameworkElement)?.DataContext as ImageToVideoItemViewModel;

    /// <summary>
    /// The file name depends only on request id and ordinal, for example abc-003.mp4, so previewing
    /// again overwrites it. The file is then opened with the shell's default handler.
    /// </summary>
    private async void ImageItemPreviewButton_Click(object sender, RoutedEventArgs e)
    {
        var item = ResolveImageItem(sender);
        if (_api == null || item == null || !item.CanDownload || _busy) return;
        await RunBusyAsync(async () =>
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Veo3Automation", "Client", "ImageToVideoPreview");
            Directory.CreateDirectory(folder);
            var dest = Path.Combine(folder, $"{item.RequestId}-{item.Ordinal:000}.mp4");
            await _api.DownloadImageToVideoAsync(item.RequestId, item.Ordinal, dest);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dest) { UseShellExecute = true });
        });
    }

    /// <summary>
    /// Saves to the user's Downloads folder and opens that folder afterwards.
    /// </summary>
    private async void ImageItemDownloadButton_Click(object sender, RoutedEventArgs e)
    {
        var item = ResolveImageItem(sender);
        if (_api == null || item == null || !item.CanDownload || _busy) return;
        await RunBusyAsync(async () =>
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Veo3Automation", "ImageToVideo");
            Directory.CreateDirectory(folder);
            // Only the first 12 characters of the request id go into the file name. The local
            // timestamp keeps repeated downloads of the same video from overwriting each other.
            var shortId = item.RequestId.Length <= 12 ? item.RequestId : item.RequestId[..12];
            var dest = Path.Combine(folder, $"ImageToVideo-{shortId}-{item.Ordinal:000}-{DateTime.Now:yyyyMMdd-HHmmss}.mp4");
            var result = await _api.DownloadImageToVideoAsync(item.RequestId, item.Ordinal, dest);
            FooterStatusText.Text = $"Đã tải: {result.FilePath} ({FormatBytes(result.LengthBytes)})";
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
        });
    }

    private void SaveImageQueue() => _imageQueueStore.Save(_imageLocalQueue);
    /// <summary>
    /// Stamps the entry's update time and then saves the whole queue, not just this entry.
    /// </summary>
    private void TouchAndSaveImage(ImageToVideoLocalQueueEntry entry)
    {
        entry.UpdatedAtUtc = DateTime.UtcNow;
        SaveImageQueue();
    }
}
