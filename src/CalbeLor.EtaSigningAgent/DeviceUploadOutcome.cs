/*
 * Holds a device upload's status, UUID, message and raw text, with flags that classify the status,
 * plus an exception for a missing signing certificate.
 */
namespace CalbeLor.EtaSigningAgent;
public sealed class SigningCertificateNotFoundException(string message) : InvalidOperationException(message);
public sealed record DeviceUploadOutcome(string Status, string Uuid, string Message, string Raw)
{
    /// <summary>
    /// Matching ignores case, so "SUCCESS" also counts as accepted.
    /// </summary>
    public bool IsAccepted =>
        string.Equals(Status, "Success", StringComparison.OrdinalIgnoreCase);

    public bool IsAwaitingSubmission =>
        string.Equals(Status, "SignedAwaitingSubmission", StringComparison.OrdinalIgnoreCase);

    public bool IsAwaitingBatch =>
        string.Equals(Status, "SignedAwaitingBatch", StringComparison.OrdinalIgnoreCase);
}
