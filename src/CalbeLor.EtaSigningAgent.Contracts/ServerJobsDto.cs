/*
 * Nested immutable records: a list of tenants, each holding its own job list and an optional error
 * string. Each job row carries identifiers, a status, an attempt count and creation, signing and
 * verification timestamps.
 */
namespace CalbeLor.EtaSigningAgent.Contracts;

public sealed record ServerJobsDto(
    IReadOnlyList<TenantJobsDto> Tenants
);

public sealed record TenantJobsDto(
    string Tenant,
    IReadOnlyList<SigningJobDto> Jobs,
    string? Error
);

public sealed record SigningJobDto(
    Guid SessionId,
    Guid? InvoiceId,
    string? InvoiceInternalId,
    string IssuerTaxId,
    string Status,
    string? FailureKind,
    string? ErrorMessage,
    int AttemptCount,
    DateTimeOffset CreatedAt,
    DateTimeOffset? SignedAt,
    DateTimeOffset? VerifiedAt,
    string? SignerThumbprint,
    string? NextStep
);
