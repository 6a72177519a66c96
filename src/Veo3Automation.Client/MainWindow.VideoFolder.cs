/*
 * Lets the user choose a video save folder with the system folder picker, writing the chosen path
 * into the text box without applying it; any picker failure is reported in the status text
 * instead.
 */
using System;
using Microsoft.UI.Xaml;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Veo3Automation.Client;

public sealed partial class MainWindow : Window
{
    private async void OnBrowseVideoFolderClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new FolderPicker
            {
                FileTypeFilter = { "*" }
            };

            // In a desktop WinUI app the picker must be tied to this window's handle before it is
            // shown.
            var hwnd = WindowNative.GetWindowHandle(this);
            InitializeWithWindow.Initialize(picker, hwnd);

            var folder = await picker.PickSingleFolderAsync();
            // A cancelled picker yields null, leaving the existing path and status unchanged.
            if (folder is not null && !string.IsNullOrWhiteSpace(folder.Path))
            {
                VideoSaveFolderTextBox.Text = folder.Path;
                VideoFolderStatusText.Text = "Đã chọn thư mục. Bấm Lưu cấu hình để áp dụng.";
            }
        }
        catch (Exception ex)
        {
            VideoFolderStatusText.Text = "Không mở được hộp chọn thư mục: " + ex.Message;
        }
    }
}
