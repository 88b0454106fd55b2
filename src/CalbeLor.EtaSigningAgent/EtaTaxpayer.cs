using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace CalbeLor.EtaSigningAgent;

/// <summary>
/// Which ETA taxpayer a certificate belongs to, and how a canonical document names its issuer.
/// </summary>
/// <remarks>
/// An ETA certificate's subject carries the taxpayer as an organizationIdentifier
/// (OID 2.5.4.97); only its digits are compared.
/// </remarks>
public static partial class EtaTaxpayer
{
    /// <summary>
    /// organizationIdentifier attribute type from the X.520 naming scheme.
    /// </summary>
    private const string OrganizationIdentifierOid = "2.5.4.97";

    /// <summary>
    /// The comparable form of a taxpayer number: the digits only, so "NTRCEG-123456789"
    /// and "123456789" compare equal.
    /// </summary>
    public static string? Normalize(string? value)
    {
        // Null, empty and whitespace all yield null, as does a value with no ASCII digits, so
        // callers never compare an empty string.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Keeps ASCII digits only: "NTRCEG-123456789" becomes "123456789"; non-ASCII digits are
        // dropped.
        var digits = new string(value.Where(char.IsAsciiDigit).ToArray());
        return digits.Length == 0 ? null : digits;
    }

    /// <summary>
    /// Reads the issuer's tax number out of the canonical text the backend formats for
    /// signing (<c>"ISSUER""ID""…"</c>). Null when it cannot be found.
    /// </summary>
    public static string? ReadIssuerId(string? canonicalText)
    {
        if (string.IsNullOrEmpty(canonicalText))
        {
            return null;
        }

        // Ordinal search on the quoted token, so case and culture never change the match.
        var start = canonicalText.IndexOf("\"ISSUER\"", StringComparison.Ordinal);
        if (start < 0)
        {
            return null;
        }

        // The search is limited to the issuer section so a receiver's "ID" field cannot be read as
        // the issuer's.
        var receiver = canonicalText.IndexOf("\"RECEIVER\"", start, StringComparison.Ordinal);
        // When no "RECEIVER" follows, the rest of the text counts as the issuer section.
        var section = receiver > start ? canonicalText[start..receiver] : canonicalText[start..];

        // The first "ID" value in the section wins; an empty value normalizes to null.
        var match = IssuerIdPattern().Match(section);
        return match.Success ? Normalize(match.Groups[1].Value) : null;
    }

    /// <summary>
    /// Whether the certificate is issued to the taxpayer with this (normalized) number.
    /// The subject's organizationIdentifier decides; without one, the number must appear
    /// in the subject as a whole number rather than a run of digits inside a longer one.
    /// </summary>
    public static bool Matches(X509Certificate2 certificate, string taxId)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        // Only the first single-valued organizationIdentifier is used; once found it decides the
        // result, match or not.
        foreach (var rdn in certificate.SubjectName.EnumerateRelativeDistinguishedNames(reversed: true))
        {
            if (rdn.HasMultipleElements || rdn.GetSingleElementType().Value != OrganizationIdentifierOid)
            {
                continue;
            }

            return string.Equals(Normalize(rdn.GetSingleElementValue()), taxId, StringComparison.Ordinal);
        }

        // The lookarounds make "123" fail to match inside "91234": the number must not touch other
        // digits.
        return Regex.IsMatch(certificate.Subject ?? string.Empty, @"(?<!\d)" + Regex.Escape(taxId) + @"(?!\d)");
    }

    /// <summary>The taxpayer number stated in the certificate's subject, when it names one.</summary>
    public static string? Of(X509Certificate2 certificate)
    {
        // Same lookup as Matches: the first single-valued organizationIdentifier, normalized; null
        // when the subject has none.
        foreach (var rdn in certificate.SubjectName.EnumerateRelativeDistinguishedNames(reversed: true))
        {
            if (!rdn.HasMultipleElements && rdn.GetSingleElementType().Value == OrganizationIdentifierOid)
            {
                return Normalize(rdn.GetSingleElementValue());
            }
        }

        return null;
    }

    [GeneratedRegex("\"ID\"\"([^\"]*)\"", RegexOptions.CultureInvariant)]
    private static partial Regex IssuerIdPattern();
}
