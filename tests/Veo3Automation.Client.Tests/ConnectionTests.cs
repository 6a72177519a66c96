using System.Net;
using Veo3Automation.Client.Api;
using Veo3Automation.Contracts;

namespace Veo3Automation.Client.Tests;

[Collection(nameof(StandInServer))]
public sealed class ConnectionTests(StandInServer server)
{
    [Fact]
    public async Task Connect_checks_health_then_runtime_status_shows_the_active_workflow()
    {
        using var api = server.CreateClient();

        var health = await api.GetHealthAsync();
        Assert.Equal("ok", health.Status);
        Assert.Equal(ArchitectureInfo.Milestone, health.Milestone);
        Assert.Equal(ArchitectureInfo.DatabaseSchemaVersion, health.DatabaseSchemaVersion);

        for (var index = 0; index < 3; index++)
            await api.CreateTextToVideoJobAsync("runtime panel prompt", "client-" + Guid.NewGuid().ToString("N"));
        // Polls until ActiveBatchId is set, because the three jobs are picked up asynchronously.
        // WaitForAsync gives up after 200 reads spaced 50 ms apart.
        var status = await TestEnvironment.WaitForAsync(() => api.GetRuntimeStatusAsync(), x => x.ActiveBatchId is not null);
        Assert.Equal("Online", status.ServerStatus);
        Assert.Equal("Online", status.WorkerStatus);
        Assert.True(status.QueueCount >= 1);
        Assert.Equal("Text → Video", TestEnvironment.CallMainWindow<string>("TranslateActiveWorkflow", status.ActiveBatchStatus));
    }

    [Fact]
    public async Task A_wrong_key_is_refused_with_401_and_bad_settings_before_any_call()
    {
        using var api = server.CreateClient("wrong-key");
        var refused = await Assert.ThrowsAsync<Veo3ApiException>(() => api.GetRuntimeStatusAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);

        // Only the constructor runs in these checks, so the throws come from client-side
        // validation of the scheme, the URL form and a blank key.
        Assert.Throws<ArgumentException>(() => new Veo3ApiClient("ftp://127.0.0.1", StandInServer.ApiKey));
        Assert.Throws<ArgumentException>(() => new Veo3ApiClient("not a url", StandInServer.ApiKey));
        Assert.Throws<ArgumentException>(() => new Veo3ApiClient(server.BaseUrl, "  "));
    }
}
