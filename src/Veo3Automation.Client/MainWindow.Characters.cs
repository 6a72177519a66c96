/*
 * Handles the character-sync form in the main window: one reference image and a list of prompts.
 * An image path must pass checks on extension, existence, non-zero size and a size cap before it
 * is shown as a preview and stored. Prompts are held as one text in CharacterPromptTextBox. Card
 * mode splits that text into one TextBox per prompt, and each card edit or deletion writes the
 * joined text back while _characterUpdatingFromCards is raised, so the text-change handler stays
 * in card mode. Every change clears _characterPromptsChecked and ends in
 * UpdateCharacterInputState, which recounts the prompts and switches the submit button between
 * checking and creating.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Veo3Automation.Client.Api;
using Veo3Automation.Contracts;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace Veo3Automation.Client;

public sealed partial class MainWindow
{
    /// <summary>
    /// Runs each check in order and throws InvalidOperationException at the first failure. Window
    /// state is assigned only after all checks pass, so a rejected path leaves the previous image
    /// in place.
    /// </summary>
    private void SetSelectedCharacterImage(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException("Chưa có đường dẫn ảnh hợp lệ.");
        }

        var extension = Path.GetExtension(path);
        // The comparison ignores case, so "PHOTO.JPG" passes. A path without an extension gives an
        // empty string and is rejected.
        string[] supported = [".png", ".jpg", ".jpeg", ".webp", ".bmp"];
        if (!supported.Contains(extension, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Chỉ hỗ trợ PNG, JPG, JPEG, WEBP hoặc BMP.");
        }

        var info = new FileInfo(path);
        // Refresh re-reads the file so that Exists and Length match the disk at this moment.
        info.Refresh();

        if (!info.Exists || info.Length <= 0)
        {
            throw new InvalidOperationException("Ảnh đã chọn không tồn tại hoặc rỗng.");
        }

        // The test is strictly greater than, so a file exactly at the limit is accepted.
        if (info.Length > ArchitectureInfo.CharacterSyncMaxImageBytes)
        {
            throw new InvalidOperationException($"Ảnh vượt giới hạn {FormatBytes(ArchitectureInfo.CharacterSyncMaxImageBytes)}.");
        }

        // FullName is used for both the preview URI and the stored path, so a relative input is
        // kept as an absolute path.
        var bitmap = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(info.FullName));
        _selectedCharacterImagePath = info.FullName;
        CharacterImageNameText.Text = $"{info.Name} · {FormatBytes(info.Length)}";
        CharacterImagePreview.Source = bitmap;
        CharacterImagePlaceholder.Visibility = Visibility.Collapsed;
        ClearCharacterImageButton.Visibility = Visibility.Visible;
        UpdateCharacterInputState();
    }

    /// <summary>
    /// Offers a copy only when no operation is running and the dragged data contains storage items.
    /// Otherwise the drop is refused.
    /// </summary>
    private void CharacterImageDropZone_DragOver(object sender, DragEventArgs e)
    {
        e.AcceptedOperation = !_busy && e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems)
            ? Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy
            : Windows.ApplicationModel.DataTransfer.DataPackageOperation.None;
    }

    private void CharacterInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Any change to the text makes an earlier prompt check out of date.
        _characterPromptsChecked = false;
        // The flag is raised while card editors or clear/delete actions rewrite the text, and in
        // that case card mode is kept. A direct edit by the user instead returns the form to the
        // plain text box.
        if (!_characterUpdatingFromCards)
        {
            _characterEditingCards = false;
            CharacterPromptTextBox.Visibility = Visibility.Visible;
            CharacterPromptCheckedBorder.Visibility = Visibility.Collapsed;
            CharacterEditPromptsButton.Visibility = Visibility.Collapsed;
            CharacterEditPromptsButton.Content = "Tách prompt thành từng thẻ";
        }
        UpdateCharacterInputState();
    }

    private void CharacterEditPromptsButton_Click(object sender, RoutedEventArgs e)
    {
        // Leaving card mode discards the editors without losing content, because every card edit
        // has already been written into CharacterPromptTextBox.
        if (_characterEditingCards)
        {
            _characterEditingCards = false;
            _characterCardEditors.Clear();
            CharacterPromptTextBox.Visibility = Visibility.Visible;
            CharacterPromptCheckedBorder.Visibility = Visibility.Collapsed;
            CharacterEditPromptsButton.Visibility = Visibility.Collapsed;
            CharacterEditPromptsButton.Content = "Tách prompt thành từng thẻ";
            CharacterPromptTextBox.Focus(FocusState.Programmatic);
            return;
        }

        RenderCharacterPromptCardEditors();
    }

    /// <summary>
    /// Rebuilds all cards from the current text each time, so labels renumber after a deletion. For
    /// example, deleting the second of three prompts re-renders the remaining two as PROMPT 01 and
    /// PROMPT 02.
    /// </summary>
    private void RenderCharacterPromptCardEditors()
    {
        var prompts = ParseCharacterPrompts(CharacterPromptTextBox.Text);
        _characterPromptsChecked = false;
        _characterEditingCards = true;
        _characterCardEditors.Clear();
        CharacterPromptPreviewPanel.Children.Clear();
        CharacterPromptCheckedBorder.Visibility = Visibility.Visible;
        CharacterPromptTextBox.Visibility = Visibility.Collapsed;
        CharacterEditPromptsButton.Visibility = Visibility.Collapsed;
        CharacterEditPromptsButton.Content = "Dán lại danh sách";
        CharacterPromptCheckTitle.Text = $"Chỉnh sửa {prompts.Length} prompt — mỗi thẻ là một prompt riêng";

        for (var index = 0; index < prompts.Length; index++)
        {
            var label = new TextBlock
            {
                Text = $"PROMPT {index + 1:00}",
                FontSize = 12,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["AccentBlueBrush"]
            };
            var editor = new TextBox
            {
                Text = prompts[index],
                AcceptsReturn = false,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 56,
                FontSize = 13,
                VerticalContentAlignment = VerticalAlignment.Top
            };
            // On any card edit, the whole text is rebuilt from all editors in order, joined with
            // newlines. The flag keeps CharacterInput_TextChanged from leaving card mode, and the
            // finally block resets it even if the update throws.
            editor.TextChanged += (_, _) =>
            {
                // Ignores edits once the form has left card mode, such as from editors that were
                // discarded but are still reachable.
                if (!_characterEditingCards) return;
                _characterUpdatingFromCards = true;
                try
                {
                    CharacterPromptTextBox.Text = string.Join(Environment.NewLine, _characterCardEditors.Select(x => x.Text));
                    _characterPromptsChecked = false;
                    CharacterPromptValidationText.Text = string.Empty;
                    UpdateCharacterInputState();
                }
                finally
                {
                    _characterUpdatingFromCards = false;
                }
            };
            _characterCardEditors.Add(editor);

            var headerGrid = new Grid { ColumnSpacing = 8 };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.Children.Add(label);

            var deleteButton = new Button
            {
                Content = new SymbolIcon(Symbol.Delete) { Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.OrangeRed) },
                Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardSubtleBrush"],
                BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Tag = editor,
                Padding = new Thickness(9, 7, 9, 7),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            ToolTipService.SetToolTip(deleteButton, "Xóa prompt");
            Grid.SetColumn(deleteButton, 1);
            // The handler captures the editor directly. The editor stored in Tag is not read here.
            deleteButton.Click += (_, _) => DeleteCharacterPromptCard(editor);
            headerGrid.Children.Add(deleteButton);

            var panel = new StackPanel { Spacing = 6 };
            panel.Children.Add(headerGrid);
            panel.Children.Add(editor);
            CharacterPromptPreviewPanel.Children.Add(new Border
            {
                BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardStrokeBrush"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10),
                Child = panel
            });
        }

        // With no prompts there are no cards, so a button is shown that returns to the plain text
        // box for typing or pasting.
        if (prompts.Length == 0)
        {
            var addButton = new Button
            {
                Content = "Nhấn vào đây để gõ hoặc dán prompt",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                MinHeight = 64
            };
            addButton.Click += (_, _) => BeginCharacterPromptEntry();
            CharacterPromptPreviewPanel.Children.Add(addButton);
        }

        UpdateCharacterInputState();
    }

    /// <summary>
    /// Builds the cards first if they are not shown, then focuses the card at the index. An index
    /// out of range is ignored after rendering.
    /// </summary>
    private void BeginEditCharacterPromptAt(int index)
    {
        if (_busy) return;
        if (!_characterEditingCards) RenderCharacterPromptCardEditors();
        if (index >= 0 && index < _characterCardEditors.Count)
        {
            _characterCardEditors[index].Focus(FocusState.Programmatic);
        }
    }

    /// <summary>
    /// Removes a prompt by its position in the parsed text, so it works whether or not cards are
    /// shown. It always ends in card mode because it re-renders.
    /// </summary>
    private void DeleteCheckedCharacterPromptAt(int index)
    {
        if (_busy) return;
        // An index outside the parsed list changes nothing.
        var remaining = ParseCharacterPrompts(CharacterPromptTextBox.Text).ToList();
        if (index < 0 || index >= remaining.Count) return;
        remaining.RemoveAt(index);
        _characterUpdatingFromCards = true;
        try
        {
            CharacterPromptTextBox.Text = string.Join(Environment.NewLine, remaining);
        }
        finally
        {
            _characterUpdatingFromCards = false;
        }
        _characterPromptsChecked = false;
        CharacterPromptValidationText.Text = string.Empty;
        RenderCharacterPromptCardEditors();
    }

    private void BeginCharacterPromptEntry()
    {
        if (_busy) return;
        _characterEditingCards = false;
        _characterCardEditors.Clear();
        _characterPromptsChecked = false;
        CharacterPromptPreviewPanel.Children.Clear();
        CharacterPromptCheckedBorder.Visibility = Visibility.Collapsed;
        CharacterPromptTextBox.Visibility = Visibility.Visible;
        CharacterEditPromptsButton.Content = "Tách prompt thành từng thẻ";
        CharacterPromptValidationText.Text = string.Empty;
        UpdateCharacterInputState();
        CharacterPromptTextBox.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Finds the card by object identity rather than text. When two prompts are identical, only the
    /// card that was clicked is removed.
    /// </summary>
    private void DeleteCharacterPromptCard(TextBox editor)
    {
        // Stale clicks are ignored, for example from a card removed by an earlier render or a
        // click while busy.
        if (!_characterEditingCards || !_characterCardEditors.Contains(editor) || _busy) return;
        var remaining = _characterCardEditors
            .Where(x => !ReferenceEquals(x, editor))
            .Select(x => x.Text)
            .ToArray();
        _characterUpdatingFromCards = true;
        try
        {
            CharacterPromptTextBox.Text = string.Join(Environment.NewLine, remaining);
        }
        finally
        {
            _characterUpdatingFromCards = false;
        }
        _characterPromptsChecked = false;
        CharacterPromptValidationText.Text = string.Empty;
        RenderCharacterPromptCardEditors();
    }

    /// <summary>
    /// Raises the flag around the clear so the text-change handler does not run its own reset. This
    /// method then does the full reset itself and returns focus to the text box.
    /// </summary>
    private void CharacterClearAllPromptsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _characterUpdatingFromCards = true;
        try
        {
            CharacterPromptTextBox.Text = string.Empty;
        }
        finally
        {
            _characterUpdatingFromCards = false;
        }
        _characterCardEditors.Clear();
        _characterEditingCards = false;
        _characterPromptsChecked = false;
        CharacterPromptPreviewPanel.Children.Clear();
        CharacterPromptCheckedBorder.Visibility = Visibility.Collapsed;
        CharacterPromptTextBox.Visibility = Visibility.Visible;
        CharacterEditPromptsButton.Content = "Tách prompt thành từng thẻ";
        CharacterPromptValidationText.Text = string.Empty;
        UpdateCharacterInputState();
        CharacterPromptTextBox.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Recomputes everything derived from the current text, so callers can change state freely and
    /// call this last. The preview list is rebuilt with numbers starting at 1.
    /// </summary>
    private void UpdateCharacterInputState()
    {
        var prompts = ParseCharacterPrompts(CharacterPromptTextBox.Text);
        CharacterPromptCountText.Text = $"{prompts.Length} / {ArchitectureInfo.CharacterSyncMaxPromptCount} prompt";
        _characterPromptPreviewItems.Clear();
        for (var index = 0; index < prompts.Length; index++)
        {
            _characterPromptPreviewItems.Add(new CharacterPromptPreviewItem(index + 1, prompts[index]));
        }

        // In plain mode the split button stays hidden and is enabled only when there is at least
        // one prompt. In card mode it is enabled whenever the form is not busy.
        if (CharacterPromptCheckedBorder.Visibility == Visibility.Collapsed)
        {
            CharacterEditPromptsButton.Visibility = Visibility.Collapsed;
            CharacterEditPromptsButton.Content = "Tách prompt thành từng thẻ";
            CharacterEditPromptsButton.IsEnabled = prompts.Length > 0 && !_busy;
        }
        else
        {
            CharacterEditPromptsButton.IsEnabled = !_busy;
        }
        CharacterSubmitButtonText.Text = _characterPromptsChecked ? "Tạo video" : "Check prompt";
        // While unchecked, the button runs the check and needs only a non-busy state. Once
        // checked, it also needs _api, so without a client the form can check prompts but cannot
        // queue them.
        QueueCharacterSyncButton.IsEnabled = !_busy && (!_characterPromptsChecked || _api != null);
        // The validation message is cleared only in plain mode before a check. In card mode the
        // message stays until a card edit clears it.
        if (!_characterPromptsChecked && CharacterPromptCheckedBorder.Visibility == Visibility.Collapsed)
        {
            CharacterPromptValidationText.Text = string.Empty;
        }
    }
}
