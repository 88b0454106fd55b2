/*
 * Shows the console's own version, runtime and operating system, read once at construction, and
 * the agent's version and architecture, fetched through the "status.get" call each time the page
 * activates. The agent fields stay at a dash until an accepted result replaces them.
 */
using System.Runtime.InteropServices;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CalbeLor.DesktopUpdate;
using CalbeLor.EtaSigningAgent.Admin.Services;

namespace CalbeLor.EtaSigningAgent.Admin.ViewModels;

public sealed partial class AboutViewModel : PageViewModel
{
    private readonly IAgentControlClient _agent;
    private readonly ConsoleOptions _options;

    [ObservableProperty] private string _agentVersion;
    [ObservableProperty] private string _agentArchitecture;

    public AboutViewModel(IAgentControlClient agent, UpdateCenter updates, ConsoleOptions options)
    {
        _agent = agent;
        _options = options;
        var version = typeof(AboutViewModel).Assembly.GetName().Version;
        ConsoleVersion = version is not null ? $"{version.Major}.{version.Minor}.{version.Build}" : "unknown";
        Runtime = $"{RuntimeInformation.FrameworkDescription}, {RuntimeInformation.ProcessArchitecture}";
        OperatingSystem = RuntimeInformation.OSDescription;
        Updates = updates;
        _agentVersion = "–";
        _agentArchitecture = "–";
    }

    public override string Title => "About & Updates";
    public string ConsoleVersion { get; }
    public string Runtime { get; }
    public string OperatingSystem { get; }
    public string CatalogUrl => _options.UpdateCatalogUrl;

    public UpdateCenter Updates { get; }

    protected override async Task OnActivatedAsync(CancellationToken ct)
    {
        // The token is the page's activation token, so the call is cancelled when the user leaves
        // the page.
        var result = await _agent.CallAsync<CalbeLor.EtaSigningAgent.Contracts.AgentStatusDto>("status.get", null, ct);
        // On failure, Accept has already shown the error, and any earlier agent values stay on
        // screen.
        if (Accept(result))
        {
            AgentVersion = result.Value.AgentVersion;
            AgentArchitecture = result.Value.ProcessArchitecture;
        }
    }
}
