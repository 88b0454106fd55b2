using System.Collections.Generic;


namespace CalbeLor.EtaSigningAgent.Contracts;

/// <summary>
/// Read-only subset of server configuration safe to show in the local UI.
/// </summary>
public sealed record ServerConfigurationDto(
    IReadOnlyList<TenantConfigurationDto> Tenants);
