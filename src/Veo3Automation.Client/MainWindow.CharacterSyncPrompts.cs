/*
 * Validates character-sync prompts, submits them to a local queue, and keeps the request and video
 * lists in step with server data. CheckCharacterPrompts rewrites the prompt box into normalized
 * lines and collects errors. It then calls RenderCharacterPromptCheck, which rebuilds the preview
 * cards, and sets _characterPromptsChecked. QueueCharacterSyncButton_Click refuses to submit until
 * that flag is set, so the first click only validates. On the list side, each request key has its
 * own cached ObservableCollection of items, patched in place by ReconcileCharacterItems.
 * UpdateCharacterSelectedRequest binds one of those collections to the items list and restores the
 * ordinal last selected for that key.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Composition.Interactions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Win32;
using Velopack;
using Veo3Automation.Contracts;
using WinRT.Interop;
using Windows;
using Windows.ApplicationModel.DataTransfer;
using WinRT;
namespace Veo3Automation.Client
{
    public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
    {
        private void RenderCharacterPromptCheck(string[] prompts, string name, IReadOnlyCollection<int> invalidLines, bool hasGlobalErrors)
        {
            // Leaves card-editing mode and discards the per-card editors, so the panel only shows
            // the read-only check result until editing starts again.
            _characterEditingCards = false;
            _characterCardEditors.Clear();
            CharacterEditPromptsButton.Content = "Chỉnh sửa từng prompt";
            CharacterPromptPreviewPanel.Children.Clear();
            CharacterPromptCheckedBorder.Visibility = Visibility.Visible;
            CharacterPromptTextBox.Visibility = Visibility.Collapsed;
            CharacterEditPromptsButton.Visibility = Visibility.Collapsed;
            // Any error at all, not only flagged lines, switches the title to the needs-fixing
            // variant.
            CharacterPromptCheckTitle.Text = hasGlobalErrors || invalidLines.Count > 0
                ? $"Đã kiểm tra {prompts.Length} prompt — cần sửa lỗi"
                : $"Đã kiểm tra {prompts.Length} prompt — tất cả hợp lệ";

            // With no prompts there is nothing to preview, so one wide button opens prompt entry
            // instead and no cards are built.
            if (prompts.Length == 0)
            {
                var entry = new Button
                {
                    Content = "Nhấn vào đây để nhập hoặc dán prompt",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    MinHeight = 64,
                    Padding = new Thickness(12),
                    IsEnabled = !_busy
                };
                entry.Click += (_, _) => BeginCharacterPromptEntry();
                CharacterPromptPreviewPanel.Children.Add(entry);
                return;
            }

            for (var lineIndex = 0; lineIndex < prompts.Length; lineIndex++)
            {
                // invalidLines holds 1-based line numbers, hence the +1 on the zero-based loop
                // index.
                var invalid = invalidLines.Contains(lineIndex + 1);
                // Only decides which error text to show; whether the card counts as invalid comes
                // solely from invalidLines.
                var missingName = !string.IsNullOrWhiteSpace(name)
                    && !prompts[lineIndex].Contains(name, StringComparison.OrdinalIgnoreCase);
                var line = prompts[lineIndex];
                var text = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13
                };
                // Splits the line into runs and highlights every case-insensitive occurrence of
                // the name. For example, with name "Linh" and line "Linh walks, linh waves", the
                // runs are [Linh], " walks, ", [linh], " waves". The highlighted runs keep the
                // casing found in the line. cursor always advances by name.Length, which is at
                // least 1 because whitespace-only names are skipped, so the loop ends.
                var cursor = 0;
                if (!string.IsNullOrWhiteSpace(name))
                {
                    while (cursor < line.Length)
                    {
                        var found = line.IndexOf(name, cursor, StringComparison.OrdinalIgnoreCase);
                        if (found < 0) break;
                        if (found > cursor)
                        {
                            text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = line[cursor..found] });
                        }

                        text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
                        {
                            Text = line.Substring(found, name.Length),
                            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["AccentBlueBrush"],
                            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
                        });
                        cursor = found + name.Length;
                    }
                }

                // Adds the tail after the last match, or the whole line when the name is empty or
                // absent.
                if (cursor < line.Length)
                {
                    text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = line[cursor..] });
                }

                var header = new Grid { ColumnSpacing = 10 };
                header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var identity = new TextBlock
                {
                    Text = $"PROMPT {lineIndex + 1:00}",
                    FontSize = 12,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["AccentBlueBrush"]
                };
                // A per-iteration copy is needed because the for-loop variable is shared across
                // iterations. Lambdas capturing lineIndex directly would all see prompts.Length
                // after the loop.
                var cardIndex = lineIndex;
                text.PointerPressed += (_, _) => BeginEditCharacterPromptAt(cardIndex);
                identity.PointerPressed += (_, _) => BeginEditCharacterPromptAt(cardIndex);
                var state = new TextBlock
                {
                    Text = invalid ? "LỖI" : "HỢP LỆ",
                    FontSize = 11,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    Foreground = invalid
                        ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.OrangeRed)
                        : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.LightGreen)
                };
                var identityPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    VerticalAlignment = VerticalAlignment.Center
                };
                identityPanel.Children.Add(identity);
                identityPanel.Children.Add(state);
                header.Children.Add(identityPanel);
                var deleteButton = new Button
                {
                    Content = new SymbolIcon(Symbol.Delete)
                    {
                        Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.OrangeRed)
                    },
                    Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardSubtleBrush"],
                    BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(9, 7, 9, 7),
                    IsEnabled = !_busy
                };
                ToolTipService.SetToolTip(deleteButton, "Xóa prompt");
                Grid.SetColumn(deleteButton, 1);
                deleteButton.Click += (_, _) => DeleteCheckedCharacterPromptAt(cardIndex);
                header.Children.Add(deleteButton);
                var content = new StackPanel { Spacing = 6 };
                content.Children.Add(header);
                content.Children.Add(text);
                // An invalid card that still contains the name was flagged by the ordinal check,
                // so it gets the numbering message instead of the missing-name one.
                if (invalid)
                {
                    var error = missingName
                        ? $"Thiếu tên nhân vật “{name}” ở prompt {lineIndex + 1}."
                        : $"Kiểm tra STT gốc của prompt {lineIndex + 1}: phải đúng vị trí và không trùng.";
                    content.Children.Add(new TextBlock
                    {
                        Text = error,
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.OrangeRed)
                    });
                }

                CharacterPromptPreviewPanel.Children.Add(new Border
                {
                    BorderBrush = invalid
                        ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.OrangeRed)
                        : (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardStrokeBrush"],
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12),
                    Child = content
                });
            }
        }

        private static string[] ParseCharacterPrompts(string value) => ParsePrompts(value);

        /// <summary>
        /// True for a leading ordinal such as "12. ", "3) " (one to three digits, then a dot or
        /// parenthesis and whitespace), or exactly two digits followed by spaced em dash, as in "07
        /// — ".
        /// </summary>
        private static bool HasUserPromptOrdinal(string value)
        {
            return Regex.IsMatch(value, @"^\d{1,3}[.)]\s+") ||
                   Regex.IsMatch(value, @"^\d{2}\s+—\s+");
        }

        private void CheckCharacterPrompts()
        {
            // While editing per-card, the cards are the source of truth, so their texts are joined
            // back into the text box before parsing. The flag is set around the write and reset in
            // finally, so it cannot stay raised if the assignment throws.
            if (_characterEditingCards)
            {
                _characterUpdatingFromCards = true;
                try
                {
                    CharacterPromptTextBox.Text = string.Join(
                        Environment.NewLine,
                        _characterCardEditors.Select(x => x.Text));
                }
                finally
                {
                    _characterUpdatingFromCards = false;
                }
            }

            var name = CharacterNameTextBox.Text.Trim();
            // Parsing happens before the box is normalized further down, so prompts and the
            // rewritten text come from the same input.
            var prompts = ParseCharacterPrompts(CharacterPromptTextBox.Text);
            var invalidLines = FindCharacterPromptMismatchLines(prompts, name);
            var errors = new List<string>();

            if (string.IsNullOrWhiteSpace(_selectedCharacterImagePath) || !File.Exists(_selectedCharacterImagePath))
            {
                errors.Add("Chưa chọn ảnh nhân vật hợp lệ.");
            }

            if (name.Length < 4)
            {
                errors.Add("Tên nhân vật phải có tối thiểu 4 ký tự.");
            }

            if (prompts.Length is < 1 or > ArchitectureInfo.CharacterSyncMaxPromptCount)
            {
                errors.Add("Số prompt phải từ 1 đến 20.");
            }

            // The list is joined here, before the ordinal check appends positions, so this message
            // names only lines the name check flagged.
            if (invalidLines.Count > 0)
            {
                errors.Add($"Thiếu đúng tên nhân vật ở prompt số: {string.Join(", ", invalidLines)}.");
            }

            // Rewrites the box as the parsed prompts, one per line, using the same suppression
            // flag. Writing only when the text differs avoids a needless change.
            var normalized = string.Join(Environment.NewLine, ParsePrompts(CharacterPromptTextBox.Text));
            if (!string.Equals(CharacterPromptTextBox.Text, normalized, StringComparison.Ordinal))
            {
                _characterUpdatingFromCards = true;
                try { CharacterPromptTextBox.Text = normalized; }
                finally { _characterUpdatingFromCards = false; }
            }

            // The numbering checks run only when every prompt starts with an ordinal like "1." or
            // "2)". Unlike HasUserPromptOrdinal, leading whitespace is allowed here.
            var matches = prompts.Select(p => Regex.Match(p, @"^\s*(\d{1,3})[.)]\s+")).ToArray();
            // The Length guard matters because All is true on an empty array, and numbers.Max()
            // would then throw.
            if (matches.Length > 0 && matches.All(m => m.Success))
            {
                var numbers = matches.Select(m => int.Parse(m.Groups[1].Value)).ToArray();
                // Expected numbers run from 1 to the larger of the highest ordinal and the prompt
                // count. For example, ordinals [1, 3, 3] give range 1..3, so 2 is reported
                // missing.
                var missing = Enumerable.Range(1, Math.Max(numbers.Max(), prompts.Length))
                    .Except(numbers)
                    .ToArray();
                if (missing.Length > 0)
                {
                    errors.Add($"Thiếu STT gốc: {string.Join(", ", missing)}.");
                }

                for (var itemIndex = 0; itemIndex < numbers.Length; itemIndex++)
                {
                    if (numbers[itemIndex] != itemIndex + 1 &&
                        !invalidLines.Contains(itemIndex + 1))
                    {
                        invalidLines.Add(itemIndex + 1);
                    }
                }

                if (numbers.Distinct().Count() != numbers.Length)
                {
                    errors.Add("Danh sách chứa STT gốc trùng nhau.");
                }

                if (numbers.Where((value, itemIndex) => value != itemIndex + 1).Any())
                {
                    errors.Add("STT gốc không liên tục hoặc không đúng thứ tự. Kiểm tra các thẻ báo lỗi.");
                }
            }

            RenderCharacterPromptCheck(prompts, name, invalidLines, errors.Count > 0);
            // Submission depends on this flag. Errors found here make the next queue click re-run
            // the check instead of submitting.
            _characterPromptsChecked = errors.Count == 0;
            CharacterPromptValidationText.Text = string.Join("  ", errors);
            UpdateCharacterInputState();
        }

        private async void QueueCharacterSyncButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }

            // An unchecked click switches to per-card editors when prompts exist and cards are not
            // already shown, then runs the check and stops. A second click is needed to submit.
            if (!_characterPromptsChecked)
            {
                if (!_characterEditingCards && ParseCharacterPrompts(CharacterPromptTextBox.Text).Length > 0)
                {
                    RenderCharacterPromptCardEditors();
                }
                CheckCharacterPrompts();
                return;
            }

            if (_api is null)
            {
                CharacterPromptValidationText.Text = "Chưa kết nối Server. Hãy kết nối trước khi tạo video.";
                return;
            }

            // The same conditions are verified again right before queuing, with InfoBar messages.
            // This catches cases such as the image file having been removed since the check.
            var prompts = ParseCharacterPrompts(CharacterPromptTextBox.Text);
            var name = CharacterNameTextBox.Text.Trim();
            var invalidLines = FindCharacterPromptMismatchLines(prompts, name);

            if (string.IsNullOrWhiteSpace(_selectedCharacterImagePath) || !File.Exists(_selectedCharacterImagePath))
            {
                ShowInfo(CharacterInfoBar, "Thiếu ảnh", "Chọn đúng 1 ảnh nhân vật.", InfoBarSeverity.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                ShowInfo(CharacterInfoBar, "Thiếu tên", "Nhập tên nhân vật.", InfoBarSeverity.Warning);
                return;
            }

            if (name.Length < 4)
            {
                ShowInfo(CharacterInfoBar, "Tên nhân vật quá ngắn", "Tên nhân vật phải có tối thiểu 4 ký tự.", InfoBarSeverity.Warning);
                return;
            }

            if (prompts.Length < 1 || prompts.Length > ArchitectureInfo.CharacterSyncMaxPromptCount)
            {
                ShowInfo(CharacterInfoBar, "Số prompt không hợp lệ", "Mỗi request nhận 1..20 prompt.", InfoBarSeverity.Warning);
                return;
            }

            if (invalidLines.Count > 0)
            {
                ShowInfo(CharacterInfoBar, "Prompt thiếu tên nhân vật", $"Dòng {string.Join(", ", invalidLines)} phải chứa đúng tên “{name}”. Request chưa được thêm vào queue.", InfoBarSeverity.Warning);
                return;
            }

            // The entry is added to the local queue and saved before the inputs are cleared and
            // the queue is processed. The success count is read from the created entry rather than
            // the local prompts array.
            await RunBusyAsync(async () =>
            {
                var entry = _characterQueueStore.CreateEntry(_selectedCharacterImagePath!, name, prompts);
                _characterLocalQueue.Add(entry);
                SaveCharacterQueue();
                CharacterPromptTextBox.Text = string.Empty;
                CharacterNameTextBox.Text = string.Empty;
                ClearSelectedCharacterImage();
                await ProcessCharacterSyncLocalQueueAsync();
                await RefreshCharacterSyncCoreAsync();
                ShowCharacterSubmitSuccess(entry.Prompts.Length);
            });
        }

        private void CharacterRequestsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateCharacterSelectedRequest();
        }

        /// <summary>
        /// Each live request gets a cached item collection, created on first sight, which is then
        /// patched in place toward the server's current item list.
        /// </summary>
        private void ReconcileCharacterItemCaches(IReadOnlyList<CharacterSyncRequestViewModel> requests)
        {
            var liveKeys = new HashSet<string>(requests.Select(x => x.Key), StringComparer.Ordinal);
            foreach (var request in requests)
            {
                if (!_characterItemCaches.TryGetValue(request.Key, out var cachedItems))
                {
                    cachedItems = [];
                    _characterItemCaches[request.Key] = cachedItems;
                }

                var desired = BuildCharacterItems(request);
                ReconcileCharacterItems(cachedItems, desired);
            }

            // ToArray snapshots the keys because removing from the dictionary while enumerating
            // its Keys would throw. The active key is kept even when gone from the list, so the
            // collection bound to the items view is not dropped while shown.
            foreach (var removed in _characterItemCaches.Keys
                .Where(x => !liveKeys.Contains(x))
                .ToArray())
            {
                if (!string.Equals(removed, _activeCharacterRequestKey, StringComparison.Ordinal))
                {
                    _characterItemCaches.Remove(removed);
                    _characterSelectedOrdinals.Remove(removed);
                }
            }
        }

        private static IReadOnlyList<CharacterSyncItemViewModel> BuildCharacterItems(CharacterSyncRequestViewModel request)
        {
            // Requests without remote data or a server id have no items yet and yield an empty
            // list.
            if (request.Remote is null || string.IsNullOrWhiteSpace(request.ServerRequestId))
            {
                return [];
            }

            return request.Remote.Items
                .OrderBy(x => x.Ordinal)
                .Select(x => CharacterSyncItemViewModel.From(request.ServerRequestId, x))
                .ToList();
        }

        private void UpdateCharacterSelectedRequest()
        {
            var selected = CharacterRequestsListView.SelectedItem as CharacterSyncRequestViewModel;
            // Saves the outgoing request's selected ordinal under the old key. This must happen
            // before _activeCharacterRequestKey is reassigned below.
            if (!string.IsNullOrWhiteSpace(_activeCharacterRequestKey) &&
                CharacterItemsListView.SelectedItem is CharacterSyncItemViewModel previousSelection)
            {
                _characterSelectedOrdinals[_activeCharacterRequestKey] = previousSelection.Ordinal;
            }

            if (selected is null)
            {
                // Installs a fresh empty collection only when items are showing or the source is
                // not a collection of this type, avoiding a needless rebind.
                if (_characterItems.Count > 0 || CharacterItemsListView.ItemsSource is not ObservableCollection<CharacterSyncItemViewModel>)
                {
                    _characterItems = [];
                    CharacterItemsListView.ItemsSource = _characterItems;
                }
                _activeCharacterRequestKey = null;
                UpdateCharacterSelectedItemActions();
                return;
            }

            // A request seen for the first time is built and cached here, so later reconciles
            // update the same collection.
            if (!_characterItemCaches.TryGetValue(selected.Key, out var items))
            {
                items = [];
                _characterItemCaches[selected.Key] = items;
                ReconcileCharacterItems(items, BuildCharacterItems(selected));
            }
            // The ItemsSource is reassigned only when the collection instance changes, so
            // re-selecting the same request does not rebind the view.
            if (!ReferenceEquals(_characterItems, items))
            {
                _characterItems = items;
                CharacterItemsListView.ItemsSource = items;
            }
            _activeCharacterRequestKey = selected.Key;
            // Restores the selection by ordinal rather than by object. If that ordinal is gone,
            // FirstOrDefault yields null and nothing is selected.
            if (_characterSelectedOrdinals.TryGetValue(selected.Key, out var selectedOrdinal))
            {
                CharacterItemsListView.SelectedItem = items.FirstOrDefault(x => x.Ordinal == selectedOrdinal);
            }
            else
            {
                CharacterItemsListView.SelectedItem = null;
            }
            UpdateCharacterSelectedItemActions();
        }

        private void ReconcileCharacterItems(IReadOnlyList<CharacterSyncItemViewModel> desired)
        {
            ReconcileCharacterItems(_characterItems, desired);
        }

        /// <summary>
        /// Turns target into desired with in-place edits, so existing item objects, and anything
        /// bound to them, are kept and only updated. For example, ordinals [1, 2, 3] becoming [2,
        /// 3, 4] run as follows: Move brings 2 to the front, Move brings 3 next, 4 is inserted at
        /// index 2 giving [2, 3, 4, 1], and the trailing 1 is removed.
        /// </summary>
        private static void ReconcileCharacterItems(
            ObservableCollection<CharacterSyncItemViewModel> target,
            IReadOnlyList<CharacterSyncItemViewModel> desired)
        {
            for (var index = 0; index < desired.Count; index++)
            {
                var incoming = desired[index];
                if (index < target.Count && SameCharacterItem(target[index], incoming))
                {
                    target[index].UpdateFrom(incoming);
                    continue;
                }

                // Searches only past the current index, because positions before it already match
                // desired.
                var existingIndex = -1;
                for (var scan = index + 1; scan < target.Count; scan++)
                {
                    if (SameCharacterItem(target[scan], incoming))
                    {
                        existingIndex = scan;
                        break;
                    }
                }

                if (existingIndex >= 0)
                {
                    target.Move(existingIndex, index);
                    target[index].UpdateFrom(incoming);
                }
                else
                {
                    // An incoming item with no match is inserted as the desired object itself, not
                    // copied.
                    target.Insert(index, incoming);
                }
            }

            // Anything left after the desired count matched nothing and is trimmed from the end.
            while (target.Count > desired.Count)
            {
                target.RemoveAt(target.Count - 1);
            }
        }

        /// <summary>
        /// Item identity is request id plus ordinal. Status or other fields may differ and are
        /// carried over by UpdateFrom.
        /// </summary>
        private static bool SameCharacterItem(CharacterSyncItemViewModel left, CharacterSyncItemViewModel right)
        {
            return left.Ordinal == right.Ordinal &&
                   string.Equals(left.RequestId, right.RequestId, StringComparison.Ordinal);
        }

        private void CharacterItemsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a non-null selection is recorded, so clearing the selection keeps the last
            // stored ordinal for the request.
            if (!string.IsNullOrWhiteSpace(_activeCharacterRequestKey) &&
                CharacterItemsListView.SelectedItem is CharacterSyncItemViewModel selected)
            {
                _characterSelectedOrdinals[_activeCharacterRequestKey] = selected.Ordinal;
            }

            UpdateCharacterSelectedItemActions();
        }

        private void UpdateCharacterSelectedItemActions()
        {
            var selected = CharacterItemsListView.SelectedItem as CharacterSyncItemViewModel;
            // A null selection makes CanDownload compare false, so both buttons stay disabled.
            var canUse = !_busy && selected?.CanDownload == true;
            CharacterPreviewButton.IsEnabled = canUse;
            CharacterDownloadButton.IsEnabled = canUse;
            SelectedCharacterItemText.Text = selected is null
                ? "Chọn một video để xem hoặc tải"
                : $"{selected.NumberText} · {selected.StatusText}";
        }

        /// <summary>
        /// Gets the item behind a templated element, such as a button inside a list row. Yields
        /// null when the sender is not a FrameworkElement or its DataContext is another type.
        /// </summary>
        private CharacterSyncItemViewModel? ResolveCharacterItemFromSender(object sender)
        {
            return (sender as FrameworkElement)?.DataContext as CharacterSyncItemViewModel;
        }

        private async Task PreviewCharacterItemAsync(CharacterSyncItemViewModel selected)
        {
            // Returns silently without a connection or when the item is not downloadable.
            if (_api is null || !selected.CanDownload)
            {
                return;
            }

            var preview = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Veo3Automation",
                "Client",
                "CharacterSyncPreview");
            Directory.CreateDirectory(preview);
            // The file name combines the request id and a three-digit padded ordinal, such as
            // "<id>-007.mp4", so each item has its own preview file in the per-user folder.
            var destination = Path.Combine(preview, $"{selected.RequestId}-{selected.Ordinal:000}.mp4");
            await _api.DownloadCharacterSyncVideoAsync(selected.RequestId, selected.Ordinal, destination);
            // UseShellExecute opens the downloaded video with the system's default handler for
            // .mp4 files.
            Process.Start(new ProcessStartInfo { FileName = destination, UseShellExecute = true });
        }
    }
}
