using System.Collections.ObjectModel;
using CalbeLor.EtaSigningAgent.Admin.Services;
using CalbeLor.EtaSigningAgent.Contracts;

namespace CalbeLor.EtaSigningAgent.Admin.ViewModels;

/// <summary>
/// One ETA configuration's branch and point-of-sale scope. Each row names the tenant that holds the
/// configuration, exactly as the server defines it. The configuration is the server's, and this
/// page has no control over it.
/// </summary>
public sealed record BranchRow(string Tenant, string CompanyName, string TaxpayerId, string BranchName,
                               string BranchCode, string PointOfSaleName, string DocumentKind, string Environment);

/// <summary>
/// Lists every ETA configuration of every registered tenant as one flat row per scope; rows are
/// rebuilt from the server's data on each apply and never edited here.
/// </summary>
public sealed class BranchesViewModel : ServerScopePageViewModel
{
    /// <summary>The branch and point-of-sale scope, as the server defines it.</summary>
    public ObservableCollection<BranchRow> Scopes { get; } = new();

    public BranchesViewModel(IAgentControlClient agent, ConsoleOptions options) : base(agent, options) { }

    public override string Title => "Branch & POS";

    public override string Subtitle => "The branch and point-of-sale scope of each ETA configuration, as the server defines it. Read-only.";

    protected override string EmptyText => "The server has no ETA configuration for the registered tenants yet.";

    protected override Task<int> ApplyAsync(IReadOnlyList<TenantConfigurationDto> tenants, CancellationToken ct)
    {
        // Replace swaps the whole collection, so a configuration removed on the server drops off
        // the page. Tenant sorts ordinally, while company and branch names sort by the current
        // culture because they are display text.
        DashboardViewModel.Replace(Scopes, tenants
            .SelectMany(t => t.Scopes.Select(s => new BranchRow(t.Tenant, s.CompanyName, s.TaxpayerId, s.BranchName,
                                                                s.BranchCode, s.PointOfSaleName, DocumentKind(s), s.Environment)))
            .OrderBy(r => r.Tenant, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.CompanyName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(r => r.BranchName, StringComparer.CurrentCultureIgnoreCase));

        // The count reported back is the number of scope rows, so a tenant with no scopes adds
        // nothing and an empty server yields zero.
        return Task.FromResult(Scopes.Count);
    }
}
