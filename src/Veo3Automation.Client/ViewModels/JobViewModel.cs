/*
 * Wraps one `JobDto` for display. The constructor fixes `JobId`, and `UpdateFrom` refreshes
 * everything else, rejecting a DTO whose id differs. A status change raises notifications for
 * every property computed from the status. An error-text change recomputes a one-line summary
 * capped at 110 characters. Before being stored, errors are normalized: a tool-failure prefix is
 * stripped, and blank errors on `Failed` or `NeedsReview` jobs get a default message.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Veo3Automation.Contracts;

namespace Veo3Automation.Client;

public sealed class JobViewModel : INotifyPropertyChanged
{
    private string _prompt = string.Empty;
    private JobStatus _status;
    private string _statusText = string.Empty;
    private string _createdLocal = string.Empty;
    private int _attemptCount;
    private string _errorText = string.Empty;
    private string _errorSummary = string.Empty;

    public JobViewModel(JobDto job)
    {
        // `JobId` must be set before `UpdateFrom` runs, otherwise its id check would throw.
        JobId = job.JobId;
        UpdateFrom(job);
    }

    public string JobId { get; }

    public string Prompt
    {
        get => _prompt;
        private set => SetField(ref _prompt, value);
    }

    public JobStatus Status
    {
        get => _status;
        private set
        {
            // Any new property computed from `Status` must be added to this list, or its bindings
            // will show stale values.
            if (!SetField(ref _status, value)) return;
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(CanDownload));
            OnPropertyChanged(nameof(CompletedActionVisibility));
            OnPropertyChanged(nameof(IsFailed));
            OnPropertyChanged(nameof(NeedsReview));
            OnPropertyChanged(nameof(FailureVisibility));
        }
    }

    public string StatusText => ToFriendlyStatus(Status);

    public string CreatedLocal
    {
        get => _createdLocal;
        private set => SetField(ref _createdLocal, value);
    }

    public int AttemptCount
    {
        get => _attemptCount;
        private set
        {
            if (!SetField(ref _attemptCount, value)) return;
            OnPropertyChanged(nameof(AttemptText));
        }
    }

    /// <summary>
    /// Three attempts give "Lần 3". Zero or a negative count gives an empty string.
    /// </summary>
    public string AttemptText => AttemptCount > 0 ? $"Lần {AttemptCount}" : string.Empty;

    /// <summary>
    /// A 20-character id shows its first 12 characters plus "…". An id of exactly 12 characters is
    /// shown unchanged.
    /// </summary>
    public string ShortJobId => JobId.Length > 12 ? JobId[..12] + "…" : JobId;

    public bool CanDownload => Status == JobStatus.Completed;

    public Visibility CompletedActionVisibility => CanDownload
        ? Visibility.Visible
        : Visibility.Collapsed;

    public bool IsFailed => Status == JobStatus.Failed;

    public bool NeedsReview => Status == JobStatus.NeedsReview;

    public string ErrorText
    {
        get => _errorText;
        private set
        {
            if (!SetField(ref _errorText, value)) return;
            // The summary is rebuilt only when the full error text really changed, so the two
            // never drift apart.
            ErrorSummary = BuildErrorSummary(value);
        }
    }

    public string ErrorSummary
    {
        get => _errorSummary;
        private set => SetField(ref _errorSummary, value);
    }

    public Visibility FailureVisibility => IsFailed || NeedsReview
        ? Visibility.Visible
        : Visibility.Collapsed;

    public event PropertyChangedEventHandler? PropertyChanged;

    public void UpdateFrom(JobDto job)
    {
        // Ids are compared with ordinal, case-sensitive matching, and a mismatch throws rather
        // than mixing data from two jobs.
        if (!string.Equals(JobId, job.JobId, StringComparison.Ordinal))
            throw new InvalidOperationException($"Cannot update JobViewModel {JobId} from {job.JobId}.");

        Prompt = job.Prompt;
        Status = job.Status;
        // The time has no year. In .NET custom formats, "/" becomes the current culture's date
        // separator.
        CreatedLocal = job.CreatedAtUtc.ToLocalTime().ToString("dd/MM HH:mm:ss");
        AttemptCount = job.AttemptCount;
        ErrorText = NormalizeError(job.Error, job.Status);
    }

    /// <summary>
    /// `Submitted` and `Processing` share one label. Values not listed fall back to the enum name.
    /// </summary>
    public static string ToFriendlyStatus(JobStatus status) => status switch
    {
        JobStatus.Queued => "Đang chờ",
        JobStatus.Batching => "Đang xếp batch",
        JobStatus.Submitted => "Đang xử lý",
        JobStatus.WaitingInTool => "Chờ trong Veo3Go",
        JobStatus.Processing => "Đang xử lý",
        JobStatus.Rendering1080p => "Đang render 1080p",
        JobStatus.Downloading => "Đang lấy video",
        JobStatus.Completed => "Hoàn thành",
        JobStatus.Failed => "Thất bại",
        JobStatus.NeedsReview => "Cần kiểm tra",
        _ => status.ToString()
    };

    /// <summary>
    /// The text is trimmed before the prefix check, so surrounding spaces don't stop the prefix
    /// from matching. For example, " [VEO3_TOOL_FAILURE] timeout " becomes "timeout". A blank error
    /// yields a default message for `Failed` or `NeedsReview` and an empty string for any other
    /// status.
    /// </summary>
    private static string NormalizeError(string? error, JobStatus status)
    {
        if (!string.IsNullOrWhiteSpace(error))
        {
            var normalized = error.Trim();
            const string debugPrefix = "[VEO3_TOOL_FAILURE] ";
            return normalized.StartsWith(debugPrefix, StringComparison.Ordinal)
                ? normalized[debugPrefix.Length..].Trim()
                : normalized;
        }

        return status switch
        {
            JobStatus.Failed => "Job đã thất bại nhưng Server không trả thêm chi tiết.",
            JobStatus.NeedsReview => "Job cần kiểm tra thủ công trước khi tiếp tục.",
            _ => string.Empty
        };
    }

    private static string BuildErrorSummary(string error)
    {
        if (string.IsNullOrWhiteSpace(error)) return string.Empty;
        // "\r\n" is replaced first so that a Windows line break turns into one space, not two.
        var compact = error.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ").Trim();
        // A 150-character error is cut to 110 characters, trailing spaces are trimmed, and "…" is
        // appended.
        return compact.Length <= 110 ? compact : compact[..110].TrimEnd() + "…";
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values return false with no event, so setters that also notify dependent
        // properties skip that work when nothing changed.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
