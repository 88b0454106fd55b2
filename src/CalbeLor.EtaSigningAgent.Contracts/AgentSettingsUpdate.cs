using System.Collections.Generic;


namespace CalbeLor.EtaSigningAgent.Contracts;

/// <summary>
/// Partial update request for non-secret local-only settings.
/// </summary>
public sealed record AgentSettingsUpdate(
    string? BackendBaseUrl = null,
    int? PollIntervalSeconds = null,
    int? MaxBatchSize = null,
    string? Pkcs11ModulePath = null,
    string? FileLogLevel = null,
    int? CertificateExpiryWarningDays = null,
    IReadOnlyList<string>? TrustedIssuers = null);
