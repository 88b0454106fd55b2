using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalbeLor.EtaSigningAgent.Admin.Services;
using CalbeLor.EtaSigningAgent.Contracts;

namespace CalbeLor.EtaSigningAgent.Admin.ViewModels;

/// <summary>
/// Shared machinery for the read-only pages over the server's tenant signing configuration.
/// This process is deliberately not a configuration manager: companies, tax registration,
/// credentials and ETA environments are managed in CalbeLor (ETA Signing Devices / ETA
/// Configurations), and the page only reflects the server's last snapshot.
/// </summary>
public abstract partial class ServerScopePageViewModel : PageViewModel
{
    private readonly ConsoleOptions _options;

    /// <summary>The one sentence every read-only page says, verbatim, so wording cannot drift.</summary>
    public const string ManageInWebApp =
        "Managed in CalbeLor by users with the ETA configuration permission: " +
        "Settings → ETA Signing Devices and ETA Configurations.";

    protected ServerScopePageViewModel(IAgentControlClient agent, ConsoleOptions options)
    {
        _options = options;
        Agent = agent;
        TenantErrors = [];
    }

    protected IAgentControlClient Agent { get; }

    /// <summary>Per-tenant faults the server reported — shown inline while the other tenants still
    /// render.</summary>
    public ObservableCollection<string> TenantErrors { get; }

    /// <summary>Server's clock for the newest snapshot shown.</summary>
    [ObservableProperty] private DateTimeOffset? _generatedAt;

    /// <summary>What the page says when it renders no rows; null leaves the page's own row layout.</summary>
    [ObservableProperty] private string? _emptyMessage;

    protected override Task OnActivatedAsync(CancellationToken ct) => LoadAsync(ct);

    [RelayCommand]
    private async Task RefreshAsync(CancellationToken ct)
    {
        // The linked token dies with the command or with the page, so a refresh never writes into
        // a page the user has left. It is disposed once the run ends.
        using var linked = Link(ct);
        await RunAsync(LoadAsync, linked.Token);
    }

    [RelayCommand]
    private void OpenWebApp() => SecurityViewModel.OpenUrl(_options.WebConfigurationUrl);

    /// <summary>Loads the server's configuration snapshot for every tenant this computer is registered
    /// for, then lets the page fill its own projection. The agent is the only thing that enumerates
    /// this computer's tenants — this process has no other way to know them.</summary>
    internal async Task LoadAsync(CancellationToken ct)
    {
        var result = await Agent.CallAsync<ServerConfigurationDto>("server.configuration", null, ct);
        // A result that arrives after cancellation is dropped before any page state changes.
        ct.ThrowIfCancellationRequested();
        if (!Accept(result))
        {
            return;
        }

        var tenants = result.Value.Tenants;
        // Each faulty tenant becomes one line such as "tenantA: message", while healthy tenants
        // still render their rows.
        DashboardViewModel.Replace(TenantErrors, tenants.Where(t => t.Error is not null).Select(t => t.Tenant + ": " + t.Error));
        // Max over nullable timestamps skips nulls and yields null for an empty tenant list, so no
        // exception is thrown when nothing is registered.
        GeneratedAt = tenants.Max(t => t.GeneratedAt);

        // The projection must run first because the empty-state choice below depends on how many
        // rows it rendered.
        var rendered = await ApplyAsync(tenants, ct);
        // Precedence: no tenants gives the registration notice, then zero rows with no tenant
        // faults gives the page's EmptyText. Otherwise the message is null, because either rows
        // show or the tenant errors already explain the gap.
        EmptyMessage = tenants.Count == 0
            ? "This computer is not registered for any tenant. Redeem a registration key under Agent Settings first."
            : rendered == 0 && TenantErrors.Count == 0
                ? EmptyText
                : null;
    }

    /// <summary>Fills the page's own projection; returns how many rows it rendered.</summary>
    protected abstract Task<int> ApplyAsync(IReadOnlyList<TenantConfigurationDto> tenants, CancellationToken ct);

    /// <summary>Why the page is empty when no rows came back (and no fault explains it).</summary>
    protected abstract string EmptyText { get; }

    /// <summary>A company with its branch and point of sale, for the tree's company headers.</summary>
    internal static string Describe(string company, string? branch, string? branchCode, string? pointOfSale)
    {
        // Blank parts are skipped. For example, ("Co", "Cairo", "01", "POS 3") gives "Co · Cairo
        // (01) · POS 3", and ("Co", null, "01", null) gives just "Co".
        var parts = new List<string>(3) { company };
        if (!string.IsNullOrWhiteSpace(branch))
        {
            parts.Add(string.IsNullOrWhiteSpace(branchCode) ? branch : $"{branch} ({branchCode})");
        }

        if (!string.IsNullOrWhiteSpace(pointOfSale))
        {
            parts.Add(pointOfSale);
        }

        return string.Join(" · ", parts);
    }

    /// <summary>Receipt unless the scope is an invoice configuration.</summary>
    internal static string DocumentKind(SigningScopeDto scope) =>
        scope.IsInvoiceConfiguration ? "E-invoice" : "E-receipt";
}
