/*
 * Part of the partial main window that declares shared state: nullable control references, the API
 * client, a character sync queue, and the flags and cancellation sources the window's other parts
 * read and update.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Veo3Automation.Client.Api;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Veo3Automation.Contracts;

namespace Veo3Automation.Client;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// These control fields start as null, so any code that reads them must handle the case where
    /// they have not been assigned yet.
    /// </summary>
    private ToggleButton? NavImageButton;
    private Grid? ImagePagePanel;
    private InfoBar? ImageInfoBar;
    private Button? ChooseImageBatchButton;
    private TextBlock? ImageDraftCountText;
    private TextBlock? ImagePromptCountText;
    private TextBlock? ImagePairCountText;
    private StackPanel? ImageDraftEditorPanel;
    private Border? ImageDraftEmptyState;
    private ScrollViewer? ImageDraftEditorScroll;
    private TextBlock? ImageValidationText;
    private Button? QueueImageToVideoButton;
    private Button? ImageRefreshButton;
    private Button? ImageClearRequestsButton;
    private StackPanel? ImageLiveRequestPanel;
    /// <summary>
    /// Keeping the source in a field lets other members cancel it later; it is null until assigned.
    /// </summary>
    private CancellationTokenSource? _imageSuccessDismissCts;
    private TextBlock? ImageSummaryText;
    private TextBlock? ImageLocalCountText;
    private TextBlock? ImageServerActiveCountText;
    private TextBlock? ImageCompletedCountText;
    private TextBlock? ImageFailedCountText;
    private ListView? ImageDraftListView;
    private ListView? ImageRequestsListView;
    private ListView? ImageItemsListView;
    private Button? ImagePreviewButton;
    private Button? ImageDownloadButton;
    private string? _activeCharacterRequestKey;
    /// <summary>
    /// Readonly and initialized empty, so the reference is never null or replaced, though its
    /// entries can still change in place.
    /// </summary>
    private readonly List<CharacterSyncLocalQueueEntry> _characterLocalQueue = [];
    private Veo3ApiClient? _api;
    private bool _busy;
    private string? _selectedCharacterImagePath;
    private CancellationTokenSource? _textSuccessDismissCts;
    private bool _imageUiBuilt;
    private bool _characterPromptsChecked;
    private bool _characterUpdatingFromCards;
    private bool _characterEditingCards;
    private CancellationTokenSource? _characterSuccessDismissCts;
}
