using System;

namespace CalbeLor.EtaSigningAgent.Contracts;

/// <summary>
/// Single entry in the agent's activity log. The entry is informational only and must
/// never contain credentials, key material, or document content.
/// </summary>
/// <param name="Sequence">Identifier of the entry, useful for panel-side de-duplication.</param>
/// <param name="At">Timestamp at which the activity occurred.</param>
/// <param name="Kind">Activity classification.</param>
/// <param name="Tenant">Tenant identifier the activity relates to, or <c>null</c> for global events.</param>
/// <param name="Reference">Correlation value, or <c>null</c> for events without one.</param>
/// <param name="Status">Short status label.</param>
/// <param name="Message">Human-readable description suitable for direct display.</param>
public sealed record ActivityEntryDto(
    long Sequence,
    DateTimeOffset At,
    ActivityKind Kind,
    string? Tenant,
    string? Reference,
    string Status,
    string Message);
