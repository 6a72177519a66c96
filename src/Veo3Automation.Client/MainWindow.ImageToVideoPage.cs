/*
 * Builds the Image → Video page of the main window in code and hooks it into the existing
 * navigation, along with helpers that read the prompts typed for each drafted image.
 * BuildImageToVideoUi creates the nav toggle and places it right after the text-page button. It
 * then adds a hidden two-column grid beside the text page, with an input card on the left and a
 * request-tracking card on the right. The small static factories build the cards, badges, pills,
 * counters and list surfaces, and they all color through GetBrush, which prefers application
 * resources and falls back to fixed colors. BuildImageToVideoUi must run before
 * InitializeImageToVideoClientState, because the latter assigns sources to list views the former
 * creates.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Text;
using Windows.Storage;
using Windows.Storage.Pickers;
using Velopack;
using Velopack.Sources;
using Windows.System;
using Windows.Graphics;
using WinRT.Interop;
using Microsoft.UI.Windowing;
using Microsoft.UI;

namespace Veo3Automation.Client;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Outer card shared by both page columns; its background comes from the CardBrush key, which
    /// has no fixed entry in GetBrush, so without that resource it gets the default fallback color.
    /// </summary>
    private static Border CreateImageCard()
        => new()
        {
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(16),
            BorderThickness = new Thickness(1),
            BorderBrush = GetBrush("CardStrokeBrush"),
            Background = GetBrush("CardBrush")
        };

    /// <summary>
    /// Builds a 34 px rounded square holding an icon, plus a small numbered dot pinned to its
    /// top-right corner.
    /// </summary>
    private static Border CreateStepBadge(string number, string glyph)
    {
        var badge = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(10), Background = GetBrush("AccentBlueSoftBrush") };
        var stack = new Grid();
        stack.Children.Add(new FontIcon { Glyph = glyph, FontSize = 15, Foreground = GetBrush("AccentBlueBrush"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        // With CornerRadius 8 on a 15 px box the dot is drawn as a circle; the negative top and
        // right margins push it 4 px past the badge edge so it overlaps the corner.
        var marker = new Border { Width = 15, Height = 15, CornerRadius = new CornerRadius(8), Background = GetBrush("AccentBlueBrush"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, -4, -4, 0) };
        marker.Child = new TextBlock { Text = number, Foreground = GetBrush("WhiteBrush"), FontSize = 8, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(marker);
        badge.Child = stack;
        return badge;
    }

    /// <summary>
    /// Small secondary-colored label; the three draft counters are created with empty text and
    /// filled in later by whatever updates them.
    /// </summary>
    private static TextBlock CreatePillText(string text)
        => new()
        {
            Text = text,
            FontSize = 11,
            Foreground = GetBrush("TextSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };

    /// <summary>
    /// The style is applied before content is set; if the key is missing from resources, ApplyStyle
    /// leaves the button on its default style.
    /// </summary>
    private static Button CreateIconButton(string glyph, string text, string styleKey)
    {
        var button = new Button();
        ApplyStyle(button, styleKey);
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(new FontIcon { Glyph = glyph, FontSize = 13 });
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        button.Content = panel;
        return button;
    }

    /// <summary>
    /// Non-editable info tile: icon in an auto-width column and three stacked lines (label, value,
    /// detail) in a star column that wraps long text.
    /// </summary>
    private static Border CreateReadOnlySetting(string glyph, string label, string value, string detail)
    {
        var root = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(11), Background = GetBrush("CardSubtleBrush"), BorderBrush = GetBrush("CardStrokeBrush"), BorderThickness = new Thickness(1) };
        var grid = new Grid { ColumnSpacing = 9 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var iconHost = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(9), Background = GetBrush("AccentBlueSoftBrush") };
        iconHost.Child = new FontIcon { Glyph = glyph, FontSize = 13, Foreground = GetBrush("AccentBlueBrush"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(iconHost);
        var copy = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        copy.Children.Add(new TextBlock { Text = label, Foreground = GetBrush("TextSecondaryBrush"), FontSize = 10 });
        copy.Children.Add(new TextBlock { Text = value, FontWeight = FontWeights.SemiBold, FontSize = 12, TextWrapping = TextWrapping.Wrap });
        copy.Children.Add(new TextBlock { Text = detail, Foreground = GetBrush("TextSecondaryBrush"), FontSize = 9, TextWrapping = TextWrapping.Wrap });
        // Without this the copy panel would sit in column 0 on top of the icon.
        Grid.SetColumn(copy, 1);
        grid.Children.Add(copy);
        root.Child = grid;
        return root;
    }

    /// <summary>
    /// Mutates the caller's TextBlock in place rather than creating one, so the field passed in
    /// (for example ImageLocalCountText) stays the live reference whose Text is updated later.
    /// </summary>
    private static Border MakeImageCounter(string label, TextBlock value, string foregroundKey, string backgroundKey)
    {
        value.FontSize = 21;
        value.FontWeight = FontWeights.SemiBold;
        value.Foreground = GetBrush(foregroundKey);
        var panel = new StackPanel { Spacing = 2 };
        panel.Children.Add(new TextBlock { Text = label, FontSize = 10, Foreground = GetBrush("TextSecondaryBrush") });
        panel.Children.Add(value);
        return new Border { Background = GetBrush(backgroundKey), CornerRadius = new CornerRadius(11), Padding = new Thickness(11, 8, 11, 8), Child = panel };
    }

    /// <summary>
    /// Returns a Border whose Child is a two-row Grid with the header in row 0;
    /// CreateImageListSurface depends on that shape when it casts Child to Grid and places a list
    /// in the star-sized row 1.
    /// </summary>
    private static Border CreateListSurface(string title, string subtitle)
    {
        var host = new Border { CornerRadius = new CornerRadius(12), BorderBrush = GetBrush("CardStrokeBrush"), BorderThickness = new Thickness(1), Background = GetBrush("CardSubtleBrush"), Padding = new Thickness(11) };
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var header = new StackPanel { Spacing = 2 };
        header.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 13 });
        header.Children.Add(new TextBlock { Text = subtitle, Foreground = GetBrush("TextSecondaryBrush"), FontSize = 10 });
        grid.Children.Add(header);
        host.Child = grid;
        return host;
    }

    /// <summary>
    /// Constructs every control of the image page, assigns the page's control fields and inserts
    /// the page into the visual tree; it only builds and wires events, it loads no data.
    /// </summary>
    private void BuildImageToVideoUi()
    {
        NavImageButton = new ToggleButton { Content = "Image → Video", HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
        NavImageButton.Click += NavImageButton_Click;
        // Casting Parent to Panel assumes NavTextButton lives directly in a panel; any other
        // parent throws InvalidCastException here.
        var navPanel = (Panel)NavTextButton.Parent;
        // Inserting at IndexOf + 1 places the new toggle immediately after the text-page button
        // whatever else the panel holds.
        navPanel.Children.Insert(navPanel.Children.IndexOf(NavTextButton) + 1, NavImageButton);

        // Starts collapsed; ShowImagePage is what makes it visible.
        ImagePagePanel = new Grid { ColumnSpacing = 16, Visibility = Visibility.Collapsed };
        ImagePagePanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ImagePagePanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ((Panel)TextPagePanel.Parent).Children.Add(ImagePagePanel);

        // Step 1: images and one prompt per image.
        ChooseImageBatchButton = CreateIconButton("\uE8E5", "Chọn ảnh", "AccentButtonStyle");
        ChooseImageBatchButton.Click += ImagePickImagesButton_Click;
        var clearAllButton = CreateIconButton("\uE74D", "Xóa tất cả", "SecondaryActionButtonStyle");
        clearAllButton.Click += ClearAllImageDraftsButton_Click;
        ImageDraftCountText = CreatePillText(string.Empty);
        ImagePromptCountText = CreatePillText(string.Empty);
        ImagePairCountText = CreatePillText(string.Empty);
        ImageDraftEmptyState = new Border
        {
            CornerRadius = new CornerRadius(12), Padding = new Thickness(16), Background = GetBrush("CardSubtleBrush"),
            Child = new TextBlock { Text = "Chưa có ảnh. Chọn tối đa 20 ảnh, mỗi ảnh một prompt.", Foreground = GetBrush("TextSecondaryBrush"), TextWrapping = TextWrapping.Wrap }
        };
        ImageDraftEditorPanel = new StackPanel { Spacing = 8 };
        ImageDraftEditorScroll = new ScrollViewer { Content = ImageDraftEditorPanel, Visibility = Visibility.Collapsed };
        // The draft list is bound to _imageDraftImages here at construction, unlike the request
        // and item lists, which get their sources in InitializeImageToVideoClientState.
        ImageDraftListView = new ListView { ItemsSource = _imageDraftImages, SelectionMode = ListViewSelectionMode.None, MaxHeight = 110 };
        ImageValidationText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        QueueImageToVideoButton = CreateIconButton("\uE724", "Tạo video", "AccentButtonStyle");
        QueueImageToVideoButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        QueueImageToVideoButton.Click += QueueImageToVideoButton_Click;
        ImageInfoBar = new InfoBar();

        // AddImagePageRows assigns rows in argument order, so this grid ends up with rows 0
        // header, 1 buttons and counts, 2 limits tile, 3 empty state, 4 editor scroll, 5 draft
        // list, 6 validation, 7 queue button, 8 info bar.
        var input = new Grid { RowSpacing = 10 };
        AddImagePageRows(input,
            CreateImageStepHeader("1", "\uEB9F", "Chọn ảnh và nhập prompt"),
            CreateImagePageRow(ChooseImageBatchButton, clearAllButton, ImageDraftCountText, ImagePromptCountText, ImagePairCountText),
            CreateReadOnlySetting("\uE946", "Giới hạn", "20 ảnh / request", "Mỗi ảnh tối đa 30 MB, STT prompt theo STT ảnh 001..020."),
            ImageDraftEmptyState, ImageDraftEditorScroll, ImageDraftListView, ImageValidationText, QueueImageToVideoButton, ImageInfoBar);
        // Row 4 is ImageDraftEditorScroll; making it star lets the prompt editors take the
        // leftover height while all other rows stay auto. This must follow AddImagePageRows, since
        // the row definitions do not exist before it runs.
        input.RowDefinitions[4].Height = new GridLength(1, GridUnitType.Star);
        var inputCard = CreateImageCard();
        inputCard.Child = input;
        ImagePagePanel.Children.Add(inputCard);

        // Step 2: requests and their videos.
        ImageRefreshButton = CreateIconButton("\uE72C", "Làm mới", "SecondaryActionButtonStyle");
        ImageRefreshButton.Click += ImageRefreshButton_Click;
        ImageClearRequestsButton = CreateIconButton("\uE74D", "Xóa lịch sử", "SecondaryActionButtonStyle");
        ImageClearRequestsButton.Click += ImageClearRequestsButton_Click;
        // The four counters start at "0" and get their size, weight and colors later when passed
        // to MakeImageCounter.
        ImageLocalCountText = new TextBlock { Text = "0" };
        ImageServerActiveCountText = new TextBlock { Text = "0" };
        ImageCompletedCountText = new TextBlock { Text = "0" };
        ImageFailedCountText = new TextBlock { Text = "0" };
        ImageSummaryText = CreatePillText(string.Empty);
        ImageLiveRequestPanel = new StackPanel { Spacing = 4 };
        // Unlike the draft list, both lists allow single selection because their selection
        // handlers drive what is shown next.
        ImageRequestsListView = new ListView { SelectionMode = ListViewSelectionMode.Single, ItemTemplate = CreateImageToVideoRequestTemplate() };
        ImageRequestsListView.SelectionChanged += ImageRequestsListView_SelectionChanged;
        ImageItemsListView = new ListView { SelectionMode = ListViewSelectionMode.Single, ItemTemplate = CreateImageToVideoItemTemplate() };
        ImageItemsListView.SelectionChanged += ImageItemsListView_SelectionChanged;
        ImagePreviewButton = CreateIconButton("\uE768", "Xem", "SecondaryActionButtonStyle");
        ImagePreviewButton.Click += ImageItemPreviewButton_Click;
        // Preview and download start disabled.
        ImagePreviewButton.IsEnabled = false;
        ImageDownloadButton = CreateIconButton("\uE896", "Tải về", "SecondaryActionButtonStyle");
        ImageDownloadButton.Click += ImageItemDownloadButton_Click;
        ImageDownloadButton.IsEnabled = false;

        var listSurfaces = new Grid { ColumnSpacing = 10 };
        listSurfaces.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        listSurfaces.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Requests go in column 0 by default and videos in column 1, each column taking half the
        // width.
        listSurfaces.Children.Add(CreateImageListSurface("Request", "Chọn một request để xem từng video", ImageRequestsListView));
        var itemSurface = CreateImageListSurface("Video", "Chọn một video để xem hoặc tải", ImageItemsListView);
        Grid.SetColumn(itemSurface, 1);
        listSurfaces.Children.Add(itemSurface);

        // Rows here are 0 header, 1 refresh and clear buttons, 2 counter tiles, 3 summary, 4 live
        // request scroll, 5 list surfaces, 6 preview and download buttons.
        var lists = new Grid { RowSpacing = 10 };
        AddImagePageRows(lists,
            CreateImageStepHeader("2", "\uE8FD", "Theo dõi request"),
            CreateImagePageRow(ImageRefreshButton, ImageClearRequestsButton),
            CreateImagePageRow(
                MakeImageCounter("Chờ trên máy", ImageLocalCountText, "AccentBlueBrush", "AccentBlueSoftBrush"),
                MakeImageCounter("Đang trên Server", ImageServerActiveCountText, "TextPrimaryBrush", "CardSubtleBrush"),
                MakeImageCounter("Hoàn thành", ImageCompletedCountText, "SuccessBrush", "SuccessSoftBrush"),
                MakeImageCounter("Lỗi/review", ImageFailedCountText, "DangerBrush", "DangerSoftBrush")),
            ImageSummaryText,
            new ScrollViewer { Content = ImageLiveRequestPanel },
            listSurfaces,
            CreateImagePageRow(ImagePreviewButton, ImageDownloadButton));
        // Rows 4 and 5 are both 1* so the live request panel and the two lists split the remaining
        // height equally, for example 300 spare pixels become 150 each.
        lists.RowDefinitions[4].Height = new GridLength(1, GridUnitType.Star);
        lists.RowDefinitions[5].Height = new GridLength(1, GridUnitType.Star);
        var listsCard = CreateImageCard();
        listsCard.Child = lists;
        Grid.SetColumn(listsCard, 1);
        ImagePagePanel.Children.Add(listsCard);
    }

    /// <summary>
    /// Appends one auto-height row per element and puts the element in it, so the order of
    /// arguments becomes the row order; callers resize specific rows afterwards by index.
    /// </summary>
    private static void AddImagePageRows(Grid grid, params FrameworkElement[] rows)
    {
        foreach (var row in rows)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Count - 1 is the index of the row just added, e.g. the third element lands in row 2.
            Grid.SetRow(row, grid.RowDefinitions.Count - 1);
            grid.Children.Add(row);
        }
    }

    /// <summary>
    /// Horizontal 8 px-spaced strip; children are added in argument order, so the first argument is
    /// leftmost.
    /// </summary>
    private static StackPanel CreateImagePageRow(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var child in children) row.Children.Add(child);
        return row;
    }

    private static StackPanel CreateImageStepHeader(string number, string glyph, string title)
        => CreateImagePageRow(CreateStepBadge(number, glyph),
            new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 15, VerticalAlignment = VerticalAlignment.Center });

    /// <summary>
    /// Places the list in row 1 of the surface grid, under the title and subtitle header.
    /// </summary>
    private static Border CreateImageListSurface(string title, string subtitle, ListView list)
    {
        var surface = CreateListSurface(title, subtitle);
        Grid.SetRow(list, 1);
        ((Grid)surface.Child).Children.Add(list);
        return surface;
    }

    /// <summary>
    /// Looks the key up in application resources first and uses it only if it really is a Brush;
    /// otherwise it returns a fixed color, and any key not listed, such as CardBrush or
    /// TextPrimaryBrush, gets the default case. Each fallback call creates a new brush instance.
    /// </summary>
    private static Brush GetBrush(string key)
    {
        if (Application.Current.Resources.TryGetValue(key, out var value) && value is Brush brush)
        {
            return brush;
        }
        return key switch
        {
            "AccentBlueBrush" => new SolidColorBrush(Colors.DodgerBlue),
            "AccentBlueSoftBrush" => new SolidColorBrush(ColorHelper.FromArgb(255, 19, 44, 79)),
            "TextSecondaryBrush" => new SolidColorBrush(ColorHelper.FromArgb(255, 158, 171, 192)),
            "SuccessBrush" => new SolidColorBrush(Colors.ForestGreen),
            "SuccessSoftBrush" => new SolidColorBrush(ColorHelper.FromArgb(255, 18, 50, 34)),
            "DangerBrush" => new SolidColorBrush(Colors.Firebrick),
            "DangerSoftBrush" => new SolidColorBrush(ColorHelper.FromArgb(255, 58, 24, 33)),
            "CardSubtleBrush" => new SolidColorBrush(ColorHelper.FromArgb(255, 22, 34, 53)),
            "CardStrokeBrush" => new SolidColorBrush(ColorHelper.FromArgb(255, 42, 58, 82)),
            "WhiteBrush" => new SolidColorBrush(Colors.White),
            _ => new SolidColorBrush(ColorHelper.FromArgb(255, 17, 27, 43))
        };
    }

    /// <summary>
    /// Does nothing when the key is missing or maps to something other than a Style, so the control
    /// silently keeps its default look.
    /// </summary>
    private static void ApplyStyle(Control control, string key)
    {
        if (Application.Current.Resources.TryGetValue(key, out var value) && value is Style style)
        {
            control.Style = style;
        }
    }

    private void NavImageButton_Click(object sender, RoutedEventArgs e) => ShowImagePage();

    /// <summary>
    /// Must run after BuildImageToVideoUi, since it sets ItemsSource on list views created there
    /// and calls update methods that work on those controls.
    /// </summary>
    private void InitializeImageToVideoClientState()
    {
        // Saved queue entries are sorted oldest first by CreatedAtUtc and copied into a fresh
        // list.
        _imageLocalQueue = _imageQueueStore.Load().OrderBy(x => x.CreatedAtUtc).ToList();
        _imageHistoryCutoffUtc = LoadImageHistoryCutoff();
        RebuildImageDraftEditorRows(null);
        ImageRequestsListView.ItemsSource = _imageRequests;
        ImageItemsListView.ItemsSource = _imageItems;
        UpdateImageInputState();
        UpdateImageLocalQueueSummary();
    }

    private void ShowImagePage()
    {
        // An index of -1 clears the tab selection so no tab stays highlighted while this page
        // shows.
        MainTabView.SelectedIndex = -1;
        // Every other page is collapsed and every other nav toggle unchecked, so only one page and
        // one toggle are active at a time.
        TextPagePanel.Visibility = Visibility.Collapsed;
        ImagePagePanel.Visibility = Visibility.Visible;
        CharacterPagePanel.Visibility = Visibility.Collapsed;
        SettingsPagePanel.Visibility = Visibility.Collapsed;
        NavTextButton.IsChecked = false;
        NavImageButton.IsChecked = true;
        NavCharacterButton.IsChecked = false;
        NavSettingsButton.IsChecked = false;
        PageTitleText.Text = "Image → Video";
        PageSubtitleText.Text = string.Empty;
        PageHeaderIcon.Glyph = "\uEB9F";
    }

    /// <summary>
    /// Each keystroke in a prompt editor re-runs the input-state update, so validation and counts
    /// follow the text as it is typed.
    /// </summary>
    private void ImageDraftPromptEditor_TextChanged(object sender, TextChangedEventArgs e) => UpdateImageInputState();

    /// <summary>
    /// Returns an empty string both when no editor is registered for the ordinal and when its Text
    /// is null; otherwise the text is trimmed, so a prompt of only spaces comes back empty.
    /// </summary>
    private string GetImageDraftPrompt(int ordinal)
        => _imageDraftPromptEditors.TryGetValue(ordinal, out var editor)
            ? (editor.Text ?? string.Empty).Trim()
            : string.Empty;

    /// <summary>
    /// Maps each draft image's absolute path, compared case-insensitively, to its current prompt,
    /// so prompts can be matched back to images by path instead of ordinal.
    /// </summary>
    private Dictionary<string, string> CaptureImageDraftPromptsByPath()
    {
        var prompts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var image in _imageDraftImages.OrderBy(x => x.Ordinal))
        {
            // If two drafts resolve to the same full path, the one with the higher ordinal is
            // written last and its prompt wins.
            prompts[Path.GetFullPath(image.Path)] = GetImageDraftPrompt(image.Ordinal);
        }
        return prompts;
    }

    /// <summary>
    /// Returns the non-blank prompts in image ordinal order; blank prompts are dropped, so the
    /// array can be shorter than the image list. For example, three images with prompts only on the
    /// first and third give a two-element array, and index 1 then belongs to the third image.
    /// </summary>
    private string[] CollectImageDraftPrompts()
        => _imageDraftImages
            .OrderBy(x => x.Ordinal)
            .Select(x => GetImageDraftPrompt(x.Ordinal))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToArray();
}
