using System.Net.Http;
using System.Text.Json;
using Xunit;

namespace CalbeLor.EtaSigningAgent.Tests;

/// <summary>Registration, PINs and the local bridge, through the running agent and the backend stand-in.</summary>
[Collection(AgentHost.Name)]
public sealed class AgentJobTests(AgentFixture agent)
{
    [Fact]
    public async Task RegistersWithAKeyThatWorksOnce()
    {
        // Each run uses a fresh key; the second use of the same key is refused with a message
        // containing "already used".
        var key = await agent.NewKeyAsync("acme");
        var registrar = agent.Get<DeviceRegistrar>();

        var message = await registrar.RegisterAsync(key, CancellationToken.None);

        Assert.Equal("This computer is now a signing device for acme.", message);
        var store = agent.Get<SecureAgentStore>();
        // After Invalidate, the lookup uses the tenant in upper case, so finding the registration
        // shows that tenant matching ignores case.
        store.Invalidate();
        Assert.Equal(agent.BackendUrl, store.FindRegistration("ACME")!.BackendBaseUrl);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => registrar.RegisterAsync(key, CancellationToken.None));
        Assert.Contains("already used", refused.Message);
    }

    [Fact]
    public void StoresPinsPerTaxpayerWithADefault()
    {
        var store = agent.Get<SecureAgentStore>();

        // The PIN is saved under the prefixed taxpayer id but read back by the bare id; the null
        // taxpayer sets a default that answers for any id without its own PIN.
        store.SetPin("VATEG-" + AgentFixture.Taxpayer, AgentFixture.TokenPin);
        store.SetPin(null, "default-pin");
        store.Invalidate();

        Assert.Equal(new[] { "", AgentFixture.Taxpayer }, store.PinTaxpayers);
        Assert.Equal(AgentFixture.TokenPin, store.GetPin(AgentFixture.Taxpayer));
        Assert.Equal("default-pin", store.GetPin("999999999"));
        // A whitespace id clears the default, after which an unknown taxpayer gets no PIN.
        Assert.True(store.ClearPin(" "));
        Assert.Null(store.GetPin("999999999"));
        // The default PIN must not appear as plain text in the store file on disk.
        Assert.DoesNotContain("default-pin", File.ReadAllText(AgentPaths.StorePath));
    }

    [Fact]
    public async Task TokenTestReportsAStoredPinTheTokenRefuses()
    {
        var inventory = agent.Get<ControlChannel.TokenInventory>();
        var store = agent.Get<SecureAgentStore>();
        await inventory.ScanAsync(CancellationToken.None);
        // A refused PIN stored for this PKCS#11 token's taxpayer must make the test fail at its
        // last step; the finally block restores the fixture PIN.
        var token = inventory.Tokens().Single(t => t.Provider == "PKCS#11" && t.Label == "CalbeLor Test Token");
        store.SetPin(AgentFixture.Taxpayer, "000000");
        try
        {
            var result = (await inventory.TestAsync(token.Id, CancellationToken.None))!;

            Assert.False(result.Succeeded);
            Assert.Contains("refused the PIN", result.Steps.Last());
        }
        finally
        {
            store.SetPin(AgentFixture.Taxpayer, AgentFixture.TokenPin);
        }
    }

    [Fact]
    public async Task StatusNamesTheTokenCertificate()
    {
        await agent.RegisterAsync("acme");

        // GET /status on the bridge reports availability, a subject naming the prefixed taxpayer
        // id, and the tenants registered so far.
        using var document = JsonDocument.Parse(await agent.Http.GetStringAsync(agent.BridgeUrl + "/status"));

        var status = document.RootElement;
        Assert.True(status.GetProperty("available").GetBoolean());
        Assert.Contains("VATEG-" + AgentFixture.Taxpayer, status.GetProperty("subject").GetString());
        Assert.Contains("acme", status.GetProperty("tenants").EnumerateArray().Select(t => t.GetString()));
    }

    [Fact]
    public async Task SignsASessionThatTheBackendVerifies()
    {
        await agent.RegisterAsync("acme");
        var session = await agent.NewSessionAsync("acme");

        using var response = await agent.SignAsync(session, "acme");

        Assert.Equal(200, (int)response.StatusCode);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal("Success", document.RootElement.GetProperty("status").GetString());
        Assert.True(Guid.TryParse(document.RootElement.GetProperty("uuid").GetString(), out _));
        // DeviceClient keeps the last signature's tenant, whether the server verified it and
        // whether it was accepted.
        var last = agent.Get<DeviceClient>().LastSignature;
        Assert.Equal(("acme", true, true), (last.Tenant, last.VerifiedByServer, last.AcceptedByEta));
    }

    [Theory]
    [InlineData("nobody", 409, "NotRegistered")]
    [InlineData("globex", 409, "DeviceRevoked")]
    [InlineData("initech", 403, "NotAssigned")]
    [InlineData("umbrella", 502, null)]
    [InlineData("hooli", 400, null)]
    public async Task RefusesWhatTheStoreOrBackendDoesNotAllow(string tenant, int status, string? code)
    {
        // Sessions belong to the tenant under test only in the revoked and unassigned cases; the
        // other cases reuse the main tenant's session but ask the bridge in their own tenant's
        // name.
        var session = await agent.NewSessionAsync(tenant == "globex" || tenant == "initech" ? tenant : "acme");
        if (tenant == "globex")
        {
            var registration = await agent.RegisterAsync(tenant);
            // The device is revoked through the stub after registering, so the store still holds a
            // registration the backend now refuses.
            await agent.PostBackendAsync($"/stub/devices/{registration.DeviceId}/revoke", new { });
        }
        else if (tenant == "initech")
        {
            // Initech enforces assignments, and none names the test token's certificate.
            await agent.RegisterAsync(tenant);
        }
        else if (tenant is "umbrella" or "hooli")
        {
            // Nothing listens on umbrella's port: the bridge reports the server as unreachable.
            // The backend does not know hooli's device and says so, which the bridge passes on.
            agent.Get<SecureAgentStore>().SaveRegistration(new DeviceRegistration(
                tenant, tenant == "hooli" ? agent.BackendUrl : $"http://127.0.0.1:{AgentFixture.FreePort()}", Guid.NewGuid(), "secret"));
        }

        // Expected outcomes: an unknown tenant gives 409 NotRegistered, a revoked device 409
        // DeviceRevoked, no assignment 403 NotAssigned, an unreachable server 502 and an unknown
        // device 400, the last two without a code.
        using var response = await agent.SignAsync(session, tenant);

        Assert.Equal(status, (int)response.StatusCode);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // A missing "code" property counts as null, which matches the cases that expect no code.
        Assert.Equal(code, document.RootElement.TryGetProperty("code", out var value) ? value.GetString() : null);
        if (tenant == "hooli")
        {
            Assert.Equal("This device is not known or its secret is wrong.", document.RootElement.GetProperty("error").GetString());
        }

        if (tenant == "globex")
        {
            var store = agent.Get<SecureAgentStore>();
            // After the revoked answer, the client's health report marks that tenant as revoked.
            Assert.True(agent.Get<DeviceClient>().Health(store.Registrations).Tenants.Single(t => t.Tenant == tenant).Revoked);
        }
    }

    [Theory]
    [InlineData("OPTIONS", AgentFixture.Origin, 204)]
    [InlineData("POST", "https://evil.example", 403)]
    [InlineData("POST", null, 403)]
    public async Task AnswersOnlyAllowedOrigins(string method, string? origin, int status)
    {
        // A sign-session request whose Origin header is added only when the case gives one, so the
        // null case sends none.
        using var request = new HttpRequestMessage(new HttpMethod(method), agent.BridgeUrl + "/sign-session")
        {
            Content = AgentFixture.Json(new { sessionId = Guid.NewGuid(), tenant = "acme" }),
        };
        if (origin is not null)
        {
            request.Headers.Add("Origin", origin);
        }

        using var response = await agent.Http.SendAsync(request);

        Assert.Equal(status, (int)response.StatusCode);
        var allowed = response.Headers.TryGetValues("Access-Control-Allow-Origin", out var values) ? values.Single() : null;
        // The allow-origin header must echo the origin only on the allowed preflight; refused
        // requests carry no such header.
        Assert.Equal(status == 204 ? origin : null, allowed);
    }
}
