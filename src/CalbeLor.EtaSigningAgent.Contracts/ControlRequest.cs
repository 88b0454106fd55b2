/*
 * Request envelope: an operation name, with optional JSON payload and correlation id.
 */
using System.Text.Json;

namespace CalbeLor.EtaSigningAgent.Contracts;

public sealed record ControlRequest(
    string Operation,
    JsonElement? Payload = null,
    string? CorrelationId = null);
