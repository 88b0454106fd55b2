namespace CalbeLor.EtaSigningAgent.Contracts;

/// <summary>
/// Outcome of the agent's self-test: Succeeded only when every step passed; Report lists each
/// step on its own line.
/// </summary>
public sealed record SelfTestDto(bool Succeeded, string Report);
