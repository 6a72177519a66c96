/*
 * Immutable record of a job's identity, prompt, status, UTC timestamps, attempt count and
 * idempotency key; the submit, start and completion times, error and output artifact may be null.
 */
namespace Veo3Automation.Contracts;

public sealed record JobDto(
    string JobId,
    string UserId,
    string ClientId,
    JobType JobType,
    string Prompt,
    JobStatus Status,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    DateTime? SubmittedAtUtc,
    DateTime? StartedAtUtc,
    DateTime? CompletedAtUtc,
    string? Error,
    string? OutputArtifactId,
    int AttemptCount,
    string IdempotencyKey);
