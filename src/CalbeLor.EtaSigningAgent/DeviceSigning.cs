/*
 * Signs a leased session's canonical text and uploads the signature for a device registration,
 * returning the backend's outcome. A signing failure is logged, reported to the backend on a
 * best-effort basis and rethrown unchanged to the caller. An upload that succeeds returns its
 * outcome in every case. Accepted, awaiting-submission and awaiting-batch outcomes are logged as
 * information, and any other outcome as a warning.
 */
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace CalbeLor.EtaSigningAgent;

/// <summary>
/// Signs a document the backend handed over and uploads the signature on behalf of the
/// registered device. A signing failure is reported to the backend before it is rethrown.
/// </summary>
public sealed class DeviceSigning
{
    /// <summary>
    /// This agent's version — the running build's informational version, with any
    /// source-revision suffix after "+" stripped off.
    /// </summary>
    public static string AgentVersion { get; } =
        typeof(DeviceSigning).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0]
        ?? typeof(DeviceSigning).Assembly.GetName().Version?.ToString()
        ?? "unknown";

    private readonly DeviceClient _device;
    private readonly CadesBesSigner _signer;
    private readonly ILogger<DeviceSigning> _logger;

    public DeviceSigning(DeviceClient device, CadesBesSigner signer, ILogger<DeviceSigning> logger)
    {
        _device = device;
        _signer = signer;
        _logger = logger;
    }

    /// <summary>
    /// Signing runs through Task.Run, so the synchronous signer does not block the caller. The
    /// token only keeps the work from starting; a signature already in progress runs to its end.
    /// </summary>
    public async Task<DeviceUploadOutcome> SignAndUploadAsync(
        DeviceRegistration registration, SigningSession session, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(session);

        string signature;
        try
        {
            signature = await Task.Run(() => _signer.Sign(session.CanonicalText, null), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter above, so a cancelled signing propagates
            // without being logged or reported as a failure.
            _logger.LogError(ex, "Signing failed for session {SessionId} (invoice {InvoiceInternalId}).", session.Id, session.InvoiceInternalId);
            try
            {
                // Failures while reporting, other than cancellation, are logged and swallowed
                // below, so the caller still receives the original signing exception rather than
                // the reporting error.
                await _device.ReportFailureAsync(registration, session.Id, ex.Message, ct).ConfigureAwait(false);
            }
            catch (Exception reportError) when (reportError is not OperationCanceledException)
            {
                _logger.LogWarning(reportError, "Could not report the failure for session {SessionId}.", session.Id);
            }

            // A bare throw rethrows the signing exception with its original stack trace.
            throw;
        }

        // Exceptions from the upload itself are not caught here; they reach the caller without a
        // failure report.
        var outcome = await _device.UploadSignatureAsync(registration, session.Id, signature, ct).ConfigureAwait(false);
        if (outcome.IsAccepted)
        {
            _logger.LogInformation("Session {SessionId}: signature verified and ETA accepted invoice {InvoiceInternalId} (uuid {Uuid}).",
                session.Id, session.InvoiceInternalId, outcome.Uuid);
        }
        else if (outcome.IsAwaitingSubmission)
        {
            _logger.LogInformation("Session {SessionId}: signature verified; invoice {InvoiceInternalId} waits for a user to submit it.",
                session.Id, session.InvoiceInternalId);
        }
        else if (outcome.IsAwaitingBatch)
        {
            _logger.LogInformation("Session {SessionId}: signature verified; invoice {InvoiceInternalId} goes to ETA with the rest of its bulk submission.",
                session.Id, session.InvoiceInternalId);
        }
        else
        {
            // Status and Message may be null, so fixed placeholder texts are logged in their
            // place.
            _logger.LogWarning("Session {SessionId} (invoice {InvoiceInternalId}): the backend answered {Status} — {Message}",
                session.Id, session.InvoiceInternalId, outcome.Status ?? "(no status)", outcome.Message ?? "no details");
        }

        return outcome;
    }
}
