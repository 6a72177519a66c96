/*
 * Records describing an image-to-video request, its ordered items and the per-item input used to
 * create one.
 */
namespace Veo3Automation.Contracts;

public sealed record ImageToVideoRequestDto(
    string RequestId,
    string UserId,
    string ClientId,
    ImageToVideoRequestStatus Status,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    DateTime? ClaimedAtUtc,
    DateTime? CompletedAtUtc,
    string? Error,
    int AttemptCount,
    string IdempotencyKey,
    IReadOnlyList<ImageToVideoRequestItemDto> Items);

/// <summary>
/// Ordinal places the item within its request's Items list.
/// </summary>
public sealed record ImageToVideoRequestItemDto(
    string ItemId,
    int Ordinal,
    string ImageId,
    string OriginalFileName,
    string PromptSnapshot,
    ImageToVideoItemStatus Status,
    string? OutputArtifactId,
    string? Error);

/// <summary>
/// Only an image id and prompt are given here; the item DTO's status, output and error fields are
/// absent.
/// </summary>
public sealed record CreateImageToVideoRequestItem(
    string ImageId,
    string Prompt);
