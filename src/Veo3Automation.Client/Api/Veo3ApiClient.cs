/*
 * Wraps an HTTP API for text-to-video jobs, character-sync requests and image-to-video requests in
 * async methods that check arguments, build a request, send it and either read JSON back or stream
 * a video to disk. All calls except the health check build their request in
 * CreateAuthenticatedRequest, which adds the API key header. Every call then goes through
 * SendAsync, which applies a per-call timeout, and EnsureSuccessAsync, which turns any non-success
 * status into a Veo3ApiException. The image flows take two steps: uploading a file returns an
 * image id, and a later create call names that id along with the prompts. Request state is read
 * back by id, and each item's video is downloaded by its 1-based ordinal. The HttpClient and JSON
 * options are set up once in the constructor and shared by every call.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Veo3Automation.Contracts;

namespace Veo3Automation.Client.Api;

public sealed class Veo3ApiClient : IDisposable
{
    /// <summary>
    /// 30 MiB, which is 31,457,280 bytes. Both upload methods check this before opening the file,
    /// so an oversize image fails locally without sending any bytes.
    /// </summary>
    private const long MaxImageBytes = 30L * 1024 * 1024;
    /// <summary>
    /// Caps the prompts in a character-sync request and the items in an image-to-video request. It
    /// also bounds the ordinal accepted by both item-video downloads, so valid ordinals run from 1
    /// to 20.
    /// </summary>
    private const int MaxPromptsPerRequest = 20;
    /// <summary>
    /// Default limit used by SendAsync when a caller passes no timeout.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Passed to SendAsync only by the two image upload methods.
    /// </summary>
    private static readonly TimeSpan UploadTimeout = TimeSpan.FromMinutes(10);

    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when the constructor created the client itself. Dispose disposes the client only
    /// in that case, so a caller-supplied client stays usable after this wrapper is disposed.
    /// </summary>
    private readonly bool _ownsHttpClient;
    /// <summary>
    /// Used both to serialize request bodies and to read responses: property names match regardless
    /// of case, and enums travel as their names rather than numbers.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;

    /// <summary>
    /// Throws InvalidOperationException instead of returning null when the underlying client has no
    /// base address.
    /// </summary>
    public Uri BaseAddress => _httpClient.BaseAddress ?? throw new InvalidOperationException("BaseAddress is not configured.");
    public string ApiKey { get; }

    public Veo3ApiClient(string baseUrl, string apiKey, HttpClient? httpClient = null)
    {
        if (!Uri.TryCreate(baseUrl?.Trim(), UriKind.Absolute, out var parsedBaseUri) ||
            (parsedBaseUri.Scheme != Uri.UriSchemeHttp && parsedBaseUri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException("Server URL phải là HTTP/HTTPS URL hợp lệ.", nameof(baseUrl));
        }

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentException("API key không được rỗng.", nameof(apiKey));
        }

        // The key is stored trimmed, and this exact value is attached to every authenticated
        // request.
        ApiKey = apiKey.Trim();
        _ownsHttpClient = httpClient is null;
        _httpClient = httpClient ?? new HttpClient();
        _httpClient.BaseAddress = EnsureTrailingSlash(parsedBaseUri);
        // Disabling the client-wide timeout leaves SendAsync's linked token as the only time
        // limit. Without this, the default client timeout would also apply and could end a
        // 10-minute upload early.
        _httpClient.Timeout = Timeout.InfiniteTimeSpan;
        _jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        _jsonOptions.Converters.Add(new JsonStringEnumConverter());
    }

    public async Task<HealthResponse> GetHealthAsync(CancellationToken cancellationToken = default)
    {
        // Built with a plain HttpRequestMessage, so this request carries no API key header.
        using var message = new HttpRequestMessage(HttpMethod.Get, "health");
        using var response = await SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A body that deserializes to null, such as the JSON literal null, is reported as
        // InvalidOperationException.
        return await response.Content.ReadFromJsonAsync<HealthResponse>(_jsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("Server trả health response rỗng.");
    }

    public async Task<RuntimeStatusDto> GetRuntimeStatusAsync(CancellationToken cancellationToken = default)
    {
        using var message = CreateAuthenticatedRequest(HttpMethod.Get, "runtime/status");
        using var response = await SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<RuntimeStatusDto>(_jsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("Server trả runtime-status response rỗng.");
    }

    public async Task<CreateJobResponse> CreateTextToVideoJobAsync(string prompt, string idempotencyKey, CancellationToken cancellationToken = default)
    {
        // The prompt and idempotency key are sent exactly as given; this method neither trims nor
        // checks them.
        var request = new CreateJobRequest(JobType.TextToVideo, prompt, idempotencyKey);
        using var message = CreateAuthenticatedRequest(HttpMethod.Post, "jobs");
        message.Content = JsonContent.Create(request, options: _jsonOptions);
        using var response = await SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CreateJobResponse>(_jsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("Server trả create-job response rỗng.");
    }

    public async Task<IReadOnlyList<JobDto>> GetMyJobsAsync(int limit = 100, CancellationToken cancellationToken = default)
    {
        // The limit must be between 1 and 1000 and is passed to the server as a query-string
        // value.
        if (limit is < 1 or > 1000) throw new ArgumentOutOfRangeException(nameof(limit), "limit phải trong khoảng 1..1000.");
        using var message = CreateAuthenticatedRequest(HttpMethod.Get, $"jobs/my?limit={limit}");
        using var response = await SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // Unlike the single-object reads, a null body here yields an empty list rather than an
        // exception.
        return await response.Content.ReadFromJsonAsync<JobDto[]>(_jsonOptions, cancellationToken) ?? [];
    }

    public async Task<JobDto?> GetJobAsync(string jobId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(jobId)) throw new ArgumentException("JobId không được rỗng.", nameof(jobId));
        // The id is trimmed and escaped so that characters like '/' or '?' stay inside one path
        // segment; for example "a/b" becomes "jobs/a%2Fb".
        using var message = CreateAuthenticatedRequest(HttpMethod.Get, "jobs/" + Uri.EscapeDataString(jobId.Trim()));
        using var response = await SendAsync(message, cancellationToken);
        // 404 is checked before EnsureSuccessAsync, so a missing job comes back as null, while
        // every other failure status still throws.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        await EnsureSuccessAsync(response, cancellationToken);
        // This can also return null if the server sends a JSON null body.
        return await response.Content.ReadFromJsonAsync<JobDto>(_jsonOptions, cancellationToken);
    }

    public async Task<VideoDownloadResult> DownloadVideoAsync(string jobId, string destinationPath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(jobId)) throw new ArgumentException("JobId không được rỗng.", nameof(jobId));
        if (string.IsNullOrWhiteSpace(destinationPath)) throw new ArgumentException("Destination path không được rỗng.", nameof(destinationPath));
        // A relative path resolves against the current directory. Parent folders are created
        // before the request is sent, so a bad path fails before any network traffic.
        var fullPath = Path.GetFullPath(destinationPath);
        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);

        using var message = CreateAuthenticatedRequest(HttpMethod.Get, "jobs/" + Uri.EscapeDataString(jobId.Trim()) + "/video");
        using var response = await SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // Once SendAsync returns, its timeout token is already disposed. From here on, reading the
        // body is bounded only by the caller's cancellationToken.
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        // FileMode.Create overwrites any existing file at this path.
        await using (var destination = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true))
        {
            await source.CopyToAsync(destination, cancellationToken);
        }

        // The destination stream was closed at the end of the block above, so the length read here
        // includes all flushed bytes.
        var file = new FileInfo(fullPath);
        file.Refresh();
        // A zero-length download throws, but the empty file that was created stays on disk.
        if (!file.Exists || file.Length <= 0) throw new IOException("Video tải về rỗng hoặc không tồn tại.");
        // The encoded FileNameStar is preferred over FileName. Surrounding quotes are trimmed
        // because FileName can keep them. The result is null when the response has no
        // Content-Disposition header.
        var fileName = response.Content.Headers.ContentDisposition?.FileNameStar ?? response.Content.Headers.ContentDisposition?.FileName;
        return new VideoDownloadResult(fullPath, file.Length, fileName?.Trim('"'));
    }

    public async Task<UploadCharacterSyncImageResponse> UploadCharacterSyncImageAsync(string imagePath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            throw new ArgumentException("Image path không được rỗng.", nameof(imagePath));
        }

        var fullPath = Path.GetFullPath(imagePath);
        var file = new FileInfo(fullPath);
        file.Refresh();
        // A missing file and an empty file are both rejected before the size limit is checked.
        if (!file.Exists || file.Length <= 0)
        {
            throw new FileNotFoundException("Ảnh Character Sync không tồn tại hoặc rỗng.", fullPath);
        }

        if (file.Length > MaxImageBytes)
        {
            throw new InvalidOperationException($"Ảnh vượt giới hạn {MaxImageBytes} bytes.");
        }

        using var message = CreateAuthenticatedRequest(HttpMethod.Post, "character-sync/images");
        // Only the name without its directory is sent, percent-escaped so non-ASCII characters can
        // travel in a header value.
        message.Headers.TryAddWithoutValidation("X-Veo3-File-Name", Uri.EscapeDataString(file.Name));
        // The file stays open through the send and is disposed when the method returns.
        // FileShare.Read lets other readers open it meanwhile.
        await using var stream = new FileStream(
            fullPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 128 * 1024,
            useAsync: true);
        using var content = new StreamContent(stream);
        // The length comes from the FileInfo read above, so the body goes out with a declared size
        // rather than chunked.
        content.Headers.ContentLength = file.Length;
        // The content type is derived from the file extension; see GetImageContentType.
        content.Headers.ContentType = new MediaTypeHeaderValue(GetImageContentType(file.Extension));
        message.Content = content;

        // The whole image must be sent before response headers can arrive, so the longer upload
        // limit is used instead of 30 seconds.
        using var response = await SendAsync(message, cancellationToken, UploadTimeout);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<UploadCharacterSyncImageResponse>(_jsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("Server trả upload-image response rỗng.");
    }

    public async Task<CreateCharacterSyncResponse> CreateCharacterSyncRequestAsync(
        string imageId,
        string characterName,
        IReadOnlyList<string> prompts,
        string idempotencyKey,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(imageId))
        {
            throw new ArgumentException("ImageId không được rỗng.", nameof(imageId));
        }

        if (string.IsNullOrWhiteSpace(characterName))
        {
            throw new ArgumentException("Tên nhân vật không được rỗng.", nameof(characterName));
        }

        // A null list is caught here as well; counts of 0 or more than 20 throw
        // ArgumentOutOfRangeException.
        if (prompts is null || prompts.Count is < 1 or > MaxPromptsPerRequest)
        {
            throw new ArgumentOutOfRangeException(
                nameof(prompts),
                $"Character Sync nhận 1..{MaxPromptsPerRequest} prompt mỗi request.");
        }

        // One blank prompt rejects the whole request.
        if (prompts.Any(string.IsNullOrWhiteSpace))
        {
            throw new ArgumentException("Prompt Character Sync không được rỗng.", nameof(prompts));
        }

        // The id, name and each prompt are trimmed, and the prompts are copied into a new array.
        // The idempotency key is passed unchanged.
        var request = new CreateCharacterSyncRequest(
            imageId.Trim(),
            characterName.Trim(),
            prompts.Select(x => x.Trim()).ToArray(),
            idempotencyKey);
        using var message = CreateAuthenticatedRequest(HttpMethod.Post, "character-sync/requests");
        message.Content = JsonContent.Create(request, options: _jsonOptions);
        using var response = await SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CreateCharacterSyncResponse>(_jsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("Server trả Character Sync create response rỗng.");
    }

    public async Task<IReadOnlyList<CharacterSyncRequestDto>> GetMyCharacterSyncRequestsAsync(int limit = 100, CancellationToken cancellationToken = default)
    {
        if (limit is < 1 or > 1000)
        {
            throw new ArgumentOutOfRangeException(nameof(limit));
        }

        // Same 1 to 1000 limit and empty-list fallback as GetMyJobsAsync, against the
        // character-sync listing.
        using var message = CreateAuthenticatedRequest(HttpMethod.Get, $"character-sync/requests/my?limit={limit}");
        using var response = await SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CharacterSyncRequestDto[]>(_jsonOptions, cancellationToken)
            ?? [];
    }

    public async Task<VideoDownloadResult> DownloadCharacterSyncVideoAsync(
        string requestId,
        int ordinal,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(requestId))
        {
            throw new ArgumentException("RequestId không được rỗng.", nameof(requestId));
        }

        // Ordinals are 1-based, and the range matches the prompt cap: ordinal 1 is the first
        // prompt's video.
        if (ordinal is < 1 or > MaxPromptsPerRequest)
        {
            throw new ArgumentOutOfRangeException(nameof(ordinal));
        }

        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            throw new ArgumentException("Destination path không được rỗng.", nameof(destinationPath));
        }

        // Same download sequence as DownloadVideoAsync. Parent folders are created first, an
        // existing file is overwritten, and an empty result throws IOException.
        var fullPath = Path.GetFullPath(destinationPath);
        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using var message = CreateAuthenticatedRequest(
            HttpMethod.Get,
            $"character-sync/requests/{Uri.EscapeDataString(requestId.Trim())}/items/{ordinal}/video");
        using var response = await SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using (var destination = new FileStream(
            fullPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 128 * 1024,
            useAsync: true))
        {
            await source.CopyToAsync(destination, cancellationToken);
        }

        var file = new FileInfo(fullPath);
        file.Refresh();
        if (!file.Exists || file.Length <= 0)
        {
            throw new IOException("Video Character Sync tải về rỗng hoặc không tồn tại.");
        }

        var fileName = response.Content.Headers.ContentDisposition?.FileNameStar
                       ?? response.Content.Headers.ContentDisposition?.FileName;
        return new VideoDownloadResult(fullPath, file.Length, fileName?.Trim('"'));
    }

    public async Task<CharacterSyncRequestDto?> GetCharacterSyncRequestAsync(string requestId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(requestId))
        {
            throw new ArgumentException("RequestId không được rỗng.", nameof(requestId));
        }

        using var message = CreateAuthenticatedRequest(HttpMethod.Get, "character-sync/requests/" + Uri.EscapeDataString(requestId.Trim()));
        using var response = await SendAsync(message, cancellationToken);
        // A 404 means no such request and returns null; other failures reach EnsureSuccessAsync
        // and throw.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CharacterSyncRequestDto>(_jsonOptions, cancellationToken);
    }

    public async Task<UploadImageToVideoImageResponse> UploadImageToVideoImageAsync(string imagePath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            throw new ArgumentException("Image path không được rỗng.", nameof(imagePath));
        }

        // Same checks and streaming as UploadCharacterSyncImageAsync; only the endpoint and error
        // texts differ.
        var fullPath = Path.GetFullPath(imagePath);
        var file = new FileInfo(fullPath);
        file.Refresh();
        if (!file.Exists || file.Length <= 0)
        {
            throw new FileNotFoundException("Ảnh Image→Video không tồn tại hoặc rỗng.", fullPath);
        }

        if (file.Length > MaxImageBytes)
        {
            throw new InvalidOperationException($"Ảnh vượt giới hạn {MaxImageBytes} bytes.");
        }

        using var message = CreateAuthenticatedRequest(HttpMethod.Post, "image-to-video/images");
        message.Headers.TryAddWithoutValidation("X-Veo3-File-Name", Uri.EscapeDataString(file.Name));
        await using var stream = new FileStream(
            fullPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 128 * 1024,
            useAsync: true);
        using var content = new StreamContent(stream);
        content.Headers.ContentLength = file.Length;
        content.Headers.ContentType = new MediaTypeHeaderValue(GetImageContentType(file.Extension));
        message.Content = content;

        using var response = await SendAsync(message, cancellationToken, UploadTimeout);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<UploadImageToVideoImageResponse>(_jsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("Server trả Image→Video upload response rỗng.");
    }

    public async Task<CreateImageToVideoResponse> CreateImageToVideoRequestAsync(
        IReadOnlyList<CreateImageToVideoRequestItem> items,
        string idempotencyKey,
        CancellationToken cancellationToken = default)
    {
        // Item count follows the same 1 to 20 rule as character-sync prompts.
        if (items is null || items.Count is < 1 or > MaxPromptsPerRequest)
        {
            throw new ArgumentOutOfRangeException(
                nameof(items),
                $"Image→Video nhận 1..{MaxPromptsPerRequest} item mỗi request.");
        }

        // Each item needs a non-blank image id and a non-blank prompt.
        if (items.Any(x => string.IsNullOrWhiteSpace(x.ImageId) || string.IsNullOrWhiteSpace(x.Prompt)))
        {
            throw new ArgumentException("ImageId và prompt không được rỗng.", nameof(items));
        }

        // The items are sent as given. Unlike the character-sync request, their values are not
        // trimmed or copied.
        var request = new CreateImageToVideoRequest(items, idempotencyKey);
        using var message = CreateAuthenticatedRequest(HttpMethod.Post, "image-to-video/requests");
        message.Content = JsonContent.Create(request, options: _jsonOptions);
        using var response = await SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CreateImageToVideoResponse>(_jsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("Server trả Image→Video create response rỗng.");
    }

    public async Task<IReadOnlyList<ImageToVideoRequestDto>> GetMyImageToVideoRequestsAsync(int limit = 100, CancellationToken cancellationToken = default)
    {
        if (limit is < 1 or > 1000)
        {
            throw new ArgumentOutOfRangeException(nameof(limit));
        }

        using var message = CreateAuthenticatedRequest(HttpMethod.Get, $"image-to-video/requests/my?limit={limit}");
        using var response = await SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A null body falls back to an empty list, as with the other listings.
        return await response.Content.ReadFromJsonAsync<ImageToVideoRequestDto[]>(_jsonOptions, cancellationToken) ?? [];
    }

    public async Task<ImageToVideoRequestDto?> GetImageToVideoRequestAsync(string requestId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(requestId))
        {
            throw new ArgumentException("RequestId không được rỗng.", nameof(requestId));
        }

        using var message = CreateAuthenticatedRequest(HttpMethod.Get, "image-to-video/requests/" + Uri.EscapeDataString(requestId.Trim()));
        using var response = await SendAsync(message, cancellationToken);
        // A 404 returns null instead of throwing.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ImageToVideoRequestDto>(_jsonOptions, cancellationToken);
    }

    public async Task<VideoDownloadResult> DownloadImageToVideoAsync(
        string requestId,
        int ordinal,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(requestId))
        {
            throw new ArgumentException("RequestId không được rỗng.", nameof(requestId));
        }

        // The ordinal is 1-based and limited by the item cap, so ordinal 3 fetches the third
        // item's video.
        if (ordinal is < 1 or > MaxPromptsPerRequest)
        {
            throw new ArgumentOutOfRangeException(nameof(ordinal));
        }

        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            throw new ArgumentException("Destination path không được rỗng.", nameof(destinationPath));
        }

        // Same download sequence as the other two download methods: folders are created first, the
        // file is overwritten, and an empty result throws.
        var fullPath = Path.GetFullPath(destinationPath);
        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using var message = CreateAuthenticatedRequest(
            HttpMethod.Get,
            $"image-to-video/requests/{Uri.EscapeDataString(requestId.Trim())}/items/{ordinal}/video");
        using var response = await SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using (var destination = new FileStream(
            fullPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 128 * 1024,
            useAsync: true))
        {
            await source.CopyToAsync(destination, cancellationToken);
        }

        var file = new FileInfo(fullPath);
        file.Refresh();
        if (!file.Exists || file.Length <= 0)
        {
            throw new IOException("Video Image→Video tải về rỗng hoặc không tồn tại.");
        }

        var fileName = response.Content.Headers.ContentDisposition?.FileNameStar
                       ?? response.Content.Headers.ContentDisposition?.FileName;
        return new VideoDownloadResult(fullPath, file.Length, fileName?.Trim('"'));
    }

    /// <summary>
    /// Request messages and responses are disposed per call, so the shared client is the only
    /// resource held here.
    /// </summary>
    public void Dispose()
    {
        if (_ownsHttpClient) _httpClient.Dispose();
    }

    // Each call gets its own timeout up to the response headers: an image upload sends its whole body in that time.
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage message, CancellationToken cancellationToken, TimeSpan? timeout = null)
    {
        // Uploads pass 10 minutes; every other call gets 30 seconds.
        var limit = timeout ?? RequestTimeout;
        // Linking the two tokens means either the caller's cancellation or the timer can cancel
        // the send.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(limit);
        try
        {
            // ResponseHeadersRead returns as soon as headers arrive without buffering the body.
            // The download methods then stream that body straight to disk.
            return await _httpClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, timeoutSource.Token);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter means this branch only runs when the timer fired and the caller did not
            // cancel. A caller's own cancellation still surfaces as OperationCanceledException.
            // The message states the limit in seconds, such as 30 or 600.
            throw new TimeoutException($"Server không phản hồi trong {limit.TotalSeconds} giây.", ex);
        }
    }

    /// <summary>
    /// The API key goes on each request rather than on the shared client's default headers.
    /// TryAddWithoutValidation skips the header value format checks.
    /// </summary>
    private HttpRequestMessage CreateAuthenticatedRequest(HttpMethod method, string relativeUri)
    {
        var request = new HttpRequestMessage(method, relativeUri);
        request.Headers.TryAddWithoutValidation("X-Veo3-Api-Key", ApiKey);
        return request;
    }

    private static string GetImageContentType(string extension)
    {
        // The extension includes its dot and is lowered first, so ".PNG" maps to image/png. Any
        // other extension, such as ".gif" or an empty one, is sent as application/octet-stream.
        return extension.ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            _ => "application/octet-stream"
        };
    }

    private static Uri EnsureTrailingSlash(Uri uri)
    {
        var text = uri.AbsoluteUri.EndsWith('/') ? uri.AbsoluteUri : uri.AbsoluteUri + '/';
        return new Uri(text, UriKind.Absolute);
    }

    /// <summary>
    /// On failure, the response body is read as text and included in the exception. For example, a
    /// 400 with body "bad" gives "HTTP 400: bad", while a 503 with an empty body gives "HTTP 503
    /// Service Unavailable".
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        var message = string.IsNullOrWhiteSpace(body)
            ? $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}"
            : $"HTTP {(int)response.StatusCode}: {body}";
        throw new Veo3ApiException(response.StatusCode, message);
    }
}
