/*
 * Pins the status rules shared by the character-sync and image-to-video features, with no server.
 * It calls MainWindow's private static predicates and the item view models directly. Finished
 * walks every value of an enum and keeps those a named predicate accepts. A new enum member that a
 * predicate treats as finished therefore makes the matching assertion fail.
 */
using Veo3Automation.Client;
using Veo3Automation.Contracts;
using static Veo3Automation.Client.Tests.TestEnvironment;

namespace Veo3Automation.Client.Tests;

// The rules both local FIFOs and both request lists rest on.
public sealed class QueueRulesTests
{
    [Fact]
    public void Completed_failed_and_needs_review_are_the_finished_states_everywhere()
    {
        Assert.Equal(["Completed", "Failed", "NeedsReview"], Finished<CharacterSyncLocalPhase>("IsLocalTerminal"));
        Assert.Equal(["Completed", "Failed", "NeedsReview"], Finished<ImageToVideoLocalPhase>("IsImageLocalTerminal"));
        Assert.Equal(["Completed", "Failed", "NeedsReview"], Finished<CharacterSyncRequestStatus>("IsRemoteTerminal"));
        Assert.Equal(["Completed", "Failed", "NeedsReview"], Finished<ImageToVideoRequestStatus>("IsImageRemoteTerminal"));
    }

    [Fact]
    public void Only_a_completed_item_with_a_video_can_be_downloaded()
    {
        var image = new ImageToVideoRequestItemDto("i", 1, "img", "a.png", "p", ImageToVideoItemStatus.Completed, "video-1", null);
        Assert.True(ImageToVideoItemViewModel.From("r", image).CanDownload);
        // Completed alone is not enough: clearing OutputArtifactId turns download off.
        Assert.False(ImageToVideoItemViewModel.From("r", image with { OutputArtifactId = null }).CanDownload);
        var working = ImageToVideoItemViewModel.From("r", image with { Status = ImageToVideoItemStatus.Claimed });
        Assert.Equal(("Đang xử lý", false), (working.StatusText, working.CanDownload));

        var character = new CharacterSyncRequestItemDto("i", 1, "p", CharacterSyncItemStatus.Completed, "video-1", null);
        Assert.True(CharacterSyncItemViewModel.From("r", character).CanDownload);
        var queued = CharacterSyncItemViewModel.From("r", character with { Status = CharacterSyncItemStatus.Queued });
        Assert.Equal(("Đang chờ", false), (queued.StatusText, queued.CanDownload));
    }

    [Fact]
    public void A_character_entry_is_active_until_it_or_its_server_request_is_finished()
    {
        var now = DateTime.UtcNow;
        CharacterSyncRequestDto Remote(string id, CharacterSyncRequestStatus status)
            => new(id, "u", "c", "img", "name", status, now, now, null, null, null, 1, null, []);
        var byId = new Dictionary<string, CharacterSyncRequestDto>
        {
            ["done"] = Remote("done", CharacterSyncRequestStatus.Completed),
            ["running"] = Remote("running", CharacterSyncRequestStatus.Running)
        };
        // Builds an entry from just a phase and a server id, then asks IsCharacterLocalEntryActive
        // against the lookup of known server requests.
        bool Active(CharacterSyncLocalPhase phase, string? serverId)
            => CallMainWindow<bool>("IsCharacterLocalEntryActive", new CharacterSyncLocalQueueEntry { Phase = phase, ServerRequestId = serverId }, byId);

        Assert.True(Active(CharacterSyncLocalPhase.LocalQueued, null));
        Assert.True(Active(CharacterSyncLocalPhase.ServerActive, "running"));
        // A ServerActive entry whose server request is missing from the lookup still counts as
        // active. Only a finished server request or a finished local phase ends it, as the next
        // two lines show.
        Assert.True(Active(CharacterSyncLocalPhase.ServerActive, "hidden-or-gone"));
        Assert.False(Active(CharacterSyncLocalPhase.ServerActive, "done"));
        Assert.False(Active(CharacterSyncLocalPhase.Failed, null));
    }

    /// <summary>
    /// Enum.GetValues returns values in declaration order, so the expected arrays follow that
    /// order.
    /// </summary>
    private static string[] Finished<T>(string rule) where T : struct, Enum
        => Enum.GetValues<T>().Where(value => CallMainWindow<bool>(rule, value)).Select(value => value.ToString()).ToArray();
}
