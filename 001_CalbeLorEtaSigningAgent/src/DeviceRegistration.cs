namespace CalbeLor.EtaSigningAgent;

/// <summary>This computer's signing-device identity at one tenant's backend.</summary>
public sealed record DeviceRegistration(
    string Tenant, string BackendBaseUrl, Guid DeviceId, string DeviceSecret, DateTimeOffset RegisteredAt);
