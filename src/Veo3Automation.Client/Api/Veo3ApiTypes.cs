/*
 * Holds the types the client uses for API calls: a health report, the result of a video download
 * (file path, byte length and an optional file name from the response), and an exception that
 * keeps the HTTP status code of the failed call.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Veo3Automation.Contracts;

namespace Veo3Automation.Client.Api;

public sealed record HealthResponse(
    string Status,
    string Milestone,
    string Baseline,
    int DatabaseSchemaVersion);

public sealed record VideoDownloadResult(
    string FilePath,
    long LengthBytes,
    string? ResponseFileName);

public sealed class Veo3ApiException : Exception
{
    public HttpStatusCode StatusCode { get; }

    public Veo3ApiException(HttpStatusCode statusCode, string message)
        : base(message)
    {
        StatusCode = statusCode;
    }
}
