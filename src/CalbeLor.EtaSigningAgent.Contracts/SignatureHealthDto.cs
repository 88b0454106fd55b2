/*
 * Immutable record describing a signature health report; every field is nullable, so any part may
 * be absent.
 */
namespace CalbeLor.EtaSigningAgent.Contracts;

using System;

public sealed record SignatureHealthDto(
    DateTimeOffset? At,
    string? Tenant,
    string? InvoiceInternalId,
    string? ServerStatus,
    bool? VerifiedByServer,
    bool? SubmittedToEta,
    bool? AcceptedByEta,
    string? Message);
