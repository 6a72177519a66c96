// Stand-in for the Veo3 automation server: NOT the real server, which is not part of this project.
// It serves exactly the endpoints Veo3ApiClient calls, keeps its state in memory and runs a stand-in
// worker (StubState.Step) so the client's own code can run every workflow from create to download.
// Settings: VEO3_API_KEY (the one accepted X-Veo3-Api-Key), VEO3_STUB_STEP_MS (worker step, default 2000).
// Start: dotnet run --project stubs/Veo3Automation.ServerStub -- --urls http://127.0.0.1:5080
using System.Text.Json.Serialization;
using Veo3Automation.Contracts;
using Veo3Automation.ServerStub;

var builder = WebApplication.CreateBuilder(args);
var apiKey = builder.Configuration["VEO3_API_KEY"];
if (string.IsNullOrWhiteSpace(apiKey)) throw new InvalidOperationException("Set VEO3_API_KEY to the API key the stand-in accepts.");
var stepInterval = TimeSpan.FromMilliseconds(builder.Configuration.GetValue("VEO3_STUB_STEP_MS", 2000));
builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = 2 * ArchitectureInfo.ImageToVideoMaxImageBytes);
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));

var app = builder.Build();
var state = new StubState("stub-client");
using var worker = new Timer(_ => state.Step(), null, stepInterval, stepInterval);

app.Use(async (context, next) =>
{
    if (context.Request.Path != "/health" && context.Request.Headers["X-Veo3-Api-Key"] != apiKey)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

app.MapGet("/health", () => new
{
    Status = "ok",
    ArchitectureInfo.Milestone,
    ArchitectureInfo.Baseline,
    ArchitectureInfo.DatabaseSchemaVersion
});
app.MapGet("/runtime/status", state.RuntimeStatus);

app.MapPost("/jobs", (CreateJobRequest request) => state.CreateJob(request));
app.MapGet("/jobs/my", (int? limit) => state.Jobs(limit ?? 100));
app.MapGet("/jobs/{id}", (string id) => state.Job(id) is { } job ? Results.Ok(job) : Results.NotFound());
app.MapGet("/jobs/{id}/video", (string id) => VideoResult(state.JobVideo(id)));

app.MapPost("/character-sync/images", (HttpRequest request) => UploadAsync(request,
    saved => new UploadCharacterSyncImageResponse(saved.ImageId, saved.File.FileName, saved.File.Bytes.Length, saved.CreatedAtUtc)));
app.MapPost("/character-sync/requests", (CreateCharacterSyncRequest request) => state.CreateCharacterSync(request));
app.MapGet("/character-sync/requests/my", (int? limit) => state.CharacterSyncRequests(limit ?? 100));
app.MapGet("/character-sync/requests/{id}", (string id)
    => state.CharacterSyncRequest(id) is { } request ? Results.Ok(request) : Results.NotFound());
app.MapGet("/character-sync/requests/{id}/items/{ordinal:int}/video", (string id, int ordinal)
    => VideoResult(state.CharacterSyncVideo(id, ordinal)));

app.MapPost("/image-to-video/images", (HttpRequest request) => UploadAsync(request,
    saved => new UploadImageToVideoImageResponse(saved.ImageId, saved.File.FileName, saved.File.Bytes.Length, saved.CreatedAtUtc)));
app.MapPost("/image-to-video/requests", (CreateImageToVideoRequest request) => state.CreateImageToVideo(request));
app.MapGet("/image-to-video/requests/my", (int? limit) => state.ImageToVideoRequests(limit ?? 100));
app.MapGet("/image-to-video/requests/{id}", (string id)
    => state.ImageToVideoRequest(id) is { } request ? Results.Ok(request) : Results.NotFound());
app.MapGet("/image-to-video/requests/{id}/items/{ordinal:int}/video", (string id, int ordinal)
    => VideoResult(state.ImageToVideoVideo(id, ordinal)));

app.Run();

static IResult VideoResult(StoredFile? video)
    => video is null ? Results.NotFound() : Results.File(video.Bytes, "video/mp4", video.FileName);

async Task<IResult> UploadAsync(HttpRequest request, Func<(string ImageId, StoredFile File, DateTime CreatedAtUtc), object> respond)
{
    using var buffer = new MemoryStream();
    await request.Body.CopyToAsync(buffer);
    if (buffer.Length is 0 or > ArchitectureInfo.ImageToVideoMaxImageBytes)
        return Results.BadRequest($"The image must be 1..{ArchitectureInfo.ImageToVideoMaxImageBytes} bytes.");
    return Results.Ok(respond(state.SaveImage(Uri.UnescapeDataString(request.Headers["X-Veo3-File-Name"].ToString()), buffer.ToArray())));
}
