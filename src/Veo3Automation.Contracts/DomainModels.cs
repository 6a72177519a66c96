/*
 * Shared limits and the numeric status and type codes for video jobs, batches, and the
 * character-sync and image-to-video requests and their items. The constants cap batch sizes,
 * prompt and item counts and image sizes in bytes. Each enum gives its members explicit values
 * starting at 1.
 */
namespace Veo3Automation.Contracts;

public static class ArchitectureInfo
{
    public const string Milestone = "M5-RUNTIME-R2";

    public const string Baseline =
        "M5 Runtime R1 LONG-RUNNING CROSS-WORKFLOW WORKER PASS + M5-UI R1 R13 + M5-A8 + M4 CHARACTER SYNC UI PRODUCTION V1 PASS";

    public const int TextToVideoMaxBatchSize = 10;
    public const int CharacterSyncMaxPromptCount = 20;
    public const int ImageToVideoMaxItemCount = 20;
    /// <summary>
    /// 31_457_280 bytes is 30 × 1024 × 1024, so an image may be at most 30 MiB; the image-to-video
    /// limit below holds the same value.
    /// </summary>
    public const long CharacterSyncMaxImageBytes = 31_457_280;
    public const long ImageToVideoMaxImageBytes = 31_457_280;
    public const int DatabaseSchemaVersion = 8;
}

/// <summary>
/// Every member has an explicit value starting at 1, so a default (zero) JobStatus matches no named
/// member.
/// </summary>
public enum JobStatus
{
    Queued = 1,
    Batching = 2,
    Submitted = 3,
    WaitingInTool = 4,
    Processing = 5,
    Rendering1080p = 6,
    Downloading = 7,
    Completed = 8,
    Failed = 9,
    NeedsReview = 10
}

public enum BatchStatus
{
    Prepared = 1,
    Submitted = 2,
    Running = 3,
    Recovering = 4,
    Completed = 5,
    Failed = 6,
    NeedsReview = 7,
    Claimed = 8,
    SubmitIntent = 9
}

public enum JobType
{
    TextToVideo = 1,
    ImageToVideo = 2,
    StartEnd = 3,
    CharacterSync = 4
}

public enum CharacterSyncRequestStatus
{
    Queued = 1,
    Claimed = 2,
    Running = 3,
    Completed = 4,
    Failed = 5,
    NeedsReview = 6
}

public enum CharacterSyncItemStatus
{
    Queued = 1,
    Claimed = 2,
    Completed = 3,
    Failed = 4,
    NeedsReview = 5
}

public enum ImageToVideoRequestStatus
{
    Queued = 1,
    Claimed = 2,
    Running = 3,
    Completed = 4,
    Failed = 5,
    NeedsReview = 6
}

public enum ImageToVideoItemStatus
{
    Queued = 1,
    Claimed = 2,
    Completed = 3,
    Failed = 4,
    NeedsReview = 5
}
