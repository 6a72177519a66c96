/*
 * Immutable records for character sync work: a create request carries an image, a character name,
 * prompts and an optional idempotency key, while the request DTO reports status, timestamps,
 * attempt count and its items, each holding an ordinal, a prompt, a status and an optional output
 * artifact or error.
 */
using System;
using System.Collections.Generic;

namespace Veo3Automation.Contracts;

public sealed record CharacterSyncRequestDto(
    string RequestId,
    string UserId,
    string ClientId,
    string ImageId,
    string CharacterName,
    CharacterSyncRequestStatus Status,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    DateTime? ClaimedAtUtc,
    DateTime? CompletedAtUtc,
    string? Error,
    int AttemptCount,
    string? IdempotencyKey,
    IReadOnlyList<CharacterSyncRequestItemDto> Items);

public sealed record CharacterSyncRequestItemDto(
    string ItemId,
    int Ordinal,
    string Prompt,
    CharacterSyncItemStatus Status,
    string? OutputArtifactId,
    string? Error);

/// <summary>
/// IdempotencyKey defaults to null, so callers may leave it out.
/// </summary>
public sealed record CreateCharacterSyncRequest(
    string ImageId,
    string CharacterName,
    IReadOnlyList<string> Prompts,
    string? IdempotencyKey = null);

public sealed record CreateCharacterSyncResponse(
    bool Created,
    CharacterSyncRequestDto Request);
