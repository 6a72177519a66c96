/*
 * Builds the main window's list-item layouts for video jobs, character sync and image to video by
 * parsing XAML markup strings at runtime. Each layout is a DataTemplate whose controls reach their
 * view model only through {Binding} paths. Markup loaded this way has no code-behind, so it cannot
 * name event handlers. HookItemButton is therefore called with ContainerContentChanging event args
 * to attach a click handler to the Button in the job and character sync item layouts. The handler
 * can tell rows apart through that Button's Tag.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace Veo3Automation.Client;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Each markup string declares this as its default namespace, because XamlReader parses loose
    /// markup with no project context and could not resolve element names like Border or TextBlock
    /// without it. No x: namespace is declared, so the markup cannot use x:Name or x:Bind, only
    /// runtime {Binding}.
    /// </summary>
    private const string PresentationNamespace = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

    // Item layout for a video job entry (bound to JobViewModel).
    private static DataTemplate CreateJobItemTemplate()
    {
        // The markup is parsed again on each call, and the cast throws if the root element is not
        // a DataTemplate. OneTime bindings (Prompt, JobId, ShortJobId, CreatedLocal) are read when
        // an item is bound and ignore later change notifications, while OneWay ones such as
        // StatusText and ErrorSummary follow them. The Auto column sizes to the button and the
        // star column gives the text the rest of the row width.
        return (DataTemplate)XamlReader.Load(
            "<DataTemplate xmlns=\"" + PresentationNamespace + "\">" +
            "  <Border Padding=\"8\">" +
            "    <Grid ColumnSpacing=\"8\">" +
            "      <Grid.ColumnDefinitions>" +
            "        <ColumnDefinition Width=\"*\"/>" +
            "        <ColumnDefinition Width=\"Auto\"/>" +
            "      </Grid.ColumnDefinitions>" +
            "      <Button Grid.Column=\"1\" VerticalAlignment=\"Center\" Content=\"Xem\"" +
            "              Tag=\"{Binding JobId, Mode=OneTime}\"" +
            "              Visibility=\"{Binding CompletedActionVisibility, Mode=OneWay}\"/>" +
            "      <StackPanel Grid.Column=\"0\" Spacing=\"2\">" +
            "        <TextBlock TextTrimming=\"CharacterEllipsis\"" +
            "                   Text=\"{Binding Prompt, Mode=OneTime}\"" +
            "                   ToolTipService.ToolTip=\"{Binding Prompt, Mode=OneTime}\"/>" +
            "        <TextBlock TextWrapping=\"Wrap\"" +
            "                   Text=\"{Binding ErrorSummary, Mode=OneWay}\"" +
            "                   Visibility=\"{Binding FailureVisibility, Mode=OneWay}\"/>" +
            "        <StackPanel Orientation=\"Horizontal\" Spacing=\"8\">" +
            "          <TextBlock Text=\"{Binding ShortJobId, Mode=OneTime}\"/>" +
            "          <TextBlock Text=\"{Binding StatusText, Mode=OneWay}\"/>" +
            "          <TextBlock Text=\"{Binding CreatedLocal, Mode=OneTime}\"/>" +
            "        </StackPanel>" +
            "      </StackPanel>" +
            "    </Grid>" +
            "  </Border>" +
            "</DataTemplate>");
    }

    // The item layouts are loaded without code-behind: their button is joined to its handler here.
    private static void HookItemButton(ContainerContentChangingEventArgs args, RoutedEventHandler handler)
    {
        // The pattern only matches a Border whose Child is a Grid. The image to video layouts have
        // a StackPanel there, and the character sync request Grid holds no Button, so for those
        // containers nothing is hooked. Only the first Button among the Grid's direct children is
        // taken.
        if (args.ItemContainer.ContentTemplateRoot is Border { Child: Grid grid } &&
            grid.Children.OfType<Button>().FirstOrDefault() is { } button)
        {
            // List containers are recycled and this runs again on each reuse. Removing the handler
            // first keeps a reused button from holding one extra subscription per reuse, which
            // would run the handler several times per click. The removal only matches when the
            // same method and target are passed each time.
            button.Click -= handler;
            button.Click += handler;
        }
    }

    // Item layout for a character sync entry (bound to CharacterSyncItemViewModel).
    private static DataTemplate CreateCharacterSyncItemTemplate()
    {
        // Here the Tag is bound to the whole item rather than an id, so a click handler can read
        // the item itself from the button. The button follows CanDownload by being disabled, not
        // hidden, so it keeps its column width for every row.
        return (DataTemplate)XamlReader.Load(
            "<DataTemplate xmlns=\"" + PresentationNamespace + "\">" +
            "  <Border Padding=\"8\">" +
            "    <Grid ColumnSpacing=\"8\">" +
            "      <Grid.ColumnDefinitions>" +
            "        <ColumnDefinition Width=\"*\"/>" +
            "        <ColumnDefinition Width=\"Auto\"/>" +
            "      </Grid.ColumnDefinitions>" +
            "      <Button Grid.Column=\"1\" VerticalAlignment=\"Center\" Content=\"Xem\"" +
            "              Tag=\"{Binding Mode=OneTime}\"" +
            "              IsEnabled=\"{Binding CanDownload, Mode=OneWay}\"/>" +
            "      <StackPanel Grid.Column=\"0\" Spacing=\"2\">" +
            "        <TextBlock TextTrimming=\"CharacterEllipsis\" Text=\"{Binding Prompt, Mode=OneWay}\"/>" +
            "        <TextBlock TextWrapping=\"Wrap\"" +
            "                   Text=\"{Binding ErrorText, Mode=OneWay}\"" +
            "                   Visibility=\"{Binding ErrorVisibility, Mode=OneWay}\"/>" +
            "        <StackPanel Orientation=\"Horizontal\" Spacing=\"8\">" +
            "          <TextBlock Text=\"{Binding StatusText, Mode=OneWay}\"/>" +
            "          <TextBlock Text=\"{Binding NumberText, Mode=OneWay}\"/>" +
            "        </StackPanel>" +
            "      </StackPanel>" +
            "    </Grid>" +
            "  </Border>" +
            "</DataTemplate>");
    }

    // Item layout for a character sync request (bound to CharacterSyncRequestViewModel).
    private static DataTemplate CreateCharacterSyncRequestTemplate()
    {
        // This layout has no Button, so HookItemButton leaves its containers alone. The Image and
        // FontIcon share one fixed 64 by 64 cell, and the view model's two visibility properties
        // choose which of them shows. UniformToFill scales the thumbnail to cover the square and
        // crops whatever overflows.
        return (DataTemplate)XamlReader.Load(
            "<DataTemplate xmlns=\"" + PresentationNamespace + "\">" +
            "  <Border Padding=\"8\">" +
            "    <Grid ColumnSpacing=\"8\">" +
            "      <Grid.ColumnDefinitions>" +
            "        <ColumnDefinition Width=\"*\"/>" +
            "        <ColumnDefinition Width=\"Auto\"/>" +
            "      </Grid.ColumnDefinitions>" +
            "      <StackPanel Grid.Column=\"0\" Spacing=\"2\">" +
            "        <TextBlock TextTrimming=\"CharacterEllipsis\" Text=\"{Binding ImageName, Mode=OneWay}\"/>" +
            "        <TextBlock TextWrapping=\"Wrap\"" +
            "                   Text=\"{Binding ErrorText, Mode=OneWay}\"" +
            "                   Visibility=\"{Binding ErrorVisibility, Mode=OneWay}\"/>" +
            "        <TextBlock Text=\"{Binding CreatedLocal, Mode=OneWay}\"/>" +
            "        <TextBlock TextWrapping=\"Wrap\" Text=\"{Binding DetailText, Mode=OneWay}\"/>" +
            "        <StackPanel Orientation=\"Horizontal\" Spacing=\"8\">" +
            "          <TextBlock Text=\"{Binding CharacterName, Mode=OneWay}\"/>" +
            "          <TextBlock Text=\"{Binding StatusText, Mode=OneWay}\"/>" +
            "        </StackPanel>" +
            "      </StackPanel>" +
            "      <Grid Grid.Column=\"1\" Width=\"64\" Height=\"64\">" +
            "        <Image Stretch=\"UniformToFill\"" +
            "               Source=\"{Binding ThumbnailSource, Mode=OneWay}\"" +
            "               Visibility=\"{Binding ThumbnailVisibility, Mode=OneWay}\"/>" +
            "        <FontIcon HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"" +
            "                  Visibility=\"{Binding ThumbnailFallbackVisibility, Mode=OneWay}\"/>" +
            "      </Grid>" +
            "    </Grid>" +
            "  </Border>" +
            "</DataTemplate>");
    }

    // Item layout for an image to video request (bound to ImageToVideoRequestViewModel).
    private static DataTemplate CreateImageToVideoRequestTemplate()
    {
        // This layout is text only. The literal "video" follows ItemCountText in the same row, and
        // the error line takes space only while ErrorVisibility shows it.
        return (DataTemplate)XamlReader.Load(
            "<DataTemplate xmlns=\"" + PresentationNamespace + "\">" +
            "  <Border Padding=\"8\">" +
            "    <StackPanel Spacing=\"2\">" +
            "      <StackPanel Orientation=\"Horizontal\" Spacing=\"8\">" +
            "        <TextBlock Text=\"{Binding StatusText, Mode=OneWay}\"/>" +
            "        <TextBlock Text=\"{Binding ItemCountText, Mode=OneWay}\"/>" +
            "        <TextBlock Text=\"video\"/>" +
            "      </StackPanel>" +
            "      <StackPanel Orientation=\"Horizontal\" Spacing=\"8\">" +
            "        <TextBlock Text=\"{Binding CreatedLocal, Mode=OneWay}\"/>" +
            "        <TextBlock Text=\"{Binding ShortId, Mode=OneWay}\"/>" +
            "      </StackPanel>" +
            "      <TextBlock TextWrapping=\"Wrap\" Text=\"{Binding DetailText, Mode=OneWay}\"/>" +
            "      <TextBlock TextWrapping=\"Wrap\"" +
            "                 Text=\"{Binding ErrorText, Mode=OneWay}\"" +
            "                 Visibility=\"{Binding ErrorVisibility, Mode=OneWay}\"/>" +
            "    </StackPanel>" +
            "  </Border>" +
            "</DataTemplate>");
    }

    // Item layout for an image to video entry (bound to ImageToVideoItemViewModel).
    private static DataTemplate CreateImageToVideoItemTemplate()
    {
        // Prompt is cut to one line with an ellipsis, while ErrorText wraps so the whole message
        // stays readable; every binding here is OneWay, so all fields follow change notifications.
        return (DataTemplate)XamlReader.Load(
            "<DataTemplate xmlns=\"" + PresentationNamespace + "\">" +
            "  <Border Padding=\"8\">" +
            "    <StackPanel Spacing=\"2\">" +
            "      <StackPanel Orientation=\"Horizontal\" Spacing=\"8\">" +
            "        <TextBlock Text=\"{Binding NumberText, Mode=OneWay}\"/>" +
            "        <TextBlock Text=\"{Binding StatusText, Mode=OneWay}\"/>" +
            "        <TextBlock Text=\"{Binding ImageName, Mode=OneWay}\"/>" +
            "      </StackPanel>" +
            "      <TextBlock TextTrimming=\"CharacterEllipsis\" Text=\"{Binding Prompt, Mode=OneWay}\"/>" +
            "      <TextBlock TextWrapping=\"Wrap\"" +
            "                 Text=\"{Binding ErrorText, Mode=OneWay}\"" +
            "                 Visibility=\"{Binding ErrorVisibility, Mode=OneWay}\"/>" +
            "    </StackPanel>" +
            "  </Border>" +
            "</DataTemplate>");
    }
}
