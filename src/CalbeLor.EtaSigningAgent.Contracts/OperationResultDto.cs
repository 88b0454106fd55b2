/*
 * Plain outcome record: a success flag paired with a message.
 */
namespace CalbeLor.EtaSigningAgent.Contracts;

public sealed record OperationResultDto(bool Succeeded, string Message);
