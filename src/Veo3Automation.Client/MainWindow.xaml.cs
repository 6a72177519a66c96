/*
 * Main window of the client: it restores saved settings, binds the job and character lists, and
 * keeps them current by polling the server. Connecting builds a fresh API client, checks server
 * health, saves the connection and starts a 5-second timer. Each timer tick or manual refresh runs
 * one shared pass over runtime status, text jobs, the image-to-video queue and the character sync
 * queue. Text jobs are merged into the bound collection in place, and a saved cutoff time hides
 * finished jobs that were created before the user cleared history. The image-to-video page is
 * built later, when the root element loads, so its controls can be null before then.
 */
using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Veo3Automation.Client.Api;
using Veo3Automation.Contracts;
using Windows.Graphics;
using WinRT.Interop;

namespace Veo3Automation.Client;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Does nothing while ImageLocalCountText is null, which is the case until the deferred image
    /// page build has run.
    /// </summary>
    private void UpdateImageLocalQueueSummary()
    {
        if (ImageLocalCountText is null)
        {
            return;
        }

        // Only entries still waiting locally or being released count; the terminal phases
        // Completed, Failed and NeedsReview are excluded.
        int count = _imageLocalQueue.Count(x => x.Phase is ImageToVideoLocalPhase.LocalQueued or ImageToVideoLocalPhase.Releasing);
        SetTextIfChanged(ImageLocalCountText, count.ToString());
    }

    /// <summary>
    /// A local entry in one of these three phases needs no further processing.
    /// </summary>
    private static bool IsImageLocalTerminal(ImageToVideoLocalPhase phase)
        => phase is ImageToVideoLocalPhase.Completed or ImageToVideoLocalPhase.Failed or ImageToVideoLocalPhase.NeedsReview;

    /// <summary>
    /// Server-side counterpart of IsImageLocalTerminal, covering the same three outcomes for a
    /// request status.
    /// </summary>
    private static bool IsImageRemoteTerminal(ImageToVideoRequestStatus status)
        => status is ImageToVideoRequestStatus.Completed or ImageToVideoRequestStatus.Failed or ImageToVideoRequestStatus.NeedsReview;


    /// <summary>
    /// Maps a request id, compared ordinally, to the card rendered for it and the signature string
    /// stored with that card.
    /// </summary>
    private readonly Dictionary<string, (Microsoft.UI.Xaml.Controls.Border Card, string Signature)> _imageRenderedRequests =
        new(StringComparer.Ordinal);
    private DateTime _imageHistoryCutoffUtc = DateTime.MinValue;

    private readonly Dictionary<int, Microsoft.UI.Xaml.Controls.TextBox> _imageDraftPromptEditors = new();
    private readonly ObservableCollection<ImageToVideoDraftImage> _imageDraftImages = new();
    private readonly ObservableCollection<ImageToVideoRequestViewModel> _imageRequests = new();
    private readonly ObservableCollection<ImageToVideoItemViewModel> _imageItems = new();
    private readonly ImageToVideoLocalQueueStore _imageQueueStore = new();
    /// <summary>
    /// A single-slot semaphore acting as an async lock for the image local queue; it is disposed
    /// when the window closes.
    /// </summary>
    private readonly SemaphoreSlim _imageQueueGate = new(1, 1);
    private List<ImageToVideoLocalQueueEntry> _imageLocalQueue = new();
    private readonly ObservableCollection<JobViewModel> _jobs = new();
    private readonly ObservableCollection<CharacterSyncRequestViewModel> _characterRequests = new();
    private ObservableCollection<CharacterSyncItemViewModel> _characterItems = new();
    private readonly Dictionary<string, ObservableCollection<CharacterSyncItemViewModel>> _characterItemCaches = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _characterSelectedOrdinals = new(StringComparer.Ordinal);
    private readonly ObservableCollection<CharacterPromptPreviewItem> _characterPromptPreviewItems = new();
    private readonly DispatcherTimer _pollTimer = new();
    /// <summary>
    /// Holds the refresh most recently started by the poll timer. It starts already completed, so
    /// the first tick and a first Connect do not wait.
    /// </summary>
    private Task _pollRefresh = Task.CompletedTask;
    private readonly CharacterSyncLocalQueueStore _characterQueueStore = new();
    private readonly SemaphoreSlim _characterQueueGate = new(1, 1);
    /// <summary>
    /// Loaded during field initialization, so the hidden ids are available before the constructor
    /// body runs.
    /// </summary>
    private readonly HashSet<string> _characterHiddenRequestIds = LoadCharacterHiddenIds();
    private readonly VideoAutoDownloadStore _videoAutoDownloadStore = new();
    private readonly SemaphoreSlim _autoDownloadGate = new(1, 1);
    private string _videoSaveFolder = ClientSettingsStore.DefaultVideoSaveFolder;
    /// <summary>
    /// Replaced by the saved value in the constructor and again whenever the folder or connection
    /// is saved.
    /// </summary>
    private DateTime _autoDownloadStartUtc = DateTime.UtcNow;
    /// <summary>
    /// With DateTime.MinValue every job passes the cutoff, so nothing is hidden until history is
    /// cleared once.
    /// </summary>
    private DateTime _textHistoryClearedBeforeUtc = DateTime.MinValue;
    private static string CharacterHiddenIdsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Veo3Automation", "Client", "CharacterSyncHiddenRequestIds.json");

    /// <summary>
    /// A missing file, a read or parse error, or a JSON null all produce an empty ordinal set;
    /// errors are swallowed.
    /// </summary>
    private static HashSet<string> LoadCharacterHiddenIds()
    {
        try
        {
            if (File.Exists(CharacterHiddenIdsPath))
            {
                return new HashSet<string>(System.Text.Json.JsonSerializer.Deserialize<string[]>(File.ReadAllText(CharacterHiddenIdsPath)) ?? [], StringComparer.Ordinal);
            }
        }
        catch
        {
        }

        return new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Writes the sorted ids to a temp file and then moves it over the real path with overwrite. A
    /// failed write therefore leaves the previous file untouched. Exceptions are not caught here
    /// and reach the caller.
    /// </summary>
    private void SaveCharacterHiddenIds()
    {
        string path = CharacterHiddenIdsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = path + ".tmp";
        File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(_characterHiddenRequestIds.OrderBy(x => x).ToArray()));
        File.Move(temp, path, true);
    }

    private readonly List<TextBox> _characterCardEditors = new();

    /// <summary>
    /// InitializeComponent must run before any named control is used. Settings are restored before
    /// the lists are bound, and the initial state updates run last, once everything they touch
    /// exists.
    /// </summary>
    public MainWindow()
    {
        StartupDiagnostics.Write("MainWindow constructor entered");
        InitializeComponent();
        StartupDiagnostics.Write("MainWindow.InitializeComponent PASS");
        ConfigureInitialWindowLayout();
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);

        ClientSettings settings = ClientSettingsStore.Load();
        ServerUrlTextBox.Text = settings.ServerUrl;
        ApiKeyPasswordBox.Password = settings.ApiKey;
        _videoSaveFolder = settings.VideoSaveFolder;
        _autoDownloadStartUtc = settings.AutoDownloadStartUtc;
        _textHistoryClearedBeforeUtc = settings.TextHistoryClearedBeforeUtc;
        VideoSaveFolderTextBox.Text = _videoSaveFolder;
        VideoFolderStatusText.Text = "Đang tự động lưu video mới vào: " + _videoSaveFolder;
        // The character queue is kept oldest first by CreatedAtUtc.
        _characterLocalQueue = _characterQueueStore.Load().OrderBy(x => x.CreatedAtUtc).ToList();

        JobsListView.ItemsSource = _jobs;
        CharacterRequestsListView.ItemsSource = _characterRequests;
        CharacterItemsListView.ItemsSource = _characterItems;
        JobsListView.ItemTemplate = CreateJobItemTemplate();
        CharacterRequestsListView.ItemTemplate = CreateCharacterSyncRequestTemplate();
        CharacterItemsListView.ItemTemplate = CreateCharacterSyncItemTemplate();
        // ContainerContentChanging fires each time a list container is prepared for an item, so
        // the button hook is applied to recycled containers as well.
        JobsListView.ContainerContentChanging += (_, args) => HookItemButton(args, JobPreviewButton_Click);
        CharacterItemsListView.ContainerContentChanging += (_, args) => HookItemButton(args, CharacterItemInlinePreviewButton_Click);
        CharacterPromptPreviewList.ItemsSource = _characterPromptPreviewItems;
        PromptTextBox.TextChanged += PromptTextBox_TextChanged;

        // ImageToVideo page fields do not exist until BuildImageToVideoUi() runs later.
        // Do not call BuildImageToVideoUi() or InitializeImageToVideoClientState() here.
        if (Content is FrameworkElement rootElement)
        {
            // The image page is built only after the root has loaded; if Content is not a
            // FrameworkElement, the page is never built.
            rootElement.Loaded += MainRoot_Loaded;
        }
        else
        {
            StartupDiagnostics.Write("WARN Window.Content is not FrameworkElement; Image UI deferred build cannot be hooked");
        }

        _pollTimer.Interval = TimeSpan.FromSeconds(5);
        _pollTimer.Tick += PollTimer_Tick;
        // Stops polling and releases the API client and the gates. The success-dismiss token
        // sources are cancelled before they are disposed, and they may be null if never created.
        Closed += (_, _) =>
        {
            _pollTimer.Stop();
            _api?.Dispose();
            _characterQueueGate.Dispose();
            _imageQueueGate.Dispose();
            _textSuccessDismissCts?.Cancel();
            _textSuccessDismissCts?.Dispose();
            _characterSuccessDismissCts?.Cancel();
            _characterSuccessDismissCts?.Dispose();
            _autoDownloadGate.Dispose();
        };

        SetConnectionState(false, "Chưa kết nối");
        ShowSettingsPage();
        UpdatePromptCount();
        UpdateCharacterInputState();
        UpdateCharacterLocalQueueSummary();
    }

    /// <summary>
    /// Loaded can fire more than once. The flag is set only after both steps succeed, so a build
    /// that throws is logged and attempted again on the next Loaded.
    /// </summary>
    private void MainRoot_Loaded(object sender, RoutedEventArgs e)
    {
        if (_imageUiBuilt) return;

        try
        {
            StartupDiagnostics.Write("Image UI deferred build entered after root Loaded");
            BuildImageToVideoUi();
            InitializeImageToVideoClientState();
            _imageUiBuilt = true;
            StartupDiagnostics.Write("Image UI deferred build PASS");
        }
        catch (Exception ex)
        {
            StartupDiagnostics.WriteException("Image UI deferred build", ex);
        }
    }

    /// <summary>
    /// Sizes the window to 1920x1080 and centres it in the display's work area, falling back to the
    /// primary display. With a 2560x1440 work area at (0,0), it is placed at x=320, y=180. In a
    /// work area narrower than 1920, Math.Max clamps the offset to 0, so the window starts at the
    /// work area's left edge. Any failure is ignored and the default placement is kept.
    /// </summary>
    private void ConfigureInitialWindowLayout()
    {
        try
        {
            var handle = WindowNative.GetWindowHandle(this);
            var id = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(handle);
            var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(id);
            appWindow.Resize(new SizeInt32(1920, 1080));

            var display = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(
                id, Microsoft.UI.Windowing.DisplayAreaFallback.Primary);
            int x = display.WorkArea.X + Math.Max(0, (display.WorkArea.Width - 1920) / 2);
            int y = display.WorkArea.Y + Math.Max(0, (display.WorkArea.Height - 1080) / 2);
            appWindow.Move(new PointInt32(x, y));
        }
        catch
        {
        }
    }

    private void NavTextButton_Click(object sender, RoutedEventArgs e) => ShowTextPage();
    private void NavCharacterButton_Click(object sender, RoutedEventArgs e) => ShowCharacterPage();
    private void NavSettingsButton_Click(object sender, RoutedEventArgs e) => ShowSettingsPage();

    /// <summary>
    /// Each Show*Page method makes exactly one panel visible and checks the matching nav button.
    /// The image panel and button are null-checked because they exist only after the deferred
    /// build.
    /// </summary>
    private void ShowTextPage()
    {
        MainTabView.SelectedIndex = 0;
        TextPagePanel.Visibility = Visibility.Visible;
        if (ImagePagePanel is not null) ImagePagePanel.Visibility = Visibility.Collapsed;
        CharacterPagePanel.Visibility = Visibility.Collapsed;
        SettingsPagePanel.Visibility = Visibility.Collapsed;
        NavTextButton.IsChecked = true;
        if (NavImageButton is not null) NavImageButton.IsChecked = false;
        NavCharacterButton.IsChecked = false;
        NavSettingsButton.IsChecked = false;
        PageTitleText.Text = "Text → Video";
        PageSubtitleText.Text = string.Empty;
        PageHeaderIcon.Glyph = "\uE714"; // Video
    }

    private void ShowCharacterPage()
    {
        MainTabView.SelectedIndex = 1;
        TextPagePanel.Visibility = Visibility.Collapsed;
        if (ImagePagePanel is not null) ImagePagePanel.Visibility = Visibility.Collapsed;
        CharacterPagePanel.Visibility = Visibility.Visible;
        SettingsPagePanel.Visibility = Visibility.Collapsed;
        NavTextButton.IsChecked = false;
        if (NavImageButton is not null) NavImageButton.IsChecked = false;
        NavCharacterButton.IsChecked = true;
        NavSettingsButton.IsChecked = false;
        PageTitleText.Text = "Đồng bộ nhân vật";
        PageSubtitleText.Text = "Tạo nhiều video nhất quán từ 1 ảnh nhân vật và danh sách prompt.";
        PageHeaderIcon.Glyph = "\uE77B"; // Contact / Person
    }

    /// <summary>
    /// Unlike the other two pages, this one leaves MainTabView.SelectedIndex unchanged.
    /// </summary>
    private void ShowSettingsPage()
    {
        TextPagePanel.Visibility = Visibility.Collapsed;
        if (ImagePagePanel is not null) ImagePagePanel.Visibility = Visibility.Collapsed;
        CharacterPagePanel.Visibility = Visibility.Collapsed;
        SettingsPagePanel.Visibility = Visibility.Visible;
        NavTextButton.IsChecked = false;
        if (NavImageButton is not null) NavImageButton.IsChecked = false;
        NavCharacterButton.IsChecked = false;
        NavSettingsButton.IsChecked = true;
        PageTitleText.Text = "Cấu hình";
        PageSubtitleText.Text = "Thiết lập kết nối Server, API key và thư mục tự động lưu video của Client.";
        PageHeaderIcon.Glyph = "\uE713"; // Settings
    }


    /// <summary>
    /// A desktop WinUI picker must be tied to the window handle before use. The chosen path only
    /// fills the text box; cancelling returns null and leaves the text as it was. Nothing is saved
    /// until SaveVideoFolderButton_Click runs.
    /// </summary>
    private async void BrowseVideoFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new Windows.Storage.Pickers.FolderPicker();
            picker.FileTypeFilter.Add("*");
            var handle = WindowNative.GetWindowHandle(this);
            InitializeWithWindow.Initialize(picker, handle);
            var folder = await picker.PickSingleFolderAsync();
            if (folder is not null)
            {
                VideoSaveFolderTextBox.Text = folder.Path;
            }
        }
        catch (Exception ex)
        {
            VideoFolderStatusText.Text = "Không mở được hộp thoại chọn thư mục: " + ex.Message;
        }
    }

    /// <summary>
    /// Normalizes the folder and creates it. A uniquely named probe file is written and then
    /// deleted to prove the folder accepts writes, and only then is the folder persisted. Any
    /// failure, the probe included, is shown and leaves _videoSaveFolder unchanged.
    /// </summary>
    private void SaveVideoFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string folder = ClientSettingsStore.NormalizeVideoSaveFolder(VideoSaveFolderTextBox.Text);
            Directory.CreateDirectory(folder);

            string probePath = Path.Combine(folder, $".veo3-write-test-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probePath, "ok");
            File.Delete(probePath);

            // Both the folder and AutoDownloadStartUtc are taken from the settings that were
            // returned, not from local values.
            ClientSettings saved = ClientSettingsStore.SaveVideoFolder(folder);
            _videoSaveFolder = saved.VideoSaveFolder;
            _autoDownloadStartUtc = saved.AutoDownloadStartUtc;
            VideoSaveFolderTextBox.Text = _videoSaveFolder;
            VideoFolderStatusText.Text = "Đã lưu. Video hoàn thành mới sẽ tự động tải về: " + _videoSaveFolder;
            FooterStatusText.Text = "Đã lưu thư mục video: " + _videoSaveFolder;
        }
        catch (Exception ex)
        {
            VideoFolderStatusText.Text = "Không lưu được thư mục: " + ex.Message;
        }
    }

    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        await RunBusyAsync(async () =>
        {
            // A refresh that the poll timer started finishes with the client it is using before that client goes.
            await Task.WhenAny(_pollRefresh);
            // _api is cleared before the new client is constructed. If the constructor throws,
            // _api stays null and the other handlers that check for null stay inert.
            _api?.Dispose();
            _api = null;
            _api = new Veo3ApiClient(ServerUrlTextBox.Text, ApiKeyPasswordBox.Password);
            var health = await _api.GetHealthAsync();
            // The status is compared case-insensitively. Any other value throws, so the connection
            // is not saved and polling is not started.
            if (!string.Equals(health.Status, "ok", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Server health không ở trạng thái ok.");
            }

            ClientSettings saved = ClientSettingsStore.SaveConnection(
                ServerUrlTextBox.Text.Trim(), ApiKeyPasswordBox.Password.Trim());
            _videoSaveFolder = saved.VideoSaveFolder;
            _autoDownloadStartUtc = saved.AutoDownloadStartUtc;
            SetConnectionState(true, "Đã kết nối");
            // Polling starts only after a successful health check and save.
            _pollTimer.Start();
            await RefreshAllCoreAsync();
        });
    }

    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        if (_api is null || _busy) return;
        // Empty or oversized batches are rejected before the busy run starts, so no request is
        // sent.
        var prompts = ParsePrompts(PromptTextBox.Text);
        if (prompts.Length == 0)
        {
            ShowInfo(CreateInfoBar, "Chưa có prompt", "Nhập ít nhất một prompt.", InfoBarSeverity.Warning);
            return;
        }
        if (prompts.Length > ArchitectureInfo.TextToVideoMaxBatchSize)
        {
            ShowInfo(CreateInfoBar, "Quá số lượng", "Mỗi lần gửi tối đa 10 prompt.", InfoBarSeverity.Warning);
            return;
        }

        await RunBusyAsync(async () =>
        {
            int created = 0;
            // Prompts are sent one at a time, each with a new "client-" plus 32-hex-digit request
            // id. Only results with Created true are counted: three prompts with one not created
            // report 2.
            foreach (var prompt in prompts)
            {
                string requestId = "client-" + Guid.NewGuid().ToString("N");
                var result = await _api.CreateTextToVideoJobAsync(prompt, requestId);
                if (result.Created)
                {
                    created++;
                }
            }

            // The box is cleared only after every prompt was sent; if a call throws midway, the
            // text is kept.
            PromptTextBox.Text = string.Empty;
            ShowTextSubmitSuccess(created);
            FooterStatusText.Text = $"Đã gửi thành công {created} tác vụ. Hệ thống sẽ tự động xử lý.";
            await RefreshAllCoreAsync();
        });
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        if (_api is null || _busy) return;
        await RunBusyAsync(RefreshAllCoreAsync);
    }

    private async void CharacterRefreshButton_Click(object sender, RoutedEventArgs e)
    {
        if (_api is null || _busy) return;
        await RunBusyAsync(RefreshAllCoreAsync);
    }

    private async void PollTimer_Tick(object? sender, object e)
    {
        // Skips a tick while a user action runs or a previous poll refresh is still running, so
        // timer refreshes never overlap.
        if (_api is null || _busy || !_pollRefresh.IsCompleted) return;
        try
        {
            // The task is stored before it is awaited, so ConnectButton_Click can wait for it
            // before disposing the client.
            await (_pollRefresh = RefreshAllCoreAsync());
        }
        catch (Exception ex)
        {
            // The timer keeps running after an error, so the next tick tries again.
            FooterStatusText.Text = "Polling lỗi: " + ex.Message;
            ServerHealthText.Text = "Offline";
            ServerHealthDot.Fill = new SolidColorBrush(Microsoft.UI.Colors.OrangeRed);
        }
    }

    /// <summary>
    /// The steps run strictly in sequence. An exception in any step skips the remaining ones, and
    /// the footer timestamp is updated only when every step succeeds.
    /// </summary>
    private async Task RefreshAllCoreAsync()
    {
        if (_api is null) return;

        var status = await _api.GetRuntimeStatusAsync();
        ApplyRuntimeStatus(status);
        await RefreshTextJobsCoreAsync();
        await ProcessImageToVideoLocalQueueAsync();
        await RefreshImageToVideoCoreAsync();
        await ProcessCharacterSyncLocalQueueAsync();
        await RefreshCharacterSyncCoreAsync();
        FooterStatusText.Text = $"Cập nhật lúc {DateTime.Now:HH:mm:ss}";
    }

    private async Task RefreshTextJobsCoreAsync()
    {
        if (_api is null) return;
        // Asks for up to 200 jobs.
        var jobs = await _api.GetMyJobsAsync(200);
        // Auto-download is given the full list, including jobs hidden by the cleared-history
        // cutoff.
        await AutoDownloadTextJobsAsync(jobs);
        // A job is shown if it was created after the cutoff or is not yet terminal. With a cutoff
        // of 10:00, a job completed from 09:00 is hidden, while a job still queued from 09:00 is
        // shown.
        JobDto[] visibleJobs = jobs
            .Where(job => job.CreatedAtUtc > _textHistoryClearedBeforeUtc || !IsTerminalTextStatus(job.Status))
            .OrderByDescending(job => job.CreatedAtUtc)
            .ToArray();
        SyncTextJobCollection(visibleJobs);
        int queuedCount = visibleJobs.Count(job => job.Status is JobStatus.Queued or JobStatus.Batching);
        // Active means not terminal and not waiting in Queued or Batching.
        int activeCount = visibleJobs.Count(job => !IsTerminalTextStatus(job.Status) && job.Status is not JobStatus.Queued and not JobStatus.Batching);
        int completedCount = visibleJobs.Count(job => job.Status == JobStatus.Completed);
        int failedCount = visibleJobs.Count(job => job.Status == JobStatus.Failed);
        int manualCount = visibleJobs.Count(job => job.Status == JobStatus.NeedsReview);
        QueuedCountText.Text = queuedCount.ToString();
        ActiveCountText.Text = activeCount.ToString();
        CompletedCountText.Text = completedCount.ToString();
        FailedCountText.Text = failedCount.ToString();
        JobsSummaryText.Text = manualCount > 0
            ? $"Tổng {visibleJobs.Length} · Chờ {queuedCount} · Đang xử lý {activeCount} · Hoàn thành {completedCount} · Thất bại {failedCount} · Cần kiểm tra {manualCount}"
            : $"Tổng {visibleJobs.Length} · Chờ {queuedCount} · Đang xử lý {activeCount} · Hoàn thành {completedCount} · Thất bại {failedCount}";
        // History can be cleared only when jobs are shown and all of them are finished.
        ClearTextHistoryButton.IsEnabled = _api is not null && visibleJobs.Length > 0 && visibleJobs.All(job => IsTerminalTextStatus(job.Status));
        UpdateSelectedActions();
    }

    /// <summary>
    /// Reconciles _jobs with latestJobs without rebuilding it, so existing view models and list
    /// containers are reused. It first removes ids that are gone. Then, for each position, it
    /// inserts a new view model or updates the existing one and moves it into place. Example:
    /// [A,B,C] with latest [C,A] becomes [A,C] after removal, then C moves to 0, giving [C,A].
    /// </summary>
    private void SyncTextJobCollection(IReadOnlyList<JobDto> latestJobs)
    {
        var latestIds = latestJobs.Select(job => job.JobId).ToHashSet(StringComparer.Ordinal);
        for (int index = _jobs.Count - 1; index >= 0; index--)
        {
            if (!latestIds.Contains(_jobs[index].JobId))
            {
                _jobs.RemoveAt(index);
            }
        }

        for (int index = 0; index < latestJobs.Count; index++)
        {
            var job = latestJobs[index];
            int existingIndex = -1;
            for (int cursor = 0; cursor < _jobs.Count; cursor++)
            {
                if (string.Equals(_jobs[cursor].JobId, job.JobId, StringComparison.Ordinal))
                {
                    existingIndex = cursor;
                    break;
                }
            }

            if (existingIndex < 0)
            {
                // Inserting at index keeps the first index+1 items in latest order.
                _jobs.Insert(index, new JobViewModel(job));
                continue;
            }

            _jobs[existingIndex].UpdateFrom(job);
            if (existingIndex != index)
            {
                _jobs.Move(existingIndex, index);
            }
        }
    }

    private static bool IsTerminalTextStatus(JobStatus status)
        => status is JobStatus.Completed or JobStatus.Failed or JobStatus.NeedsReview;

    /// <summary>
    /// Refuses while any shown job is unfinished. Otherwise it records the current time as the
    /// cutoff and persists it, so it survives restarts. Later refreshes then hide finished jobs
    /// created before that time, while new or unfinished jobs still appear.
    /// </summary>
    private void ClearTextHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        if (_jobs.Any(job => !IsTerminalTextStatus(job.Status)))
        {
            FooterStatusText.Text = "Không thể xóa khi còn tác vụ Text → Video đang chờ hoặc đang xử lý.";
            return;
        }

        // With nothing shown there is no cutoff to record; the button is only disabled.
        if (_jobs.Count == 0)
        {
            ClearTextHistoryButton.IsEnabled = false;
            return;
        }

        _textHistoryClearedBeforeUtc = DateTime.UtcNow;
        ClientSettingsStore.SaveTextHistoryClearedBefore(_textHistoryClearedBeforeUtc);
        _jobs.Clear();
        JobsListView.SelectedItem = null;
        QueuedCountText.Text = "0";
        ActiveCountText.Text = "0";
        CompletedCountText.Text = "0";
        FailedCountText.Text = "0";
        JobsSummaryText.Text = "Tổng 0 · Chờ 0 · Đang xử lý 0 · Hoàn thành 0 · Thất bại 0";
        ClearTextHistoryButton.IsEnabled = false;
        UpdateSelectedActions();
        FooterStatusText.Text = "Đã xóa lịch sử Text → Video đang hiển thị trên Client này.";
    }
}
