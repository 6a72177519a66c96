/*
 * Holds the display state of one image-to-video item. `From` builds it from a request item DTO,
 * and `UpdateFrom` refreshes an existing instance in place from another one. Every public setter
 * is private and goes through `SetField`, which raises `PropertyChanged` only when the stored
 * value really differs. The computed `NumberText` and `ErrorVisibility` are announced by the
 * setters of the fields they read.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Veo3Automation.Contracts;

namespace Veo3Automation.Client;

public sealed class ImageToVideoItemViewModel : INotifyPropertyChanged
{
    private string _requestId = string.Empty;
    private int _ordinal;
    private string _imageName = string.Empty;
    private string _prompt = string.Empty;
    private string _statusText = string.Empty;
    private string _errorText = string.Empty;
    private bool _canDownload;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string RequestId
    {
        get => _requestId;
        private set => SetField(ref _requestId, value);
    }

    public int Ordinal
    {
        get => _ordinal;
        private set
        {
            // `NumberText` is computed from `Ordinal`, so it gets its own notification, and only
            // when the ordinal actually changed.
            if (SetField(ref _ordinal, value))
                OnPropertyChanged(nameof(NumberText));
        }
    }

    /// <summary>
    /// Pads to at least three digits: 7 gives "007" and 1234 stays "1234".
    /// </summary>
    public string NumberText => Ordinal.ToString("000");

    public string ImageName
    {
        get => _imageName;
        private set => SetField(ref _imageName, value);
    }

    public string Prompt
    {
        get => _prompt;
        private set => SetField(ref _prompt, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    public string ErrorText
    {
        get => _errorText;
        private set
        {
            // `ErrorVisibility` reads `ErrorText`, so its binding has to be told when the text
            // changes.
            if (SetField(ref _errorText, value))
                OnPropertyChanged(nameof(ErrorVisibility));
        }
    }

    public bool CanDownload
    {
        get => _canDownload;
        private set => SetField(ref _canDownload, value);
    }

    /// <summary>
    /// Whitespace-only error text counts as no error and keeps the error area collapsed.
    /// </summary>
    public Visibility ErrorVisibility => string.IsNullOrWhiteSpace(ErrorText)
        ? Visibility.Collapsed
        : Visibility.Visible;

    /// <summary>
    /// Assigns each value through its setter instead of replacing the object, so views bound to
    /// this instance stay attached and receive change events only for properties whose values
    /// differ.
    /// </summary>
    public void UpdateFrom(ImageToVideoItemViewModel source)
    {
        RequestId = source.RequestId;
        Ordinal = source.Ordinal;
        ImageName = source.ImageName;
        Prompt = source.Prompt;
        StatusText = source.StatusText;
        ErrorText = source.ErrorText;
        CanDownload = source.CanDownload;
    }

    /// <summary>
    /// The initializer writes backing fields directly, which bypasses the setters, so no
    /// `PropertyChanged` is raised while the object is built. Unmapped statuses fall back to the
    /// enum name. A null error becomes empty. Download is allowed only when the item is `Completed`
    /// and also has a non-blank `OutputArtifactId`.
    /// </summary>
    public static ImageToVideoItemViewModel From(string requestId, ImageToVideoRequestItemDto item)
    {
        return new ImageToVideoItemViewModel
        {
            _requestId = requestId,
            _ordinal = item.Ordinal,
            _imageName = item.OriginalFileName,
            _prompt = item.PromptSnapshot,
            _statusText = item.Status switch
            {
                ImageToVideoItemStatus.Queued => "Đang chờ",
                ImageToVideoItemStatus.Claimed => "Đang xử lý",
                ImageToVideoItemStatus.Completed => "Hoàn thành",
                ImageToVideoItemStatus.Failed => "Thất bại",
                ImageToVideoItemStatus.NeedsReview => "Cần kiểm tra",
                _ => item.Status.ToString()
            },
            _errorText = item.Error ?? string.Empty,
            _canDownload = item.Status == ImageToVideoItemStatus.Completed
                && !string.IsNullOrWhiteSpace(item.OutputArtifactId)
        };
    }

    public override string ToString()
    {
        // Joins the padded number, status, file name and prompt with middle-dot separators, e.g.
        // "007 · Hoàn thành · a.png · prompt".
        return $"{NumberText} · {StatusText} · {ImageName} · {Prompt}";
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values return false with no event, which lets callers skip notifying dependent
        // properties.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        // `propertyName` is filled by `CallerMemberName` with the name of the property whose
        // setter made the call.
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
