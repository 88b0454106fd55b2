using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using CalbeLor.EtaSigningAgent.Admin.Services;
using CalbeLor.EtaSigningAgent.Contracts;

namespace CalbeLor.EtaSigningAgent.Admin.ViewModels;

/// <summary>
/// Tenants this computer signs for. A tenant is granted only by the server, through a registration
/// key, so this page offers no local "add tenant" action; it points at Settings instead.
/// </summary>
public sealed partial class TenantsViewModel : PageViewModel
{
    private readonly IAgentControlClient _agent;
    private readonly INavigationService _navigation;

    public TenantsViewModel(IAgentControlClient agent, INavigationService navigation)
    {
        _agent = agent;
        _navigation = navigation;
        Tenants = new ObservableCollection<TenantHealthDto>();
    }

    public override string Title => "Tenant Management";
    public override string Subtitle => "Tenants this computer signs for. Only the server grants a tenant, through a registration key.";

    public ObservableCollection<TenantHealthDto> Tenants { get; }

    /// <summary>
    /// The list loads on page activation, not in the constructor.
    /// </summary>
    protected override Task OnActivatedAsync(CancellationToken ct) => LoadAsync(ct);

    [RelayCommand]
    private async Task RefreshAsync(CancellationToken ct)
    {
        using var linked = Link(ct);
        await RunAsync(LoadAsync, linked.Token);
    }

    internal async Task LoadAsync(CancellationToken ct)
    {
        var status = await _agent.CallAsync<AgentStatusDto>("status.get", null, ct);
        // A reply that arrives after cancellation is dropped here instead of being written into
        // Tenants, so a page left mid-load keeps what it already showed.
        ct.ThrowIfCancellationRequested();
        // When the status is not accepted, the current list is kept rather than cleared.
        if (!Accept(status))
        {
            return;
        }

        DashboardViewModel.Replace(Tenants, status.Value!.Server.Tenants);
    }

    [RelayCommand]
    private void OpenSettings()
    {
        _navigation.Navigate("settings");
    }
}
