// Stand-in for the Veo3 automation server and its worker machines: NOT the real server.
// Work lives in memory. Each Step() moves the oldest unfinished work one step through the statuses
// the Contracts define; a finished item gets an OutputArtifactId and a video file made from its input.
using System.Text;
using Veo3Automation.Contracts;

namespace Veo3Automation.ServerStub;

public sealed record StoredFile(string FileName, byte[] Bytes);

public sealed class StubState(string clientId)
{
    private const string UserId = "stub-user";
    private readonly object _gate = new();
    private readonly Dictionary<string, JobDto> _jobs = [];
    private readonly Dictionary<string, ImageToVideoRequestDto> _imageRequests = [];
    private readonly Dictionary<string, CharacterSyncRequestDto> _characterRequests = [];
    private readonly Dictionary<string, StoredFile> _images = [];
    private readonly Dictionary<string, StoredFile> _videos = [];
    private DateTime _workerLastSeenUtc = DateTime.UtcNow;

    private static string NewId() => Guid.NewGuid().ToString("N");

    public RuntimeStatusDto RuntimeStatus()
    {
        lock (_gate)
        {
            var unfinished = Unfinished().OrderBy(x => x.CreatedAtUtc).ToList();
            var active = unfinished.FirstOrDefault(x => x.Started);
            return new RuntimeStatusDto("Online", "Online", _workerLastSeenUtc, "Ready", "Stand-in worker",
                unfinished.Count, active.Id, active.Workflow, true, DateTime.UtcNow);
        }
    }

    public IResult CreateJob(CreateJobRequest request)
    {
        lock (_gate)
        {
            var existing = _jobs.Values.FirstOrDefault(x => x.IdempotencyKey == request.IdempotencyKey);
            if (existing is not null) return Results.Ok(new CreateJobResponse(false, existing));
            if (string.IsNullOrWhiteSpace(request.Prompt)) return Results.BadRequest("Prompt is empty.");
            var now = DateTime.UtcNow;
            var job = new JobDto(NewId(), UserId, clientId, request.JobType, request.Prompt.Trim(), JobStatus.Queued, now, now,
                null, null, null, null, null, 0, request.IdempotencyKey ?? NewId());
            _jobs[job.JobId] = job;
            return Results.Ok(new CreateJobResponse(true, job));
        }
    }

    public JobDto[] Jobs(int limit)
    {
        lock (_gate) return _jobs.Values.OrderByDescending(x => x.CreatedAtUtc).Take(limit).ToArray();
    }

    public JobDto? Job(string id)
    {
        lock (_gate) return _jobs.GetValueOrDefault(id);
    }

    public StoredFile? JobVideo(string id) => Video(Job(id)?.OutputArtifactId);

    public (string ImageId, StoredFile File, DateTime CreatedAtUtc) SaveImage(string fileName, byte[] bytes)
    {
        lock (_gate)
        {
            var id = NewId();
            _images[id] = new StoredFile(fileName, bytes);
            return (id, _images[id], DateTime.UtcNow);
        }
    }

    public IResult CreateImageToVideo(CreateImageToVideoRequest request)
    {
        lock (_gate)
        {
            var existing = _imageRequests.Values.FirstOrDefault(x => x.IdempotencyKey == request.IdempotencyKey);
            if (existing is not null) return Results.Ok(new CreateImageToVideoResponse(false, existing));
            if (request.Items is not { Count: >= 1 and <= ArchitectureInfo.ImageToVideoMaxItemCount })
                return Results.BadRequest($"Items must be 1..{ArchitectureInfo.ImageToVideoMaxItemCount}.");
            if (request.Items.Any(x => string.IsNullOrWhiteSpace(x.Prompt) || !_images.ContainsKey(x.ImageId)))
                return Results.BadRequest("Every item needs a prompt and an uploaded image id.");
            if (_imageRequests.Values.Any(x => !IsFinished(x.Status)))
                return Results.Conflict("This client already has an unfinished Image → Video request.");
            var now = DateTime.UtcNow;
            var items = request.Items.Select((x, index) => new ImageToVideoRequestItemDto(NewId(), index + 1, x.ImageId,
                _images[x.ImageId].FileName, x.Prompt.Trim(), ImageToVideoItemStatus.Queued, null, null)).ToArray();
            var created = new ImageToVideoRequestDto(NewId(), UserId, clientId, ImageToVideoRequestStatus.Queued, now, now,
                null, null, null, 0, request.IdempotencyKey ?? NewId(), items);
            _imageRequests[created.RequestId] = created;
            return Results.Ok(new CreateImageToVideoResponse(true, created));
        }
    }

    public ImageToVideoRequestDto[] ImageToVideoRequests(int limit)
    {
        lock (_gate) return _imageRequests.Values.OrderByDescending(x => x.CreatedAtUtc).Take(limit).ToArray();
    }

    public ImageToVideoRequestDto? ImageToVideoRequest(string id)
    {
        lock (_gate) return _imageRequests.GetValueOrDefault(id);
    }

    public StoredFile? ImageToVideoVideo(string id, int ordinal)
        => Video(ImageToVideoRequest(id)?.Items.FirstOrDefault(x => x.Ordinal == ordinal)?.OutputArtifactId);

    public IResult CreateCharacterSync(CreateCharacterSyncRequest request)
    {
        lock (_gate)
        {
            var existing = _characterRequests.Values.FirstOrDefault(x => x.IdempotencyKey == request.IdempotencyKey);
            if (existing is not null) return Results.Ok(new CreateCharacterSyncResponse(false, existing));
            if (request.Prompts is not { Count: >= 1 and <= ArchitectureInfo.CharacterSyncMaxPromptCount } ||
                request.Prompts.Any(string.IsNullOrWhiteSpace) || string.IsNullOrWhiteSpace(request.CharacterName))
                return Results.BadRequest($"A character name and 1..{ArchitectureInfo.CharacterSyncMaxPromptCount} prompts are required.");
            if (!_images.ContainsKey(request.ImageId)) return Results.BadRequest("Unknown image id.");
            if (_characterRequests.Values.Any(x => !IsFinished(x.Status)))
                return Results.Conflict("This client already has an unfinished Character Sync request.");
            var now = DateTime.UtcNow;
            var items = request.Prompts.Select((prompt, index) => new CharacterSyncRequestItemDto(NewId(), index + 1,
                prompt.Trim(), CharacterSyncItemStatus.Queued, null, null)).ToArray();
            var created = new CharacterSyncRequestDto(NewId(), UserId, clientId, request.ImageId, request.CharacterName.Trim(),
                CharacterSyncRequestStatus.Queued, now, now, null, null, null, 0, request.IdempotencyKey, items);
            _characterRequests[created.RequestId] = created;
            return Results.Ok(new CreateCharacterSyncResponse(true, created));
        }
    }

    public CharacterSyncRequestDto[] CharacterSyncRequests(int limit)
    {
        lock (_gate) return _characterRequests.Values.OrderByDescending(x => x.CreatedAtUtc).Take(limit).ToArray();
    }

    public CharacterSyncRequestDto? CharacterSyncRequest(string id)
    {
        lock (_gate) return _characterRequests.GetValueOrDefault(id);
    }

    public StoredFile? CharacterSyncVideo(string id, int ordinal)
        => Video(CharacterSyncRequest(id)?.Items.FirstOrDefault(x => x.Ordinal == ordinal)?.OutputArtifactId);

    // One worker step: the oldest unfinished work of any workflow moves on by one status.
    public void Step()
    {
        lock (_gate)
        {
            _workerLastSeenUtc = DateTime.UtcNow;
            var oldest = Unfinished().OrderBy(x => x.CreatedAtUtc).FirstOrDefault();
            if (oldest.Id is null) return;
            if (_jobs.TryGetValue(oldest.Id, out var job)) StepJob(job);
            else if (_imageRequests.TryGetValue(oldest.Id, out var image)) StepImageToVideo(image);
            else StepCharacterSync(_characterRequests[oldest.Id]);
        }
    }

    private IEnumerable<(string Id, DateTime CreatedAtUtc, string Workflow, bool Started)> Unfinished()
        => _jobs.Values.Where(x => x.Status is not (JobStatus.Completed or JobStatus.Failed or JobStatus.NeedsReview))
                .Select(x => (x.JobId, x.CreatedAtUtc, x.JobType.ToString(), x.Status != JobStatus.Queued))
            .Concat(_imageRequests.Values.Where(x => !IsFinished(x.Status))
                .Select(x => (x.RequestId, x.CreatedAtUtc, nameof(JobType.ImageToVideo), x.Status != ImageToVideoRequestStatus.Queued)))
            .Concat(_characterRequests.Values.Where(x => !IsFinished(x.Status))
                .Select(x => (x.RequestId, x.CreatedAtUtc, nameof(JobType.CharacterSync), x.Status != CharacterSyncRequestStatus.Queued)));

    private static bool IsFinished(ImageToVideoRequestStatus status)
        => status is ImageToVideoRequestStatus.Completed or ImageToVideoRequestStatus.Failed or ImageToVideoRequestStatus.NeedsReview;

    private static bool IsFinished(CharacterSyncRequestStatus status)
        => status is CharacterSyncRequestStatus.Completed or CharacterSyncRequestStatus.Failed or CharacterSyncRequestStatus.NeedsReview;

    private void StepJob(JobDto job)
    {
        var now = DateTime.UtcNow;
        var next = job with { Status = job.Status + 1, UpdatedAtUtc = now, AttemptCount = Math.Max(1, job.AttemptCount) };
        if (next.Status == JobStatus.Submitted) next = next with { SubmittedAtUtc = now };
        if (next.Status == JobStatus.Processing) next = next with { StartedAtUtc = now };
        if (next.Status == JobStatus.Completed)
            next = next with { CompletedAtUtc = now, OutputArtifactId = SaveVideo($"TextToVideo-{job.JobId}.mp4", job.Prompt, null) };
        _jobs[job.JobId] = next;
    }

    private void StepImageToVideo(ImageToVideoRequestDto request)
    {
        var now = DateTime.UtcNow;
        var pending = request.Items.OrderBy(x => x.Ordinal).FirstOrDefault(x => x.Status != ImageToVideoItemStatus.Completed);
        request = request.Status switch
        {
            ImageToVideoRequestStatus.Queued => request with { Status = ImageToVideoRequestStatus.Claimed, ClaimedAtUtc = now, AttemptCount = 1 },
            ImageToVideoRequestStatus.Claimed => request with { Status = ImageToVideoRequestStatus.Running },
            _ when pending is null => request with { Status = ImageToVideoRequestStatus.Completed, CompletedAtUtc = now },
            _ => request with
            {
                Items = request.Items.Select(x => x.ItemId != pending.ItemId ? x
                    : x.Status == ImageToVideoItemStatus.Queued ? x with { Status = ImageToVideoItemStatus.Claimed }
                    : x with
                    {
                        Status = ImageToVideoItemStatus.Completed,
                        OutputArtifactId = SaveVideo($"ImageToVideo-{request.RequestId}-{x.Ordinal:000}.mp4", x.PromptSnapshot, x.ImageId)
                    }).ToArray()
            }
        };
        _imageRequests[request.RequestId] = request with { UpdatedAtUtc = now };
    }

    private void StepCharacterSync(CharacterSyncRequestDto request)
    {
        var now = DateTime.UtcNow;
        var pending = request.Items.OrderBy(x => x.Ordinal).FirstOrDefault(x => x.Status != CharacterSyncItemStatus.Completed);
        request = request.Status switch
        {
            CharacterSyncRequestStatus.Queued => request with { Status = CharacterSyncRequestStatus.Claimed, ClaimedAtUtc = now, AttemptCount = 1 },
            CharacterSyncRequestStatus.Claimed => request with { Status = CharacterSyncRequestStatus.Running },
            _ when pending is null => request with { Status = CharacterSyncRequestStatus.Completed, CompletedAtUtc = now },
            _ => request with
            {
                Items = request.Items.Select(x => x.ItemId != pending.ItemId ? x
                    : x.Status == CharacterSyncItemStatus.Queued ? x with { Status = CharacterSyncItemStatus.Claimed }
                    : x with
                    {
                        Status = CharacterSyncItemStatus.Completed,
                        OutputArtifactId = SaveVideo($"CharacterSync-{request.RequestId}-{x.Ordinal:000}.mp4",
                            $"{request.CharacterName}: {x.Prompt}", request.ImageId)
                    }).ToArray()
            }
        };
        _characterRequests[request.RequestId] = request with { UpdatedAtUtc = now };
    }

    // The "video" is the item's input: a short text header with its prompt, followed by its image bytes.
    private string SaveVideo(string fileName, string prompt, string? imageId)
    {
        var header = Encoding.UTF8.GetBytes($"VEO3 STAND-IN VIDEO\nprompt: {prompt}\n");
        var image = imageId is null ? [] : _images[imageId].Bytes;
        var artifactId = NewId();
        _videos[artifactId] = new StoredFile(fileName, [.. header, .. image]);
        return artifactId;
    }

    private StoredFile? Video(string? artifactId)
    {
        lock (_gate) return artifactId is null ? null : _videos.GetValueOrDefault(artifactId);
    }
}
