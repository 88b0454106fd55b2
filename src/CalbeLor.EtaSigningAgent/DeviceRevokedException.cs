namespace CalbeLor.EtaSigningAgent;

/// <summary>The backend no longer accepts this computer as a signing device.</summary>
public sealed class DeviceRevokedException : Exception
{
    /// <summary>
    /// Thrown so callers can tell a revoked device apart from other failures; the local bridge
    /// answers it with 409 and code "DeviceRevoked".
    /// </summary>
    public DeviceRevokedException(string message)
        : base(message)
    {
    }
}
