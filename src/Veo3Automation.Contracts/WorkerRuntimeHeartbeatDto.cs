/*
 * Heartbeat record naming a worker by process ID, with its last-seen time, Veo3Go state, claim
 * safety, queue count and batch.
 */
namespace Veo3Automation.Contracts;

public sealed record WorkerRuntimeHeartbeatDto(
    int ProcessId,
    DateTime LastSeenUtc,
    string Veo3GoState,
    string? Veo3GoDetail,
    bool SafeToClaim,
    long QueueCount,
    string? ActiveBatchId,
    string? ActiveBatchStatus);
