/*
 * Turns server status, job lists and local Character Sync queue entries into the window's texts,
 * colors and enabled states, and downloads finished videos to disk. Button handlers pick an item,
 * then run the work through RunBusyAsync, which locks the controls and runs the action. It reports
 * any exception on the info bar of the visible page and, in its finally block, recomputes the
 * enabled states. Downloads either go to a Downloads subfolder under a name that avoids collisions
 * and then open that folder, or go to a fixed preview file in local app data that is then opened
 * directly. Each success banner keeps its own cancellation token source, so a newer banner cancels
 * the pending auto-dismiss of an older one.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Veo3Automation.Client.Api;
using Veo3Automation.Contracts;

namespace Veo3Automation.Client;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns without doing anything when there is no API client or the item cannot be downloaded.
    /// Exceptions are not caught here; they reach the RunBusyAsync wrapper. The footer shows the
    /// path and size reported by the server result, not the local destination variable. The folder,
    /// not the file, is then opened through the shell.
    /// </summary>
    private async Task DownloadCharacterItemAsync(CharacterSyncItemViewModel selected)
    {
        if (_api is null || !selected.CanDownload) return;
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Veo3Automation", "CharacterSync");
        Directory.CreateDirectory(folder);
        var destination = BuildUniqueCharacterVideoPath(folder, selected.RequestId, selected.Ordinal);
        var result = await _api.DownloadCharacterSyncVideoAsync(selected.RequestId, selected.Ordinal, destination);
        FooterStatusText.Text = $"Đã tải Character Sync: {result.FilePath} ({FormatBytes(result.LengthBytes)})";
        Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
    }

    /// <summary>
    /// Row-level button: the item comes from the sender rather than the current selection.
    /// Selecting it first makes the selection-dependent buttons and texts follow the row that was
    /// clicked. The _busy check stops a second operation from starting while one is running.
    /// </summary>
    private async void CharacterItemInlinePreviewButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = ResolveCharacterItemFromSender(sender);
        if (_busy || selected is null) return;
        CharacterItemsListView.SelectedItem = selected;
        await RunBusyAsync(() => PreviewCharacterItemAsync(selected));
    }

    private async void CharacterItemInlineDownloadButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = ResolveCharacterItemFromSender(sender);
        if (_busy || selected is null) return;
        CharacterItemsListView.SelectedItem = selected;
        await RunBusyAsync(() => DownloadCharacterItemAsync(selected));
    }

    /// <summary>
    /// Toolbar variant that acts on whatever is currently selected in the list; it does nothing
    /// when nothing is selected or an operation is running.
    /// </summary>
    private async void CharacterPreviewButton_Click(object sender, RoutedEventArgs e)
    {
        if (CharacterItemsListView.SelectedItem is not CharacterSyncItemViewModel selected || _busy) return;
        await RunBusyAsync(() => PreviewCharacterItemAsync(selected));
    }

    private async void CharacterDownloadButton_Click(object sender, RoutedEventArgs e)
    {
        if (CharacterItemsListView.SelectedItem is not CharacterSyncItemViewModel selected || _busy) return;
        await RunBusyAsync(() => DownloadCharacterItemAsync(selected));
    }

    /// <summary>
    /// LocalQueued and Releasing both count as waiting, and Blocked is shown only when nonzero.
    /// Example: 3 queued, 1 releasing and 0 blocked gives "Local FIFO: 4 request chờ".
    /// </summary>
    private void UpdateCharacterLocalQueueSummary()
    {
        var waiting = _characterLocalQueue.Count(x => x.Phase is CharacterSyncLocalPhase.LocalQueued or CharacterSyncLocalPhase.Releasing);
        var blocked = _characterLocalQueue.Count(x => x.Phase == CharacterSyncLocalPhase.Blocked);
        CharacterLocalQueueText.Text = blocked > 0
            ? $"Local FIFO: {waiting} chờ · {blocked} bị chặn an toàn"
            : $"Local FIFO: {waiting} request chờ";
    }

    /// <summary>
    /// Stamps the change time before persisting. Each save writes the whole queue, not just this
    /// entry.
    /// </summary>
    private void TouchAndSave(CharacterSyncLocalQueueEntry entry)
    {
        entry.UpdatedAtUtc = DateTime.UtcNow;
        SaveCharacterQueue();
    }

    private void SaveCharacterQueue() => _characterQueueStore.Save(_characterLocalQueue);

    /// <summary>
    /// The same three outcomes as IsRemoteTerminal, so the local and server sides agree on what
    /// "finished" means.
    /// </summary>
    private static bool IsLocalTerminal(CharacterSyncLocalPhase phase)
        => phase is CharacterSyncLocalPhase.Completed or CharacterSyncLocalPhase.Failed or CharacterSyncLocalPhase.NeedsReview;

    private static bool IsRemoteTerminal(CharacterSyncRequestStatus status)
        => status is CharacterSyncRequestStatus.Completed or CharacterSyncRequestStatus.Failed or CharacterSyncRequestStatus.NeedsReview;

    /// <summary>
    /// An entry counts as active only if its local phase is not terminal and it has no server ID
    /// yet, is missing from byId, or its server status is not terminal. Example: Phase LocalQueued
    /// with ServerRequestId "abc" and byId["abc"].Status Completed is inactive, even though the
    /// local phase was never updated.
    /// </summary>
    private static bool IsCharacterLocalEntryActive(CharacterSyncLocalQueueEntry entry, IReadOnlyDictionary<string, CharacterSyncRequestDto> byId)
        => !IsLocalTerminal(entry.Phase)
           && (string.IsNullOrWhiteSpace(entry.ServerRequestId)
               || !byId.TryGetValue(entry.ServerRequestId, out var remote)
               || !IsRemoteTerminal(remote.Status));

    /// <summary>
    /// Returns 1-based numbers of the prompts that do not contain the name, ignoring case. A blank
    /// name returns an empty list, so no check is made. Example: ["Anna walks", "a dog"] with
    /// "anna" gives [2].
    /// </summary>
    private static List<int> FindCharacterPromptMismatchLines(IReadOnlyList<string> prompts, string characterName)
    {
        var lines = new List<int>();
        if (string.IsNullOrWhiteSpace(characterName)) return lines;
        for (var index = 0; index < prompts.Count; index++)
        {
            if (!prompts[index].Contains(characterName, StringComparison.OrdinalIgnoreCase))
            {
                lines.Add(index + 1);
            }
        }

        return lines;
    }

    /// <summary>
    /// The server and worker dots are green only for "Online" in any casing; any other value, null
    /// included, gives orange-red. The active-batch line depends on whether ActiveBatchId is
    /// present, but its label comes from ActiveBatchStatus.
    /// </summary>
    private void ApplyRuntimeStatus(RuntimeStatusDto status)
    {
        ServerHealthText.Text = status.ServerStatus;
        ServerHealthDot.Fill = new SolidColorBrush(string.Equals(status.ServerStatus, "Online", StringComparison.OrdinalIgnoreCase) ? Microsoft.UI.Colors.LimeGreen : Microsoft.UI.Colors.OrangeRed);
        WorkerHealthText.Text = status.WorkerStatus;
        WorkerHealthDot.Fill = new SolidColorBrush(string.Equals(status.WorkerStatus, "Online", StringComparison.OrdinalIgnoreCase) ? Microsoft.UI.Colors.LimeGreen : Microsoft.UI.Colors.OrangeRed);
        Veo3GoHealthText.Text = TranslateVeo3GoState(status.Veo3GoState);
        Veo3GoHealthDetailText.Text = string.IsNullOrWhiteSpace(status.Veo3GoDetail) ? "Không có chi tiết." : status.Veo3GoDetail;
        Veo3GoHealthDot.Fill = GetVeo3GoStateBrush(status.Veo3GoState);
        RuntimeQueueText.Text = status.QueueCount.ToString();
        ActiveBatchText.Text = string.IsNullOrWhiteSpace(status.ActiveBatchId)
            ? "Không có tác vụ đang chạy"
            : "Đang chạy: " + TranslateActiveWorkflow(status.ActiveBatchStatus);
    }

    /// <summary>
    /// Null or blank gives the "unknown" label. The status values Submitted, WaitingInTool and
    /// Processing get the Text → Video label, and any other value is shown trimmed as it is.
    /// </summary>
    private static string TranslateActiveWorkflow(string? workflow)
        => string.IsNullOrWhiteSpace(workflow) ? "Không xác định" : workflow.Trim() switch
        {
            "TextToVideo" => "Text → Video",
            "ImageToVideo" => "Image → Video",
            "CharacterSync" => "Đồng bộ nhân vật",
            "StartEnd" => "Start-End",
            "Submitted" => "Text → Video",
            "WaitingInTool" => "Text → Video",
            "Processing" => "Text → Video",
            _ => workflow.Trim()
        };

    /// <summary>
    /// Only "NotDetected", in any casing, reads as Offline; null and every other value read as
    /// Online. GetVeo3GoStateBrush uses the same test, so the text and the dot stay consistent.
    /// </summary>
    private static string TranslateVeo3GoState(string? state)
        => string.Equals(state, "NotDetected", StringComparison.OrdinalIgnoreCase) ? "Offline" : "Online";

    private static SolidColorBrush GetVeo3GoStateBrush(string? state)
        => new(string.Equals(state, "NotDetected", StringComparison.OrdinalIgnoreCase)
            ? Microsoft.UI.Colors.OrangeRed
            : Microsoft.UI.Colors.LimeGreen);

    /// <summary>
    /// Keeps IDs of 12 characters or fewer unchanged; longer ones are cut to 12 and get an
    /// ellipsis.
    /// </summary>
    private static string ShortId(string value) => value.Length > 12 ? value[..12] + "…" : value;

    private void JobsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateSelectedActions();
    }

    /// <summary>
    /// The job ID comes from the button's Tag, so the row does not have to be selected. The ID is
    /// matched against _jobs with an ordinal comparison. The preview file name is fixed per job, so
    /// a new preview overwrites the old one before it opens in the default player.
    /// </summary>
    private async void JobPreviewButton_Click(object sender, RoutedEventArgs e)
    {
        if (_api is null || _busy || sender is not Button { Tag: string jobId }) return;
        var selected = _jobs.FirstOrDefault(job => string.Equals(job.JobId, jobId, StringComparison.Ordinal));
        if (selected is null || !selected.CanDownload) return;
        await RunBusyAsync(async () =>
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Veo3Automation", "Client", "Preview");
            Directory.CreateDirectory(folder);
            var destination = Path.Combine(folder, selected.JobId + ".mp4");
            await _api.DownloadVideoAsync(selected.JobId, destination);
            Process.Start(new ProcessStartInfo { FileName = destination, UseShellExecute = true });
        });
    }

    /// <summary>
    /// Saves under UserProfile\Downloads\Veo3Automation under a name from BuildUniqueVideoPath, so
    /// an earlier download is not overwritten. The folder is then opened.
    /// </summary>
    private async void DownloadButton_Click(object sender, RoutedEventArgs e)
    {
        if (_api is null || JobsListView.SelectedItem is not JobViewModel selected || !selected.CanDownload || _busy) return;
        await RunBusyAsync(async () =>
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Veo3Automation");
            Directory.CreateDirectory(folder);
            var destination = BuildUniqueVideoPath(folder, selected.JobId);
            var result = await _api.DownloadVideoAsync(selected.JobId, destination);
            FooterStatusText.Text = $"Đã tải: {result.FilePath} ({FormatBytes(result.LengthBytes)})";
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
        });
    }

    /// <summary>
    /// Same preview flow as JobPreviewButton_Click, but driven by the list selection instead of a
    /// button tag.
    /// </summary>
    private async void PreviewButton_Click(object sender, RoutedEventArgs e)
    {
        if (_api is null || JobsListView.SelectedItem is not JobViewModel selected || !selected.CanDownload || _busy) return;
        await RunBusyAsync(async () =>
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Veo3Automation", "Client", "Preview");
            Directory.CreateDirectory(folder);
            var destination = Path.Combine(folder, selected.JobId + ".mp4");
            await _api.DownloadVideoAsync(selected.JobId, destination);
            Process.Start(new ProcessStartInfo { FileName = destination, UseShellExecute = true });
        });
    }

    private void PromptTextBox_TextChanged(object sender, TextChangedEventArgs e) => UpdatePromptCount();

    /// <summary>
    /// Send is enabled only when connected, not busy, and the parsed prompt count is between 1 and
    /// TextToVideoMaxBatchSize.
    /// </summary>
    private void UpdatePromptCount()
    {
        var count = ParsePrompts(PromptTextBox.Text).Length;
        PromptCountText.Text = $"{count} / 10 prompt";
        SendButton.IsEnabled = _api is not null && !_busy && count > 0 && count <= ArchitectureInfo.TextToVideoMaxBatchSize;
    }

    /// <summary>
    /// Preview and Download need a downloadable selection while idle. The error panel shows only
    /// for failed or needs-review jobs; otherwise it is cleared and collapsed.
    /// </summary>
    private void UpdateSelectedActions()
    {
        var selected = JobsListView.SelectedItem as JobViewModel;
        var canUse = !_busy && selected is not null && selected.CanDownload;
        PreviewButton.IsEnabled = canUse;
        DownloadButton.IsEnabled = canUse;
        SelectedJobText.Text = selected is null ? "Chọn một job để thao tác" : selected.StatusText + " · " + selected.ShortJobId;
        if (selected is not null && (selected.IsFailed || selected.NeedsReview))
        {
            SelectedJobErrorText.Text = selected.ErrorText;
            SelectedErrorBorder.Visibility = Visibility.Visible;
        }
        else
        {
            SelectedJobErrorText.Text = string.Empty;
            SelectedErrorBorder.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// _busy is set before the Update* calls so that they see it and disable the dependent actions.
    /// The image page controls are checked for null before they are touched.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        _busy = true;
        BusyRing.IsActive = true;
        BusyRing.Visibility = Visibility.Visible;
        ConnectButton.IsEnabled = false;
        RefreshButton.IsEnabled = false;
        ClearTextHistoryButton.IsEnabled = false;
        CharacterRefreshButton.IsEnabled = false;
        CharacterClearRequestsButton.IsEnabled = false;
        if (ImageRefreshButton is not null)
            ImageRefreshButton.IsEnabled = false;
        if (ChooseImageBatchButton is not null)
            ChooseImageBatchButton.IsEnabled = false;
        ChooseCharacterImageButton.IsEnabled = false;
        UpdatePromptCount();
        if (ImagePagePanel is not null)
            UpdateImageInputState();
        UpdateCharacterInputState();
        UpdateSelectedActions();
        UpdateCharacterSelectedItemActions();
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            FooterStatusText.Text = "Lỗi: " + ex.Message;
            var bar = ImagePagePanel is not null && ImagePagePanel.Visibility == Visibility.Visible
                ? ImageInfoBar
                : CharacterPagePanel.Visibility == Visibility.Visible ? CharacterInfoBar : CreateInfoBar;
            if (ReferenceEquals(bar, CreateInfoBar) && TextPagePanel.Visibility == Visibility.Visible)
            {
                CreateInfoBar.IsOpen = false;
            }
            else
            {
                ShowInfo(bar, "Có lỗi", ex.Message, InfoBarSeverity.Error);
            }
        }
        finally
        {
            _busy = false;
            BusyRing.IsActive = false;
            BusyRing.Visibility = Visibility.Collapsed;
            ConnectButton.IsEnabled = true;
            RefreshButton.IsEnabled = _api is not null;
            ClearTextHistoryButton.IsEnabled = _api is not null && _jobs.Count > 0 && _jobs.All(job => IsTerminalTextStatus(job.Status));
            CharacterRefreshButton.IsEnabled = _api is not null;
            if (ImageRefreshButton is not null)
                ImageRefreshButton.IsEnabled = _api is not null;
            if (ChooseImageBatchButton is not null)
                ChooseImageBatchButton.IsEnabled = true;
            ChooseCharacterImageButton.IsEnabled = true;
            UpdatePromptCount();
            if (ImagePagePanel is not null)
                UpdateImageInputState();
            UpdateCharacterInputState();
            UpdateSelectedActions();
            UpdateCharacterSelectedItemActions();
        }
    }

    /// <summary>
    /// A disconnected state uses a grey dot instead of red, and the connect button is left
    /// unchanged. The same connection-dependent checks as the finally block of RunBusyAsync are
    /// applied.
    /// </summary>
    private void SetConnectionState(bool connected, string message)
    {
        ConnectionMiniText.Text = message;
        ConnectionDot.Fill = new SolidColorBrush(connected ? Microsoft.UI.Colors.LimeGreen : Microsoft.UI.Colors.Gray);
        RefreshButton.IsEnabled = connected;
        ClearTextHistoryButton.IsEnabled = connected && _jobs.Count > 0 && _jobs.All(job => IsTerminalTextStatus(job.Status));
        CharacterRefreshButton.IsEnabled = connected;
        if (ImageRefreshButton is not null)
            ImageRefreshButton.IsEnabled = connected;
        UpdatePromptCount();
        if (ImagePagePanel is not null)
            UpdateImageInputState();
        UpdateCharacterInputState();
    }

    /// <summary>
    /// The previous token source is cancelled and disposed before being replaced, so an older timer
    /// cannot close this newer banner. The dismiss task is started without being awaited.
    /// </summary>
    private void ShowCharacterSubmitSuccess(int promptCount)
    {
        _characterSuccessDismissCts?.Cancel();
        _characterSuccessDismissCts?.Dispose();
        var cts = new CancellationTokenSource();
        _characterSuccessDismissCts = cts;
        ShowInfo(
            CharacterInfoBar,
            "Đã gửi tạo video thành công",
            $"Đã tiếp nhận {promptCount} prompt vào hàng đợi tạo video.",
            InfoBarSeverity.Success);
        _ = DismissCharacterSuccessAsync(cts.Token);
    }

    /// <summary>
    /// Closes the banner after 5 seconds unless cancelled. Cancellation is expected and swallowed.
    /// </summary>
    private async Task DismissCharacterSuccessAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(5), token);
            if (!token.IsCancellationRequested)
                CharacterInfoBar.IsOpen = false;
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// For CreateInfoBar, a pending text-success auto-dismiss is cancelled and the bar is made
    /// closable again, because ShowTextSubmitSuccess turns off closing.
    /// </summary>
    private void ShowInfo(InfoBar bar, string title, string message, InfoBarSeverity severity)
    {
        if (ReferenceEquals(bar, CreateInfoBar))
        {
            _textSuccessDismissCts?.Cancel();
            bar.IsClosable = true;
        }

        bar.Title = title;
        bar.Message = message;
        bar.Severity = severity;
        bar.IsOpen = true;
    }

    /// <summary>
    /// The banner cannot be closed by hand until the 4-second timer closes it. A count of 1 uses
    /// the singular wording.
    /// </summary>
    private void ShowTextSubmitSuccess(int created)
    {
        _textSuccessDismissCts?.Cancel();
        _textSuccessDismissCts?.Dispose();
        _textSuccessDismissCts = new CancellationTokenSource();

        CreateInfoBar.Title = "Đã gửi thành công";
        CreateInfoBar.Message = created == 1
            ? "Đã gửi thành công 1 tác vụ. Hệ thống sẽ tự động xử lý."
            : $"Đã gửi thành công {created} tác vụ. Hệ thống sẽ tự động xử lý.";
        CreateInfoBar.Severity = InfoBarSeverity.Success;
        CreateInfoBar.IsClosable = false;
        CreateInfoBar.IsOpen = true;

        _ = AutoDismissTextSuccessAsync(_textSuccessDismissCts.Token);
    }

    /// <summary>
    /// Restores IsClosable when closing, because ShowTextSubmitSuccess turned it off.
    /// </summary>
    private async Task AutoDismissTextSuccessAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(4), cancellationToken);
            if (!cancellationToken.IsCancellationRequested)
            {
                CreateInfoBar.IsOpen = false;
                CreateInfoBar.IsClosable = true;
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Turns CRLF and lone CR into LF, then splits, trims and drops blank lines. Example:
    /// "a\r\n\r\n  b \rc" gives ["a", "b", "c"]; null gives an empty array.
    /// </summary>
    private static string[] ParsePrompts(string? value)
        => (value ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Tries Veo3-{jobId}.mp4 first; if that file exists, the local time to the second is appended.
    /// </summary>
    private static string BuildUniqueVideoPath(string folder, string jobId)
    {
        var path = Path.Combine(folder, $"Veo3-{jobId}.mp4");
        if (!File.Exists(path)) return path;
        return Path.Combine(folder, $"Veo3-{jobId}-{DateTime.Now:yyyyMMdd-HHmmss}.mp4");
    }

    /// <summary>
    /// The request ID is cut to 12 characters and the ordinal padded to three digits. Example:
    /// ordinal 7 gives "CharacterSync-&lt;id&gt;-007.mp4", with a timestamp added only if that file
    /// already exists.
    /// </summary>
    private static string BuildUniqueCharacterVideoPath(string folder, string requestId, int ordinal)
    {
        var shortRequest = requestId.Length <= 12 ? requestId : requestId[..12];
        var path = Path.Combine(folder, $"CharacterSync-{shortRequest}-{ordinal:000}.mp4");
        if (!File.Exists(path)) return path;
        return Path.Combine(folder, $"CharacterSync-{shortRequest}-{ordinal:000}-{DateTime.Now:yyyyMMdd-HHmmss}.mp4");
    }

    /// <summary>
    /// Uses 1024-based units with up to two decimals. Example: 1536 gives "1.5 KB", and 1048576
    /// gives "1 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024d:0.##} KB";
        return $"{bytes / 1024d / 1024d:0.##} MB";
    }
}
