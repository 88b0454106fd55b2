using System.Collections.ObjectModel;
using CalbeLor.EtaSigningAgent.Admin.Services;
using CalbeLor.EtaSigningAgent.Contracts;

namespace CalbeLor.EtaSigningAgent.Admin.ViewModels;

public sealed record AssignmentRow(string Tenant, string Scope, string TaxpayerId, string DocumentType,
                                   string Thumbprint, DateTimeOffset AssignedAt, string OnThisComputer);

public sealed record EnforcementRow(string Tenant, string Scope, string TaxpayerId, string Rule);

/// <summary>
/// Which certificates may sign for which ETA configuration. The configuration and the assignment
/// list are fetched from the server. Whether a given signature is accepted is the server's
/// decision at the moment of signing, so this page shows the rule, not an acceptance verdict of
/// its own.
/// </summary>
public sealed class AssignmentsViewModel : ServerScopePageViewModel
{
    public ObservableCollection<AssignmentRow> Assignments { get; } = new();

    public ObservableCollection<EnforcementRow> Rules { get; } = new();

    public AssignmentsViewModel(IAgentControlClient agent, ConsoleOptions options) : base(agent, options) { }

    public override string Title => "Signing Assignments";

    public override string Subtitle => "Which certificates may sign for which ETA configuration. The server enforces these when it verifies every signature.";

    protected override string EmptyText => "The server has no ETA configuration for the registered tenants yet.";

    protected override async Task<int> ApplyAsync(IReadOnlyList<TenantConfigurationDto> tenants, CancellationToken ct)
    {
        // This computer's own certificates, only to say whether an assigned certificate is available here.
        var local = await Agent.CallAsync<List<CertificateDto>>("certificates.list", null, ct);
        // The certificate list comes from a separate call, so cancellation is checked again before
        // any collection is touched.
        ct.ThrowIfCancellationRequested();
        // A null set marks a failed local lookup, which is different from an empty set: null shows
        // "Unknown" for every assignment rather than "Not found".
        var localThumbprints = local.Ok
            ? local.Value!.Select(c => c.Thumbprint).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : null;

        // Assignment scope text passes no branch code, while the rules table below includes it.
        DashboardViewModel.Replace(Assignments, tenants.SelectMany(t => t.Assignments.Select(a => new AssignmentRow(t.Tenant,
            Describe(a.CompanyName, a.BranchName, null, a.PointOfSaleName),
            a.TaxpayerId, a.DocumentType, a.Thumbprint, a.AssignedAt, Presence(localThumbprints, a.Thumbprint)))));

        // One rule row per scope. The assigned-here flag is true when any of this tenant's
        // assignments carries the scope's configuration id, whichever device holds that
        // assignment.
        DashboardViewModel.Replace(Rules, tenants.SelectMany(t => t.Scopes.Select(s => new EnforcementRow(t.Tenant,
            Describe(s.CompanyName, s.BranchName, s.BranchCode, s.PointOfSaleName),
            s.TaxpayerId, RuleFor(s, t.Assignments.Any(a => a.ConfigurationId == s.ConfigurationId))))));

        // The page's count is the number of rule rows, one per configuration, not the number of
        // assignments.
        return Rules.Count;
    }

    /// <summary>
    /// Thumbprints compare without regard to case, so a lower-case local thumbprint still matches
    /// an upper-case assigned one.
    /// </summary>
    private static string Presence(HashSet<string>? localThumbprints, string thumbprint)
        => localThumbprints is null ? "Unknown"
         : localThumbprints.Contains(thumbprint) ? "Present"
         : "Not found — attach the token";

    /// <summary>
    /// The rule the server applies to this configuration, spelled for this page.
    /// </summary>
    internal static string RuleFor(SigningScopeDto scope, bool assignedHere)
    {
        var here = "this computer";
        // Arm order matters. Enforced assignments are checked before the device-certificate case,
        // and a null scope falls into the no-certificate message rather than the e-receipt one.
        return scope switch
        {
            { IsInvoiceConfiguration: true, AssignmentsEnforced: true } => assignedHere
                ? $"Assigned: only assigned certificates may sign, and {here} holds an assignment."
                : $"Assigned to other devices: the server does not give {here} these invoices and rejects its signatures for them.",
            { IsInvoiceConfiguration: true, DeviceHoldsCertificate: true }
                => $"No assignment yet: any active device with the taxpayer's certificate may sign, {here} included.",
            null or { IsInvoiceConfiguration: true }
                => $"No assignment yet, and {here} reports no certificate for this taxpayer.",
            _ => "E-receipts use POS credentials and no certificate; assignments do not apply.",
        };
    }
}
