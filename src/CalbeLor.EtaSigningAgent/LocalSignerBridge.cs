/*
 * Runs a localhost HTTP listener for the lifetime of the host, answering GET /status and POST
 * /sign-session. A browser request is admitted only when its Origin is on the allowed list, and
 * only then does it get CORS headers. A request without an Origin can read status but cannot sign.
 * Signing parses the session id and tenant, finds the stored registration for that tenant and
 * leases the session from the backend. It then hands the session to DeviceSigning and returns the
 * backend's raw outcome. Each failure is mapped to a status code and a JSON error body.
 */
using System;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CalbeLor.EtaSigningAgent;

/// <summary>
/// Local HTTP bridge the CalbeLor web app drives: it reports the certificate status and
/// signs sessions that wait for this device, for the registered companies only.
/// </summary>
public sealed class LocalSignerBridge : BackgroundService
{
    /// <summary>
    /// This list is used only when the configuration supplies no allowed origins at all.
    /// </summary>
    public static readonly string[] DefaultAllowedOrigins =
    [
        "https://portal.example", "https://www.portal.example", "https://apps.portal.example",
    ];

    /// <summary>
    /// Web defaults produce camelCase property names in every JSON response body.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly CadesBesSigner _signer;
    private readonly SecureAgentStore _store;
    private readonly DeviceClient _device;
    private readonly DeviceSigning _deviceSigning;
    private readonly ILogger<LocalSignerBridge> _logger;
    private readonly AgentOptions _options;
    private readonly string[] _allowedOrigins;

    public LocalSignerBridge(
        CadesBesSigner signer,
        SecureAgentStore store,
        DeviceClient device,
        DeviceSigning deviceSigning,
        Microsoft.Extensions.Options.IOptions<AgentOptions> options,
        ILogger<LocalSignerBridge> logger)
    {
        _signer = signer;
        _store = store;
        _device = device;
        _deviceSigning = deviceSigning;
        _logger = logger;
        _options = options.Value;
        _allowedOrigins = options.Value.AllowedOrigins.Length != 0
            ? options.Value.AllowedOrigins
                .Select(o => o.Trim().TrimEnd('/'))
                .Where(o => o.Length > 0)
                .ToArray()
            : DefaultAllowedOrigins;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.LocalBridgeEnabled)
        {
            return;
        }

        using var listener = new System.Net.HttpListener();
        // The prefix binds to localhost only, on the configured port.
        listener.Prefixes.Add($"http://localhost:{_options.LocalBridgePort}/");
        try
        {
            // Start throws HttpListenerException when, for example, the port is taken. The bridge
            // then logs the error and ends without stopping the host.
            listener.Start();
        }
        catch (System.Net.HttpListenerException ex)
        {
            _logger.LogError(ex,
                "Local signer bridge could not listen on port {Port}. Signing from the browser will be unavailable.",
                _options.LocalBridgePort);
            return;
        }

        _logger.LogInformation(
            "Local signer bridge listening on http://localhost:{Port}/; accepting requests from {Origins}.",
            _options.LocalBridgePort,
            string.Join(", ", _allowedOrigins));

        // Stopping the listener on cancellation makes the pending GetContextAsync throw, so the
        // loop below can exit.
        using var registration = stoppingToken.Register(listener.Stop);
        while (!stoppingToken.IsCancellationRequested)
        {
            System.Net.HttpListenerContext context;
            try
            {
                // Requests are handled one at a time: the next context is not accepted until
                // HandleAsync finishes, so a long signing delays status requests.
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch when (stoppingToken.IsCancellationRequested)
            {
                break;
            }
            catch (System.Net.HttpListenerException)
            {
                break;
            }

            try
            {
                await HandleAsync(context, stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Local signer bridge request failed.");
                // If a response was already written, this second write fails inside Write and is
                // ignored.
                TryRespond(context, 500, new { error = ex.Message });
            }
        }

        _logger.LogInformation("Local signer bridge stopped.");
    }

    private async Task HandleAsync(System.Net.HttpListenerContext context, CancellationToken ct)
    {
        var request = context.Request;
        var response = context.Response;

        var origin = request.Headers["Origin"];
        var originAllowed = !string.IsNullOrEmpty(origin)
            && _allowedOrigins.Contains(origin.TrimEnd('/'), StringComparer.OrdinalIgnoreCase);

        // A non-empty Origin that is not on the list is not one of our pages.
        if (!string.IsNullOrEmpty(origin) && !originAllowed)
        {
            _logger.LogWarning("Local signer bridge refused a request from origin {Origin}, which is not in Agent:AllowedOrigins.", origin);
            TryRespond(context, 403, new { error = "This web address may not use the signing agent on this computer." });
            return;
        }

        // Only an allowed origin gets CORS headers; a request without an Origin comes from a local program.
        if (originAllowed)
        {
            ApplyCors(origin!, response);
        }

        // A preflight gets 204 with the CORS headers already set for an allowed origin, and
        // without them otherwise.
        if (string.Equals(request.HttpMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase))
        {
            response.StatusCode = 204;
            response.Close();
            return;
        }

        // Trimming the trailing slash and upper-casing the path make "/sign-session/" and
        // "/Sign-Session" route the same way. The query string is not part of AbsolutePath.
        switch ((request.Url?.AbsolutePath ?? string.Empty).TrimEnd('/').ToUpperInvariant())
        {
            case "/STATUS" when string.Equals(request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase):
                HandleStatus(context);
                break;
            // Signing also requires an allowed origin, so a local program without an Origin header
            // falls through to the 403 case below.
            case "/SIGN-SESSION" when string.Equals(request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase) && originAllowed:
                await HandleSignSessionAsync(context, ct).ConfigureAwait(false);
                break;
            // This case also catches any non-POST method on the signing path.
            case "/SIGN-SESSION":
                TryRespond(context, 403, new { error = "Signing requests are accepted only from the CalbeLor web app." });
                break;
            default:
                TryRespond(context, 404, new { error = "Unknown endpoint. Use GET /status or POST /sign-session." });
                break;
        }
    }

    private void HandleStatus(System.Net.HttpListenerContext context)
    {
        _store.Invalidate();
        // The tenant list is computed before the certificate check, so it appears in both the
        // success and the failure answers; differently cased duplicates collapse to one entry.
        var tenants = _store.Registrations.Select(r => r.Tenant).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        try
        {
            var (subject, issuer, notAfter) = _signer.DescribeCertificate();
            // The status endpoint always answers 200; the "available" flag in the body tells
            // whether a certificate could be described.
            TryRespond(context, 200, new
            {
                available = true,
                subject,
                issuer,
                notAfter,
                tenants,
                version = DeviceSigning.AgentVersion,
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Local signer bridge status check failed (token/certificate unavailable).");
            TryRespond(context, 200, new
            {
                available = false,
                error = ex.Message,
                tenants,
                version = DeviceSigning.AgentVersion,
            });
        }
    }

    private async Task HandleSignSessionAsync(System.Net.HttpListenerContext context, CancellationToken ct)
    {
        string body;
        using (var reader = new System.IO.StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
        {
            // The body is decoded with the encoding the request declares.
            body = await reader.ReadToEndAsync(ct).ConfigureAwait(false);
        }

        Guid sessionId = Guid.Empty;
        string? tenant = null;
        try
        {
            // Malformed JSON, a missing field, a non-string value and an unparsable GUID all leave
            // the defaults in place and end in the 400 below.
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("sessionId", out var sid) && sid.ValueKind == JsonValueKind.String)
            {
                Guid.TryParse(sid.GetString(), out sessionId);
            }

            if (document.RootElement.TryGetProperty("tenant", out var tenantElement) && tenantElement.ValueKind == JsonValueKind.String)
            {
                tenant = tenantElement.GetString();
            }
        }
        catch (JsonException)
        {
        }

        if (sessionId == Guid.Empty || string.IsNullOrWhiteSpace(tenant))
        {
            TryRespond(context, 400, new { error = "Request body must be JSON: { \"sessionId\": \"...\", \"tenant\": \"...\" }." });
            return;
        }

        _store.Invalidate();
        // The registration is looked up by the tenant the caller names. A null result means this
        // computer holds no registration for that tenant.
        var registration = _store.FindRegistration(tenant);
        if (registration is null)
        {
            TryRespond(context, 409, new
            {
                error = "This computer is not registered as a signing device for your company. Ask an administrator for a registration key (ETA → Signing devices) and enter it in the CalbeLor Signing Agent: tray icon, Register device.",
                code = "NotRegistered",
            });
            return;
        }

        try
        {
            // A null session means the backend did not hand out a lease for this session id.
            var session = await _device.LeaseSessionAsync(registration, sessionId, ct).ConfigureAwait(false);
            if (session is null)
            {
                TryRespond(context, 409, new
                {
                    error = "This document is not waiting for a signature any more, or another signing computer is working on it. Refresh the list.",
                    code = "NotLeasable",
                });
                return;
            }

            var outcome = await _deviceSigning.SignAndUploadAsync(registration, session, ct).ConfigureAwait(false);
            // The backend's outcome JSON is passed through unchanged with 200, whether the invoice
            // was accepted or not.
            TryRespondRaw(context, 200, outcome.Raw);
        }
        catch (DeviceRevokedException ex)
        {
            TryRespond(context, 409, new { error = ex.Message, code = "DeviceRevoked" });
        }
        catch (SigningNotAssignedException ex)
        {
            TryRespond(context, 403, new { error = ex.Message, code = "NotAssigned" });
        }
        catch (System.Net.Http.HttpRequestException ex)
        {
            _logger.LogWarning("Local signer bridge could not reach the CalbeLor backend: {Message}", ex.Message);
            TryRespond(context, 502, new { error = "The signing agent could not reach the CalbeLor server. Check this computer's internet connection." });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other failure, including a signing error rethrown by DeviceSigning, becomes 400
            // with its message. Cancellation is excluded and reaches the catch in ExecuteAsync
            // instead.
            TryRespond(context, 400, new { error = ex.Message });
        }
    }

    private static void ApplyCors(string origin, System.Net.HttpListenerResponse response)
    {
        response.Headers["Access-Control-Allow-Origin"] = origin;
        response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
        response.Headers["Access-Control-Allow-Headers"] = "Content-Type";
        // The private-network header answers browsers that ask before a public page calls a local
        // address. Vary: Origin is set because the allowed origin echoed back differs from request
        // to request.
        response.Headers["Access-Control-Allow-Private-Network"] = "true";
        response.Headers["Vary"] = "Origin";
    }

    private static void TryRespond(System.Net.HttpListenerContext context, int statusCode, object payload)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
        Write(context, statusCode, bytes);
    }

    private static void TryRespondRaw(System.Net.HttpListenerContext context, int statusCode, string json)
    {
        Write(context, statusCode, System.Text.Encoding.UTF8.GetBytes(json));
    }

    /// <summary>
    /// The content length is set before the body is written. A failure anywhere, such as a closed
    /// connection, is swallowed so that a single request cannot stop the listener loop.
    /// </summary>
    private static void Write(System.Net.HttpListenerContext context, int statusCode, byte[] bytes)
    {
        try
        {
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentEncoding = System.Text.Encoding.UTF8;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
        catch (Exception)
        {
            // Client disconnected.
        }
    }
}
