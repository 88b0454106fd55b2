namespace CalbeLor.EtaSigningAgent;

/// <summary>
/// A certificate as the agent tells the backend about it at registration; the backend matches
/// signing assignments against these.
/// </summary>
public sealed record ReportedCertificate(
    string Thumbprint,
    string Subject,
    string Issuer,
    string SerialNumber,
    string? TaxpayerId,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter,
    string? TokenLabel,
    string? TokenSerial);
