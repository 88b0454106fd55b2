using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalbeLor.EtaSigningAgent.Admin.Services;
using CalbeLor.EtaSigningAgent.Contracts;

namespace CalbeLor.EtaSigningAgent.Admin.ViewModels;

/// <summary>One server job ready to show: bounded fields only, error text redacted.</summary>
public sealed record ServerJobRow(
    string Tenant,
    string InvoiceInternalId,
    string IssuerTaxId,
    string Status,
    string? Problem,
    int AttemptCount,
    DateTimeOffset CreatedAt,
    DateTimeOffset? SignedAt,
    string NextStep,
    string Guidance);

/// <summary>
/// "Signing Jobs" page: this computer's server-side job history (authenticated server.jobs
/// method) and the agent's local activity since it started. There is no desktop
/// retry or reconcile; the invoice screen in CalbeLor owns both actions.
/// </summary>
public sealed partial class JobsViewModel : PageViewModel
{
    private readonly IAgentControlClient _agent;
    private readonly ConsoleOptions _options;

    // Local activity is cheap; the server read is an authenticated call per tenant, so it
    // refreshes on a slower cadence (every ServerRefreshEvery local ticks).
    private const int ServerRefreshEvery = 6;

    public JobsViewModel(IAgentControlClient agent, ConsoleOptions options)
    {
        _agent = agent;
        _options = options;
    }

    public override string Title => "Signing Jobs";
    public override string Subtitle =>
        "Server history of what this computer signed, and the agent's local activity since it started.";

    /// <summary>Server-side jobs for this computer, across the tenants it serves.</summary>
    public ObservableCollection<ServerJobRow> ServerJobs { get; } = new();

    /// <summary>Per-tenant read failures, kept visible rather than collapsed into an empty list.</summary>
    public ObservableCollection<string> TenantErrors { get; } = new();

    /// <summary>The agent's local activity since it started: authenticated control path.</summary>
    public ObservableCollection<ActivityEntryDto> Entries { get; } = new();

    [ObservableProperty]
    private int _needsAction;

    protected override async Task OnActivatedAsync(CancellationToken ct)
    {
        // The configured refresh interval is clamped to 3..300 seconds, so a zero or negative
        // setting cannot spin the loop and a huge one cannot stall it.
        using var ticks = new PeriodicTimer(TimeSpan.FromSeconds(Math.Clamp(_options.RefreshSeconds, 3, 300)));
        for (var n = 0; ; n++)
        {
            // n starts at 0, so the server read runs on the first tick and then every sixth: with
            // a 10 second interval, once a minute.
            if (n % ServerRefreshEvery == 0)
            {
                await LoadServerAsync(ct);
            }
            await LoadAsync(ct);
            // Clears the busy flag after each pass so the page does not stay busy after the first
            // load.
            IsBusy = false;
            // A false result means the timer was disposed; cancellation throws instead and ends
            // the loop.
            if (!await ticks.WaitForNextTickAsync(ct))
            {
                return;
            }
        }
    }

    [RelayCommand]
    private async Task RefreshAsync(CancellationToken ct)
    {
        // The manual refresh shares a linked token, so it is cancelled when either its own token
        // or the one passed to Link is.
        using var linked = Link(ct);
        await RunAsync(async t =>
        {
            await LoadServerAsync(t);
            await LoadAsync(t);
        }, linked.Token);
    }

    [RelayCommand]
    private void OpenWebApp() => SecurityViewModel.OpenUrl(_options.WebSecurityAlertsUrl);

    internal async Task LoadAsync(CancellationToken ct)
    {
        var result = await _agent.CallAsync<List<ActivityEntryDto>>(
            "activity.recent", new RecentRequest(500, 0L), ct);
        // Drops a result that arrives after cancellation instead of writing it into the page.
        ct.ThrowIfCancellationRequested();
        if (!Accept(result))
        {
            return;
        }
        // The result list is reversed before display, so the page shows it in the opposite order
        // from the one the agent returned.
        DashboardViewModel.Replace(Entries, result.Value!.AsEnumerable().Reverse());
    }

    /// <summary>
    /// Reads server-side jobs via the authenticated transport method, redacts error text
    /// before showing it, and keeps tenants that failed visible.
    /// </summary>
    internal async Task LoadServerAsync(CancellationToken ct)
    {
        var result = await _agent.CallAsync<ServerJobsDto>(
            "server.jobs", new ServerJobsRequest(100), ct);
        ct.ThrowIfCancellationRequested();
        // On a failed call the previous rows and tenant errors stay on screen rather than being
        // cleared.
        if (!result.Ok)
        {
            // Keep what was shown.
            return;
        }
        var tenants = result.Value!.Tenants;
        // A tenant with an Error gets its own line here, so a failed read is not mistaken for a
        // tenant with no jobs.
        DashboardViewModel.Replace(TenantErrors,
            tenants.Where(t => t.Error is not null).Select(t => $"{t.Tenant}: {t.Error}"));
        DashboardViewModel.Replace(ServerJobs,
            tenants
                .SelectMany(t => t.Jobs.Select(j => new ServerJobRow(
                    t.Tenant, j.InvoiceInternalId, j.IssuerTaxId, j.Status,
                    string.IsNullOrWhiteSpace(j.ErrorMessage)
                        ? null
                        : SecretRedactor.Redact(j.ErrorMessage, null),
                    j.AttemptCount, j.CreatedAt, j.SignedAt, j.NextStep, Guidance(j.NextStep))))
                .OrderByDescending(r => r.CreatedAt));
        // Counts only the three steps that need the user's action; InProgress, None and unknown
        // values are excluded.
        NeedsAction = ServerJobs.Count(r =>
            r.NextStep is "SubmitSigned" or "Resubmit" or "Reconcile");
    }

    /// <summary>Pure mapping from the server's NextStep recommendation to UI guidance.</summary>
    internal static string Guidance(string nextStep) => nextStep switch
    {
        "InProgress" => "In progress on the server; nothing to do yet.",
        "SubmitSigned" => "Signed and verified. Open the invoice in CalbeLor and choose \"Submit signed\".",
        "Resubmit" => "No signature reached ETA. Submitting the invoice again from CalbeLor is safe.",
        "Reconcile" => "ETA's answer is unconfirmed. Use \"Recover\" or \"Sync status\" on the " +
                       "invoice in CalbeLor before any resubmission.",
        "None" => "Nothing to do.",
        _ => "The server gave no guidance; check the invoice in CalbeLor.",
    };

    public const string ActionNote =
        "Retry and reconcile happen on the invoice in CalbeLor, under your invoice permissions: " +
        "\"Submit signed\", \"Submit\" again, or \"Recover\" / \"Sync status\". The agent never " +
        "resubmits a document whose ETA outcome is unconfirmed.";
}
