/*
 * Checks how a taxpayer number is read and matched: digits are normalised, the issuer's ID is
 * found in the canonical document text, and a certificate is matched to a taxpayer by its
 * organizationIdentifier or by the whole number in its subject. It also checks that the signer
 * refuses when no certificate fits, and how the inspector reports a self-signed certificate.
 * Certificates are created on demand with openssl.
 */
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace CalbeLor.EtaSigningAgent.Tests;

/// <summary>How a document's issuer is read, which certificate belongs to it, and what the signer makes of that.</summary>
[Collection(AgentHost.Name)]
public sealed class SigningRulesTests(AgentFixture agent)
{
    /// <summary>
    /// The text sets quoted names and values side by side, with the issuer ID 123456789 before a
    /// receiver ID, so a reader has to take the ID from the issuer section only.
    /// </summary>
    private const string Document =
        "\"ISSUER\"\"ADDRESS\"\"BRANCHID\"\"0\"\"COUNTRY\"\"EG\"\"TYPE\"\"B\"\"ID\"\"123456789\"\"NAME\"\"Acme\""
        + "\"RECEIVER\"\"ID\"\"240834218\"\"NAME\"\"Customer\"\"TYPE\"\"B\"\"DOCUMENTTYPE\"\"I\"\"INTERNALID\"\"INV-1\"";

    /// <summary>
    /// The NTRCEG- prefix is dropped to leave the nine digits, while Arabic-Indic digits give null
    /// because only ASCII digits count.
    /// </summary>
    [Theory]
    [InlineData("NTRCEG-123456789", "123456789")]
    [InlineData(null, null)]
    [InlineData("\u0661\u0662\u0663", null)]
    public void NormalizeKeepsAsciiDigitsOnly(string? value, string? expected) =>
        Assert.Equal(expected, EtaTaxpayer.Normalize(value));

    /// <summary>
    /// The cases cover an issuer with no ID, an issuer that comes after the receiver, an empty
    /// issuer ID, and text with no issuer section.
    /// </summary>
    [Theory]
    [InlineData(Document, "123456789")]
    [InlineData("\"ISSUER\"\"NAME\"\"Acme\"\"RECEIVER\"\"ID\"\"240834218\"", null)]
    [InlineData("\"RECEIVER\"\"ID\"\"240834218\"\"ISSUER\"\"ID\"\"EG-987654321\"", "987654321")]
    [InlineData("\"ISSUER\"\"ID\"\"\"\"NAME\"\"Acme\"", null)]
    [InlineData("\"DOCUMENTTYPE\"\"I\"", null)]
    public void ReadIssuerIdTakesTheIssuersIdOnly(string text, string? expected) =>
        Assert.Equal(expected, EtaTaxpayer.ReadIssuerId(text));

    [Theory]
    // The organizationIdentifier decides whenever it is there, even against a subject that also holds the number.
    [InlineData("/organizationIdentifier=VATEG-123456789/CN=Acme", "123456789", true)]
    [InlineData("/organizationIdentifier=VATEG-111111111/CN=Acme 123456789", "123456789", false)]
    // Without one, the number must stand alone in the subject.
    [InlineData("/CN=Acme 123456789/O=Acme", "123456789", true)]
    [InlineData("/CN=Acme 91234567890", "123456789", false)]
    public void MatchesByOrganizationIdentifierElseByWholeNumber(string subject, string taxId, bool expected)
    {
        using var certificate = MakeCertificate(subject);

        Assert.Equal(expected, EtaTaxpayer.Matches(certificate, taxId));
        // The prefix /organizationIdentifier=VATEG- is 30 characters long, so Substring(30, 9) is
        // the nine-digit number; for example, the second case gives 111111111, while subjects
        // without the identifier give null.
        Assert.Equal(subject.StartsWith("/organizationIdentifier") ? subject.Substring(30, 9) : null, EtaTaxpayer.Of(certificate));
    }

    [Theory]
    [InlineData("987654321", null)]
    [InlineData(null, null)]
    [InlineData("123456789", "00AA")]
    public void RefusesWhenNoCertificateFits(string? issuer, string? thumbprint)
    {
        // This swaps in an issuer with no matching certificate, or uses text with no issuer at
        // all; the third case keeps the matching issuer but asks for thumbprint 00AA, which no
        // certificate has.
        var text = issuer is null ? "\"DOCUMENTTYPE\"\"I\"" : Document.Replace("123456789", issuer);

        Assert.Throws<SigningCertificateNotFoundException>(() => agent.Get<CadesBesSigner>().Sign(text, thumbprint));
    }

    /// <summary>
    /// With an empty trusted list the issuer counts as trusted by policy, while a list that does
    /// not name it makes it untrusted; either way a self-signed certificate is reported as
    /// UntrustedIssuer.
    /// </summary>
    [Theory]
    [InlineData(new string[0], true)]
    [InlineData(new[] { "Some Other Authority" }, false)]
    public void InspectionFindsASelfSignedCertificateUntrusted(string[] trustedIssuers, bool trustedByPolicy)
    {
        using var certificate = MakeCertificate("/organizationIdentifier=VATEG-123456789/CN=Acme Signer");
        var inspector = new CertificateInspector(Microsoft.Extensions.Options.Options.Create(
            new AgentOptions { TrustedIssuers = trustedIssuers, RevocationCheck = "NoCheck" }));

        var report = inspector.Inspect(certificate, "PKCS#11", "tok-1", "Token", "42");

        Assert.Equal((CalbeLor.EtaSigningAgent.Contracts.CertificateState.UntrustedIssuer, trustedByPolicy, "123456789"),
            (report.State, report.IssuerTrustedByPolicy, report.TaxpayerId));
        Assert.NotEmpty(report.Notes);
        // The caller still owns a usable certificate afterwards.
        Assert.Equal(certificate.Thumbprint, report.Thumbprint);
    }

    /// <summary>A throw-away self-signed certificate with this subject, made by openssl.</summary>
    private static X509Certificate2 MakeCertificate(string subject)
    {
        // GetTempFileName creates the file, and openssl then writes the DER certificate into it,
        // discarding the key to /dev/null.
        var file = Path.GetTempFileName();
        try
        {
            using var openssl = Process.Start(new ProcessStartInfo("openssl",
                $"req -x509 -newkey rsa:2048 -nodes -keyout /dev/null -days 2 -subj \"{subject}\" -outform DER -out {file}")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
            })!;
            // Standard error is redirected and must be drained, so openssl cannot block on a full
            // buffer.
            openssl.StandardError.ReadToEnd();
            openssl.WaitForExit();
            // The certificate is loaded from the bytes, so the file can be deleted right away.
            return new X509Certificate2(File.ReadAllBytes(file));
        }
        finally
        {
            File.Delete(file);
        }
    }
}
