/*
 * Snapshot record of server and worker status, Veo3Go state, queue count, active batch, claim
 * safety and the server's UTC clock.
 */
namespace Veo3Automation.Contracts;

public sealed record RuntimeStatusDto(
    string ServerStatus,
    string WorkerStatus,
    DateTime? WorkerLastSeenUtc,
    string Veo3GoState,
    string? Veo3GoDetail,
    long QueueCount,
    string? ActiveBatchId,
    string? ActiveBatchStatus,
    bool SafeToClaim,
    DateTime ServerTimeUtc);
