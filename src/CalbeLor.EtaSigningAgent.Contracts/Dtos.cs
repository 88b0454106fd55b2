/*
 * Immutable records with value equality that carry security events, device registration, tenant,
 * PIN and token alias or test data, holding values only, with no checks.
 */
using System;

namespace CalbeLor.EtaSigningAgent.Contracts;

/// <summary>
/// ClientProcessId is nullable, so an event can be recorded without a process id.
/// </summary>
public sealed record SecurityEventDto(long Sequence, DateTimeOffset At, SecurityEventKind Kind, string ClientUser, int? ClientProcessId, string Operation, string Detail);
/// <summary>
/// Callers that omit arguments get Max 100 and AfterSequence 0.
/// </summary>
public sealed record RecentRequest(int Max = 100, long AfterSequence = 0);
public sealed record RegistrationDto(string Tenant, string BackendBaseUrl, Guid DeviceId);
public sealed record RegisterDeviceRequest(string RegistrationKey);
public sealed record TenantRequest(string Tenant);
public sealed record SetPinRequest(string TaxpayerId, string Pin);
public sealed record ClearPinRequest(string TaxpayerId);
public sealed record TokenAliasRequest(string TokenId, string Alias, string Description);
public sealed record TokenTestRequest(string TokenId);
