/*
 * Turns a certificate into the CertificateDto the agent reports, combining date checks, an X509
 * chain build, the settings' trusted-issuer list and the taxpayer named in the subject. Exactly
 * one state is chosen by a fixed order of checks, so the most serious problem hides the lesser
 * ones. Human-readable notes are collected for the state and for a chain that could not be built.
 * The rest of the DTO is descriptive: key, usages, chain subjects and the distinct chain status
 * names.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CalbeLor.EtaSigningAgent.Contracts;
using Microsoft.Extensions.Options;

namespace CalbeLor.EtaSigningAgent;

/// <summary>
/// Judges whether a certificate can sign ETA documents: its dates, its chain and revocation, the
/// issuers the settings trust, and whether it names a taxpayer.
/// </summary>
public sealed class CertificateInspector
{
    private readonly AgentOptions _options;

    public CertificateInspector(IOptions<AgentOptions> options)
    {
        // IOptions.Value is read once, so this inspector keeps the settings it was built with and
        // does not see later file changes.
        _options = options.Value;
    }

    public CertificateDto Inspect(X509Certificate2 certificate, string source, string tokenId, string? tokenLabel, string? tokenSerial)
    {
        // Taken once so the state, the days-left figure and the DTO's time stamp all use the same
        // instant.
        var now = DateTimeOffset.UtcNow;
        // NotBefore and NotAfter come back as local DateTime values; they are converted to UTC so
        // they compare correctly with now.
        var notBefore = new DateTimeOffset(certificate.NotBefore).ToUniversalTime();
        var notAfter = new DateTimeOffset(certificate.NotAfter).ToUniversalTime();
        var taxpayer = EtaTaxpayer.Of(certificate);
        var notes = new List<string>();

        using var chain = new X509Chain();
        // The setting is upper-cased before matching, so "offline" and "Offline" both select
        // offline checking; any other value checks online.
        chain.ChainPolicy.RevocationMode = _options.RevocationCheck.ToUpperInvariant() switch
        {
            "OFFLINE" => X509RevocationMode.Offline,
            "NOCHECK" => X509RevocationMode.NoCheck,
            _ => X509RevocationMode.Online,
        };
        // Revocation is checked for the leaf and intermediates but not for the root itself.
        chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
        var chainFlags = X509ChainStatusFlags.NoError;
        try
        {
            chain.Build(certificate);
            // The result of Build is ignored; every element's status flags are OR-ed into one
            // mask, and that mask drives the state below.
            chainFlags = chain.ChainStatus.Aggregate(chainFlags, (all, s) => all | s.Status);
        }
        catch (Exception ex) when (ex is CryptographicException or NotSupportedException)
        {
            // Some runtimes cannot walk chains of every key type; trust is then unproven, not the certificate unreadable.
            chainFlags = X509ChainStatusFlags.PartialChain;
            notes.Add("The certificate chain could not be checked: " + ex.Message);
        }

        // Not disposed here: under Mono the first element is the caller's own certificate object.
        var chainCertificates = chain.ChainElements.Cast<X509ChainElement>().Select(e => e.Certificate).ToList();

        // A trusted-issuer entry is an issuer thumbprint or a part of the issuer's name.
        var trustedByPolicy = _options.TrustedIssuers.Length == 0 || _options.TrustedIssuers.Any(trusted =>
            certificate.Issuer.Contains(trusted.Trim(), StringComparison.OrdinalIgnoreCase)
            || chainCertificates.Skip(1).Any(c => string.Equals(c.Thumbprint, trusted.Trim(), StringComparison.OrdinalIgnoreCase)));

        // The first matching branch wins. For example, a certificate that is both expired and
        // revoked is reported only as Expired, with one note. The trusted-issuer test above
        // accepts any issuer when the list is empty, and Skip(1) keeps the certificate's own
        // thumbprint from matching an entry.
        var state = CertificateState.Valid;
        if (now > notAfter)
        {
            state = CertificateState.Expired;
            notes.Add($"Expired on {notAfter:yyyy-MM-dd}.");
        }
        else if (now < notBefore)
        {
            state = CertificateState.NotYetValid;
            notes.Add($"Not valid before {notBefore:yyyy-MM-dd}.");
        }
        else if (chainFlags.HasFlag(X509ChainStatusFlags.Revoked))
        {
            state = CertificateState.Revoked;
            notes.Add("The issuer has revoked this certificate.");
        }
        else if (!trustedByPolicy)
        {
            state = CertificateState.UntrustedIssuer;
            notes.Add("The issuer is not one of the trusted issuers in the agent's settings.");
        }
        else if ((chainFlags & (X509ChainStatusFlags.UntrustedRoot | X509ChainStatusFlags.PartialChain)) != 0)
        {
            state = CertificateState.UntrustedIssuer;
            notes.Add("The certificate does not chain to a root this computer trusts.");
        }
        else if (taxpayer is null)
        {
            state = CertificateState.NotUsable;
            notes.Add("The subject names no taxpayer (organizationIdentifier), so ETA documents cannot be signed with it.");
        }
        else if ((chainFlags & (X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation)) != 0)
        {
            state = CertificateState.RevocationUnknown;
            notes.Add("Whether the certificate is revoked could not be checked.");
        }
        else if (notAfter - now <= TimeSpan.FromDays(_options.CertificateExpiryWarningDays))
        {
            state = CertificateState.ExpiringSoon;
            notes.Add($"Expires on {notAfter:yyyy-MM-dd}; ask the issuer for a renewal.");
        }

        // Only RSA keys are asked for: Mono throws, rather than answering null, for other key types.
        using var rsa = certificate.PublicKey.Oid.Value == "1.2.840.113549.1.1.1" ? certificate.GetRSAPublicKey() : null;
        // Only the first key-usage and first enhanced-key-usage extension are read.
        var keyUsage = certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
        var enhanced = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
        // Days left are floored: 2.5 days gives 2, and half a day past expiry gives -1. Key usages
        // come from the flags enum's text, split on ", ".
        return new CertificateDto(
            certificate.Thumbprint,
            certificate.Subject,
            certificate.Issuer,
            certificate.SerialNumber,
            taxpayer ?? string.Empty,
            notBefore,
            notAfter,
            (int)Math.Floor((notAfter - now).TotalDays),
            source,
            tokenId,
            tokenLabel,
            tokenSerial,
            certificate.PublicKey.Oid.FriendlyName ?? certificate.PublicKey.Oid.Value ?? string.Empty,
            rsa?.KeySize,
            certificate.SignatureAlgorithm.FriendlyName ?? certificate.SignatureAlgorithm.Value ?? string.Empty,
            keyUsage is null ? [] : keyUsage.KeyUsages.ToString().Split([", "], StringSplitOptions.RemoveEmptyEntries),
            enhanced is null ? [] : [.. enhanced.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>().Select(o => o.FriendlyName ?? o.Value ?? string.Empty)],
            [.. chainCertificates.Select(c => c.Subject)],
            [.. chain.ChainStatus.Select(s => s.Status.ToString()).Distinct()],
            trustedByPolicy,
            state,
            notes,
            now);
    }
}
