/*
 * Immutable records for a tenant configuration payload: a tenant and device header, signing
 * scopes, thumbprint assignments, an optional generation time and error text, plus a small jobs
 * request record. Records compare by value, but the list members compare by reference, so two
 * payloads holding equal yet distinct lists are not equal.
 */
namespace CalbeLor.EtaSigningAgent.Contracts;

/// <summary>
/// Slim tenant configuration response payload.
/// Carries the per-configuration signing scopes and the device's
/// explicit per-thumbprint assignments.
/// </summary>
public sealed record TenantConfigurationDto(
    string                             Tenant,
    string                             DeviceName,
    IReadOnlyList<SigningScopeDto>     Scopes,
    IReadOnlyList<SigningAssignmentDto> Assignments,
    DateTimeOffset?                    GeneratedAt,
    string?                            Error);

/// <summary>
/// One scope per configuration, combining company, branch and point-of-sale identity with the flags
/// that govern signing and submission.
/// </summary>
public sealed record SigningScopeDto(
    Guid    ConfigurationId,
    string  CompanyName,
    string  TaxpayerId,
    string  BranchName,
    string  BranchCode,
    string  PointOfSaleName,
    string  Environment,
    bool    IsInvoiceConfiguration,
    string  DocumentTypeVersion,
    bool    RequiresSignature,
    bool    ClientSideSign,
    bool    AutoSignInvoices,
    bool    AutoSubmitSignedInvoices,
    bool    AllowLegacyAgentLogin,
    bool    AssignmentsEnforced,
    bool    DeviceHoldsCertificate);

/// <summary>
/// Links a certificate thumbprint to a configuration through ConfigurationId, the same Guid field
/// that scopes carry, and repeats the company and branch names.
/// </summary>
public sealed record SigningAssignmentDto(
    string       Thumbprint,
    Guid         ConfigurationId,
    string       DocumentType,
    DateTimeOffset AssignedAt,
    string       CompanyName,
    string       TaxpayerId,
    string       BranchName,
    string       PointOfSaleName);

/// <summary>
/// Take defaults to 50 when the caller omits it.
/// </summary>
public sealed record ServerJobsRequest(int Take = 50);
