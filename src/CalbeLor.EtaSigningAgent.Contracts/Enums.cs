namespace CalbeLor.EtaSigningAgent.Contracts;

/// <summary>
/// What an activity entry records. The dashboard lists Error and Denied entries as recent
/// failures, and the token page lists the client calls and refusals.
/// </summary>
public enum ActivityKind
{
    DeviceChanged,
    TokenTested,
    ClientCalled,
    ClientRefused,
    Denied,
    Error,
}

/// <summary>
/// Health of one certificate as the agent's inspection found it; the first failing check
/// decides (dates, revocation, trusted issuer and chain, taxpayer, revocation status, expiry).
/// </summary>
public enum CertificateState
{
    Valid,
    ExpiringSoon,
    Read,
    Expired,
    NotYetValid,
    Revoked,
    Unreadable,
    RevocationUnknown,
    UntrustedIssuer,
    NotUsable,
}

/// <summary>
/// What the control pipe recorded: an admin operation that ran, or a request it refused.
/// </summary>
public enum SecurityEventKind
{
    AdminAction,
    AdminDenied,
    UnknownOperation,
    MalformedRequest,
}
