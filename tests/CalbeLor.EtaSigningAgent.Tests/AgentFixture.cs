using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace CalbeLor.EtaSigningAgent.Tests;

/// <summary>The tests that share one running agent and backend stand-in.</summary>
[CollectionDefinition(Name)]
public sealed class AgentHost : ICollectionFixture<AgentFixture>
{
    public const string Name = "AgentHost";
}

/// <summary>
/// The real agent host (Program.BuildHost, without the tray) in a throw-away profile, pointed at the
/// backend stand-in on a free loopback port and at the SoftHSM test token; both stop at the end.
/// </summary>
public sealed class AgentFixture : IAsyncLifetime
{
    public const string Origin = "https://app.calbelor.test";
    public const string Taxpayer = "123456789";
    public const string TokenPin = "123456";

    /// <summary>
    /// A fresh GUID keeps each run's profile apart; it is deleted at the end only if something
    /// created it.
    /// </summary>
    private readonly string _profile = Path.Combine(Path.GetTempPath(), "calbelor-agent-tests-" + Guid.NewGuid().ToString("N"));
    private Process? _backend;

    /// <summary>The folder that holds the solution file.</summary>
    public static string RepositoryRoot { get; } = FindRepositoryRoot();

    /// <summary>
    /// Both ports are picked once, when the fixture is constructed, before InitializeAsync starts
    /// anything on them.
    /// </summary>
    public string BackendUrl { get; } = $"http://127.0.0.1:{FreePort()}";

    /// <summary>
    /// The bridge is addressed by the name localhost; its port is parsed back out of this URL for
    /// the agent's settings.
    /// </summary>
    public string BridgeUrl { get; } = $"http://localhost:{FreePort()}";

    public IHost Host { get; private set; } = null!;

    public HttpClient Http { get; } = new();

    /// <summary>
    /// Resolves from the running host's services, so it works only after InitializeAsync has
    /// assigned Host.
    /// </summary>
    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        // Before anything reads AgentPaths or DPAPI's key folder: the store, key and logs stay in this profile.
        Environment.SetEnvironmentVariable("HOME", _profile);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_profile, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_profile, "config"));

        var configuration = typeof(AgentFixture).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;
        var stub = Path.Combine(RepositoryRoot, "stubs", "Backend", "bin", configuration, "net10.0", "CalbeLor.Backend.Stub.dll");
        _backend = Process.Start(new ProcessStartInfo("dotnet", $"\"{stub}\" --urls {BackendUrl}") { UseShellExecute = false })!;
        // Any HTTP answer counts as up, even an error status; only connection failures are
        // retried.
        await WaitUntilAnswersAsync(BackendUrl + "/updates/old/CalbeLor.EtaSigningAgent.json");

        Environment.SetEnvironmentVariable("Agent__BackendBaseUrl", BackendUrl);
        Environment.SetEnvironmentVariable("Agent__Pkcs11ModulePath", MakeToken());
        Environment.SetEnvironmentVariable("Agent__TokenPin", TokenPin);
        // The test CA of stubs/make-token.sh publishes no revocation list.
        Environment.SetEnvironmentVariable("Agent__RevocationCheck", "NoCheck");
        Environment.SetEnvironmentVariable("Agent__FileLogLevel", "Debug");
        Environment.SetEnvironmentVariable("Agent__AllowedOrigins__0", Origin);
        Environment.SetEnvironmentVariable("Agent__LocalBridgePort", new Uri(BridgeUrl).Port.ToString());
        // The Agent__ variables use the double-underscore form of configuration keys, with __0 as
        // the first element of the AllowedOrigins list.
        Host = Program.BuildHost([]);
        await Host.StartAsync();
        await WaitUntilAnswersAsync(BridgeUrl + "/status");
    }

    public async Task DisposeAsync()
    {
        // Host is still null if InitializeAsync failed before building it.
        if (Host is not null)
        {
            await Host.StopAsync();
            Host.Dispose();
        }

        if (_backend is not null)
        {
            // A polite stop lets the stand-in remove its temporary files; a kill is the fallback.
            kill(_backend.Id, 15);
            if (!_backend.WaitForExit(10_000))
            {
                _backend.Kill();
            }

            _backend.Dispose();
        }

        Http.Dispose();
        if (Directory.Exists(_profile))
        {
            Directory.Delete(_profile, recursive: true);
        }
    }

    /// <summary>Registers this agent for the tenant through the real registrar, with a fresh key.</summary>
    public async Task<DeviceRegistration> RegisterAsync(string tenant)
    {
        // The registrar stores the result; the null-forgiving read assumes registration for this
        // tenant succeeded.
        await Get<DeviceRegistrar>().RegisterAsync(await NewKeyAsync(tenant), CancellationToken.None);
        return Get<SecureAgentStore>().FindRegistration(tenant)!;
    }

    public async Task<string> NewKeyAsync(string tenant) =>
        (await PostBackendAsync("/stub/registration-keys", new { tenant })).GetProperty("key").GetString()!;

    public async Task<Guid> NewSessionAsync(string tenant, string issuerTaxId = Taxpayer) =>
        (await PostBackendAsync("/stub/sessions", new { tenant, issuerTaxId, internalId = "INV-" + Guid.NewGuid().ToString("N")[..8] }))
            .GetProperty("sessionId").GetGuid();

    public async Task<JsonElement> PostBackendAsync(string path, object body)
    {
        using var response = await Http.PostAsync(BackendUrl + path, Json(body));
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // Cloned because the document is disposed when this method returns, and the element must
        // outlive it.
        return document.RootElement.Clone();
    }

    /// <summary>A browser page's signing request to the bridge.</summary>
    public Task<HttpResponseMessage> SignAsync(Guid sessionId, string tenant, string? origin = Origin)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, BridgeUrl + "/sign-session") { Content = Json(new { sessionId, tenant }) };
        // A null origin sends no Origin header at all.
        if (origin is not null)
        {
            request.Headers.Add("Origin", origin);
        }

        return Http.SendAsync(request);
    }

    public static StringContent Json(object body) =>
        new(JsonSerializer.Serialize(body, new JsonSerializerOptions(JsonSerializerDefaults.Web)), Encoding.UTF8, "application/json");

    /// <summary>Makes the SoftHSM token when missing and answers the PKCS#11 module the script names.</summary>
    private static string MakeToken()
    {
        using var script = Process.Start(new ProcessStartInfo("bash", $"\"{Path.Combine(RepositoryRoot, "stubs", "make-token.sh")}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        })!;
        var output = script.StandardOutput.ReadToEnd();
        script.WaitForExit();
        // For a line "PKCS#11 module: /x/lib.so" this returns "/x/lib.so"; First throws if the
        // script printed no such line.
        return output.Split('\n').Select(line => line.Trim()).First(line => line.StartsWith("PKCS#11 module:"))["PKCS#11 module:".Length..].Trim();
    }

    private async Task WaitUntilAnswersAsync(string url)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var response = await Http.GetAsync(url);
                return;
            }
            catch (HttpRequestException) when (attempt < 150 && _backend is { HasExited: false })
            {
                await Task.Delay(200);
            }
        }
    }

    /// <summary>A loopback port nothing listens on right now.</summary>
    public static int FreePort()
    {
        // Port 0 lets the system choose a free port; stopping the listener frees it for the caller
        // to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindRepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder; directory becomes null past the file system root.
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "CalbeLor.EtaSigningAgent.sln")))
        {
            directory = directory.Parent;
        }

        return directory?.FullName ?? throw new DirectoryNotFoundException("The repository root (CalbeLor.EtaSigningAgent.sln) was not found.");
    }

    /// <summary>
    /// Process.Kill ends a process outright, so this libc call is used to send a chosen signal
    /// instead.
    /// </summary>
    [DllImport("libc")]
    private static extern int kill(int pid, int signal);
}
