/*
 * Response record pairing a Created flag with the image-to-video request it reports on.
 */
namespace Veo3Automation.Contracts;

public sealed record CreateImageToVideoResponse(
    bool Created,
    ImageToVideoRequestDto Request);
