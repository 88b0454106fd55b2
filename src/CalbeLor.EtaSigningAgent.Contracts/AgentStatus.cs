/*
 * Positional records form one status snapshot: the top-level record nests server health, which
 * holds a read-only list of per-tenant health, alongside token and last-signature health.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace CalbeLor.EtaSigningAgent.Contracts;
public sealed record AgentStatusDto(string AgentVersion, string ProcessArchitecture, string HostMode, string ProcessUser, DateTimeOffset StartedAt, int RegistrationCount, bool LocalBridgeEnabled, int LocalBridgePort, ServerHealthDto Server, TokenHealthDto Tokens, SignatureHealthDto LastSignature, int SecurityEventCount);
public sealed record ServerHealthDto(DateTimeOffset? LastSuccessAt, DateTimeOffset? LastFailureAt, string? LastFailure, IReadOnlyList<TenantHealthDto> Tenants);
public sealed record TenantHealthDto(string Tenant, string BackendBaseUrl, DateTimeOffset? LastHeartbeatAt, DateTimeOffset? LastFailureAt, string? LastFailure, bool Revoked);
/// <summary>
/// Certificate counts are separate fields from TokensPresent, so nothing in this record forces them
/// to add up to it.
/// </summary>
public sealed record TokenHealthDto(DateTimeOffset? LastScanAt, int TokensPresent, int CertificatesUsable, int CertificatesExpiringSoon, int CertificatesInvalid, string? LastScanError);
