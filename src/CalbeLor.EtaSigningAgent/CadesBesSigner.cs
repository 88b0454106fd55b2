using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CalbeLor.EtaSigningAgent;

/// <summary>
/// Signs ETA canonical documents as detached CAdES-BES, with the certificate of the taxpayer who
/// issues the document, wherever a token provider finds it.
/// </summary>
/// <remarks>
/// The CMS is written by hand because a token's key cannot be handed to the framework's CMS
/// signer under Mono; only the signature itself comes from the provider.
/// </remarks>
public sealed class CadesBesSigner
{
    private const string IdData = "1.2.840.113549.1.7.1";
    private const string IdSignedData = "1.2.840.113549.1.7.2";
    private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";
    private const string RsaEncryptionOid = "1.2.840.113549.1.1.1";
    private const string ContentTypeAttribute = "1.2.840.113549.1.9.3";
    private const string MessageDigestAttribute = "1.2.840.113549.1.9.4";
    private const string SigningTimeAttribute = "1.2.840.113549.1.9.5";
    private const string SigningCertificateV2Attribute = "1.2.840.113549.1.9.16.2.47";

    private readonly IReadOnlyList<ITokenProvider> _providers;
    private readonly AgentOptions _options;
    private readonly ILogger<CadesBesSigner> _logger;

    public CadesBesSigner(IEnumerable<ITokenProvider> providers, IOptions<AgentOptions> options, ILogger<CadesBesSigner> logger)
    {
        _providers = [.. providers];
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Base64 detached CMS over the UTF-8 text, signed with the certificate given by thumbprint or,
    /// without one, the certificate of the issuer the text names.
    /// </summary>
    public string Sign(string canonicalText, string? thumbprint)
    {
        return WithCertificates(candidates =>
        {
            Candidate? chosen;
            if (!string.IsNullOrWhiteSpace(thumbprint))
            {
                chosen = candidates.FirstOrDefault(c => string.Equals(c.Certificate.Thumbprint, thumbprint!.Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? throw new SigningCertificateNotFoundException($"No certificate with thumbprint {thumbprint} is available on this computer.");
            }
            else
            {
                var issuer = EtaTaxpayer.ReadIssuerId(canonicalText)
                    ?? throw new SigningCertificateNotFoundException("The document does not name its issuer's tax registration number, so no certificate can be chosen.");
                var now = DateTime.Now;
                // A renewed certificate usually sits beside the old one: the one valid now, then the newest, wins.
                chosen = candidates
                    .Where(c => EtaTaxpayer.Matches(c.Certificate, issuer))
                    .OrderByDescending(c => c.Certificate.NotBefore <= now && now <= c.Certificate.NotAfter)
                    .ThenByDescending(c => c.Certificate.NotAfter)
                    .FirstOrDefault()
                    ?? throw new SigningCertificateNotFoundException(
                        $"No certificate for taxpayer {issuer} was found on this computer. Plug in that company's signing token.");
            }

            _logger.LogInformation("Signing with {Subject} ({Thumbprint}) through {Provider}.",
                chosen.Certificate.Subject, chosen.Certificate.Thumbprint, chosen.Provider.Name);
            return BuildCms(Encoding.UTF8.GetBytes(canonicalText), chosen.Certificate, DateTimeOffset.UtcNow,
                signedAttributes => chosen.Provider.SignData(chosen.Token, chosen.Certificate, signedAttributes));
        });
    }

    /// <summary>
    /// The configured certificate (thumbprint or subject), else the first one that names a taxpayer.
    /// </summary>
    public (string Subject, string Issuer, DateTimeOffset NotAfter) DescribeCertificate() => WithCertificates(candidates =>
    {
        var certificate = candidates.Select(c => c.Certificate).FirstOrDefault(c =>
                !string.IsNullOrWhiteSpace(_options.CertificateThumbprint)
                    ? string.Equals(c.Thumbprint, _options.CertificateThumbprint.Trim(), StringComparison.OrdinalIgnoreCase)
                    : !string.IsNullOrWhiteSpace(_options.CertificateSubject)
                        ? c.Subject.Contains(_options.CertificateSubject.Trim(), StringComparison.OrdinalIgnoreCase)
                        : EtaTaxpayer.Of(c) is not null)
            ?? throw new InvalidOperationException("No signing certificate was found. Plug in the signing token.");
        return (certificate.Subject, certificate.Issuer, new DateTimeOffset(certificate.NotAfter).ToUniversalTime());
    });

    /// <summary>Every certificate the providers see, once each, as reported to the backend.</summary>
    public IReadOnlyList<ReportedCertificate> ListCertificates() => WithCertificates(candidates =>
        (IReadOnlyList<ReportedCertificate>)[.. candidates
            .GroupBy(c => c.Certificate.Thumbprint, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .Select(c =>
            {
                var hardware = c.Provider.Name == "PKCS#11";
                return new ReportedCertificate(
                    c.Certificate.Thumbprint,
                    c.Certificate.Subject,
                    c.Certificate.Issuer,
                    c.Certificate.SerialNumber,
                    EtaTaxpayer.Of(c.Certificate),
                    new DateTimeOffset(c.Certificate.NotBefore).ToUniversalTime(),
                    new DateTimeOffset(c.Certificate.NotAfter).ToUniversalTime(),
                    hardware && !string.IsNullOrEmpty(c.Token.Label) ? c.Token.Label : null,
                    hardware && !string.IsNullOrEmpty(c.Token.Serial) ? c.Token.Serial : null);
            })]);

    /// <summary>
    /// The detached CMS: SignedData v1 without content, the signer certificate, and one SignerInfo
    /// whose signed attributes (content-type, signing-time, message-digest, signing-certificate-v2)
    /// are what <paramref name="sign"/> signs.
    /// </summary>
    private static string BuildCms(byte[] content, X509Certificate2 certificate, DateTimeOffset signingTime, Func<byte[], byte[]> sign)
    {
        var attributes = new AsnWriter(AsnEncodingRules.DER);
        // DER sorts the SET OF on pop, which is the order the verifier re-encodes to check the signature.
        using (attributes.PushSetOf())
        {
            WriteAttribute(attributes, ContentTypeAttribute, w => w.WriteObjectIdentifier(IdData));
            WriteAttribute(attributes, SigningTimeAttribute, w => w.WriteUtcTime(signingTime));
            WriteAttribute(attributes, MessageDigestAttribute, w => w.WriteOctetString(SHA256.HashData(content)));
            // SigningCertificateV2 { certs SEQUENCE OF ESSCertIDv2 { certHash } }; the SHA-256 algorithm is the default and so omitted.
            WriteAttribute(attributes, SigningCertificateV2Attribute, w =>
            {
                using (w.PushSequence())
                using (w.PushSequence())
                using (w.PushSequence())
                {
                    w.WriteOctetString(SHA256.HashData(certificate.RawData));
                }
            });
        }

        var signedAttributes = attributes.Encode();
        var signature = sign(signedAttributes);
        // Inside the SignerInfo the same SET is tagged [0] IMPLICIT; only the tag byte differs.
        signedAttributes[0] = 0xA0;

        var (issuer, serial) = IssuerAndSerial(certificate.RawData);
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier(IdSignedData);
            using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true)))
            using (writer.PushSequence())
            {
                writer.WriteInteger(1);
                using (writer.PushSetOf())
                {
                    WriteAlgorithm(writer, Sha256Oid, withNullParameters: false);
                }

                using (writer.PushSequence())
                {
                    writer.WriteObjectIdentifier(IdData);
                }

                using (writer.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true)))
                {
                    writer.WriteEncodedValue(certificate.RawData);
                }

                using (writer.PushSetOf())
                using (writer.PushSequence())
                {
                    writer.WriteInteger(1);
                    using (writer.PushSequence())
                    {
                        writer.WriteEncodedValue(issuer.Span);
                        writer.WriteEncodedValue(serial.Span);
                    }

                    WriteAlgorithm(writer, Sha256Oid, withNullParameters: false);
                    writer.WriteEncodedValue(signedAttributes);
                    WriteAlgorithm(writer, RsaEncryptionOid, withNullParameters: true);
                    writer.WriteOctetString(signature);
                }
            }
        }

        return Convert.ToBase64String(writer.Encode());
    }

    private static void WriteAttribute(AsnWriter writer, string type, Action<AsnWriter> value)
    {
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier(type);
            using (writer.PushSetOf())
            {
                value(writer);
            }
        }
    }

    private static void WriteAlgorithm(AsnWriter writer, string oid, bool withNullParameters)
    {
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier(oid);
            if (withNullParameters)
            {
                writer.WriteNull();
            }
        }
    }

    /// <summary>The issuer Name and serial INTEGER exactly as encoded in the certificate.</summary>
    private static (ReadOnlyMemory<byte> Issuer, ReadOnlyMemory<byte> Serial) IssuerAndSerial(byte[] certificate)
    {
        var tbs = new AsnReader(certificate, AsnEncodingRules.BER).ReadSequence().ReadSequence();
        if (tbs.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0)))
        {
            tbs.ReadEncodedValue();
        }

        var serial = tbs.ReadEncodedValue();
        tbs.ReadEncodedValue();
        return (tbs.ReadEncodedValue(), serial);
    }

    /// <summary>
    /// Runs <paramref name="use"/> over every certificate the providers find now and disposes them
    /// after. A provider that fails is skipped, unless every provider failed.
    /// </summary>
    private T WithCertificates<T>(Func<IReadOnlyList<Candidate>, T> use)
    {
        var candidates = new List<Candidate>();
        var errors = new List<Exception>();
        foreach (var provider in _providers)
        {
            try
            {
                candidates.AddRange(provider.Discover().SelectMany(t => t.Certificates.Select(c => new Candidate(provider, t, c))));
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Token discovery through {Provider} failed: {Error}", provider.Name, ex.Message);
                errors.Add(ex);
            }
        }

        try
        {
            if (errors.Count > 0 && errors.Count == _providers.Count)
            {
                throw new InvalidOperationException("The signing token could not be read: " + errors[0].Message, errors[0]);
            }

            return use(candidates);
        }
        finally
        {
            candidates.ForEach(c => c.Certificate.Dispose());
        }
    }

    private sealed record Candidate(ITokenProvider Provider, DiscoveredToken Token, X509Certificate2 Certificate);
}
