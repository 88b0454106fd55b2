namespace CalbeLor.EtaSigningAgent;

/// <summary>This computer's signing-device identity at one tenant's backend.</summary>
public sealed record DeviceRegistration(string Tenant, string BackendBaseUrl, Guid DeviceId, string DeviceSecret)
{
    /// <summary>Leaves the secret out, so a registration that reaches a log or message does not leak it.</summary>
    public override string ToString() => $"DeviceRegistration {{ Tenant = {Tenant}, BackendBaseUrl = {BackendBaseUrl}, DeviceId = {DeviceId} }}";
}
