using System;
using System.Text.Json.Serialization;

namespace CalbeLor.EtaSigningAgent;

/// <summary>
/// A signing session the server has queued for this device.
///
/// The fields match the server's contract:
/// `Id / InvoiceId / InvoiceInternalId / Status / CanonicalText /
/// ExpiresAt / Created / ErrorMessage`.
/// </summary>
public sealed record SigningSession(
    Guid Id,
    Guid InvoiceId,
    string InvoiceInternalId,
    string Status,
    string CanonicalText,
    DateTimeOffset ExpiresAt,
    DateTimeOffset Created,
    string? ErrorMessage);

/// <summary>
/// The least the server answers once a signature is uploaded;
/// used for the local log and for display.
/// </summary>
public sealed record SignatureUploadOutcome(
    string Status,
    string? Uuid,
    string? Message)
{
    /// <summary>The server answered `status=Success`: the signature was accepted.</summary>
    public bool IsAccepted =>
        string.Equals(Status, "Success", StringComparison.OrdinalIgnoreCase);

    /// <summary>The server refused: the session is no longer Pending, so the caller stops retrying that invoice.</summary>
    public bool IsAlreadySigned =>
        string.Equals(Status, "NotSubmittable", StringComparison.OrdinalIgnoreCase)
        && Message is not null
        && Message.Contains("expected Pending", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Login token pair returned by the server. The attributes bind the JSON keys "token" and
/// "refreshToken" exactly; both are nullable, so a reply missing either key still deserializes and
/// leaves that value null for callers to check.
/// </summary>
internal sealed record TokenResponse(
    [property: JsonPropertyName("token")] string? Token,
    [property: JsonPropertyName("refreshToken")] string? RefreshToken);
