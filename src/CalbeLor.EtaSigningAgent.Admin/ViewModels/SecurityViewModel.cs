using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using CalbeLor.EtaSigningAgent.Admin.Services;
using CalbeLor.EtaSigningAgent.Contracts;

namespace CalbeLor.EtaSigningAgent.Admin.ViewModels;

/// <summary>
/// Security & audit: the local security events recorded by the agent, with a link out to the web app rather than a copy.
/// Server-side alerts live in the web app; this window does not pretend to show what it cannot see.
/// </summary>
public sealed partial class SecurityViewModel : PageViewModel
{
    private readonly IAgentControlClient _agent;
    private readonly ConsoleOptions _options;

    public SecurityViewModel(IAgentControlClient agent, ConsoleOptions options)
    {
        _agent = agent;
        _options = options;
    }

    public override string Title => "Security & Audit";

    public override string Subtitle => "Local security events recorded by the agent. Server-side alerts stay in the web app.";

    public ObservableCollection<SecurityEventDto> Events { get; } = [];

    protected override Task OnActivatedAsync(CancellationToken ct) => LoadAsync(ct);

    [RelayCommand]
    private async Task Refresh(CancellationToken ct)
    {
        using var linked = Link(ct);
        await RunAsync(LoadAsync, linked.Token);
    }

    internal async Task LoadAsync(CancellationToken ct)
    {
        var result = await _agent.CallAsync<List<SecurityEventDto>>(
            "security.events", new RecentRequest(500, 0L), ct);
        // A reply arriving after cancellation is dropped, so an older load cannot replace a newer
        // one.
        ct.ThrowIfCancellationRequested();
        if (Accept(result))
        {
            // Reversed so the last event in the reply is listed first.
            DashboardViewModel.Replace(Events, result.Value.AsEnumerable().Reverse());
        }
    }

    [RelayCommand]
    private void OpenServerAlerts() => OpenUrl(_options.WebSecurityAlertsUrl);

    /// <summary>
    /// Opens the configured alerts page. The URL is handed to the shell as data rather than built into a command line,
    /// and only an absolute https URL is ever given to it.
    /// </summary>
    internal static void OpenUrl(string url)
    {
        // Anything that is not an absolute https URL, including an empty or malformed one, is
        // ignored without a message.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
        {
            // UseShellExecute lets the system open the URL with its default handler; the returned
            // process is not kept.
            _ = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }
}
