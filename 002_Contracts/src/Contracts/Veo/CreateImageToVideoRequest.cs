using System.Collections.Generic;

namespace Veo3Automation.Contracts;

public sealed record CreateImageToVideoRequest(
    IReadOnlyList<CreateImageToVideoRequestItem> Items,
    string? IdempotencyKey = null);

public sealed record CreateImageToVideoRequestItem(
    string Prompt,
    string? FileDisplayName = null,
    string? ReferenceImageId = null,
    bool IsFrameToVideo = false,
    string? AudioDisplayName = null);
