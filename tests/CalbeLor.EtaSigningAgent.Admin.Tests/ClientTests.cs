using CalbeLor.EtaSigningAgent.Admin.Services;
using CalbeLor.EtaSigningAgent.Contracts;
using Xunit;

namespace CalbeLor.EtaSigningAgent.Admin.Tests;

/// <summary>The client with no agent on the pipe; runs outside the "agent" collection, so no agent is up.</summary>
public sealed class ClientTests
{
    [Fact]
    public async Task Without_an_agent_a_call_reports_AgentNotRunning()
    {
        var client = new AgentControlClient();

        var result = await client.CallAsync<AgentStatusDto>(AgentOperations.StatusGet);

        Assert.Equal(AgentCallStatus.AgentNotRunning, result.Status);
        Assert.Contains("not running", result.Message);
        // Nothing answered, so the header has no development layout to warn of.
        Assert.Equal(AgentServerTrust.Unknown, client.LastServerTrust);
    }
}
