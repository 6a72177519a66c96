using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Veo3Automation.Contracts;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace Veo3Automation.Client;

/// <summary>
/// Ordinal is 1-based. NumberText pads it to two digits, so 7 shows as "07".
/// </summary>
public sealed record CharacterPromptPreviewItem(int Ordinal, string Prompt)
{
    public string NumberText => Ordinal.ToString("00");
}

public sealed partial class MainWindow : Window
{
    private async void CharacterClearRequestsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_api == null || _busy)
        {
            return;
        }

        _busy = true;
        CharacterClearRequestsButton.IsEnabled = false;
        try
        {
            try
            {
                await _characterQueueGate.WaitAsync();
                try
                {
                    IReadOnlyList<CharacterSyncRequestDto> requests = await _api.GetMyCharacterSyncRequestsAsync(300);
                    Dictionary<string, CharacterSyncRequestDto> byId = requests.ToDictionary(r => r.RequestId, StringComparer.Ordinal);
                    // Clearing is refused while any remote or local request is not terminal, so
                    // running requests stay visible.
                    bool remoteActive = requests.Any(r => !IsRemoteTerminal(r.Status));
                    bool localActive = _characterLocalQueue.Any(entry => IsCharacterLocalEntryActive(entry, byId));
                    if (remoteActive || localActive)
                    {
                        FooterStatusText.Text = "Không thể xóa lịch sử khi còn request Đồng bộ nhân vật đang chờ hoặc xử lý.";
                        return;
                    }

                    if (requests.Count == 0 && _characterLocalQueue.Count == 0)
                    {
                        FooterStatusText.Text = "Không có lịch sử Đồng bộ nhân vật để xóa.";
                        return;
                    }

                    ContentDialog dialog = new ContentDialog
                    {
                        Title = "Xóa tất cả lịch sử?",
                        PrimaryButtonText = "Xóa",
                        CloseButtonText = "Hủy",
                        DefaultButton = ContentDialogButton.Close
                    };
                    // In WinUI 3, a ContentDialog needs the XamlRoot of a shown element before
                    // ShowAsync.
                    dialog.XamlRoot = CharacterRequestsListView.XamlRoot;
                    if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                    {
                        return;
                    }

                    // Nothing is removed on the server. Ids are only added to a hidden set, which
                    // is then saved.
                    foreach (CharacterSyncRequestDto request in requests)
                    {
                        _characterHiddenRequestIds.Add(request.RequestId);
                    }

                    foreach (CharacterSyncLocalQueueEntry entry in _characterLocalQueue)
                    {
                        // The "local:" prefix keeps local entry ids apart from server request ids
                        // in the same set.
                        _characterHiddenRequestIds.Add("local:" + entry.LocalId);
                    }

                    SaveCharacterHiddenIds();
                }
                finally
                {
                    // The release sits in finally, so early returns, including a cancelled dialog,
                    // never leave the gate held.
                    _characterQueueGate.Release();
                }

                FooterStatusText.Text = "Đã ẩn lịch sử Đồng bộ nhân vật trên Client; Server M7 giữ nguyên.";
            }
            catch (Exception ex)
            {
                FooterStatusText.Text = "Không thể xóa lịch sử Đồng bộ nhân vật: " + ex.Message;
            }
        }
        finally
        {
            // Busy is cleared and history refreshed on every path, including early returns and
            // errors.
            _busy = false;
            if (_api != null)
            {
                try
                {
                    await RefreshCharacterSyncCoreAsync();
                }
                catch (Exception ex)
                {
                    FooterStatusText.Text = "Không thể làm mới lịch sử: " + ex.Message;
                }
            }
        }
    }

    private async void CharacterImageDropZone_Drop(object sender, DragEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        try
        {
            if (!e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                throw new InvalidOperationException("Hãy kéo một file ảnh từ File Explorer vào khung.");
            }

            IReadOnlyList<IStorageItem> storageItems = await e.DataView.GetStorageItemsAsync();
            // Exactly one item is accepted, and it must be a file. Folders and multi-file drops
            // are rejected.
            if (storageItems.Count != 1 || storageItems[0] is not StorageFile storageFile)
            {
                throw new InvalidOperationException("Chỉ kéo thả một file ảnh mỗi lần.");
            }

            SetSelectedCharacterImage(storageFile.Path);
        }
        catch (Exception ex)
        {
            ShowInfo(CharacterInfoBar, "Không nhận được ảnh", ex.Message, InfoBarSeverity.Error);
        }
    }

    private async void CharacterPickImageButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        try
        {
            FileOpenPicker fileOpenPicker = new FileOpenPicker();
            fileOpenPicker.FileTypeFilter.Add(".png");
            fileOpenPicker.FileTypeFilter.Add(".jpg");
            fileOpenPicker.FileTypeFilter.Add(".jpeg");
            fileOpenPicker.FileTypeFilter.Add(".webp");
            fileOpenPicker.FileTypeFilter.Add(".bmp");
            // In a desktop WinUI 3 app, a picker must be initialised with the owner window handle
            // before it opens.
            nint windowHandle = WinRT.Interop.WindowNative.GetWindowHandle(this);
            WinRT.Interop.InitializeWithWindow.Initialize(fileOpenPicker, windowHandle);
            StorageFile result = await fileOpenPicker.PickSingleFileAsync();
            if (result == null)
            {
                return;
            }

            SetSelectedCharacterImage(result.Path);
        }
        catch (Exception ex)
        {
            ShowInfo(CharacterInfoBar, "Không chọn được ảnh", ex.Message, InfoBarSeverity.Error);
        }
    }

    private async void ImagePickImagesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        try
        {
            FileOpenPicker fileOpenPicker = new FileOpenPicker();
            string[] fileTypes = { ".png", ".jpg", ".jpeg", ".webp", ".bmp" };
            foreach (string fileType in fileTypes)
            {
                fileOpenPicker.FileTypeFilter.Add(fileType);
            }

            nint windowHandle = WinRT.Interop.WindowNative.GetWindowHandle(this);
            WinRT.Interop.InitializeWithWindow.Initialize(fileOpenPicker, windowHandle);
            IReadOnlyList<StorageFile> storageFiles = await fileOpenPicker.PickMultipleFilesAsync();
            if (storageFiles == null || storageFiles.Count == 0)
            {
                return;
            }

            // Prompts are captured by path before rebuilding, so each image keeps its typed prompt
            // after renumbering.
            Dictionary<string, string> promptsByPath = CaptureImageDraftPromptsByPath();
            // Paths are normalised with GetFullPath and compared without case, so re-picking an
            // image already in the draft adds nothing.
            HashSet<string> existingPaths = new HashSet<string>(from x in _imageDraftImages
                                                                select Path.GetFullPath(x.Path), StringComparer.OrdinalIgnoreCase);
            // Sorting by name gives a batch a fixed order, whatever order the picker returned.
            FileInfo[] pickedFiles = storageFiles
                .Select(f => new FileInfo(f.Path))
                .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Every picked file is validated first. One bad file rejects the whole pick and leaves
            // the draft unchanged.
            foreach (FileInfo fileInfo in pickedFiles)
            {
                fileInfo.Refresh();
                if (!fileInfo.Exists || fileInfo.Length <= 0)
                {
                    throw new InvalidOperationException("Ảnh " + fileInfo.Name + " không tồn tại hoặc rỗng.");
                }

                if (fileInfo.Length > ArchitectureInfo.ImageToVideoMaxImageBytes)
                {
                    throw new InvalidOperationException($"Ảnh {fileInfo.Name} vượt giới hạn {FormatBytes(ArchitectureInfo.ImageToVideoMaxImageBytes)}.");
                }
            }

            FileInfo[] newFiles = pickedFiles.Where(f => !existingPaths.Contains(f.FullName)).ToArray();
            // Only new files count toward the limit. For example, 8 existing plus 3 new exceeds a
            // limit of 10.
            if (_imageDraftImages.Count + newFiles.Length > ArchitectureInfo.ImageToVideoMaxItemCount)
            {
                throw new InvalidOperationException($"Tổng số ảnh trong request tối đa {ArchitectureInfo.ImageToVideoMaxItemCount}. Hiện có {_imageDraftImages.Count} ảnh và đang thêm {newFiles.Length} ảnh mới.");
            }

            if (newFiles.Length == 0)
            {
                ShowInfo(ImageInfoBar, "Không có ảnh mới", "Các ảnh vừa chọn đã có trong danh sách hiện tại.", InfoBarSeverity.Informational);
                return;
            }

            (string Path, string FileName)[] images = (from x in _imageDraftImages
                                                       orderby x.Ordinal
                                                       select (x.Path, x.FileName)).Concat(from x in newFiles
                                                                                           select (x.FullName, x.Name)).ToArray();
            // Ordinals are rebuilt as 1..n: existing images in their old order, then new ones.
            _imageDraftImages.Clear();
            for (int index = 0; index < images.Length; index++)
            {
                _imageDraftImages.Add(new ImageToVideoDraftImage
                {
                    Ordinal = index + 1,
                    Path = images[index].Path,
                    FileName = images[index].FileName
                });
            }

            RebuildImageDraftEditorRows(promptsByPath);
            UpdateImageInputState();
        }
        catch (Exception ex)
        {
            ShowInfo(ImageInfoBar, "Không chọn được ảnh", ex.Message, InfoBarSeverity.Error);
        }
    }
}
