/*
 * Response envelope whose Ok flag decides which fields are filled: the payload on success, the
 * error code and message on failure.
 */
using System.Text.Json;

namespace CalbeLor.EtaSigningAgent.Contracts;

public sealed record ControlResponse(
    bool Ok,
    string? ErrorCode = null,
    string? Error = null,
    JsonElement? Payload = null,
    string? CorrelationId = null)
{
    /// <summary>
    /// Serializes the payload into a JsonElement through PipeFraming and leaves both error fields
    /// null.
    /// </summary>
    public static ControlResponse Success<T>(T payload, string? correlationId = null)
        => new(true, null, null, PipeFraming.ToElement(payload), correlationId);

    public static ControlResponse Failure(string code, string message, string? correlationId = null)
        => new(false, code, message, null, correlationId);
}
