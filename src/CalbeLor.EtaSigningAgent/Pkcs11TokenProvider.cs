using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace CalbeLor.EtaSigningAgent;

/// <summary>
/// USB tokens reached through the vendor's PKCS#11 library (AgentOptions.Pkcs11ModulePath).
/// </summary>
/// <remarks>
/// The library is loaded for each operation and finalized after it, under one process-wide lock:
/// PKCS#11 allows a single initialization per process, and a fresh load sees tokens plugged in since.
/// </remarks>
public sealed class Pkcs11TokenProvider : ITokenProvider
{
    private static readonly Lock LibraryLock = new();
    private static readonly Pkcs11InteropFactories Factories = new();

    private readonly AgentOptions _options;
    private readonly SecureAgentStore _store;
    private readonly ILogger<Pkcs11TokenProvider> _logger;

    public Pkcs11TokenProvider(IOptions<AgentOptions> options, SecureAgentStore store, ILogger<Pkcs11TokenProvider> logger)
    {
        _options = options.Value;
        _store = store;
        _logger = logger;
    }

    public string Name => "PKCS#11";

    public IReadOnlyList<DiscoveredToken> Discover()
    {
        if (string.IsNullOrWhiteSpace(_options.Pkcs11ModulePath))
        {
            return [];
        }

        return WithLibrary(library => library.GetSlotList(SlotsType.WithTokenPresent)
            .Select(slot => (Slot: slot, Info: slot.GetTokenInfo()))
            .Where(s => Selected(s.Info))
            .Select(s =>
            {
                using var session = s.Slot.OpenSession(SessionType.ReadOnly);
                var certificates = session
                    .FindAllObjects([Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE)])
                    .Select(handle => new X509Certificate2(session.GetAttributeValue(handle, [CKA.CKA_VALUE])[0].GetValueAsByteArray()))
                    .ToList();
                return new DiscoveredToken(_options.Pkcs11ModulePath, s.Info.SerialNumber, s.Info.Label,
                    s.Info.ManufacturerId, s.Info.Model, certificates);
            })
            .ToList());
    }

    public (bool Succeeded, string Summary, IReadOnlyList<string> Steps) Test(DiscoveredToken token, IReadOnlyList<string> taxpayerIds) =>
        TokenProbe.Run(this, token, taxpayerIds);

    /// <summary>
    /// Logs in with the PIN stored for the certificate's taxpayer (else the default or configured
    /// PIN) and signs with the private key that shares the certificate's CKA_ID.
    /// </summary>
    public byte[] SignData(DiscoveredToken token, X509Certificate2 certificate, byte[] data)
    {
        var taxpayer = EtaTaxpayer.Of(certificate);
        var pin = _store.GetPin(taxpayer) is { Length: > 0 } stored ? stored : _options.TokenPin;
        if (string.IsNullOrEmpty(pin))
        {
            throw new InvalidOperationException(
                $"No token PIN is saved for {taxpayer ?? "this token"}. Right-click the agent icon and choose Set token PIN.");
        }

        return WithLibrary(library =>
        {
            var slot = library.GetSlotList(SlotsType.WithTokenPresent)
                .FirstOrDefault(s => s.GetTokenInfo() is var info && info.SerialNumber == token.Serial && info.Label == token.Label)
                ?? throw new InvalidOperationException($"The token '{token.Label}' is not plugged in.");
            using var session = slot.OpenSession(SessionType.ReadOnly);
            var certificateHandle = session.FindAllObjects(
                [
                    Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                    Factories.ObjectAttributeFactory.Create(CKA.CKA_VALUE, certificate.RawData),
                ]).FirstOrDefault()
                ?? throw new InvalidOperationException($"The certificate {certificate.Subject} is no longer on the token.");
            var keyId = session.GetAttributeValue(certificateHandle, [CKA.CKA_ID])[0].GetValueAsByteArray();

            try
            {
                session.Login(CKU.CKU_USER, pin);
            }
            catch (Pkcs11Exception ex) when (ex.RV is CKR.CKR_PIN_INCORRECT or CKR.CKR_PIN_LEN_RANGE)
            {
                throw new InvalidOperationException($"The token '{token.Label}' refused the PIN saved for {taxpayer ?? "it"}.", ex);
            }

            try
            {
                var key = session.FindAllObjects(
                    [
                        Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                        Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, keyId),
                    ]).FirstOrDefault()
                    ?? throw new InvalidOperationException($"The token '{token.Label}' holds no private key for {certificate.Subject}.");
                return session.Sign(Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS), key, data);
            }
            finally
            {
                session.Logout();
            }
        });
    }

    /// <summary>An initialized token that passes the serial and label filters; blank slots cannot be opened.</summary>
    private bool Selected(ITokenInfo info) =>
        info.TokenFlags.TokenInitialized
        && (string.IsNullOrWhiteSpace(_options.Pkcs11TokenSerial)
            || string.Equals(info.SerialNumber, _options.Pkcs11TokenSerial.Trim(), StringComparison.OrdinalIgnoreCase))
        && (string.IsNullOrWhiteSpace(_options.Pkcs11TokenLabel)
            || string.Equals(info.Label, _options.Pkcs11TokenLabel.Trim(), StringComparison.OrdinalIgnoreCase));

    private T WithLibrary<T>(Func<IPkcs11Library, T> work)
    {
        lock (LibraryLock)
        {
            _logger.LogDebug("Loading PKCS#11 library {Module}.", _options.Pkcs11ModulePath);
            using var library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, _options.Pkcs11ModulePath, AppType.MultiThreaded);
            return work(library);
        }
    }
}
