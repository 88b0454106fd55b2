using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CalbeLor.EtaSigningAgent.Admin.Services;
using CalbeLor.EtaSigningAgent.Contracts;
using Xunit;

// One agent may serve the control pipe at a time, and the no-agent test needs none at all.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalbeLor.EtaSigningAgent.Admin.Tests;

[CollectionDefinition("agent")]
public sealed class AgentCollection : ICollectionFixture<AgentFixture>;

/// <summary>
/// The backend stand-in, the SoftHSM token and the real agent (mono under Xvfb, as the README
/// starts it), up once for the "agent" collection. The agent has scanned its tokens and is
/// registered for <see cref="Tenant"/> before the first test.
/// </summary>
public sealed class AgentFixture : IAsyncLifetime
{
    public const string Tenant = "acme";
    public const string Taxpayer = "123456789";
    public const string Origin = "https://app.calbelor.example";

    private static readonly string Repo = FindRepo();
    private static readonly string AgentDirectory = Path.Combine(Repo, "src", "CalbeLor.EtaSigningAgent", "bin", "Debug", "net48");
    private readonly string _home = Directory.CreateTempSubdirectory("calbelor-admin-tests-").FullName;
    private readonly StringBuilder _output = new();
    private Process? _backend, _agent;
    private string? _savedSettings;

    public AgentControlClient Client { get; } = new();
    public HttpClient Http { get; } = new();
    public string BackendUrl { get; private set; } = "";
    public string RegistrationKey { get; private set; } = "";
    private int BridgePort { get; set; }

    public async Task InitializeAsync()
    {
        // Every call goes to whichever agent holds the pipe name, so a foreign one would be tested instead.
        if ((await Client.CallAsync<AgentStatusDto>(AgentOperations.StatusGet)).Status != AgentCallStatus.AgentNotRunning)
        {
            throw new InvalidOperationException("Another agent already serves the control pipe; stop it before running these tests.");
        }

        BackendUrl = $"http://127.0.0.1:{FreePort()}";
        _backend = Start(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
            [Path.Combine(Repo, "stubs", "Backend", "bin", "Debug", "net10.0", "CalbeLor.Backend.Stub.dll"), "--urls", BackendUrl], []);
        await WaitForAsync(_backend, async () => (await Http.GetAsync(BackendUrl + "/updates/current/CalbeLor.EtaSigningAgent.json")).IsSuccessStatusCode);

        var token = Run("bash", Path.Combine(Repo, "stubs", "make-token.sh"));
        var module = token.Split('\n').First(l => l.StartsWith("PKCS#11 module:")).Split(':', 2)[1].Trim();

        // settings.update writes appsettings.json beside the agent; the build's copy comes back at the end.
        _savedSettings = File.ReadAllText(Path.Combine(AgentDirectory, "appsettings.json"));
        BridgePort = FreePort();
        _agent = Start("xvfb-run", ["-a", "mono", Path.Combine(AgentDirectory, "CalbeLor.EtaSigningAgent.exe")], new()
        {
            ["Agent__BackendBaseUrl"] = BackendUrl,
            ["Agent__Pkcs11ModulePath"] = module,
            ["Agent__TokenPin"] = "123456",
            ["Agent__RevocationCheck"] = "NoCheck",
            ["Agent__LocalBridgePort"] = BridgePort.ToString(),
            ["Agent__AllowedOrigins__0"] = Origin,
            ["HOME"] = _home,
            ["XDG_DATA_HOME"] = Path.Combine(_home, "data"),
        });
        await WaitForAsync(_agent, async () => (await Client.CallAsync<AgentStatusDto>(AgentOperations.StatusGet)).Ok);

        Require(await Client.CallAsync<List<TokenDto>>(AgentOperations.TokensScan));
        RegistrationKey = await NewKeyAsync(Tenant);
        Require(await Client.CallAsync<OperationResultDto>(AgentOperations.DeviceRegister, new RegisterDeviceRequest(RegistrationKey)));
    }

    public async Task DisposeAsync()
    {
        if (_agent is not null)
        {
            // Ending mono alone lets xvfb-run take its X server down cleanly; the whole tree goes if
            // that does not end it (mono not started yet, or not ending).
            foreach (var child in Children(_agent.Id))
            {
                try
                {
                    using var process = Process.GetProcessById(child);
                    if (process.ProcessName.StartsWith("mono", StringComparison.Ordinal)) process.Kill();
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { }
            }

            using var exited = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try { await _agent.WaitForExitAsync(exited.Token); }
            catch (OperationCanceledException) { _agent.Kill(entireProcessTree: true); await _agent.WaitForExitAsync(); }
        }

        if (_backend is { HasExited: false })
        {
            // A polite stop lets the stand-in delete its package folder; a kill is the fallback.
            using (var term = Process.Start("kill", ["-TERM", _backend.Id.ToString()])) await term.WaitForExitAsync();
            using var stopped = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try { await _backend.WaitForExitAsync(stopped.Token); }
            catch (OperationCanceledException) { _backend.Kill(entireProcessTree: true); await _backend.WaitForExitAsync(); }
        }

        if (_savedSettings is not null)
        {
            File.WriteAllText(Path.Combine(AgentDirectory, "appsettings.json"), _savedSettings);
        }

        Directory.Delete(_home, recursive: true);
    }

    /// <summary>A one-time registration key for <paramref name="tenant"/>, as the web app's page would show it.</summary>
    public async Task<string> NewKeyAsync(string tenant) =>
        (await PostAsync(BackendUrl + "/stub/registration-keys", new { tenant })).GetProperty("key").GetString()!;

    /// <summary>Queues a session on the backend and has the agent sign it through its bridge, as the web app does; returns "status body".</summary>
    public async Task<string> SignNewSessionAsync(string internalId)
    {
        var session = await PostAsync(BackendUrl + "/stub/sessions", new { tenant = Tenant, issuerTaxId = Taxpayer, internalId });
        using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{BridgePort}/sign-session")
        {
            Content = JsonContent.Create(new { sessionId = session.GetProperty("sessionId").GetString(), tenant = Tenant }),
        };
        // The bridge listens under the name localhost; the connection still goes to 127.0.0.1.
        request.Headers.Host = $"localhost:{BridgePort}";
        request.Headers.Add("Origin", Origin);
        using var response = await Http.SendAsync(request);
        return $"{(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}";
    }

    private async Task<JsonElement> PostAsync(string url, object body)
    {
        using var response = await Http.PostAsJsonAsync(url, body);
        return await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
    }

    private static void Require<T>(AgentCallResult<T> result)
    {
        if (!result.Ok) throw new InvalidOperationException($"Agent setup call failed: {result.Status} {result.Message}");
    }

    private Process Start(string file, string[] arguments, Dictionary<string, string> environment)
    {
        var info = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        arguments.ToList().ForEach(info.ArgumentList.Add);
        foreach (var (name, value) in environment) info.Environment[name] = value;
        var process = Process.Start(info)!;
        process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    private async Task WaitForAsync(Process process, Func<Task<bool>> ready)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(120); DateTime.UtcNow < deadline && !process.HasExited; await Task.Delay(500))
        {
            try { if (await ready()) return; }
            catch (HttpRequestException) { }
        }

        lock (_output) throw new InvalidOperationException($"{process.StartInfo.FileName} did not come up. Output:\n{_output}");
    }

    private static string Run(string file, params string[] arguments)
    {
        var info = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        arguments.ToList().ForEach(info.ArgumentList.Add);
        using var process = Process.Start(info)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode == 0 ? output : throw new InvalidOperationException($"{file} {string.Join(' ', arguments)} failed: {output}{error.Result}");
    }

    private static IEnumerable<int> Children(int pid) =>
        File.Exists($"/proc/{pid}/task/{pid}/children")
            ? File.ReadAllText($"/proc/{pid}/task/{pid}/children").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse)
            : [];

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static string FindRepo()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "CalbeLor.EtaSigningAgent.sln"))) directory = directory.Parent!;
        return directory.FullName;
    }
}
