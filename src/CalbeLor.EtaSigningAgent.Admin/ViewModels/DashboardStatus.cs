/*
 * Turns one status answer from the signing agent into the ordered list of dashboard indicators:
 * agent, server, token, certificate, then three signature outcomes. Build always puts the agent
 * indicator first, derived from the call result itself. The remaining indicators come from the
 * status payload when the call succeeded, or become Unknown placeholders otherwise. Each helper
 * tests its conditions in a fixed order and returns on the first match. The caller supplies the
 * current time, which only the server indicator uses, for relative timestamps.
 */
using CalbeLor.EtaSigningAgent.Admin.Services;
using CalbeLor.EtaSigningAgent.Contracts;

namespace CalbeLor.EtaSigningAgent.Admin.ViewModels;

/// <summary>
/// Stable names for the indicators on the dashboard.
/// </summary>
public static class DashboardStatus
{
    /// <summary>
    /// Each constant is passed as the first StatusIndicator argument below, so every list built
    /// here uses these seven names.
    /// </summary>
    public const string AgentRunning = "Agent";
    public const string ServerConnected = "Server";
    public const string TokenDetected = "Token";
    public const string CertificateValid = "Certificate";
    public const string SignatureVerified = "Signature verified";
    public const string Submitted = "Submitted to ETA";
    public const string Accepted = "ETA decision";

    /// <summary>
    /// Builds the whole indicator list from one answer. When the agent gives no
    /// status, every indicator other than the agent's own is reported as unknown.
    /// </summary>
    public static IReadOnlyList<StatusIndicator> Build(AgentCallResult<AgentStatusDto> result, DateTimeOffset now)
    {
        // Computed before the success check so the agent entry leads both lists and, on failure,
        // carries the reason the call failed.
        var agent = Agent(result);

        // Both conditions matter: a result whose status is Ok but whose Value is null still gets
        // the placeholder list.
        if (!result.Ok || result.Value is not { } status)
        {
            // Seven entries in the same order as the success path, so the failure list has the
            // same shape.
            return
            [
                agent,
                new StatusIndicator(ServerConnected,    IndicatorState.Unknown, "Unknown", "The agent reports the server status.", "Needs a running agent"),
                new StatusIndicator(TokenDetected,      IndicatorState.Unknown, "Unknown", "The agent scans for tokens.",          "Needs a running agent"),
                new StatusIndicator(CertificateValid,   IndicatorState.Unknown, "Unknown", "The agent inspects certificates.",      "Needs a running agent"),
                new StatusIndicator(SignatureVerified,  IndicatorState.Unknown, "Unknown", "Reported by the server through the agent.", "Needs a running agent"),
                new StatusIndicator(Submitted,          IndicatorState.Unknown, "Unknown", "Reported by the server through the agent.", "Needs a running agent"),
                new StatusIndicator(Accepted,           IndicatorState.Unknown, "Unknown", "Reported by the server through the agent.", "Needs a running agent"),
            ];
        }

        // Token and Certificate both read the same scan data. Signature adds three entries, giving
        // seven in total.
        var list = new List<StatusIndicator> { agent, Server(status, now), Token(status.Tokens), Certificate(status.Tokens) };
        list.AddRange(Signature(status.LastSignature));
        return list;
    }

    /// <summary>
    /// An Ok result with a null Value matches no named arm and falls to the default, shown as a
    /// Warning labelled "Error". In every non-Ok arm, a message on the result replaces the built-in
    /// text.
    /// </summary>
    internal static StatusIndicator Agent(AgentCallResult<AgentStatusDto> result) => result.Status switch
    {
        AgentCallStatus.Ok when result.Value is { } status =>
            new StatusIndicator(AgentRunning, IndicatorState.Ok, "Running", $"Version {status.AgentVersion} ({status.ProcessArchitecture}), {status.HostMode}, since {status.StartedAt.ToLocalTime():g}.", "Control pipe"),
        AgentCallStatus.AgentNotRunning =>
            new StatusIndicator(AgentRunning, IndicatorState.Error, "Not running", result.Message ?? "The signing agent is not running. Start it from the Start menu or the Services console.", "Control pipe"),
        AgentCallStatus.ServerUnverified =>
            new StatusIndicator(AgentRunning, IndicatorState.Error, "Unverified", result.Message ?? "The process on the control pipe is not the signing agent.", "Control pipe"),
        AgentCallStatus.Timeout =>
            new StatusIndicator(AgentRunning, IndicatorState.Warning, "Not answering", result.Message ?? "The agent did not answer in time.", "Control pipe"),
        _ =>
            new StatusIndicator(AgentRunning, IndicatorState.Warning, "Error", result.Message ?? "The agent refused the request.", "Control pipe"),
    };

    internal static StatusIndicator Server(AgentStatusDto status, DateTimeOffset now)
    {
        var server = status.Server;

        // Registration is checked first, so an unregistered computer is never reported as revoked
        // or unreachable. Revocation for any one tenant then outranks a recent success.
        if (status.RegistrationCount == 0)
            return new StatusIndicator(ServerConnected, IndicatorState.Unknown, "Not registered", "Register this computer with a key from the Signing devices page.", "Agent's last exchange with the backend");

        if (server.Tenants.Any(t => t.Revoked))
            return new StatusIndicator(ServerConnected, IndicatorState.Error, "Revoked", "The server revoked this device for at least one tenant.", "Agent's last exchange with the backend");

        // Connected when no failure is recorded, or when the latest success is not older than the
        // latest failure, ties included. Example: success at 10:05 and failure at 10:03 gives
        // Connected; swapping the two times falls through to Unreachable.
        if (server.LastSuccessAt is { } success && (server.LastFailureAt is not { } failure || success >= failure))
            return new StatusIndicator(ServerConnected, IndicatorState.Ok, "Connected", $"Last successful exchange {Ago(success, now)}.", "Agent's last exchange with the backend");

        // Reached only when a failure is newer than the last success, or when there was never a
        // success.
        if (server.LastFailureAt is { } failedAt)
            return new StatusIndicator(ServerConnected, IndicatorState.Error, "Unreachable", $"{server.LastFailure} ({Ago(failedAt, now)})", "Agent's last exchange with the backend");

        // Neither timestamp is set, so the agent has had no exchange to report.
        return new StatusIndicator(ServerConnected, IndicatorState.Unknown, "No exchange yet", "The agent has not contacted the server since it started.", "Agent's last exchange with the backend");
    }

    internal static StatusIndicator Token(TokenHealthDto tokens)
    {
        // A missing scan time means no scan has happened yet, whatever the counts hold.
        if (tokens.LastScanAt is null)
            return new StatusIndicator(TokenDetected, IndicatorState.Unknown, "Not scanned", "The agent has not scanned for tokens yet.", "Agent token scan");

        // Tokens found alongside a scan error still count as Ok. The error is shown as a partial
        // scan instead of the scan time.
        if (tokens.TokensPresent > 0)
            return new StatusIndicator(TokenDetected, IndicatorState.Ok, $"{tokens.TokensPresent} attached",
                tokens.LastScanError is null ? $"Scanned {tokens.LastScanAt.Value.ToLocalTime():t}." : $"Partial scan: {tokens.LastScanError}", "Agent token scan");

        // With no tokens found, the scan error, if any, replaces the default explanation.
        return new StatusIndicator(TokenDetected, IndicatorState.Warning, "None attached", tokens.LastScanError ?? "No signing token or store certificate was found.", "Agent token scan");
    }

    internal static StatusIndicator Certificate(TokenHealthDto tokens)
    {
        if (tokens.LastScanAt is null)
            return new StatusIndicator(CertificateValid, IndicatorState.Unknown, "Not inspected", "Certificates are inspected during a token scan.", "Agent certificate inspection");

        // Usable certificates take priority. For example, 2 usable with 1 expiring gives a
        // Warning, and 2 usable with none expiring gives Ok. Invalid counts matter only when none
        // are usable: 0 usable and 3 invalid gives an Error, and all zero gives "None found".
        if (tokens.CertificatesUsable > 0 && tokens.CertificatesExpiringSoon > 0)
            return new StatusIndicator(CertificateValid, IndicatorState.Warning, $"{tokens.CertificatesUsable} usable", $"{tokens.CertificatesExpiringSoon} expiring soon.", "Agent certificate inspection");

        if (tokens.CertificatesUsable > 0)
            return new StatusIndicator(CertificateValid, IndicatorState.Ok, $"{tokens.CertificatesUsable} usable", "Within validity and trusted.", "Agent certificate inspection");

        if (tokens.CertificatesInvalid > 0)
            return new StatusIndicator(CertificateValid, IndicatorState.Error, "None usable", $"{tokens.CertificatesInvalid} expired, revoked or untrusted.", "Agent certificate inspection");

        return new StatusIndicator(CertificateValid, IndicatorState.Warning, "None found", "No ETA signing certificate was found.", "Agent certificate inspection");
    }

    internal static IReadOnlyList<StatusIndicator> Signature(SignatureHealthDto last)
    {
        // A missing timestamp is read as nothing signed yet, so all three outcomes are Unknown
        // with the same text.
        if (last.At is null)
            return
            [
                new StatusIndicator(SignatureVerified, IndicatorState.Unknown, "No signature yet", "Nothing was signed since the agent started.", "Server's answer to the last uploaded signature"),
                new StatusIndicator(Submitted,         IndicatorState.Unknown, "No signature yet", "Nothing was signed since the agent started.", "Server's answer to the last uploaded signature"),
                new StatusIndicator(Accepted,          IndicatorState.Unknown, "No signature yet", "Nothing was signed since the agent started.", "Server's answer to the last uploaded signature"),
            ];

        // Shared by all three indicators. A null invoice id is shown as "test session" and a null
        // server status as "none".
        var context = $"{last.InvoiceInternalId ?? "test session"} at {last.At.Value.ToLocalTime():g}, server status {last.ServerStatus ?? "none"}";

        // Each nullable flag maps on its own: true is Ok, false is a problem, and null is Unknown.
        // The server message is appended only in the false arm.
        StatusIndicator verified = last.VerifiedByServer switch
        {
            true  => new StatusIndicator(SignatureVerified, IndicatorState.Ok,    "Verified",     context, "Server's answer to the last uploaded signature"),
            false => new StatusIndicator(SignatureVerified, IndicatorState.Error, "Not verified", $"{context}. {last.Message}", "Server's answer to the last uploaded signature"),
            null  => new StatusIndicator(SignatureVerified, IndicatorState.Unknown, "Not established", $"{context}. The status does not say.", "Server's answer to the last uploaded signature"),
        };

        // A false submission is only Info, unlike the Error used for a failed verification or a
        // rejection.
        StatusIndicator submitted = last.SubmittedToEta switch
        {
            true  => new StatusIndicator(Submitted, IndicatorState.Ok,    "Submitted",     context, "Server's answer to the last uploaded signature"),
            false => new StatusIndicator(Submitted, IndicatorState.Info,  "Not submitted", $"{context}. {last.Message}", "Server's answer to the last uploaded signature"),
            null  => new StatusIndicator(Submitted, IndicatorState.Unknown, "Not established", $"{context}. The status does not say.", "Server's answer to the last uploaded signature"),
        };

        // Rejection appends the server message so the reason is visible on the dashboard.
        StatusIndicator accepted = last.AcceptedByEta switch
        {
            true  => new StatusIndicator(Accepted, IndicatorState.Ok,    "Accepted", context,                                  "Server's answer to the last uploaded signature"),
            false => new StatusIndicator(Accepted, IndicatorState.Error, "Rejected", $"{context}. {last.Message}",           "Server's answer to the last uploaded signature"),
            null  => new StatusIndicator(Accepted, IndicatorState.Unknown, "Not established", $"{context}. The status does not say.", "Server's answer to the last uploaded signature"),
        };

        return [verified, submitted, accepted];
    }

    private static string Ago(DateTimeOffset at, DateTimeOffset now)
    {
        // Under a minute gives "just now", under an hour gives whole minutes, and under a day
        // gives whole hours, all truncated. Anything older shows the local timestamp. For example,
        // 90 minutes gives TotalHours 1.5 and prints "1 h ago". A timestamp later than now makes
        // the span negative, which also prints "just now".
        var span = now - at;
        return span.TotalMinutes < 1 ? "just now"
            : span.TotalHours < 1 ? $"{(int)span.TotalMinutes} min ago"
            : span.TotalDays < 1 ? $"{(int)span.TotalHours} h ago"
            : at.ToLocalTime().ToString("g");
    }
}
