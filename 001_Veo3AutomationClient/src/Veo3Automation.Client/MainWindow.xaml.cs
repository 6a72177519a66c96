using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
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
    private static Border CreateImageCard()
        => new()
        {
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(16),
            BorderThickness = new Thickness(1),
            BorderBrush = GetBrush("CardStrokeBrush"),
            Background = GetBrush("CardBrush")
        };

    private static Border CreateStepBadge(string number, string glyph)
    {
        var badge = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(10), Background = GetBrush("AccentBlueSoftBrush") };
        var stack = new Grid();
        stack.Children.Add(new FontIcon { Glyph = glyph, FontSize = 15, Foreground = GetBrush("AccentBlueBrush"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        var marker = new Border { Width = 15, Height = 15, CornerRadius = new CornerRadius(8), Background = GetBrush("AccentBlueBrush"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, -4, -4, 0) };
        marker.Child = new TextBlock { Text = number, Foreground = GetBrush("WhiteBrush"), FontSize = 8, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(marker);
        badge.Child = stack;
        return badge;
    }

    private static TextBlock CreatePillText(string text)
        => new()
        {
            Text = text,
            FontSize = 11,
            Foreground = GetBrush("TextSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };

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
        Grid.SetColumn(copy, 1);
        grid.Children.Add(copy);
        root.Child = grid;
        return root;
    }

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

    private static void ApplyStyle(Control control, string key)
    {
        if (Application.Current.Resources.TryGetValue(key, out var value) && value is Style style)
        {
            control.Style = style;
        }
    }

    private void NavImageButton_Click(object sender, RoutedEventArgs e) => ShowImagePage();

    private void InitializeImageToVideoClientState()
    {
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
        MainTabView.SelectedIndex = -1;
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

    private void ImageDraftPromptEditor_TextChanged(object sender, TextChangedEventArgs e) => UpdateImageInputState();

    private string GetImageDraftPrompt(int ordinal)
        => _imageDraftPromptEditors.TryGetValue(ordinal, out var editor)
            ? (editor.Text ?? string.Empty).Trim()
            : string.Empty;

    private Dictionary<string, string> CaptureImageDraftPromptsByPath()
    {
        var prompts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var image in _imageDraftImages.OrderBy(x => x.Ordinal))
        {
            prompts[Path.GetFullPath(image.Path)] = GetImageDraftPrompt(image.Ordinal);
        }
        return prompts;
    }

    private string[] CollectImageDraftPrompts()
        => _imageDraftImages
            .OrderBy(x => x.Ordinal)
            .Select(x => GetImageDraftPrompt(x.Ordinal))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToArray();
}
