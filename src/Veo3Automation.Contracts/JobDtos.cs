/*
 * Request and response records for creating a job, with an optional idempotency key.
 */
namespace Veo3Automation.Contracts;

public sealed record CreateJobRequest(
    JobType JobType,
    string Prompt,
    string? IdempotencyKey);

public sealed record CreateJobResponse(
    bool Created,
    JobDto Job);
