/*
 * Builds the read-only Auto-Signing Rules page from the server's tenant configurations. The base
 * page supplies the tenant list to ApplyAsync. That method flattens every tenant's scopes, keeps
 * only invoice configurations, and swaps the resulting rows into Rules. It returns the row count
 * to the base class.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalbeLor.EtaSigningAgent.Admin.Services;
using CalbeLor.EtaSigningAgent.Contracts;

namespace CalbeLor.EtaSigningAgent.Admin.ViewModels;

/// <summary>
/// A row of the Auto-Signing Rules page: the server's flags for one invoice configuration.
/// Only invoice configurations produce a row.
/// </summary>
public sealed record AutoSigningRow(
    string Tenant,
    string Scope,
    string Environment,
    bool AutoSignInvoices,
    bool AutoSubmitSignedInvoices,
    bool ClientSideSign,
    bool AllowLegacyAgentLogin);

/// <summary>
/// Lists each invoice configuration's automation flags. Read-only.
/// </summary>
public sealed class AutoSigningViewModel : ServerScopePageViewModel
{
    public ObservableCollection<AutoSigningRow> Rules { get; } = new();

    public AutoSigningViewModel(IAgentControlClient agent, ConsoleOptions options)
        : base(agent, options)
    {
    }

    public override string Title => "Auto-Signing Rules";
    public override string Subtitle =>
        "The server's per-configuration automation flags that decide what reaches this agent "
        + "without a user clicking Sign. Read-only.";

    protected override string EmptyText =>
        "The registered tenants have no e-invoice configuration, so there is nothing to sign "
        + "automatically.";

    protected override Task<int> ApplyAsync(
        IReadOnlyList<TenantConfigurationDto> tenants,
        CancellationToken ct)
    {
        // Rows come out in tenant order, then in each tenant's scope order. A tenant without
        // invoice scopes adds no rows. Describe's result fills the Scope column.
        DashboardViewModel.Replace(
            Rules,
            tenants.SelectMany(t => t.Scopes.Where(s => s.IsInvoiceConfiguration).Select(s =>
                new AutoSigningRow(
                    t.Tenant,
                    Describe(s.CompanyName, s.BranchName, s.BranchCode, s.PointOfSaleName),
                    s.Environment,
                    s.AutoSignInvoices,
                    s.AutoSubmitSignedInvoices,
                    s.ClientSideSign,
                    s.AllowLegacyAgentLogin))));

        // Counted after Replace, so this is the number of rows just built. It is zero when no
        // tenant has an invoice configuration.
        return Task.FromResult(Rules.Count);
    }
}
