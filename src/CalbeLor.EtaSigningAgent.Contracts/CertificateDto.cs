using System;
using System.Collections.Generic;

namespace CalbeLor.EtaSigningAgent.Contracts;

/// <summary>
/// Snapshot of a signing certificate as reported by the agent.
/// Values are intentionally plain so the dashboard can render them without any
/// certificate handling.
/// </summary>
/// <param name="Thumbprint">Fingerprint that identifies the certificate.</param>
/// <param name="Subject">Distinguished name of the certificate subject.</param>
/// <param name="Issuer">Distinguished name of the issuing authority.</param>
/// <param name="SerialNumber">Serial number as reported by the certificate.</param>
/// <param name="TaxpayerId">Taxpayer registration number associated with the certificate.</param>
/// <param name="NotBefore">Start of the certificate validity window.</param>
/// <param name="NotAfter">End of the certificate validity window.</param>
/// <param name="DaysRemaining">Whole days until the certificate expires.</param>
/// <param name="Source">Where the certificate was found.</param>
/// <param name="TokenId">Identifier of the hardware token when available.</param>
/// <param name="TokenLabel">Human-readable token label when available.</param>
/// <param name="TokenSerial">Serial number of the token when available.</param>
/// <param name="KeyAlgorithm">Key algorithm name.</param>
/// <param name="KeySize">Key size in bits when available.</param>
/// <param name="SignatureAlgorithm">Certificate signature algorithm name.</param>
/// <param name="KeyUsages">Key usage flags exposed by the certificate.</param>
/// <param name="EnhancedKeyUsages">Enhanced key usages exposed by the certificate.</param>
/// <param name="ChainSubjects">Subjects present in the certificate chain.</param>
/// <param name="ChainStatus">Chain status values rendered as strings for dashboard display.</param>
/// <param name="IssuerTrustedByPolicy">True when the issuer is trusted by policy.</param>
/// <param name="State">Health classification of the certificate.</param>
/// <param name="Notes">Informational findings about the certificate.</param>
/// <param name="InspectedAt">Timestamp at which the agent performed this inspection.</param>
public sealed record CertificateDto(
    string Thumbprint,
    string Subject,
    string Issuer,
    string SerialNumber,
    string TaxpayerId,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter,
    int DaysRemaining,
    string Source,
    string? TokenId,
    string? TokenLabel,
    string? TokenSerial,
    string KeyAlgorithm,
    int? KeySize,
    string SignatureAlgorithm,
    IReadOnlyList<string> KeyUsages,
    IReadOnlyList<string> EnhancedKeyUsages,
    IReadOnlyList<string> ChainSubjects,
    IReadOnlyList<string> ChainStatus,
    bool IssuerTrustedByPolicy,
    CertificateState State,
    IReadOnlyList<string> Notes,
    DateTimeOffset InspectedAt);
