/*
 * Immutable record describing a token, its presence and its links to taxpayers and certificates;
 * LastTest and PinStoredForTaxpayer are nullable when unknown.
 */
namespace CalbeLor.EtaSigningAgent.Contracts;

using System;
using System.Collections.Generic;

public sealed record TokenDto(
    string Id,
    string Provider,
    string ModulePath,
    string? Label,
    string? SerialNumber,
    string? Manufacturer,
    string? Model,
    string? Alias,
    string? Description,
    TokenPresence Presence,
    DateTimeOffset FirstSeenAt,
    DateTimeOffset LastSeenAt,
    int ReinsertCount,
    bool? PinStoredForTaxpayer,
    IReadOnlyList<string> TaxpayerIds,
    IReadOnlyList<string> CertificateThumbprints,
    TokenTestResultDto? LastTest);

/// <summary>
/// Holds only two states: a token is either Present or Removed.
/// </summary>
public enum TokenPresence
{
    Present,
    Removed,
}
