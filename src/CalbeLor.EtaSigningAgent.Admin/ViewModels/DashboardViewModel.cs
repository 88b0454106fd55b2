using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalbeLor.EtaSigningAgent.Admin.Services;
using CalbeLor.EtaSigningAgent.Contracts;

namespace CalbeLor.EtaSigningAgent.Admin.ViewModels;

/// <summary>
/// The start page: periodic plain-language indicators, token counters,
/// recent activity, recent errors and one-click refresh. Read traffic only.
/// A failed status call leaves the previous counters in place.
/// </summary>
public sealed partial class DashboardViewModel : PageViewModel
{
    private readonly IAgentControlClient _agent;
    private readonly INavigationService _navigation;
    private readonly INotificationService _notifications;
    private readonly ConsoleOptions _options;

    public DashboardViewModel(
        IAgentControlClient agent,
        INavigationService navigation,
        INotificationService notifications,
        ConsoleOptions options)
    {
        _agent = agent;
        _navigation = navigation;
        _notifications = notifications;
        _options = options;
        Indicators = [];
        RecentActivity = [];
        RecentErrors = [];
    }

    public override string Title => "Dashboard";
    public override string Subtitle =>
        "Live status of the signing agent on this computer. Each tile has its own source.";

    /// <summary>Ordered status tiles (see <see cref="StatusIndicator"/>).</summary>
    public ObservableCollection<StatusIndicator> Indicators { get; }

    [ObservableProperty] private int _tokenCount;
    [ObservableProperty] private int _certificateCount;
    [ObservableProperty] private int _expiringCount;
    [ObservableProperty] private int _registrationCount;
    [ObservableProperty] private DateTimeOffset? _lastRefresh;

    /// <summary>Newest activity first, bounded.</summary>
    public ObservableCollection<ActivityEntryDto> RecentActivity { get; }

    /// <summary>Newest failures first.</summary>
    public ObservableCollection<ActivityEntryDto> RecentErrors { get; }

    /// <summary>
    /// Read-only dashboard loop: refresh on the configured interval, clamped
    /// to 3–300 seconds. The next cycle is only scheduled after the previous
    /// one finished, so a slow agent cannot pile up calls. Stops when the
    /// page is navigated away or the window shuts down.
    /// </summary>
    protected override async Task OnActivatedAsync(CancellationToken ct)
    {
        using PeriodicTimer timer = new(TimeSpan.FromSeconds(Math.Clamp(_options.RefreshSeconds, 3, 300)));
        while (!ct.IsCancellationRequested)
        {
            await RefreshCoreAsync(ct);
            // Clears the busy flag after each pass so the page does not stay busy after the first
            // load.
            IsBusy = false;
            // WaitForNextTickAsync returns false once the timer is disposed, which ends the loop
            // without an exception.
            if (!await timer.WaitForNextTickAsync(ct))
            {
                break;
            }
        }
    }

    [RelayCommand]
    private async Task RefreshAsync(CancellationToken ct)
    {
        using CancellationTokenSource linked = Link(ct);
        await RunAsync(RefreshCoreAsync, linked.Token);
    }

    internal async Task RefreshCoreAsync(CancellationToken ct)
    {
        // status.get is the dashboard's one source of readiness state;
        // token and certificate counters come from it too.
        AgentCallResult<AgentStatusDto> status =
            await _agent.CallAsync<AgentStatusDto>("status.get", ct: ct);
        // A cancelled page must not write into collections after navigation away, so cancellation
        // is checked again once the call returns.
        ct.ThrowIfCancellationRequested();
        Replace(Indicators, DashboardStatus.Build(status, DateTimeOffset.UtcNow));
        LastRefresh = DateTimeOffset.Now;
        // Tiles and the refresh time are updated before this check, so a failed status call still
        // shows fresh indicators while the counters keep their previous values.
        if (!Accept(status) || status.Value is not { } dto)
        {
            return;
        }

        TokenCount = dto.Tokens.TokensPresent;
        CertificateCount = dto.Tokens.CertificatesUsable;
        ExpiringCount = dto.Tokens.CertificatesExpiringSoon;
        RegistrationCount = dto.RegistrationCount;

        AgentCallResult<List<ActivityEntryDto>> recent = await _agent.CallAsync<List<ActivityEntryDto>>(
            "activity.recent", new RecentRequest(100, 0L), ct);
        ct.ThrowIfCancellationRequested();
        if (recent.Value is { } entries)
        {
            Replace(
                RecentActivity,
                entries.AsEnumerable().Reverse().Take(8));
            // Errors are picked from the same batch of up to 100 entries, so an error older than
            // that batch does not appear here even if fewer than five errors are listed.
            Replace(
                RecentErrors,
                entries.Where(e => e.Kind is ActivityKind.Error or ActivityKind.Denied)
                    .Reverse().Take(5));
        }
    }

    [RelayCommand]
    private async Task ScanTokensAsync(CancellationToken ct)
    {
        using CancellationTokenSource linked = Link(ct);
        await RunAsync(async token =>
        {
            AgentCallResult<List<TokenDto>> r =
                await _agent.CallAsync<List<TokenDto>>("tokens.scan", ct: token);
            // The counters are only refreshed after a scan the agent accepted; a rejected scan
            // leaves the page as it was.
            if (Accept(r))
            {
                _notifications.Show(ToastKind.Success, "Scan finished",
                    $"{r.Value!.Count(t => t.Presence == TokenPresence.Present)} token(s) attached.");
                await RefreshCoreAsync(token);
            }
        }, linked.Token);
    }

    [RelayCommand]
    private void Open(string? page) => _navigation.Navigate(page);

    /// <summary>
    /// Clears before adding, so an empty sequence leaves the collection empty and bound views see a
    /// reset followed by one add per item.
    /// </summary>
    internal static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (T item in items)
        {
            target.Add(item);
        }
    }
}
