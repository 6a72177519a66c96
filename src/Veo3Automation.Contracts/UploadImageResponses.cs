/*
 * Immutable positional records for upload results, one per workflow, each holding an image id, a
 * file name, a byte length and a creation timestamp.
 */
using System;

namespace Veo3Automation.Contracts;

public sealed record UploadCharacterSyncImageResponse(
    string ImageId,
    string FileName,
    long LengthBytes,
    DateTime CreatedAtUtc);

public sealed record UploadImageToVideoImageResponse(
    string ImageId,
    string OriginalFileName,
    long LengthBytes,
    DateTime CreatedAtUtc);
