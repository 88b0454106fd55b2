using System.Collections.ObjectModel;
using CalbeLor.EtaSigningAgent.Admin.Services;
using CalbeLor.EtaSigningAgent.Contracts;

namespace CalbeLor.EtaSigningAgent.Admin.ViewModels;

/// <summary>The same data as the tree, flattened per company row — for scanning for a taxpayer ID
/// or an environment without expanding tenants. Companies, tax registration and environments are
/// managed in CalbeLor, not here.</summary>
public sealed record CompanyRow(
    string Tenant,
    string CompanyName,
    string TaxpayerId,
    string Environment,
    string DocumentKind,
    string DocumentTypeVersion,
    string Signature,
    string Certificate);

public sealed partial class CompaniesViewModel : ServerScopePageViewModel
{
    public ObservableCollection<CompanyRow> Companies { get; } = [];

    public CompaniesViewModel(IAgentControlClient agent, ConsoleOptions options) : base(agent, options)
    {
    }

    public override string Title => "Company & Tax Registration";

    public override string Subtitle =>
        "Companies, tax registration numbers and ETA environments from the server's ETA configurations. " +
        "Read-only; no ETA client secret reaches this computer.";

    /// <summary>
    /// This text is shown only when registered tenants exist, none has scopes, and no tenant
    /// reported a fault.
    /// </summary>
    protected override string EmptyText => "The server has no ETA configuration for the registered tenants yet.";

    /// <summary>
    /// Rows are sorted by tenant ordinal-ignore-case, then by company name in the current culture.
    /// A tenant with no scopes contributes no row, so only tenants that have scopes are counted.
    /// </summary>
    protected override Task<int> ApplyAsync(IReadOnlyList<TenantConfigurationDto> tenants, CancellationToken ct)
    {
        // The count is taken after the replacement, so the base class decides the empty state from
        // exactly the rows on screen.
        DashboardViewModel.Replace(Companies, Rows(tenants));
        return Task.FromResult(Companies.Count);
    }

    /// <summary>Pure projection: one row per scope, tenant and company sorted — what the last
    /// snapshot holds, nothing recomputed.</summary>
    internal static IEnumerable<CompanyRow> Rows(IEnumerable<TenantConfigurationDto> tenants) =>
        tenants
            .SelectMany(t => t.Scopes.Select(s => new CompanyRow(
                t.Tenant,
                s.CompanyName,
                s.TaxpayerId,
                s.Environment,
                DocumentKind(s),
                s.DocumentTypeVersion,
                s.RequiresSignature ? "Required" : "Not required",
                CertificateText(s))))
            .OrderBy(row => row.Tenant, StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.CompanyName, StringComparer.CurrentCultureIgnoreCase);

    /// <summary>Whether this computer reported holding the signing certificate. POS rows sign with
    /// no certificate at all.</summary>
    private static string CertificateText(SigningScopeDto scope) =>
        scope is null
            ? "Not reported by this computer"
            : !scope.IsInvoiceConfiguration
                ? "Not used (POS credentials)"
                : scope.DeviceHoldsCertificate
                    ? "Reported by this computer"
                    : "Not reported by this computer";
}
