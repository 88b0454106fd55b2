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

    /// <summary>
    /// Registers with the configured backend, reporting this computer's certificates, stores the
    /// registration and returns the server's message.
    /// </summary>
    public async Task<string> RegisterAsync(string registrationKey, CancellationToken ct)
    {
        IReadOnlyList<ReportedCertificate> certificates;
        try
        {
            certificates = await Task.Run(_signer.ListCertificates, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A token that cannot be read now must not block registration; assignments can follow later.
            _logger.LogWarning("Registering without certificates: the token could not be read ({Error}).", ex.Message);
            certificates = [];
        }

        var (registration, message) = await _device.RegisterAsync(
            registrationKey.Trim(), Environment.MachineName, DeviceSigning.AgentVersion, certificates, ct).ConfigureAwait(false);
        _store.SaveRegistration(registration);
        _logger.LogInformation("Registered as signing device {DeviceId} for {Tenant} at {Backend}.",
            registration.DeviceId, registration.Tenant, registration.BackendBaseUrl);
        return message;
    }
}
