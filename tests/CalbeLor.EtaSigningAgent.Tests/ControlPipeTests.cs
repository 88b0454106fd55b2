/*
 * Drives the running agent's control pipe the way the console does: each call opens a fresh
 * connection, writes one framed request and reads one framed response through the nested Pipe
 * helper. The tests move through status, token scans and aliases, device registration and secret
 * rotation, PINs, settings, log tails, backend queries, self-test and the diagnostics bundle. They
 * check each answer and also the side effects that the activity feed, security events, log files
 * and settings file keep. All tests share one agent through the collection fixture, so state such
 * as registrations and the settings file is restored or cleaned up wherever a test changes it.
 */
using System.Diagnostics;
using ActivityKind = CalbeLor.EtaSigningAgent.Contracts.ActivityKind;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalbeLor.EtaSigningAgent.Contracts;
using Xunit;

namespace CalbeLor.EtaSigningAgent.Tests;

/// <summary>The control pipe of the running agent, called as the console calls it.</summary>
[Collection(AgentHost.Name)]
public sealed class ControlPipeTests(AgentFixture agent)
{
    /// <summary>
    /// On Unix the .NET named pipe is a Unix domain socket at this path, which the cross-user test
    /// changes permissions on and connects to directly.
    /// </summary>
    private const string Socket = "/tmp/CoreFxPipe_" + ControlPipe.Name;

    /// <summary>
    /// A fresh agent may not have finished its first token scan, so status is polled every 100 ms,
    /// up to 100 times (about ten seconds), until LastScanAt is set.
    /// </summary>
    [Fact]
    public async Task StatusReportsTheRunningAgent()
    {
        await agent.RegisterAsync("acme");

        var status = await Pipe.GetAsync<AgentStatusDto>(AgentOperations.StatusGet);
        // The scan the agent starts with may still be running.
        for (var wait = 0; status.Tokens.LastScanAt is null && wait < 100; wait++)
        {
            await Task.Delay(100);
            status = await Pipe.GetAsync<AgentStatusDto>(AgentOperations.StatusGet);
        }

        // The fixture runs the agent in tray mode, and the reported version must be the one the
        // signing code carries.
        Assert.Equal(("Tray", DeviceSigning.AgentVersion), (status.HostMode, status.AgentVersion));
        Assert.Equal(agent.Get<SecureAgentStore>().Registrations.Count, status.RegistrationCount);
        Assert.Equal(new Uri(agent.BridgeUrl).Port, status.LocalBridgePort);
        Assert.Contains(status.Server.Tenants, t => t.Tenant == "acme");
        Assert.NotNull(status.Tokens.LastScanAt);
        Assert.True(status.Tokens.TokensPresent >= 1);
    }

    /// <summary>
    /// Tokens are scanned, tested, given an alias and then listed again, so the later asserts see
    /// what the earlier calls stored.
    /// </summary>
    [Fact]
    public async Task ScansTestsAndNamesTokensAndListsTheirCertificates()
    {
        var tokens = await Pipe.GetAsync<List<TokenDto>>(AgentOperations.TokensScan);
        // Exactly one present PKCS#11 token is expected, and the fixture's taxpayer must be read
        // from its certificates.
        var token = Assert.Single(tokens, t => t.Provider == "PKCS#11" && t.Presence == TokenPresence.Present);
        Assert.Contains(AgentFixture.Taxpayer, token.TaxpayerIds);

        var test = await Pipe.GetAsync<TokenTestResultDto>(AgentOperations.TokenTest, new TokenTestRequest(token.Id));
        Assert.True(test.Succeeded, string.Join("\n", test.Steps));
        // An unknown token id answers with a NotFound error code rather than a failed test result,
        // so it goes through CallAsync, which does not assert success.
        Assert.Equal("NotFound", (await Pipe.CallAsync(AgentOperations.TokenTest, new TokenTestRequest("tok-none"))).ErrorCode);

        await Pipe.GetAsync<OperationResultDto>(AgentOperations.TokenSetAlias, new TokenAliasRequest(token.Id, "Finance token", "Desk 2"));
        var listed = Assert.Single(await Pipe.GetAsync<List<TokenDto>>(AgentOperations.TokensList), t => t.Id == token.Id);
        Assert.Equal(("Finance token", "Desk 2"), (listed.Alias, listed.Description));
        // The listed token keeps the time of its last test, which must be the same instant the
        // test call returned.
        Assert.Equal(test.At, listed.LastTest!.At);

        var certificates = await Pipe.GetAsync<List<CertificateDto>>(AgentOperations.CertificatesList);
        Assert.Contains(certificates, c => c.TaxpayerId == AgentFixture.Taxpayer && token.CertificateThumbprints.Contains(c.Thumbprint));
    }

    [Fact]
    public async Task RecordsAdminCallsInTheActivityFeedAndSecurityEvents()
    {
        // Enough admin calls to fill both feeds: a full feed still answers in one frame.
        var token = (await Pipe.GetAsync<List<TokenDto>>(AgentOperations.TokensScan)).First(t => t.Provider == "PKCS#11");
        // Each alias change is an admin write, and 520 of them is more than the 500 entries the
        // reads below ask for.
        for (var call = 0; call < 520; call++)
        {
            await Pipe.GetAsync<OperationResultDto>(AgentOperations.TokenSetAlias, new TokenAliasRequest(token.Id, "Finance token", "Desk 2"));
        }

        await Pipe.GetAsync<List<TokenDto>>(AgentOperations.TokensScan);

        var activity = await Pipe.GetAsync<List<ActivityEntryDto>>(AgentOperations.ActivityRecent, new RecentRequest(500));
        var events = await Pipe.GetAsync<List<SecurityEventDto>>(AgentOperations.SecurityEvents, new RecentRequest(500));

        // Reads are not recorded, so the scan is the newest entry.
        Assert.Equal(ActivityKind.ClientCalled, activity.Last().Kind);
        Assert.Contains(AgentOperations.TokensScan, activity.Last().Message);
        var last = events.Last();
        Assert.Equal((SecurityEventKind.AdminAction, AgentOperations.TokensScan, "root"), (last.Kind, last.Operation, last.ClientUser));
        // Asking for events after the newest sequence number returns nothing, which also shows
        // that the security-events read itself was not recorded.
        var after = await Pipe.GetAsync<List<SecurityEventDto>>(AgentOperations.SecurityEvents, new RecentRequest(10, last.Sequence));
        Assert.Empty(after);
    }

    [Fact]
    public async Task RegistersRotatesAndRemovesADeviceAndSetsAndClearsPins()
    {
        // Registration uses a key freshly issued by the stub backend for a new tenant, and the
        // store must then hold its device id.
        var registered = await Pipe.GetAsync<OperationResultDto>(AgentOperations.DeviceRegister, new RegisterDeviceRequest(await agent.NewKeyAsync("globex")));
        Assert.Equal("This computer is now a signing device for globex.", registered.Message);
        var store = agent.Get<SecureAgentStore>();
        var before = store.FindRegistration("globex")!;
        Assert.Contains(await Pipe.GetAsync<List<RegistrationDto>>(AgentOperations.RegistrationsList), r => r.DeviceId == before.DeviceId);

        // The tenant is given in upper case and still finds the lower-case registration, so tenant
        // lookup ignores case.
        await Pipe.GetAsync<OperationResultDto>(AgentOperations.DeviceRotateSecret, new TenantRequest("GLOBEX"));
        var after = store.FindRegistration("globex")!;
        Assert.NotEqual(before.DeviceSecret, after.DeviceSecret);
        // The backend takes the stored secret, so the rotation reached both ends.
        await agent.Get<DeviceClient>().GetConfigurationAsync(after, CancellationToken.None);
        // Once the stub backend revokes the device, rotation is refused with DeviceRevoked instead
        // of succeeding locally.
        await agent.PostBackendAsync($"/stub/devices/{after.DeviceId}/revoke", new { });
        Assert.Equal("DeviceRevoked", (await Pipe.CallAsync(AgentOperations.DeviceRotateSecret, new TenantRequest("globex"))).ErrorCode);

        // Removing the local registration twice gives NotFound the second time.
        await Pipe.GetAsync<OperationResultDto>(AgentOperations.DeviceRemoveLocal, new TenantRequest("globex"));
        Assert.DoesNotContain(await Pipe.GetAsync<List<RegistrationDto>>(AgentOperations.RegistrationsList), r => r.Tenant == "globex");
        Assert.Equal("NotFound", (await Pipe.CallAsync(AgentOperations.DeviceRemoveLocal, new TenantRequest("globex"))).ErrorCode);

        // A PIN set without a taxpayer is listed under the name default in the settings.
        await Pipe.GetAsync<OperationResultDto>(AgentOperations.PinSet, new SetPinRequest(null!, "24680"));
        Assert.Contains("default", (await Pipe.GetAsync<AgentSettingsDto>(AgentOperations.SettingsGet)).PinTaxpayers);
        await Pipe.GetAsync<OperationResultDto>(AgentOperations.PinClear, new ClearPinRequest(null!));
        Assert.DoesNotContain("default", (await Pipe.GetAsync<AgentSettingsDto>(AgentOperations.SettingsGet)).PinTaxpayers);
        // A taxpayer with no digits together with a one-character PIN is refused as Invalid.
        Assert.Equal("Invalid", (await Pipe.CallAsync(AgentOperations.PinSet, new SetPinRequest("no digits", "1"))).ErrorCode);
    }

    [Fact]
    public async Task RefusesAnUnknownOperationAndAMalformedFrame()
    {
        // An operation name the agent does not know is refused with UnknownOperation and is still
        // written to both feeds.
        var refused = await Pipe.CallAsync("status.GET");

        Assert.Equal((false, "UnknownOperation"), (refused.Ok, refused.ErrorCode));
        Assert.Equal(ActivityKind.ClientRefused, (await Pipe.GetAsync<List<ActivityEntryDto>>(AgentOperations.ActivityRecent)).Last().Kind);
        Assert.Equal(SecurityEventKind.UnknownOperation, (await Pipe.GetAsync<List<SecurityEventDto>>(AgentOperations.SecurityEvents)).Last().Kind);

        using var pipe = await Pipe.ConnectAsync();
        // The frame is a four-byte little-endian length of 3 followed by three braces, which is
        // not valid JSON, so the agent answers Malformed and records it.
        await pipe.WriteAsync([3, 0, 0, 0, (byte)'{', (byte)'{', (byte)'{'], 0, 7);
        Assert.Equal("Malformed", (await PipeFraming.ReadAsync<ControlResponse>(pipe, CancellationToken.None))!.ErrorCode);
        Assert.Equal(SecurityEventKind.MalformedRequest, (await Pipe.GetAsync<List<SecurityEventDto>>(AgentOperations.SecurityEvents)).Last().Kind);
    }

    [Fact]
    public async Task KeepsSecretPayloadsOutOfTheLogsAndTheActivityFeed()
    {
        // The PIN, the device key and the key without its first five characters must all stay out
        // of the logs and the activity feed, so even a key masked only at its start would be
        // caught.
        const string pin = "73915028";
        var key = await agent.NewKeyAsync("initech");

        await Pipe.GetAsync<OperationResultDto>(AgentOperations.PinSet, new SetPinRequest("999888777", pin));
        await Pipe.GetAsync<OperationResultDto>(AgentOperations.DeviceRegister, new RegisterDeviceRequest(key));
        await Pipe.GetAsync<OperationResultDto>(AgentOperations.PinClear, new ClearPinRequest("999888777"));
        // Registering the same key again goes through CallAsync because it may fail, and that path
        // must not leak the key either.
        await Pipe.CallAsync(AgentOperations.DeviceRegister, new RegisterDeviceRequest(key));

        var activity = JsonSerializer.Serialize(await Pipe.GetAsync<List<ActivityEntryDto>>(AgentOperations.ActivityRecent, new RecentRequest(500)));
        // The agent still holds its log files open, so they are read through ReadShared.
        var logs = string.Concat(Directory.GetFiles(AgentPaths.LogDirectory).Select(ReadShared));
        // This shows that the logs or the feed do record the operation, so the absence checks
        // below are not passing on empty text.
        Assert.Contains(AgentOperations.PinSet, logs + activity);
        foreach (var secret in new[] { pin, key, key.Substring(5) })
        {
            Assert.DoesNotContain(secret, logs);
            Assert.DoesNotContain(secret, activity);
        }
    }

    [Fact]
    public async Task SettingsAreReadAndAnUpdateIsWrittenBesideTheAgent()
    {
        var settings = await Pipe.GetAsync<AgentSettingsDto>(AgentOperations.SettingsGet);
        Assert.Equal((agent.BackendUrl, AgentPaths.SettingsFilePath, AgentPaths.LogDirectory), (settings.BackendBaseUrl, settings.SettingsFilePath, settings.LogDirectory));
        Assert.Equal(new[] { AgentFixture.Origin }, settings.AllowedOrigins);

        var original = File.ReadAllText(AgentPaths.SettingsFilePath);
        try
        {
            // The trusted issuer is saved trimmed.
            var saved = await Pipe.GetAsync<OperationResultDto>(AgentOperations.SettingsUpdate,
                new AgentSettingsUpdate(PollIntervalSeconds: 42, FileLogLevel: "Debug", TrustedIssuers: [" Test CA ", ""]));

            Assert.StartsWith("Saved", saved.Message);
            var section = JsonNode.Parse(File.ReadAllText(AgentPaths.SettingsFilePath))!["Agent"]!;
            Assert.Equal((42, "Debug", "Test CA"), ((int)section["PollIntervalSeconds"]!, (string)section["FileLogLevel"]!, (string)section["TrustedIssuers"]![0]!));
            // A key the update does not name, such as MaxBatchSize, keeps its earlier value in the
            // file.
            Assert.Equal(JsonNode.Parse(original)!["Agent"]!["MaxBatchSize"]!.ToJsonString(), section["MaxBatchSize"]!.ToJsonString());
        }
        finally
        {
            // The original file is written back even if an assert fails, because the other tests
            // share this settings file.
            File.WriteAllText(AgentPaths.SettingsFilePath, original);
        }
    }

    /// <summary>
    /// A poll interval of 2 is below the allowed range, and a plain-HTTP backend URL is refused
    /// outside Development; either way the settings file must not change.
    /// </summary>
    [Theory]
    [InlineData(null, 2, "The poll interval must be between 5 and 3600 seconds.")]
    [InlineData("http://calbelor.example", null, "The backend URL must use HTTPS outside Development.")]
    public async Task RefusesAnInvalidSettingsUpdate(string? url, int? poll, string message)
    {
        var before = File.ReadAllText(AgentPaths.SettingsFilePath);

        var refused = await Pipe.CallAsync(AgentOperations.SettingsUpdate, new AgentSettingsUpdate(url, poll));

        Assert.Equal(("Invalid", message), (refused.ErrorCode, refused.Error));
        Assert.Equal(before, File.ReadAllText(AgentPaths.SettingsFilePath));
    }

    [Fact]
    public async Task TailsTheNewestAgentLog()
    {
        // Only the last three lines are returned, and Truncated shows that the file holds more
        // than that.
        var tail = await Pipe.GetAsync<LogTailDto>(AgentOperations.LogsTail, new LogTailRequest(3));

        Assert.StartsWith("agent-", tail.FileName);
        Assert.Equal(3, tail.Lines.Count);
        Assert.True(tail.Truncated);
        // The fixture sets FileLogLevel Debug: the pipe server's Debug line reaches the file.
        Assert.Contains(tail.Lines, l => l.Contains("[dbug]") && l.Contains(AgentOperations.LogsTail));
    }

    [Fact]
    public async Task AsksTheBackendPerTenantAndKeepsAFailingTenantApart()
    {
        await agent.RegisterAsync("acme");
        var store = agent.Get<SecureAgentStore>();
        // This registration points at a local port where no backend is expected to listen, so its
        // backend calls fail while the other tenant's calls still succeed.
        store.SaveRegistration(new DeviceRegistration("offline", $"http://127.0.0.1:{AgentFixture.FreePort()}", Guid.NewGuid(), "secret"));
        try
        {
            var configuration = await Pipe.GetAsync<ServerConfigurationDto>(AgentOperations.ServerConfiguration);
            var jobs = await Pipe.GetAsync<ServerJobsDto>(AgentOperations.ServerJobs, new ServerJobsRequest(10));

            var acme = Assert.Single(configuration.Tenants, t => t.Tenant == "acme");
            Assert.Null(acme.Error);
            Assert.NotEmpty(acme.Scopes);
            Assert.NotNull(Assert.Single(configuration.Tenants, t => t.Tenant == "offline").Error);
            Assert.Null(Assert.Single(jobs.Tenants, t => t.Tenant == "acme").Error);
            Assert.Contains("could not be reached", Assert.Single(jobs.Tenants, t => t.Tenant == "offline").Error);
        }
        finally
        {
            // The failing registration is removed so that later tests, such as the self-test, do
            // not see it.
            store.RemoveRegistration("offline");
        }
    }

    [Fact]
    public async Task SelfTestSignsVerifiesAndReachesTheBackend()
    {
        // Other tests leave revoked and unreachable registrations, which the self-test rightly fails on.
        var store = agent.Get<SecureAgentStore>();
        // The registrations are copied to a list first, so removing them does not change the
        // sequence being walked.
        store.Registrations.ToList().ForEach(r => store.RemoveRegistration(r.Tenant));
        await agent.RegisterAsync("acme");

        var result = await Pipe.GetAsync<SelfTestDto>(AgentOperations.SelfTest);

        Assert.True(result.Succeeded, result.Report);
        Assert.Contains("OK Test signature with", result.Report);
        Assert.Contains("OK The CalbeLor server for acme answered", result.Report);
    }

    [Fact]
    public async Task CollectsARedactedDiagnosticsBundle()
    {
        var token = (await Pipe.GetAsync<List<TokenDto>>(AgentOperations.TokensScan)).First(t => t.Provider == "PKCS#11");
        await Pipe.GetAsync<OperationResultDto>(AgentOperations.TokenSetAlias, new TokenAliasRequest(token.Id, "Finance", "ask it-desk@calbelor.example"));

        var bundle = await Pipe.GetAsync<DiagnosticsBundleDto>(AgentOperations.DiagnosticsCollect);

        // Sections come in a fixed order: index 2 is tokens.json and index 6 is agent-log.txt.
        Assert.Equal(
            new[] { "status.json", "settings.json", "tokens.json", "certificates.json", "activity.json", "security-events.json", "agent-log.txt" },
            bundle.Sections.Select(s => s.FileName));
        // The address-like part of the token description is replaced by asterisks, and the count
        // of replacements is reported.
        Assert.Contains("ask ***", bundle.Sections[2].Content);
        Assert.DoesNotContain(bundle.Sections, s => s.Content.Contains("it-desk@"));
        Assert.True(bundle.RedactionCount >= 1);
        Assert.NotEmpty(bundle.Sections[6].Content);
    }

    [Fact]
    public async Task RefusesAnAdminOperationFromAnotherUser()
    {
        // The pipe's socket is the agent user's and not writable by others; opening it stands for
        // an agent whose pipe other users can reach, as on Windows.
        Run(null, "chmod", "o+w", Socket);
        try
        {
            // The script does the framing by hand, a four-byte little-endian length and then the
            // JSON body, and reads the reply the same way, because it runs as another user outside
            // .NET.
            var script = $$"""
                import json, socket, struct
                s = socket.socket(socket.AF_UNIX); s.connect("{{Socket}}")
                payload = {"taxpayerId": None}
                body = json.dumps({"operation": "pin.clear", "payload": payload}).encode()
                s.sendall(struct.pack("<i", len(body)) + body)
                n = struct.unpack("<i", s.recv(4))[0]; data = b""
                while len(data) < n: data += s.recv(n - len(data))
                print(data.decode())
                """;
            // setpriv drops to another user and group with no supplementary groups, and python
            // reads the script from standard input; the agent must report this caller as nobody.
            var answer = JsonSerializer.Deserialize<ControlResponse>(
                Run(script, "setpriv", "--reuid=65534", "--regid=65534", "--clear-groups", "/usr/bin/python3", "-"), PipeFraming.JsonOptions)!;

            Assert.Equal("Denied", answer.ErrorCode);
            var denied = (await Pipe.GetAsync<List<SecurityEventDto>>(AgentOperations.SecurityEvents)).Last();
            Assert.Equal((SecurityEventKind.AdminDenied, "nobody", AgentOperations.PinClear), (denied.Kind, denied.ClientUser, denied.Operation));
            Assert.Equal(ActivityKind.Denied, (await Pipe.GetAsync<List<ActivityEntryDto>>(AgentOperations.ActivityRecent)).Last().Kind);
        }
        finally
        {
            // The socket's permissions are restored even when the test fails.
            Run(null, "chmod", "o-w", Socket);
        }
    }

    /// <summary>
    /// FileShare.ReadWrite lets the file be opened while the agent still has it open for writing.
    /// </summary>
    private static string ReadShared(string path)
    {
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }

    /// <summary>Runs a program with plain arguments, <paramref name="input"/> on its standard input.</summary>
    private static string Run(string? input, string file, params string[] arguments)
    {
        // Arguments are joined with spaces and not quoted, so none of them may contain spaces.
        using var process = Process.Start(new ProcessStartInfo(file, string.Join(" ", arguments))
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = "/tmp",
        })!;
        // Standard input is written and then closed, so the program sees end of input; a null
        // input writes nothing.
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        // Output is read to its end before waiting for exit, so a full output buffer cannot block
        // the child while the test waits on it.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // A nonzero exit code throws, so a failed chmod or script fails the test instead of
        // yielding empty output.
        return process.ExitCode == 0 ? output : throw new InvalidOperationException($"{file} exited with {process.ExitCode}.");
    }

    /// <summary>One request, one answer, as the console's client sends them.</summary>
    private static class Pipe
    {
        public static async Task<NamedPipeClientStream> ConnectAsync()
        {
            // The dot names the local machine.
            var pipe = new NamedPipeClientStream(".", ControlPipe.Name, PipeDirection.InOut, PipeOptions.Asynchronous);
            // Connecting gives up after 5000 ms.
            await pipe.ConnectAsync(5000);
            return pipe;
        }

        public static async Task<ControlResponse> CallAsync(string operation, object? payload = null)
        {
            using var pipe = await ConnectAsync();
            // A null payload is sent as an absent payload, not as a JSON null element.
            await PipeFraming.WriteAsync(pipe, new ControlRequest(operation, payload is null ? null : PipeFraming.ToElement(payload)), CancellationToken.None);
            return (await PipeFraming.ReadAsync<ControlResponse>(pipe, CancellationToken.None))!;
        }

        public static async Task<T> GetAsync<T>(string operation, object? payload = null)
        {
            var response = await CallAsync(operation, payload);
            // On failure the message carries the operation, error code and error text, so the test
            // output shows why the call was refused.
            Assert.True(response.Ok, $"{operation}: {response.ErrorCode} {response.Error}");
            return PipeFraming.FromElement<T>(response.Payload)!;
        }
    }
}
