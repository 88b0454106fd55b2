namespace CalbeLor.EtaSigningAgent;

/// <summary>The document is not assigned to this device for signing.</summary>
public sealed class SigningNotAssignedException : Exception
{
    /// <summary>
    /// The local bridge answers this with 403 and code "NotAssigned", separate from a revoked
    /// device.
    /// </summary>
    public SigningNotAssignedException(string message)
        : base(message)
    {
    }
}
