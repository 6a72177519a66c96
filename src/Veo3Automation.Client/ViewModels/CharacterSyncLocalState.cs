/*
 * Names the phases of a local character sync job; numbering starts at one, so a default zero
 * matches no phase.
 */
namespace Veo3Automation.Client;

public enum CharacterSyncLocalPhase
{
    LocalQueued = 1,
    Releasing = 2,
    ServerActive = 3,
    Completed = 4,
    Failed = 5,
    NeedsReview = 6,
    Blocked = 7,
}
