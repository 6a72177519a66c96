/*
 * Carries the items of an image-to-video request and an optional idempotency key.
 */
using System.Collections.Generic;

namespace Veo3Automation.Contracts;

public sealed record CreateImageToVideoRequest(
    IReadOnlyList<CreateImageToVideoRequestItem> Items,
    string? IdempotencyKey = null);
