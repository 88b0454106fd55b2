using Microsoft.Extensions.Logging;

namespace CalbeLor.EtaSigningAgent;

/// <summary>
/// Registers this computer as a signing device from a registration key.
/// </summary>
public sealed class DeviceRegistrar
{
    private readonly DeviceClient _device;
    private readonly SecureAgentStore _store;
    private readonly CadesBesSigner _signer;
    private readonly ILogger<DeviceRegistrar> _logger;

    /// <summary>
    /// All four dependencies are only stored here; nothing is validated or called at construction.
    /// </summary>
    public DeviceRegistrar(
        DeviceClient device, SecureAgentStore store, CadesBesSigner signer, ILogger<DeviceRegistrar> logger)
    {
        _device = device;
        _store = store;
        _signer = signer;
        _logger = logger;
    }
}
