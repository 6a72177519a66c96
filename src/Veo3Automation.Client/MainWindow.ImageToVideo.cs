/*
 * Builds and validates the image-to-video draft, one card per selected image, and turns a finished
 * draft into a queued batch that is released to the server. Prompts typed into the cards are
 * carried across rebuilds by the image's full path, because rebuilding replaces every editor and
 * ordinals are renumbered when an image is removed. The input state compares the image count with
 * the prompt count and enables queuing only when they match within the allowed maximum. Queuing
 * saves an entry to the local queue, clears the draft, and then drains the queue under a gate,
 * handling one oldest unfinished entry at a time. The drain reconciles each entry with the server
 * by request id or idempotency key before creating anything, so the same batch is not submitted
 * twice.
 */
namespace Veo3Automation.Client;

using System.Linq;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Veo3Automation.Client.Api;
using Veo3Automation.Contracts;


public sealed partial class MainWindow
{
    /// <summary>
    /// Recreates every card from _imageDraftImages, restoring prompt text from the given snapshot.
    /// If the XAML elements are not available yet, it returns without touching any state.
    /// </summary>
    private void RebuildImageDraftEditorRows(
        IReadOnlyDictionary<string, string>? promptSnapshotByPath = null)
    {
        if (ImageDraftEditorPanel is null ||
            ImageDraftEmptyState is null ||
            ImageDraftEditorScroll is null)
        {
            return;
        }

        // With no snapshot passed, prompts are captured here, before the editor map and panel are
        // cleared below; after that there is nothing left to read them from.
        promptSnapshotByPath ??= CaptureImageDraftPromptsByPath();
        _imageDraftPromptEditors.Clear();
        ImageDraftEditorPanel.Children.Clear();

        // An empty draft shows the empty-state panel and hides the scroller, and leaves the editor
        // map empty.
        if (_imageDraftImages.Count == 0)
        {
            ImageDraftEmptyState.Visibility = Visibility.Visible;
            ImageDraftEditorScroll.Visibility = Visibility.Collapsed;
            return;
        }

        ImageDraftEmptyState.Visibility = Visibility.Collapsed;
        ImageDraftEditorScroll.Visibility = Visibility.Visible;

        // Cards follow Ordinal rather than list order, and Ordinal also keys
        // _imageDraftPromptEditors, so two items sharing an ordinal would leave only the later
        // editor in the map.
        foreach (var item in _imageDraftImages.OrderBy(x => x.Ordinal))
        {
            var card = new Border
            {
                CornerRadius = new CornerRadius(12),
                BorderBrush = GetBrush("CardStrokeBrush"),
                BorderThickness = new Thickness(1),
                Background = GetBrush("CardBrush"),
                Padding = new Thickness(12),
                MinHeight = 118
            };

            var content = new Grid
            {
                ColumnSpacing = 12
            };
            // The three columns hold the number badge, the thumbnail, and the name and prompt
            // area, which takes the remaining width.
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            card.Child = content;

            var indexBadge = new Border
            {
                Width = 38,
                Height = 38,
                CornerRadius = new CornerRadius(9),
                Background = GetBrush("AccentBlueSoftBrush"),
                VerticalAlignment = VerticalAlignment.Top
            };
            indexBadge.Child = new TextBlock
            {
                Text = item.NumberText,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = GetBrush("AccentBlueBrush")
            };
            content.Children.Add(indexBadge);

            var frame = new Border
            {
                Width = 105,
                Height = 91,
                CornerRadius = new CornerRadius(10),
                BorderBrush = GetBrush("CardStrokeBrush"),
                BorderThickness = new Thickness(1),
                Background = GetBrush("CardSubtleBrush")
            };
            var image = new Image
            {
                Stretch = Stretch.UniformToFill
            };
            // Any failure to build the bitmap from the path leaves an empty thumbnail instead of
            // aborting the whole rebuild.
            try
            {
                image.Source = new BitmapImage(new Uri(Path.GetFullPath(item.Path)));
            }
            catch
            {
                image.Source = null;
            }

            var thumbnailGrid = new Grid
            {
                Width = 105,
                Height = 91
            };
            frame.Child = image;
            thumbnailGrid.Children.Add(frame);

            // The Tag holds the image path, not the ordinal, because ordinals are renumbered after
            // a deletion while the path stays stable.
            var deleteImageButton = new Button
            {
                Content = new FontIcon { Glyph = "\uE8BB", FontSize = 11 },
                Width = 24,
                Height = 24,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(12),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 6, 6, 0),
                Background = GetBrush("CardBrush"),
                Foreground = GetBrush("TextPrimaryBrush"),
                BorderBrush = GetBrush("CardStrokeBrush"),
                BorderThickness = new Thickness(1),
                Tag = item.Path
            };
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(deleteImageButton, $"Xóa ảnh và prompt {item.NumberText}");
            // Hovering switches the button to danger colours, and leaving restores the card
            // colours.
            deleteImageButton.PointerEntered += (_, _) =>
            {
                deleteImageButton.Background = GetBrush("DangerBrush");
                deleteImageButton.Foreground = GetBrush("WhiteBrush");
            };
            deleteImageButton.PointerExited += (_, _) =>
            {
                deleteImageButton.Background = GetBrush("CardBrush");
                deleteImageButton.Foreground = GetBrush("TextPrimaryBrush");
            };
            deleteImageButton.Click += ImageDraftDeleteImageButton_Click;
            thumbnailGrid.Children.Add(deleteImageButton);

            Grid.SetColumn(thumbnailGrid, 1);
            content.Children.Add(thumbnailGrid);

            var right = new Grid
            {
                RowSpacing = 7
            };
            right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(right, 2);
            content.Children.Add(right);

            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            right.Children.Add(header);

            var name = new StackPanel { Spacing = 2 };
            name.Children.Add(new TextBlock
            {
                Text = item.FileName,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            });
            header.Children.Add(name);

            var clearPromptButton = new Button { Content = "Xóa prompt", FontSize = 11, Padding = new Thickness(8, 2, 8, 2), Tag = item.Path };
            clearPromptButton.Click += ImageDraftClearPromptButton_Click;
            Grid.SetColumn(clearPromptButton, 1);
            header.Children.Add(clearPromptButton);

            // The saved prompt is looked up by full path, so an image keeps its text even after
            // its ordinal changes. Whether the key match ignores case depends on the snapshot
            // dictionary's comparer.
            var editor = new TextBox
            {
                Text = promptSnapshotByPath.TryGetValue(Path.GetFullPath(item.Path), out var savedPrompt)
                    ? savedPrompt
                    : string.Empty,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 68,
                VerticalContentAlignment = VerticalAlignment.Top,
                PlaceholderText = $"Nhập prompt cho ảnh {item.NumberText}..."
            };
            editor.TextChanged += ImageDraftPromptEditor_TextChanged;
            // The clear-prompt handler finds an editor through this ordinal key.
            _imageDraftPromptEditors[item.Ordinal] = editor;
            Grid.SetRow(editor, 1);
            right.Children.Add(editor);

            ImageDraftEditorPanel.Children.Add(card);
        }
    }

    /// <summary>
    /// Finds the draft item whose full path matches the button's Tag, ignoring case, and empties
    /// its editor. A missing Tag or an item that no longer exists does nothing.
    /// </summary>
    private void ImageDraftClearPromptButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not string imagePath)
        {
            return;
        }

        var item = _imageDraftImages.FirstOrDefault(x =>
            string.Equals(Path.GetFullPath(x.Path), Path.GetFullPath(imagePath), StringComparison.OrdinalIgnoreCase));
        if (item is null)
        {
            return;
        }

        if (_imageDraftPromptEditors.TryGetValue(item.Ordinal, out var editor))
        {
            editor.Text = string.Empty;
        }
    }

    /// <summary>
    /// Removes an image and renumbers the rest 1..n in their previous order. Example: images 1, 2,
    /// 3 with prompts A, B, C; deleting image 2 makes the former image 3 ordinal 2, and it keeps
    /// prompt C because prompts are keyed by path. Prompts are captured before the list changes,
    /// and every entry with the same full path is removed.
    /// </summary>
    private void ImageDraftDeleteImageButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not string imagePath)
        {
            return;
        }

        var promptsByPath = CaptureImageDraftPromptsByPath();
        var removedPath = Path.GetFullPath(imagePath);
        promptsByPath.Remove(removedPath);

        var remaining = _imageDraftImages
            .OrderBy(x => x.Ordinal)
            .Where(x => !string.Equals(Path.GetFullPath(x.Path), removedPath, StringComparison.OrdinalIgnoreCase))
            .Select(x => (x.Path, x.FileName))
            .ToArray();

        _imageDraftImages.Clear();
        for (var index = 0; index < remaining.Length; index++)
        {
            _imageDraftImages.Add(new ImageToVideoDraftImage
            {
                Ordinal = index + 1,
                Path = remaining[index].Path,
                FileName = remaining[index].FileName
            });
        }

        RebuildImageDraftEditorRows(promptsByPath);
        UpdateImageInputState();
    }

    private void ClearAllImageDraftsButton_Click(object sender, RoutedEventArgs e)
    {
        _imageDraftImages.Clear();
        _imageDraftPromptEditors.Clear();
        // Passing an empty snapshot makes sure no old prompt text is restored into the rebuilt
        // view.
        RebuildImageDraftEditorRows(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        UpdateImageInputState();
    }

    /// <summary>
    /// Refreshes the counters, the validation message and the queue button from the current images
    /// and prompts. Example: with 3 images and 2 prompts the pair counter shows 2, the message
    /// reports the mismatch in the danger colour, and the button is disabled.
    /// </summary>
    private void UpdateImageInputState()
    {
        var prompts = CollectImageDraftPrompts();
        var imageCount = _imageDraftImages.Count;

        ImageDraftCountText.Text = $"{imageCount} / {ArchitectureInfo.ImageToVideoMaxItemCount} ảnh";
        ImagePromptCountText.Text = $"{prompts.Length} / {ArchitectureInfo.ImageToVideoMaxItemCount} prompt";

        if (ImagePairCountText is not null)
        {
            ImagePairCountText.Text = $"{Math.Min(imageCount, prompts.Length)} / {ArchitectureInfo.ImageToVideoMaxItemCount} cặp";
        }

        // The cases are checked in order, so an entirely empty draft shows the neutral hint rather
        // than an error.
        if (imageCount == 0 && prompts.Length == 0)
        {
            ImageValidationText.Text = "Chọn ảnh và nhập prompt tương ứng.";
            ImageValidationText.Foreground = GetBrush("TextSecondaryBrush");
        }
        else if (imageCount == 0)
        {
            ImageValidationText.Text = "Chưa chọn ảnh.";
            ImageValidationText.Foreground = GetBrush("DangerBrush");
        }
        else if (prompts.Length == 0)
        {
            ImageValidationText.Text = "Chưa nhập prompt.";
            ImageValidationText.Foreground = GetBrush("DangerBrush");
        }
        else if (prompts.Length != imageCount)
        {
            ImageValidationText.Text = $"Chưa khớp: {imageCount} ảnh nhưng có {prompts.Length} prompt.";
            ImageValidationText.Foreground = GetBrush("DangerBrush");
        }
        else
        {
            // The :000 format pads to three digits, so with 7 images the range reads 001..007.
            ImageValidationText.Text = $"Sẵn sàng: {imageCount} ảnh ↔ {prompts.Length} prompt theo STT 001..{imageCount:000}.";
            ImageValidationText.Foreground = GetBrush("SuccessBrush");
        }

        // The button is enabled only with an API client, no running operation, 1 to the maximum
        // number of images, and exactly one prompt per image.
        QueueImageToVideoButton.IsEnabled =
            _api is not null &&
            !_busy &&
            imageCount >= 1 &&
            imageCount <= ArchitectureInfo.ImageToVideoMaxItemCount &&
            prompts.Length == imageCount;
    }

    /// <summary>
    /// Repeats the same checks that enable the button, because the draft or the busy flag may
    /// change between enabling it and the click.
    /// </summary>
    private async void QueueImageToVideoButton_Click(object sender, RoutedEventArgs e)
    {
        if (_api is null || _busy)
        {
            return;
        }

        var prompts = CollectImageDraftPrompts();
        // Images and prompts are copied into arrays before the busy operation, so clearing the
        // draft inside it does not change what gets queued.
        var images = _imageDraftImages.ToArray();
        if (images.Length is < 1 or > ArchitectureInfo.ImageToVideoMaxItemCount || prompts.Length != images.Length)
        {
            ShowInfo(
                ImageInfoBar,
                "Ảnh/prompt chưa khớp",
                "Số prompt phải bằng chính xác số ảnh đã chọn.",
                InfoBarSeverity.Warning);
            return;
        }

        await RunBusyAsync(async () =>
        {
            // The entry is added and saved before the draft is cleared and released, so it is
            // still in the local queue if the release below fails and can be retried by a later
            // drain.
            var entry = _imageQueueStore.CreateEntry(
                images.Select(x => x.Path).ToArray(),
                prompts);

            _imageLocalQueue.Add(entry);
            SaveImageQueue();

            _imageDraftImages.Clear();
            _imageDraftPromptEditors.Clear();
            RebuildImageDraftEditorRows();
            UpdateImageInputState();

            await ProcessImageToVideoLocalQueueAsync();
            await RefreshImageToVideoCoreAsync();
            ShowImageSubmitSuccess();
        });
    }

    /// <summary>
    /// Cancels and disposes any earlier dismiss timer so that it cannot close this new message
    /// early, then shows a success bar that cannot be closed until it dismisses itself.
    /// </summary>
    private void ShowImageSubmitSuccess()
    {
        _imageSuccessDismissCts?.Cancel();
        _imageSuccessDismissCts?.Dispose();
        _imageSuccessDismissCts = new CancellationTokenSource();

        ImageInfoBar.Title = "Đã gửi yêu cầu tạo video thành công";
        ImageInfoBar.Message = string.Empty;
        ImageInfoBar.Severity = InfoBarSeverity.Success;
        ImageInfoBar.IsClosable = false;
        ImageInfoBar.IsOpen = true;

        // The dismiss task is started without awaiting so the handler returns at once, and a
        // cancelled delay ends quietly.
        _ = AutoDismissImageSuccessAsync(_imageSuccessDismissCts.Token);
    }

    private async Task AutoDismissImageSuccessAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(4), cancellationToken);
            // The bar is closed and made closable again only if no newer success message has
            // replaced this timer.
            if (!cancellationToken.IsCancellationRequested)
            {
                ImageInfoBar.IsOpen = false;
                ImageInfoBar.IsClosable = true;
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async void ImageRefreshButton_Click(object sender, RoutedEventArgs e)
    {
        if (_api is null || _busy)
        {
            return;
        }

        await RunBusyAsync(RefreshAllCoreAsync);
    }

    /// <summary>
    /// Drains the local queue in creation order. The gate allows one drain at a time, and each pass
    /// takes the oldest entry that is not in a terminal local phase. A Blocked head stops the whole
    /// queue, so later entries never overtake it.
    /// </summary>
    private async Task ProcessImageToVideoLocalQueueAsync()
    {
        if (_api is null)
        {
            return;
        }

        await _imageQueueGate.WaitAsync();
        try
        {
            while (true)
            {
                var head = _imageLocalQueue
                    .Where(x => !IsImageLocalTerminal(x.Phase))
                    .OrderBy(x => x.CreatedAtUtc)
                    .FirstOrDefault();

                if (head is null || head.Phase == ImageToVideoLocalPhase.Blocked)
                {
                    return;
                }

                // An entry that already has a server id is only polled, never created again.
                if (!string.IsNullOrWhiteSpace(head.ServerRequestId))
                {
                    var remote = await _api.GetImageToVideoRequestAsync(head.ServerRequestId!);

                    // A null result for a known id marks the entry Blocked instead of creating a
                    // new request.
                    if (remote is null)
                    {
                        head.Phase = ImageToVideoLocalPhase.Blocked;
                        head.LastError = "Request đã có RequestId nhưng Server trả 404. Local FIFO dừng để tránh duplicate.";
                        TouchAndSaveImage(head);
                        return;
                    }

                    // A terminal server status is copied to the local phase, and the loop moves on
                    // to the next oldest entry.
                    if (IsImageRemoteTerminal(remote.Status))
                    {
                        head.Phase = remote.Status switch
                        {
                            ImageToVideoRequestStatus.Completed => ImageToVideoLocalPhase.Completed,
                            ImageToVideoRequestStatus.Failed => ImageToVideoLocalPhase.Failed,
                            ImageToVideoRequestStatus.NeedsReview => ImageToVideoLocalPhase.NeedsReview,
                            _ => head.Phase
                        };
                        head.LastError = remote.Error;
                        TouchAndSaveImage(head);
                        continue;
                    }

                    // A request that is still running on the server ends this drain, so only one
                    // batch is active at a time.
                    head.Phase = ImageToVideoLocalPhase.ServerActive;
                    head.LastError = remote.Error;
                    TouchAndSaveImage(head);
                    return;
                }

                // Without a stored id, the client looks for a server request carrying the same
                // idempotency key among its last 300 requests. A create that succeeded but whose
                // response was lost is adopted this way, and the loop repeats with the recovered
                // id.
                var mine = await _api.GetMyImageToVideoRequestsAsync(300);
                var existing = mine.FirstOrDefault(x =>
                    string.Equals(x.IdempotencyKey, head.IdempotencyKey, StringComparison.Ordinal));

                if (existing is not null)
                {
                    head.ServerRequestId = existing.RequestId;
                    head.Phase = ImageToVideoLocalPhase.ServerActive;
                    head.LastError = existing.Error;
                    TouchAndSaveImage(head);
                    continue;
                }

                // Any other unfinished request of this client on the server makes the head wait,
                // and only its message is updated.
                if (mine.Any(x => !IsImageRemoteTerminal(x.Status)))
                {
                    head.LastError = "Đang có Image→Video request khác của Client trên Server; request local tiếp tục chờ FIFO.";
                    TouchAndSaveImage(head);
                    return;
                }

                // The Releasing phase is saved before any upload, so an interrupted release is
                // resumed from this phase on the next drain.
                head.Phase = ImageToVideoLocalPhase.Releasing;
                head.LastError = null;
                TouchAndSaveImage(head);

                try
                {
                    // Only items without an uploaded id are sent, and the entry is saved after
                    // each upload, so a retry skips images that are already on the server.
                    foreach (var item in head.Items.OrderBy(x => x.Ordinal))
                    {
                        if (string.IsNullOrWhiteSpace(item.UploadedImageId))
                        {
                            var uploaded = await _api.UploadImageToVideoImageAsync(item.ImagePath);
                            item.UploadedImageId = uploaded.ImageId;
                            TouchAndSaveImage(head);
                        }
                    }

                    // Items are sent in ordinal order with the entry's idempotency key.
                    var created = await _api.CreateImageToVideoRequestAsync(
                        head.Items
                            .OrderBy(x => x.Ordinal)
                            .Select(x => new CreateImageToVideoRequestItem(
                                x.UploadedImageId!,
                                x.Prompt))
                            .ToArray(),
                        head.IdempotencyKey);

                    head.ServerRequestId = created.Request.RequestId;
                    head.Phase = ImageToVideoLocalPhase.ServerActive;
                    head.LastError = null;
                    TouchAndSaveImage(head);
                    return;
                }
                catch (Veo3ApiException apiEx) when (apiEx.StatusCode == System.Net.HttpStatusCode.Conflict)
                {
                    // A 409 Conflict marks the entry Blocked, which stops the whole local queue.
                    head.Phase = ImageToVideoLocalPhase.Blocked;
                    head.LastError = $"Server trả 409 khi release local FIFO. Đã dừng an toàn để tránh duplicate. {apiEx.Message}";
                    TouchAndSaveImage(head);
                    return;
                }
                catch (Exception ex)
                {
                    // Any other error keeps the entry in Releasing with its message, so the next
                    // drain retries from the first image that has no upload id.
                    head.Phase = ImageToVideoLocalPhase.Releasing;
                    head.LastError = ex.Message;
                    TouchAndSaveImage(head);
                    return;
                }
            }
        }
        finally
        {
            // The gate is released and the summary refreshed on every exit, including early
            // returns and exceptions.
            _imageQueueGate.Release();
            UpdateImageLocalQueueSummary();
        }
    }
}
