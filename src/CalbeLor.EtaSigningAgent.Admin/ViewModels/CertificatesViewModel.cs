using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalbeLor.EtaSigningAgent.Admin.Services;
using CalbeLor.EtaSigningAgent.Contracts;

namespace CalbeLor.EtaSigningAgent.Admin.ViewModels;

/// <summary>
/// The certificates this computer can sign with, and why each one cannot, plus the read-only diagnostic the agent runs to prove a certificate actually works.
/// </summary>
public sealed partial class CertificatesViewModel : PageViewModel
{
    private readonly IAgentControlClient _agent;
    private readonly INotificationService _notifications;
    private List<CertificateDto> _all;

    [ObservableProperty]
    private string _stateFilter;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedReason), nameof(HasSelection), nameof(AssignmentState))]
    private CertificateDto? _selectedCertificate;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AssignmentState))]
    private IReadOnlyList<SigningAssignmentDto>? _assignments;

    [ObservableProperty]
    private SelfTestDto? _compatibilityResult;

    /// <summary>Initialises a new instance.</summary>
    /// <param name="agent">The link to the local agent.</param>
    /// <param name="notifications">Pops toasts.</param>
    public CertificatesViewModel(IAgentControlClient agent, INotificationService notifications)
    {
        _agent = agent;
        _notifications = notifications;
        // Starts empty so that filtering before the first load shows no rows instead of failing.
        _all = new List<CertificateDto>();
        Certificates = new ObservableCollection<CertificateDto>();
        StateFilters = ["All", "Usable", "Needs attention"];
        _stateFilter = "All";
    }

    /// <inheritdoc />
    public override string Title { get; } = "Digital Certificates";

    /// <inheritdoc />
    public override string Subtitle { get; } = "Certificates on attached tokens and in the Windows store, inspected by the agent from public data only.";

    /// <summary>Gets the certificates, correct or not.</summary>
    public ObservableCollection<CertificateDto> Certificates { get; }

    /// <summary>Gets the filter labels.</summary>
    public IReadOnlyList<string> StateFilters { get; }

    /// <summary>Gets a value indicating whether a row has focus.</summary>
    public bool HasSelection => SelectedCertificate is not null;

    /// <summary>Gets the operator-friendly sentence for the highlighted certificate.</summary>
    public string? SelectedReason => SelectedCertificate is { } c ? Explain(c) : null;

    /// <summary>Gets a human sentence about how the server routes the highlighted certificate's signatures, or <c>null</c> when nothing is highlighted.</summary>
    public string? AssignmentState => SelectedCertificate is { } chosen ? DescribeAssignments(chosen.Thumbprint, Assignments) : null;

    /// <summary>Describes one certificate's place in the server assignment list.</summary>
    /// <param name="thumbprint">The certificate thumbprint.</param>
    /// <param name="assignments">The effective assignments, or <c>null</c> when unavailable.</param>
    /// <returns>A sentence the page can show directly.</returns>
    internal static string DescribeAssignments(string thumbprint, IReadOnlyList<SigningAssignmentDto>? assignments)
    {
        if (assignments is null)
        {
            return "Server assignments are not available right now.";
        }

        // Thumbprints are matched without regard to case. One certificate may carry several
        // assignments, and each one becomes a label, e.g. two assignments give "A; B".
        var labels = assignments.Where(a => string.Equals(a.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase))
            .Select(a => ServerScopePageViewModel.Describe(a.CompanyName, a.BranchName, null, a.PointOfSaleName)).ToList();
        if (labels.Count != 0)
        {
            return "Assigned on the server to sign invoices of: " + string.Join("; ", labels) + ".";
        }

        return "Not assigned on the server. Administrators assign certificates in CalbeLor on the ETA Signing Devices page.";
    }

    /// <inheritdoc />
    protected override Task OnActivatedAsync(CancellationToken ct) => LoadAsync(ct);

    [RelayCommand]
    private async Task RefreshAsync(CancellationToken ct)
    {
        // Link ties the command's token to the page's own token, so either one can cancel the
        // refresh.
        using var linked = Link(ct);
        await RunAsync(LoadAsync, linked.Token);
    }

    /// <summary>Re-lists the certificates.</summary>
    /// <param name="ct">The operation token.</param>
    /// <returns>A <see cref="Task"/> that completes with the list.</returns>
    internal async Task LoadAsync(CancellationToken ct)
    {
        var answer = await _agent.CallAsync<List<CertificateDto>>("certificates.list", ct: ct);
        // A cancelled load leaves the existing list and selection untouched instead of applying a
        // late answer.
        ct.ThrowIfCancellationRequested();
        if (!Accept(answer))
        {
            return;
        }

        // The thumbprint is read before the list is replaced, because ApplyFilter rebuilds
        // Certificates and the selection can be lost.
        var selected = SelectedCertificate?.Thumbprint;
        _all = answer.Value;
        ApplyFilter();

        // The assignment sentence is informational. A failed server question never hides the certificates themselves.
        var configuration = await _agent.CallAsync<ServerConfigurationDto>("server.configuration", ct: ct);
        ct.ThrowIfCancellationRequested();
        // Assignments are kept only when every tenant answered without error. A partial list could
        // wrongly call a certificate unassigned, so any tenant error gives null and the "not
        // available" sentence instead.
        Assignments = configuration.Ok && configuration.Value.Tenants.All(t => t.Error is null)
            ? [.. configuration.Value.Tenants.SelectMany(t => t.Assignments)]
            : null;
        // Re-selects by thumbprint because the list now holds new objects. If the old certificate
        // is gone or filtered out, the first row is chosen, and with an empty list the selection
        // becomes null.
        SelectedCertificate = Certificates.FirstOrDefault(c => c.Thumbprint == selected) ?? Certificates.FirstOrDefault();
    }

    /// <summary>Exercises the whole signing path once and reports whether this computer can actually sign.</summary>
    /// <param name="ct">The operation token.</param>
    /// <returns>A <see cref="Task"/> that completes with the report.</returns>
    [RelayCommand]
    private async Task RunCompatibilityTestAsync(CancellationToken ct)
    {
        using var linked = Link(ct);
        await RunAsync(async c =>
        {
            // The self-test result is shown and announced only when the agent call succeeds;
            // Accept handles a failed answer.
            var answer = await _agent.CallAsync<SelfTestDto>("agent.selfTest", ct: c);
            if (Accept(answer))
            {
                CompatibilityResult = answer.Value;
                _notifications.Show(answer.Value.Succeeded ? ToastKind.Success : ToastKind.Error, "Compatibility test", answer.Value.Succeeded ? "The signing path works on this computer." : "The signing path failed; see the report.");
            }
        }, linked.Token);
    }

    /// <summary>
    /// Changing the filter re-filters the cached list without asking the agent again.
    /// </summary>
    partial void OnStateFilterChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        // Filters compare the literal labels from StateFilters, so renaming a label there without
        // changing it here drops it into the "All" branch.
        DashboardViewModel.Replace(Certificates, StateFilter switch
        {
            "Usable" => _all.Where(IsUsable),
            "Needs attention" => _all.Where(c => !IsUsable(c) || c.State == CertificateState.ExpiringSoon),
            _ => _all,
        });
    }

    /// <summary>Decides whether a certificate can sign.</summary>
    /// <param name="c">The certificate.</param>
    /// <returns><see langword="true"/> when usable.</returns>
    internal static bool IsUsable(CertificateDto c) => c.State is CertificateState.Valid or CertificateState.ExpiringSoon or CertificateState.RevocationUnknown;

    /// <summary>Turns a certificate state into the sentence the page shows.</summary>
    /// <param name="c">The certificate.</param>
    /// <returns>An operator-friendly reason.</returns>
    internal static string Explain(CertificateDto c)
    {
        return c.State switch
        {
            CertificateState.Valid => $"Usable for taxpayer {c.TaxpayerId}: within validity, chain trusted, not revoked.",
            CertificateState.ExpiringSoon => $"Usable, but expires in {c.DaysRemaining} day(s) on {c.NotAfter.ToLocalTime():d}. Renew it with the issuer.",
            CertificateState.RevocationUnknown => "Usable, but revocation could not be checked (no access to the issuer's CRL/OCSP).",
            CertificateState.Expired => $"Not usable: expired on {c.NotAfter.ToLocalTime():d}.",
            CertificateState.NotYetValid => $"Not usable: valid only from {c.NotBefore.ToLocalTime():d}.",
            CertificateState.Revoked => "Not usable: the issuer revoked this certificate.",
            CertificateState.UntrustedIssuer => c.IssuerTrustedByPolicy ? "Not usable: the chain does not reach a trusted root." : "Not usable: the issuer is not in the agent's trusted-issuer list.",
            CertificateState.NotUsable => "Not an ETA signing certificate: it carries no VATEG organisation identifier.",
            _ => "Unknown state.",
        };
    }
}
