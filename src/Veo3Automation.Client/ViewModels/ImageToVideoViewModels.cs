/*
 * Provides view models for the image-to-video screen. ImageToVideoDraftImage is one numbered image
 * picked for a new request. ImageToVideoRequestViewModel is one request row, built either by From,
 * which merges a local queue entry with an optional server DTO, or by FromRemote, for a
 * server-only request with a null LocalId. Both routes go through Create, which sets fields
 * directly. UpdateFrom pushes a newer snapshot onto an existing bound row.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Veo3Automation.Contracts;

namespace Veo3Automation.Client;

public sealed class ImageToVideoDraftImage
{
    public required int Ordinal { get; init; }
    public required string Path { get; init; }
    public required string FileName { get; init; }
    public string NumberText => Ordinal.ToString("000");
    /// <summary>
    /// For Ordinal 2 and a.png, the result is "002   a.png", with three spaces.
    /// </summary>
    public override string ToString() => NumberText + "   " + FileName;
}

public sealed class ImageToVideoRequestViewModel : INotifyPropertyChanged
{
    private string _key = string.Empty;
    /// <summary>
    /// For rows created by FromRemote this field holds null, despite its type; IsLocalActive checks
    /// for that.
    /// </summary>
    private string _localId = null!;
    private string? _serverRequestId;
    private int _itemCount;
    private string _statusText = string.Empty;
    private string _detailText = string.Empty;
    private string _createdLocal = string.Empty;
    private string _shortId = string.Empty;
    private string _errorText = string.Empty;
    private ImageToVideoRequestDto? _remote;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Key has a private setter and is not copied by UpdateFrom, so a row keeps the key it was
    /// created with. That key is LocalId for local rows and RequestId for server-only rows.
    /// </summary>
    public string Key { get => _key; private set => SetField(ref _key, value); }
    public string LocalId { get => _localId; private set => SetField(ref _localId, value); }
    public string? ServerRequestId { get => _serverRequestId; private set => SetField(ref _serverRequestId, value); }
    public int ItemCount
    {
        get => _itemCount;
        private set { if (SetField(ref _itemCount, value)) OnPropertyChanged(nameof(ItemCountText)); }
    }
    public string ItemCountText => ItemCount.ToString();
    public string StatusText { get => _statusText; private set => SetField(ref _statusText, value); }
    public string DetailText { get => _detailText; private set => SetField(ref _detailText, value); }
    public string CreatedLocal { get => _createdLocal; private set => SetField(ref _createdLocal, value); }
    public string ShortId { get => _shortId; private set => SetField(ref _shortId, value); }
    public string ErrorText
    {
        get => _errorText;
        private set { if (SetField(ref _errorText, value)) OnPropertyChanged(nameof(ErrorVisibility)); }
    }
    public Visibility ErrorVisibility => string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Remote, CreatedAtUtc and Phase raise no PropertyChanged, so bindings to them do not refresh
    /// when UpdateFrom changes them.
    /// </summary>
    public ImageToVideoRequestDto? Remote { get => _remote; private set => _remote = value; }
    public DateTime CreatedAtUtc { get; private set; }
    public ImageToVideoLocalPhase Phase { get; private set; }
    /// <summary>
    /// This is true only for rows that have a local entry and are not in a terminal phase.
    /// Server-only rows are always false.
    /// </summary>
    public bool IsLocalActive => LocalId is not null
        && Phase is not (ImageToVideoLocalPhase.Completed or ImageToVideoLocalPhase.Failed or ImageToVideoLocalPhase.NeedsReview);

    public void UpdateFrom(ImageToVideoRequestViewModel source)
    {
        LocalId = source.LocalId;
        ServerRequestId = source.ServerRequestId;
        ItemCount = source.ItemCount;
        StatusText = source.StatusText;
        DetailText = source.DetailText;
        CreatedLocal = source.CreatedLocal;
        ShortId = source.ShortId;
        ErrorText = source.ErrorText;
        Remote = source.Remote;
        CreatedAtUtc = source.CreatedAtUtc;
        Phase = source.Phase;
    }

    public static ImageToVideoRequestViewModel From(
        ImageToVideoLocalQueueEntry local,
        ImageToVideoRequestDto? remote,
        int position)
    {
        // Once a server DTO is present, its status label takes precedence over the local phase
        // label.
        var status = remote is null ? LocalStatus(local, position) : RemoteStatus(remote.Status);
        // Without a server DTO, the detail text describes the local phase. With one, it shows the
        // item count and the attempt count.
        var detail = remote is null
            ? local.Phase switch
            {
                ImageToVideoLocalPhase.LocalQueued => "Chưa gửi lên Server",
                ImageToVideoLocalPhase.Releasing => "Đang upload ảnh / tạo request",
                ImageToVideoLocalPhase.Blocked => "Local FIFO đang dừng an toàn",
                _ => "Đang đồng bộ trạng thái"
            }
            : $"{remote.Items.Count} video · Lần {remote.AttemptCount}";

        // The server id prefers the value stored locally, then the remote RequestId. The short id
        // uses the server id when one is known, otherwise LocalId. The error text takes the remote
        // error first, then the local LastError, then empty.
        return Create(
            local.LocalId,
            local.LocalId,
            local.ServerRequestId ?? remote?.RequestId,
            local.Items.Length,
            status,
            detail,
            local.CreatedAtUtc,
            Short(local.ServerRequestId ?? local.LocalId),
            remote?.Error ?? local.LastError ?? string.Empty,
            remote,
            local.Phase);
    }

    /// <summary>
    /// The phase comes from RemotePhase, so a server-only row that is still running reports
    /// ServerActive.
    /// </summary>
    public static ImageToVideoRequestViewModel FromRemote(ImageToVideoRequestDto remote) => Create(
        remote.RequestId, null, remote.RequestId,
        remote.Items.Count, RemoteStatus(remote.Status), $"{remote.Items.Count} video · Lần {remote.AttemptCount}",
        remote.CreatedAtUtc, Short(remote.RequestId), remote.Error ?? string.Empty, remote, RemotePhase(remote.Status));

    /// <summary>
    /// CreatedLocal shows local time as dd/MM HH:mm:ss with no year. CreatedAtUtc keeps the raw UTC
    /// value.
    /// </summary>
    private static ImageToVideoRequestViewModel Create(
        string key, string? localId, string? serverRequestId, int count, string status, string detail,
        DateTime createdUtc, string shortId, string error, ImageToVideoRequestDto? remote,
        ImageToVideoLocalPhase phase) => new()
    {
        _key = key,
        _localId = localId!,
        _serverRequestId = serverRequestId,
        _itemCount = count,
        _statusText = status,
        _detailText = detail,
        _createdLocal = createdUtc.ToLocalTime().ToString("dd/MM HH:mm:ss"),
        _shortId = shortId,
        _errorText = error,
        _remote = remote,
        CreatedAtUtc = createdUtc,
        Phase = phase
    };

    /// <summary>
    /// The position is shown only for LocalQueued entries when it is above zero; for example, 3
    /// gives the label ending in 3.
    /// </summary>
    private static string LocalStatus(ImageToVideoLocalQueueEntry local, int position) => local.Phase switch
    {
        ImageToVideoLocalPhase.LocalQueued => position > 0 ? $"Chờ trên máy · vị trí {position}" : "Chờ trên máy",
        ImageToVideoLocalPhase.Releasing => "Đang gửi lên Server",
        ImageToVideoLocalPhase.ServerActive => "Đã gửi lên Server",
        ImageToVideoLocalPhase.Completed => "Hoàn thành",
        ImageToVideoLocalPhase.Failed => "Thất bại",
        ImageToVideoLocalPhase.NeedsReview => "Cần kiểm tra",
        ImageToVideoLocalPhase.Blocked => "Đang bị chặn an toàn",
        _ => local.Phase.ToString()
    };

    /// <summary>
    /// Any status without a label falls back to its enum name.
    /// </summary>
    public static string RemoteStatus(ImageToVideoRequestStatus status) => status switch
    {
        ImageToVideoRequestStatus.Queued => "Đang chờ trên Server",
        ImageToVideoRequestStatus.Claimed => "Worker đã nhận",
        ImageToVideoRequestStatus.Running => "Đang xử lý",
        ImageToVideoRequestStatus.Completed => "Hoàn thành",
        ImageToVideoRequestStatus.Failed => "Thất bại",
        ImageToVideoRequestStatus.NeedsReview => "Cần kiểm tra",
        _ => status.ToString()
    };

    // The phase the local FIFO gives an entry whose server request has this status.
    private static ImageToVideoLocalPhase RemotePhase(ImageToVideoRequestStatus status) => status switch
    {
        ImageToVideoRequestStatus.Completed => ImageToVideoLocalPhase.Completed,
        ImageToVideoRequestStatus.Failed => ImageToVideoLocalPhase.Failed,
        ImageToVideoRequestStatus.NeedsReview => ImageToVideoLocalPhase.NeedsReview,
        _ => ImageToVideoLocalPhase.ServerActive
    };

    /// <summary>
    /// Built from the display texts, so it matches what the row's bound fields show.
    /// </summary>
    public override string ToString() => $"{StatusText} · {ItemCountText} video · {CreatedLocal} · {ShortId}";

    /// <summary>
    /// Values longer than 12 characters are cut to 12 plus an ellipsis, so a 32-digit GUID shows
    /// its first 12 digits followed by "…". Values of 12 characters or fewer are unchanged.
    /// </summary>
    private static string Short(string value) => value.Length > 12 ? value[..12] + "…" : value;

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
