using System.Security.Cryptography.X509Certificates;

namespace CalbeLor.EtaSigningAgent;

/// <summary>
/// One token (or certificate store) a provider found, with the certificates it holds. The
/// certificates belong to the caller, who disposes them.
/// </summary>
public sealed record DiscoveredToken(
    string ModulePath,
    string? Serial,
    string? Label,
    string? Manufacturer,
    string? Model,
    IReadOnlyList<X509Certificate2> Certificates);
