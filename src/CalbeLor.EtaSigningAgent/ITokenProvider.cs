using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CalbeLor.EtaSigningAgent;

/// <summary>
/// A source of signing certificates and their private keys: a PKCS#11 library or a certificate store.
/// </summary>
public interface ITokenProvider
{
    /// <summary>"PKCS#11" or "Certificate store"; the inventory keys tokens by it.</summary>
    string Name { get; }

    /// <summary>The tokens present now, with fresh certificate objects on each call.</summary>
    IReadOnlyList<DiscoveredToken> Discover();

    /// <summary>Signs a probe with the token's key and verifies it with the certificate; each step a line.</summary>
    (bool Succeeded, string Summary, IReadOnlyList<string> Steps) Test(DiscoveredToken token, IReadOnlyList<string> taxpayerIds);

    /// <summary>RSA PKCS#1 v1.5 signature over the SHA-256 of <paramref name="data"/>.</summary>
    byte[] SignData(DiscoveredToken token, X509Certificate2 certificate, byte[] data);
}

/// <summary>The token test both providers run: the real signing path, checked against the public key.</summary>
internal static class TokenProbe
{
    public static (bool Succeeded, string Summary, IReadOnlyList<string> Steps) Run(
        ITokenProvider provider, DiscoveredToken token, IReadOnlyList<string> taxpayerIds)
    {
        var steps = new List<string>();
        IReadOnlyList<DiscoveredToken> found = [];
        try
        {
            // The token is opened afresh: certificates from an earlier discovery belong to, and are disposed by, its caller.
            found = provider.Discover();
            var current = found.FirstOrDefault(t => t.ModulePath == token.ModulePath && t.Serial == token.Serial && t.Label == token.Label);
            if (current is null)
            {
                steps.Add($"Token '{token.Label}' was not found through {provider.Name}.");
                return (false, "The token is not attached.", steps);
            }

            steps.Add($"Opened token '{current.Label}': {current.Certificates.Count} certificate(s).");
            // The certificate of a taxpayer the token is known for is preferred, so the test exercises
            // the PIN that signing will use.
            var certificate = current.Certificates.FirstOrDefault(c => EtaTaxpayer.Of(c) is { } id && taxpayerIds.Contains(id))
                ?? current.Certificates.FirstOrDefault(c => EtaTaxpayer.Of(c) is not null)
                ?? current.Certificates.FirstOrDefault();
            if (certificate is null)
            {
                return (false, "The token holds no certificate to test.", steps);
            }

            var probe = Guid.NewGuid().ToByteArray();
            var signature = provider.SignData(current, certificate, probe);
            steps.Add($"Logged in and signed a probe with the key of {certificate.Subject}.");
            using var publicKey = certificate.GetRSAPublicKey()
                ?? throw new CryptographicException("The certificate does not hold an RSA public key.");
            if (!publicKey.VerifyData(probe, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                steps.Add("The probe signature does not verify with the certificate's public key.");
                return (false, "The token's key does not match its certificate.", steps);
            }

            steps.Add("The probe signature verifies with the certificate's public key.");
            return (true, "The token signs correctly.", steps);
        }
        catch (Exception ex)
        {
            steps.Add("Failed: " + ex.Message);
            return (false, ex.Message, steps);
        }
        finally
        {
            foreach (var certificate in found.SelectMany(t => t.Certificates))
            {
                certificate.Dispose();
            }
        }
    }
}
