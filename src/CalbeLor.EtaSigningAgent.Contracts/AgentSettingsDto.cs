using System.Collections.Generic;


namespace CalbeLor.EtaSigningAgent.Contracts;

/// <summary>
/// Effective locally loaded settings sent to the UI.
/// </summary>
public sealed record AgentSettingsDto(
    string BackendBaseUrl,
    int PollIntervalSeconds,
    int MaxBatchSize,
    string Pkcs11ModulePath,
    string Pkcs11TokenSerial,
    string Pkcs11TokenLabel,
    bool LocalBridgeEnabled,
    int LocalBridgePort,
    IReadOnlyList<string> AllowedOrigins,
    IReadOnlyList<string> TrustedIssuers,
    string FileLogLevel,
    int CertificateExpiryWarningDays,
    IReadOnlyList<string> PinTaxpayers,
    string SettingsFilePath,
    string LogDirectory,
    bool IsDevelopment);
