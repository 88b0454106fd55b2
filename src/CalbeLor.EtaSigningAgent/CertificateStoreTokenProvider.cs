/*
 * Exposes the personal certificate store as one signing token. Discover opens the store read-only
 * and keeps only certificates that carry a private key, and SignData signs with that key. The
 * store location is read from options once, at construction.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Options;

namespace CalbeLor.EtaSigningAgent;

/// <summary>
/// Certificates with a private key in the personal store at AgentOptions.StoreLocation, where
/// token middleware that mirrors its certificates into the system puts them.
/// </summary>
public sealed class CertificateStoreTokenProvider : ITokenProvider
{
    private readonly StoreLocation _location;

    public CertificateStoreTokenProvider(IOptions<AgentOptions> options)
    {
        // An unrecognised or missing location falls back to CurrentUser.
        _location = Enum.TryParse<StoreLocation>(options.Value.StoreLocation, ignoreCase: true, out var location)
            ? location
            : StoreLocation.CurrentUser;
    }

    public string Name => "Certificate store";

    /// <summary>The store as one token, even when it holds no usable certificate.</summary>
    public IReadOnlyList<DiscoveredToken> Discover()
    {
        using var store = new X509Store(StoreName.My, _location);
        store.Open(OpenFlags.ReadOnly);
        var certificates = new List<X509Certificate2>();
        foreach (var certificate in store.Certificates)
        {
            if (certificate.HasPrivateKey)
            {
                certificates.Add(certificate);
            }
            else
            {
                // Certificates that are not returned are disposed here. The returned ones belong
                // to the caller; CadesBesSigner's WithCertificates disposes them after use.
                certificate.Dispose();
            }
        }

        // With the CurrentUser location, the token is named CurrentUser/My.
        return [new DiscoveredToken($"{_location}/My", null, $"Certificate store ({_location})", null, null, certificates)];
    }

    public (bool Succeeded, string Summary, IReadOnlyList<string> Steps) Test(DiscoveredToken token, IReadOnlyList<string> taxpayerIds) =>
        TokenProbe.Run(this, token, taxpayerIds);

    public byte[] SignData(DiscoveredToken token, X509Certificate2 certificate, byte[] data)
    {
        using var key = certificate.GetRSAPrivateKey()
            ?? throw new CryptographicException($"The certificate {certificate.Subject} has no RSA private key here.");
        // SHA-256 with PKCS#1 v1.5 padding matches the SHA-256 digest and rsaEncryption algorithms
        // that BuildCms writes into the SignerInfo.
        return key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
}
