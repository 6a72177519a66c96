/*
 * Holds one row of the character-sync request list. A row is built either from a local queue
 * entry, together with the server's copy when one is known, or from a server request alone, and
 * its values become Vietnamese display strings. From and FromRemote work out status, detail, error
 * and thumbnail values and pass them to Create, which fills backing fields directly, so building a
 * row raises no change events. UpdateFrom copies a freshly built row into an existing one through
 * the setters, so only values that differ raise PropertyChanged. The thumbnail bitmap is made
 * lazily and is dropped only when its path changes.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Veo3Automation.Contracts;

namespace Veo3Automation.Client;

public sealed class CharacterSyncRequestViewModel : INotifyPropertyChanged
{
    private string? _serverRequestId;
    private string _imageName = string.Empty;
    private string _characterName = string.Empty;
    private string _statusText = string.Empty;
    private string _detailText = string.Empty;
    private string _createdLocal = string.Empty;
    private string _errorText = string.Empty;
    private string? _thumbnailPath;
    private ImageSource? _thumbnailSource;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Key is "local:" plus LocalId for rows with a local entry and the server RequestId for
    /// server-only rows, so one request gets a different key depending on whether a local entry
    /// exists.
    /// </summary>
    public string Key { get; private init; } = string.Empty;
    public string? ServerRequestId { get => _serverRequestId; private set => SetField(ref _serverRequestId, value); }
    public string ImageName { get => _imageName; private set => SetField(ref _imageName, value); }
    public string CharacterName { get => _characterName; private set => SetField(ref _characterName, value); }
    public string StatusText { get => _statusText; private set => SetField(ref _statusText, value); }
    public string DetailText { get => _detailText; private set => SetField(ref _detailText, value); }
    public string CreatedLocal { get => _createdLocal; private set => SetField(ref _createdLocal, value); }
    public DateTime CreatedAtUtc { get; private set; }
    public string ErrorText
    {
        get => _errorText;
        // ErrorVisibility is derived from ErrorText, so it is notified only when the text really
        // changes.
        private set { if (SetField(ref _errorText, value)) OnPropertyChanged(nameof(ErrorVisibility)); }
    }
    /// <summary>
    /// An error made only of whitespace is hidden as well.
    /// </summary>
    public Visibility ErrorVisibility => string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Collapsed : Visibility.Visible;
    public CharacterSyncRequestDto? Remote { get; private set; }

    // The thumbnail is created only when the list asks for it.
    public ImageSource? ThumbnailSource => _thumbnailSource ??= _thumbnailPath is null ? null : new BitmapImage(new Uri(_thumbnailPath));
    /// <summary>
    /// Both visibilities depend only on whether a path was given, not on whether the image loads;
    /// exactly one of the thumbnail and its fallback is visible.
    /// </summary>
    public Visibility ThumbnailVisibility => _thumbnailPath is null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility ThumbnailFallbackVisibility => _thumbnailPath is null ? Visibility.Visible : Visibility.Collapsed;

    public void UpdateFrom(CharacterSyncRequestViewModel source)
    {
        ServerRequestId = source.ServerRequestId;
        ImageName = source.ImageName;
        CharacterName = source.CharacterName;
        StatusText = source.StatusText;
        DetailText = source.DetailText;
        CreatedLocal = source.CreatedLocal;
        CreatedAtUtc = source.CreatedAtUtc;
        ErrorText = source.ErrorText;
        Remote = source.Remote;
        // With an unchanged path the cached bitmap is kept. Otherwise the cache is cleared, so the
        // next read of ThumbnailSource builds a bitmap from the new path. The three thumbnail
        // properties have no setters, so they are notified here by hand.
        if (_thumbnailPath == source._thumbnailPath) return;
        _thumbnailPath = source._thumbnailPath;
        _thumbnailSource = null;
        OnPropertyChanged(nameof(ThumbnailSource));
        OnPropertyChanged(nameof(ThumbnailVisibility));
        OnPropertyChanged(nameof(ThumbnailFallbackVisibility));
    }

    public static CharacterSyncRequestViewModel From(
        CharacterSyncLocalQueueEntry local,
        CharacterSyncRequestDto? remote,
        int queueNumber)
    {
        // A known server request decides the status. Without one, the local phase is shown, and
        // queueNumber appears as a position only while LocalQueued and above zero.
        var status = remote is null ? LocalStatus(local.Phase, queueNumber) : RemoteStatus(remote.Status);
        // Two queued prompts give "2 prompt · Chưa gửi lên Server". A remote request with 3 items
        // and AttemptCount 1 gives "3 video · Lần 1". Phases not listed fall to the sync message.
        var detail = remote is null
            ? local.Phase switch
            {
                CharacterSyncLocalPhase.LocalQueued => $"{local.Prompts.Length} prompt · Chưa gửi lên Server",
                CharacterSyncLocalPhase.Releasing => "Đang upload ảnh / tạo request",
                CharacterSyncLocalPhase.Blocked => "Local FIFO đang dừng an toàn",
                _ => "Đang đồng bộ trạng thái"
            }
            : $"{remote.Items.Count} video · Lần {remote.AttemptCount}";

        // The local ServerRequestId wins over the remote one, and the server error wins over the
        // local LastError. A thumbnail path is passed only while the local image file exists, so
        // an entry whose copy is gone shows the fallback.
        return Create(
            "local:" + local.LocalId,
            local.ServerRequestId ?? remote?.RequestId,
            Path.GetFileName(local.ImagePath),
            local.CharacterName,
            status,
            detail,
            local.CreatedAtUtc,
            remote?.Error ?? local.LastError ?? string.Empty,
            File.Exists(local.ImagePath) ? Path.GetFullPath(local.ImagePath) : null,
            remote);
    }

    /// <summary>
    /// A server-only row has no local image, so it always shows the fallback, and ImageName holds
    /// the server ImageId.
    /// </summary>
    public static CharacterSyncRequestViewModel FromRemote(CharacterSyncRequestDto remote) => Create(
        remote.RequestId, remote.RequestId, remote.ImageId, remote.CharacterName, RemoteStatus(remote.Status),
        $"{remote.Items.Count} video · Lần {remote.AttemptCount}", remote.CreatedAtUtc, remote.Error ?? string.Empty, null, remote);

    /// <summary>
    /// The initializer sets backing fields, not properties, so no PropertyChanged fires.
    /// CreatedLocal is the UTC time converted to local time and shown as day/month with 24-hour
    /// time and no year.
    /// </summary>
    private static CharacterSyncRequestViewModel Create(
        string key, string? serverRequestId, string imageName, string characterName, string status, string detail,
        DateTime createdUtc, string error, string? thumbnailPath, CharacterSyncRequestDto? remote) => new()
    {
        Key = key,
        _serverRequestId = serverRequestId,
        _imageName = imageName,
        _characterName = characterName,
        _statusText = status,
        _detailText = detail,
        _createdLocal = createdUtc.ToLocalTime().ToString("dd/MM HH:mm:ss"),
        CreatedAtUtc = createdUtc,
        _errorText = error,
        _thumbnailPath = thumbnailPath,
        Remote = remote
    };

    /// <summary>
    /// Any phase without an arm is shown by its enum name.
    /// </summary>
    private static string LocalStatus(CharacterSyncLocalPhase phase, int queueNumber) => phase switch
    {
        CharacterSyncLocalPhase.LocalQueued => queueNumber > 0 ? $"Chờ trên máy · vị trí {queueNumber}" : "Chờ trên máy",
        CharacterSyncLocalPhase.Releasing => "Đang gửi lên Server",
        CharacterSyncLocalPhase.ServerActive => "Đã gửi lên Server",
        CharacterSyncLocalPhase.Completed => "Hoàn thành",
        CharacterSyncLocalPhase.Failed => "Thất bại",
        CharacterSyncLocalPhase.NeedsReview => "Cần kiểm tra",
        CharacterSyncLocalPhase.Blocked => "Đang bị chặn an toàn",
        _ => phase.ToString()
    };

    /// <summary>
    /// Any status without an arm is shown by its enum name.
    /// </summary>
    private static string RemoteStatus(CharacterSyncRequestStatus status) => status switch
    {
        CharacterSyncRequestStatus.Queued => "Đang chờ trên Server",
        CharacterSyncRequestStatus.Claimed => "Worker đã nhận",
        CharacterSyncRequestStatus.Running => "Đang xử lý",
        CharacterSyncRequestStatus.Completed => "Hoàn thành",
        CharacterSyncRequestStatus.Failed => "Thất bại",
        CharacterSyncRequestStatus.NeedsReview => "Cần kiểm tra",
        _ => status.ToString()
    };

    /// <summary>
    /// Returns whether the value changed, so ErrorText can notify its dependent property only on a
    /// real change. The default comparer compares strings by value.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
