/*
 * Holds one agent call's outcome: a status plus either the value on success or an error code and
 * message; Ok is true only for AgentCallStatus.Ok.
 */
using System.Text.Json;
using CalbeLor.EtaSigningAgent.Contracts;

namespace CalbeLor.EtaSigningAgent.Admin.Services;

public sealed record AgentCallResult<T>(
    AgentCallStatus Status, T? Value, string? ErrorCode, string? Message)
{
    public bool Ok => Status == AgentCallStatus.Ok;

    public static AgentCallResult<T> Success(T value)
        => new(AgentCallStatus.Ok, value, null, null);

    public static AgentCallResult<T> Fail(AgentCallStatus status, string message, string? code = null)
        => new(status, default, code, message);
}
