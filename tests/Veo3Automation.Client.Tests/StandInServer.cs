/*
 * Sets up what the client tests run on. A module initializer points local app data at a fresh
 * temporary folder and clears the connection variables before any test runs. TestEnvironment also
 * gives reflection access to MainWindow's private static rules, writes throwaway input files and
 * offers a polling helper. StandInServer starts the server stub as a child dotnet process on a
 * free loopback port, blocks until its health endpoint answers, and kills it on dispose. The
 * collection definition makes xUnit share one instance across every class marked with that
 * collection.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using Veo3Automation.Client;
using Veo3Automation.Client.Api;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Veo3Automation.Client.Tests;

public static class TestEnvironment
{
    // LocalApplicationData (settings, local FIFO, auto-download record) points at a fresh folder.
    [ModuleInitializer]
    public static void UseTemporaryLocalData()
    {
        var folder = Path.Combine(Path.GetTempPath(), "veo3-client-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // On Linux, .NET resolves LocalApplicationData from XDG_DATA_HOME, which is how the
        // redirect takes effect.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        Environment.SetEnvironmentVariable("VEO3_SERVER_URL", null);
        Environment.SetEnvironmentVariable("VEO3_API_KEY", null);
    }

    // The page rules live in MainWindow as private static helpers; they need no window to run.
    public static T CallMainWindow<T>(string name, params object?[] args)
    {
        var method = typeof(MainWindow).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)
                     ?? throw new MissingMethodException(nameof(MainWindow), name);
        // Invoke passes the arguments by position and wraps any exception thrown by the helper in
        // a TargetInvocationException.
        return (T)method.Invoke(null, args)!;
    }

    public static string WriteFile(string name, byte[] bytes)
    {
        // Each file gets its own random folder, so several tests can write the same file name
        // without clashing.
        var path = Path.Combine(Path.GetTempPath(), "veo3-client-input-" + Guid.NewGuid().ToString("N"), name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    public static async Task<T> WaitForAsync<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        // 200 attempts with a 50 ms pause give roughly ten seconds of waiting, plus the time the
        // reads take.
        for (var attempt = 0; attempt < 200; attempt++)
        {
            var value = await read();
            if (done(value)) return value;
            await Task.Delay(50);
        }
        throw new TimeoutException("The stand-in server did not reach the expected state.");
    }
}

// Runs the stand-in server from stubs/ on 127.0.0.1 for the tests that talk to a server.
public sealed class StandInServer : IDisposable
{
    public const string ApiKey = "test-api-key";
    private readonly Process _process;

    public StandInServer()
    {
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = output;
        while (!File.Exists(Path.Combine(root.FullName, "Veo3Automation.slnx"))) root = root.Parent!;
        // The build configuration folder is taken from the output folder's parent name (for
        // example, Debug under bin), so the stub must be built in the same configuration as the
        // tests.
        var stub = Path.Combine(root.FullName, "stubs", "Veo3Automation.ServerStub", "bin", output.Parent!.Name, "net10.0",
            "Veo3Automation.ServerStub.dll");

        // Binding port 0 lets the operating system pick a free port. The port is read, then
        // released so the stub can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";

        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { stub, "--urls", BaseUrl }) start.ArgumentList.Add(argument);
        start.Environment["VEO3_API_KEY"] = ApiKey;
        start.Environment["VEO3_STUB_STEP_MS"] = "40";
        _process = Process.Start(start)!;
        // Both streams are read and discarded, so the child process cannot stall on a full pipe.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        using var client = CreateClient();
        // The constructor blocks on the async poll. A refused connection while the stub is still
        // starting counts as not ready yet.
        TestEnvironment.WaitForAsync(async () =>
        {
            try { return await client.GetHealthAsync(); }
            catch (HttpRequestException) { return null; }
        }, health => health is not null).GetAwaiter().GetResult();
    }

    public string BaseUrl { get; }

    public Veo3ApiClient CreateClient(string apiKey = ApiKey) => new(BaseUrl, apiKey);

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }
}

[CollectionDefinition(nameof(StandInServer))]
public sealed class StandInServerCollection : ICollectionFixture<StandInServer>;
