using System;
using System.Text.Json.Serialization;

namespace CalbeLor.EtaSigningAgent;

/// <summary>
/// server 排队的待签会话 Dto.
///
/// 字段对位 server 契约:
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
/// 签名回传 server 后, server 返回的最小可见结果;
/// 用于本地日志与上层展示.
/// </summary>
public sealed record SignatureUploadOutcome(
    string Status,
    string? Uuid,
    string? Message)
{
    /// <summary>server `status=Success` ⇒ 已被接受.</summary>
    public bool IsAccepted =>
        string.Equals(Status, "Success", StringComparison.OrdinalIgnoreCase);

    /// <summary>server 拒绝: 会话已不处于 Pending, 调用方应结束该 invoice 的重试.</summary>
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
