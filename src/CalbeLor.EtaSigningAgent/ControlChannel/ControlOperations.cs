/*
 * Implements the control pipe's operations as a table from operation name to handler; each handler
 * takes the optional JSON payload and a cancellation token and returns the answer object. Payloads
 * are read through Read/Optional, which turn missing or unreadable payloads into RequestException
 * codes. NotFound and Invalid come from the handlers themselves. Answers that may outgrow one pipe
 * frame are passed through Fit, which keeps shrinking them until they fit. Settings updates are
 * validated and then written into the settings file through a temporary file. Server questions go
 * to every registration at once. The self-test and the diagnostics bundle reuse the same store,
 * inventory and log helpers.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalbeLor.EtaSigningAgent.Contracts;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CalbeLor.EtaSigningAgent.ControlChannel;

/// <summary>The operations the control pipe serves, each mapped onto the agent's own services.</summary>
public sealed partial class ControlPipeServer
{
    /// <summary>
    /// Upper bound for a log-tail request and the number of lines read for a diagnostics bundle.
    /// </summary>
    private const int MaxLogLines = 2000;

    /// <summary>
    /// The accepted FileLogLevel values; their spelling here is the one written to the file.
    /// </summary>
    private static readonly string[] LogLevels = ["Trace", "Debug", "Information", "Warning", "Error"];

    /// <summary>
    /// A copy of the pipe's JSON options with indentation, used for the settings file and the
    /// diagnostics sections.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new(PipeFraming.JsonOptions) { WriteIndented = true };

    /// <summary>
    /// A new dictionary is built on each call. Keys compare ordinally, so operation names must
    /// match exactly, including case.
    /// </summary>
    private Dictionary<string, Func<JsonElement?, CancellationToken, Task<object>>> Operations() => new(StringComparer.Ordinal)
    {
        [AgentOperations.StatusGet] = (_, _) => Done(Status()),
        [AgentOperations.TokensList] = (_, _) => Done(_inventory.Tokens()),
        [AgentOperations.CertificatesList] = (_, _) => Done(_inventory.Certificates()),
        [AgentOperations.ActivityRecent] = (p, _) => Done(Recent(p, _activity.Recent)),
        [AgentOperations.SecurityEvents] = (p, _) => Done(Recent(p, _events.Recent)),
        [AgentOperations.RegistrationsList] = (_, _) => Done(_store.Registrations.Select(r => new RegistrationDto(r.Tenant, r.BackendBaseUrl, r.DeviceId)).ToList()),
        [AgentOperations.SettingsGet] = (_, _) => Done(Settings()),
        [AgentOperations.LogsTail] = (p, _) => Done(TailLog(PipeFraming.FromElement<LogTailRequest>(p)?.Lines ?? new LogTailRequest().Lines)),
        [AgentOperations.ServerConfiguration] = async (_, ct) => await ServerConfigurationAsync(ct).ConfigureAwait(false),
        [AgentOperations.ServerJobs] = async (p, ct) => await ServerJobsAsync(Math.Clamp((Optional<ServerJobsRequest>(p) ?? new()).Take, 1, 200), ct).ConfigureAwait(false),
        [AgentOperations.TokensScan] = async (_, ct) =>
        {
            await _inventory.ScanAsync(ct).ConfigureAwait(false);
            return _inventory.Tokens();
        },
        [AgentOperations.TokenTest] = async (p, ct) =>
            await _inventory.TestAsync(Read<TokenTestRequest>(p).TokenId ?? string.Empty, ct).ConfigureAwait(false) ?? throw UnknownToken(),
        [AgentOperations.TokenSetAlias] = (p, _) =>
        {
            var request = Read<TokenAliasRequest>(p);
            return _inventory.SetAlias(request.TokenId ?? string.Empty, request.Alias, request.Description)
                ? Done(Result("The token's alias and description were saved."))
                : throw UnknownToken();
        },
        [AgentOperations.SelfTest] = async (_, ct) => await SelfTestAsync(ct).ConfigureAwait(false),
        [AgentOperations.DeviceRegister] = async (p, ct) =>
        {
            // The registrar's message is both recorded as activity and returned as the result
            // text.
            var message = await _registrar.RegisterAsync(Read<RegisterDeviceRequest>(p).RegistrationKey ?? string.Empty, ct).ConfigureAwait(false);
            _activity.Record(ActivityKind.DeviceChanged, message);
            return Result(message);
        },
        [AgentOperations.DeviceRotateSecret] = async (p, ct) =>
        {
            // An unknown tenant fails with NotFound here, before the server is asked to rotate
            // anything.
            var registration = Registration(Read<TenantRequest>(p).Tenant);
            var secret = await _device.RotateSecretAsync(registration, ct).ConfigureAwait(false);
            // The new secret is stored only after the server has returned it; `with` keeps every
            // other field of the registration.
            _store.SaveRegistration(registration with { DeviceSecret = secret });
            _activity.Record(ActivityKind.DeviceChanged, "The device secret was replaced.", registration.Tenant);
            return Result($"The device secret for {registration.Tenant} was replaced; the old one no longer works.");
        },
        [AgentOperations.DeviceRemoveLocal] = (p, _) =>
        {
            // RemoveRegistration says whether there was one, so no stored secret is decrypted to find out.
            var tenant = Read<TenantRequest>(p).Tenant;
            if (!_store.RemoveRegistration(tenant))
            {
                throw new RequestException("NotFound", $"This computer is not registered for '{tenant}'.");
            }

            _activity.Record(ActivityKind.DeviceChanged, "The registration was removed from this computer.", tenant);
            return Done(Result($"This computer no longer signs for {tenant}. The device stays registered on the server until you revoke it there."));
        },
        [AgentOperations.PinSet] = (p, _) =>
        {
            var request = Read<SetPinRequest>(p);
            // An empty PIN is rejected; a missing or blank taxpayer id stores the default PIN
            // instead.
            if (string.IsNullOrEmpty(request.Pin))
            {
                throw new RequestException("Invalid", "Type the token PIN first.");
            }

            var taxpayer = Taxpayer(request.TaxpayerId);
            _store.SetPin(taxpayer, request.Pin);
            return Done(Result(taxpayer is null ? "The default token PIN was saved." : $"The token PIN for taxpayer {taxpayer} was saved."));
        },
        [AgentOperations.PinClear] = (p, _) =>
        {
            var taxpayer = Taxpayer(Read<ClearPinRequest>(p).TaxpayerId);
            // ClearPin reports whether a PIN was stored; false becomes NotFound with a message
            // naming the default or the taxpayer.
            return _store.ClearPin(taxpayer)
                ? Done(Result(taxpayer is null ? "The default token PIN was removed." : $"The token PIN for taxpayer {taxpayer} was removed."))
                : throw new RequestException("NotFound", taxpayer is null ? "No default PIN is stored." : $"No PIN is stored for taxpayer {taxpayer}.");
        },
        [AgentOperations.SettingsUpdate] = (p, _) => Done(UpdateSettings(Read<AgentSettingsUpdate>(p))),
        [AgentOperations.DiagnosticsCollect] = (_, _) => Done(CollectDiagnostics()),
    };

    /// <summary>
    /// Lets synchronous handlers share the table's Task-returning signature.
    /// </summary>
    private static Task<object> Done(object value) => Task.FromResult(value);

    private static OperationResultDto Result(string message) => new(true, message);

    private static RequestException UnknownToken() => new("NotFound", "No token with that id is known; scan for tokens first.");

    /// <summary>
    /// Used where a payload is required; a null from Optional becomes an Invalid error.
    /// </summary>
    private static T Read<T>(JsonElement? payload) where T : class =>
        Optional<T>(payload) ?? throw new RequestException("Invalid", "The request needs a payload.");

    /// <summary>
    /// Only JsonException is mapped to Malformed; any other exception from reading passes through
    /// unchanged.
    /// </summary>
    private static T? Optional<T>(JsonElement? payload) where T : class
    {
        try
        {
            return PipeFraming.FromElement<T>(payload);
        }
        catch (JsonException)
        {
            throw new RequestException("Malformed", "The request's payload could not be read.");
        }
    }

    /// <summary>
    /// A payload is optional here, since the request type supplies defaults. Each shrink step drops
    /// a tenth of the entries, but at least one: 50 entries lose 5, 45 lose 4, and 8 lose 1.
    /// Shrinking stops at a single entry.
    /// </summary>
    private static IReadOnlyList<T> Recent<T>(JsonElement? payload, Func<int, long, IReadOnlyList<T>> source)
    {
        var request = Optional<RecentRequest>(payload) ?? new();
        // The oldest entries go first when the answer would not fit in one frame.
        return Fit(source(request.Max, request.AfterSequence), l => l.Count > 1 ? [.. l.Skip(Math.Max(1, l.Count / 10))] : null);
    }

    /// <summary>
    /// A null tenant is looked up as the empty string, and the error then shows it as ''.
    /// </summary>
    private DeviceRegistration Registration(string? tenant) =>
        _store.FindRegistration(tenant ?? string.Empty)
        ?? throw new RequestException("NotFound", $"This computer is not registered for '{tenant}'.");

    /// <summary>The normalized taxpayer id, or null for the default PIN.</summary>
    private static string? Taxpayer(string? taxpayerId) =>
        string.IsNullOrWhiteSpace(taxpayerId)
            ? null
            : EtaTaxpayer.Normalize(taxpayerId) ?? throw new RequestException("Invalid", $"'{taxpayerId}' is not a tax registration number.");

    private AgentStatusDto Status()
    {
        // Read once, so the registration count and the device health describe the same list.
        var registrations = _store.Registrations;
        return new AgentStatusDto(
            DeviceSigning.AgentVersion,
            RuntimeInformation.ProcessArchitecture.ToString(),
            "Tray",
            Environment.UserName,
            StartedAt,
            registrations.Count,
            // The bridge listens as the agent started, whatever the settings file says since.
            _startupOptions.LocalBridgeEnabled,
            _startupOptions.LocalBridgePort,
            _device.Health(registrations),
            _inventory.Health(),
            _device.LastSignature,
            _events.Count);
    }

    private AgentSettingsDto Settings()
    {
        // CurrentValue gives the settings as currently loaded, unlike Status, which reports the
        // bridge settings from startup.
        var o = _options.CurrentValue;
        return new AgentSettingsDto(
            o.BackendBaseUrl,
            o.PollIntervalSeconds,
            o.MaxBatchSize,
            o.Pkcs11ModulePath,
            o.Pkcs11TokenSerial,
            o.Pkcs11TokenLabel,
            o.LocalBridgeEnabled,
            o.LocalBridgePort,
            // The bridge falls back to its built-in list when none is configured.
            o.AllowedOrigins.Length != 0 ? o.AllowedOrigins : LocalSignerBridge.DefaultAllowedOrigins,
            o.TrustedIssuers,
            o.FileLogLevel,
            o.CertificateExpiryWarningDays,
            // The console shows the default PIN's empty key as "default" and maps it back.
            [.. _store.PinTaxpayers.Select(k => k.Length == 0 ? "default" : k)],
            AgentPaths.SettingsFilePath,
            AgentPaths.LogDirectory,
            _environment.IsDevelopment());
    }

    /// <summary>The same rules and messages as the console's own check, applied to the fields given.</summary>
    private string? Validate(AgentSettingsUpdate update)
    {
        // A missing or blank URL is not checked here.
        if (!string.IsNullOrWhiteSpace(update.BackendBaseUrl))
        {
            if (!Uri.TryCreate(update.BackendBaseUrl!.Trim(), UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            {
                return "The backend URL must be an absolute https:// address.";
            }

            // Plain http passes only for a loopback host or when the host runs in Development.
            if (uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback && !_environment.IsDevelopment())
            {
                return "The backend URL must use HTTPS outside Development.";
            }
        }

        // The checks run in order and only the first problem is returned; a null field matches no
        // relational pattern, so only the values that were sent are range-checked. For example, a
        // poll interval of 4 gives the poll-interval message even if the batch size is also wrong.
        return update switch
        {
            { PollIntervalSeconds: < 5 or > 3600 } => "The poll interval must be between 5 and 3600 seconds.",
            { MaxBatchSize: < 1 or > 200 } => "The batch size must be between 1 and 200.",
            { CertificateExpiryWarningDays: < 1 or > 365 } => "The expiry warning must be between 1 and 365 days.",
            { FileLogLevel: { } level } when !LogLevels.Contains(level, StringComparer.OrdinalIgnoreCase) =>
                $"The file log level must be one of {string.Join(", ", LogLevels)}.",
            _ => null,
        };
    }

    /// <summary>Writes only the given fields into the "Agent" section, keeping the rest of the file.</summary>
    private OperationResultDto UpdateSettings(AgentSettingsUpdate update)
    {
        // Validation happens before any file access, so a rejected update leaves the file
        // untouched.
        if (Validate(update) is { } problem)
        {
            throw new RequestException("Invalid", problem);
        }

        // The file is read with comments skipped and trailing commas allowed, but it is written
        // back as plain JSON, so any comments are lost. A file whose top level is not an object is
        // replaced by a new root.
        var path = AgentPaths.SettingsFilePath;
        // Configuration keys ignore case, so the file's own spelling of a key is found and kept.
        var root = (File.Exists(path)
            ? JsonNode.Parse(File.ReadAllText(path), new JsonNodeOptions { PropertyNameCaseInsensitive = true },
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject
            : null) ?? new JsonObject(new JsonNodeOptions { PropertyNameCaseInsensitive = true });
        // A missing or non-object "Agent" section is replaced by an empty object before fields are
        // set.
        if (root[AgentOptions.SectionName] is not JsonObject agent)
        {
            root[AgentOptions.SectionName] = agent = new JsonObject(new JsonNodeOptions { PropertyNameCaseInsensitive = true });
        }

        // A null value leaves the existing entry as it is, so a field cannot be removed through
        // this path.
        void Set(string name, JsonNode? value)
        {
            if (value is not null)
            {
                agent[name] = value;
            }
        }

        Set(nameof(AgentOptions.BackendBaseUrl), update.BackendBaseUrl?.Trim());
        Set(nameof(AgentOptions.PollIntervalSeconds), update.PollIntervalSeconds);
        Set(nameof(AgentOptions.MaxBatchSize), update.MaxBatchSize);
        Set(nameof(AgentOptions.Pkcs11ModulePath), update.Pkcs11ModulePath?.Trim());
        // Stores the canonical spelling, for example "warning" is written as "Warning"; an absent
        // level is null and skipped.
        Set(nameof(AgentOptions.FileLogLevel), LogLevels.FirstOrDefault(l => string.Equals(l, update.FileLogLevel, StringComparison.OrdinalIgnoreCase)));
        Set(nameof(AgentOptions.CertificateExpiryWarningDays), update.CertificateExpiryWarningDays);
        // Entries are trimmed and blanks dropped; an array that ends up empty is still written,
        // which clears the list and lets the inspector accept any issuer.
        Set(nameof(AgentOptions.TrustedIssuers), update.TrustedIssuers is { } issuers
            ? JsonSerializer.SerializeToNode(issuers.Select(i => i.Trim()).Where(i => i.Length > 0).ToArray())
            : null);

        // Written aside under a name per call (concurrent updates must not share one) and moved over, so a failed write keeps the old settings.
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temporary, root.ToJsonString(Indented));
        // The move replaces the old file in one step, so readers see either the old or the new
        // settings.
        File.Move(temporary, path, overwrite: true);
        _logger.LogInformation("Settings written to {Path}.", path);
        return Result("Saved; restart the agent to apply the new settings.");
    }

    private static LogTailDto TailLog(int lines)
    {
        // A request for 5000 lines reads 2000, and 0 reads 1.
        var (file, tail, truncated) = ReadLogTail(Math.Clamp(lines, 1, MaxLogLines));
        // Oldest lines go first when the answer would not fit in one frame. Without a log file the name
        // is null despite the contract's type: the console shows null as "No log file yet".
        return Fit(new LogTailDto(file?.Name!, tail, truncated),
            d => d.Lines.Count > 1 ? d with { Lines = [.. d.Lines.Skip(Math.Max(1, d.Lines.Count / 10))], Truncated = true } : null);
    }

    /// <summary>The last lines of the newest agent log; no file gives none.</summary>
    private static (FileInfo? File, List<string> Lines, bool Truncated) ReadLogTail(int wanted)
    {
        var directory = new DirectoryInfo(AgentPaths.LogDirectory);
        // The newest file is chosen by last write time, with the larger name winning a tie.
        var file = directory.Exists
            ? directory.GetFiles("agent-*.log").OrderByDescending(f => f.LastWriteTimeUtc).ThenByDescending(f => f.Name).FirstOrDefault()
            : null;
        if (file is null)
        {
            return (null, [], false);
        }

        // The logger keeps appending meanwhile, so the file is opened for shared writing.
        using var reader = new StreamReader(new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        var tail = new Queue<string>();
        var truncated = false;
        while (reader.ReadLine() is { } line)
        {
            tail.Enqueue(line);
            if (tail.Count > wanted)
            {
                tail.Dequeue();
                truncated = true;
            }
        }

        return (file, [.. tail], truncated);
    }

    /// <summary>
    /// A failing tenant gets an entry with empty fields and its error message, so one broken server
    /// does not hide the others.
    /// </summary>
    private async Task<ServerConfigurationDto> ServerConfigurationAsync(CancellationToken ct) =>
        new(await PerTenantAsync(
            r => _device.GetConfigurationAsync(r, ct),
            (r, error) => new TenantConfigurationDto(r.Tenant, string.Empty, [], [], null, error),
            ct).ConfigureAwait(false));

    private async Task<ServerJobsDto> ServerJobsAsync(int take, CancellationToken ct)
    {
        var tenants = await PerTenantAsync(
            async r => new TenantJobsDto(r.Tenant, await _device.GetJobsAsync(r, take, ct).ConfigureAwait(false), null),
            (r, error) => new TenantJobsDto(r.Tenant, [], error),
            ct).ConfigureAwait(false);
        // The oldest jobs go first when the answer would not fit in one frame.
        return Fit(new ServerJobsDto(tenants), d => d.Tenants.Any(t => t.Jobs.Count > 0)
            ? new ServerJobsDto([.. d.Tenants.Select(t => t with { Jobs = [.. t.Jobs.Take(t.Jobs.Count * 3 / 4)] })])
            : null);
    }

    /// <summary>Asks the backend once per registration; a failing tenant is answered by its error, the others still answer.</summary>
    private async Task<IReadOnlyList<T>> PerTenantAsync<T>(
        Func<DeviceRegistration, Task<T>> ask, Func<DeviceRegistration, string, T> failed, CancellationToken ct) =>
        await Task.WhenAll(_store.Registrations.Select(async r =>
        {
            // The requests run concurrently, and WhenAll returns the results in registration
            // order.
            try
            {
                return await ask(r).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // Errors are caught only while not cancelled, so a cancelled call propagates
                // instead of becoming an error entry.
                return failed(r, ex.Message);
            }
        })).ConfigureAwait(false);

    /// <summary>Exercises the whole signing path: store, tokens, a verified test signature per certificate, the backend.</summary>
    private async Task<SelfTestDto> SelfTestAsync(CancellationToken ct)
    {
        // Each step adds a line starting with "OK " or "FAILED "; the overall result passes only
        // if every line is OK.
        var report = new List<string>();
        void Step(bool ok, string text) => report.Add((ok ? "OK " : "FAILED ") + text);

        IReadOnlyList<DeviceRegistration> registrations = [];
        try
        {
            // If either call throws, registrations stays empty, which later adds the "not
            // registered" failure as well.
            _store.Invalidate();
            registrations = _store.Registrations;
            Step(true, $"The agent store is readable ({registrations.Count} registration(s)).");
        }
        catch (Exception ex)
        {
            Step(false, $"The agent store could not be read: {ex.Message}");
        }

        try
        {
            await _inventory.ScanAsync(ct).ConfigureAwait(false);
            var health = _inventory.Health();
            // The scan passes only when the inventory recorded no scan error, even if tokens were
            // found.
            Step(health.LastScanError is null,
                $"Token scan: {health.TokensPresent} token(s) attached{(health.LastScanError is null ? "." : ": " + health.LastScanError)}");
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Step(false, $"Token scan: {ex.Message}");
        }

        // Every in-date certificate that names a taxpayer is tried; an issuer the computer does not
        // trust is shown in the line but does not stop the signature.
        var signable = _inventory.Certificates()
            .Where(c => c.State is not (CertificateState.Expired or CertificateState.NotYetValid or CertificateState.Revoked
                or CertificateState.Unreadable or CertificateState.NotUsable))
            .ToList();
        if (signable.Count == 0)
        {
            Step(false, "No certificate on this computer can sign ETA documents.");
        }

        foreach (var certificate in signable)
        {
            try
            {
                // The timestamp makes every test text different.
                var text = $"CalbeLor ETA Signing Agent self-test {DateTimeOffset.UtcNow:O}";
                // Signing runs on the thread pool; the token only stops it from starting, not a
                // signature already in progress.
                var signature = await Task.Run(() => _signer.Sign(text, certificate.Thumbprint), ct).ConfigureAwait(false);
                var cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(text)), detached: true);
                // The detached signature is decoded against the same UTF-8 bytes that were signed.
                cms.Decode(Convert.FromBase64String(signature));
                // verifySignatureOnly checks the signature itself but not the signer's chain, so
                // an untrusted issuer still passes here.
                cms.CheckSignature(verifySignatureOnly: true);
                var signer = cms.SignerInfos[0].Certificate?.Thumbprint;
                // The step is OK only if the embedded signer certificate has the expected
                // thumbprint; without an embedded certificate the step fails and the text says so.
                Step(string.Equals(signer, certificate.Thumbprint, StringComparison.OrdinalIgnoreCase),
                    $"Test signature with {certificate.Subject} ({certificate.State}) verified{(signer is null ? " without its certificate" : string.Empty)}.");
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                Step(false, $"Test signature with {certificate.Subject}: {ex.Message}");
            }
        }

        if (registrations.Count == 0)
        {
            Step(false, "This computer is not registered as a signing device for any company.");
        }

        foreach (var registration in registrations)
        {
            try
            {
                // Only whether the server answers matters; the configuration it returns is
                // discarded.
                await _device.GetConfigurationAsync(registration, ct).ConfigureAwait(false);
                Step(true, $"The CalbeLor server for {registration.Tenant} answered ({registration.BackendBaseUrl}).");
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                Step(false, $"The CalbeLor server for {registration.Tenant}: {ex.Message}");
            }
        }

        return new SelfTestDto(report.All(line => line.StartsWith("OK ", StringComparison.Ordinal)), string.Join(Environment.NewLine, report));
    }

    /// <summary>The agent's state and log for a support case, every section passed through the redactor.</summary>
    private DiagnosticsBundleDto CollectDiagnostics()
    {
        // The state is captured once; each Build attempt re-redacts the same text with smaller
        // limits.
        var status = Json(Status());
        var settings = Json(Settings());
        var tokens = Json(_inventory.Tokens());
        var certificates = Json(_inventory.Certificates());
        var (_, log, _) = ReadLogTail(MaxLogLines);

        DiagnosticsBundleDto Build(int recent, int logLines)
        {
            // The redaction count restarts at zero for every attempt, so the bundle reports only
            // the redactions in its final sections.
            var count = 0;
            DiagnosticsSectionDto Section(string name, string text) => new(name, SecretRedactor.Redact(text, n => count += n));
            List<DiagnosticsSectionDto> sections =
            [
                Section("status.json", status),
                Section("settings.json", settings),
                Section("tokens.json", tokens),
                Section("certificates.json", certificates),
                Section("activity.json", Json(_activity.Recent(recent))),
                Section("security-events.json", Json(_events.Recent(recent))),
                Section("agent-log.txt", string.Join(Environment.NewLine, log.Skip(Math.Max(0, log.Count - logLines)))),
            ];
            return new DiagnosticsBundleDto(DateTimeOffset.UtcNow, sections, count);
        }

        // One frame carries the bundle: the log shrinks first, down to the lists' length, then they
        // take turns, so full activity lists do not leave the bundle without a log.
        var recent = 200;
        var lines = log.Count;
        var bundle = Build(recent, lines);
        // Example with a 2000-line log: lines fall by quarters, 2000, 1500, 1125 and on to 199.
        // Then recent halves to 100, lines drop to 83, recent goes to 50, and so on. The loop ends
        // once the bundle fits or there is no log left and recent is 1, and it may then return a
        // bundle that still does not fit.
        while (!Fits(bundle) && (lines > 0 || recent > 1))
        {
            if (lines > recent)
            {
                lines = lines * 3 / 4;
            }
            else
            {
                recent /= 2;
            }

            bundle = Build(recent, lines);
        }

        return bundle;
    }

    private static string Json(object value) => JsonSerializer.Serialize(value, Indented);

    /// <summary>
    /// Measures the whole success envelope with the pipe's own JSON options, serializing it on
    /// every check.
    /// </summary>
    private static bool Fits<T>(T value) =>
        JsonSerializer.SerializeToUtf8Bytes(ControlResponse.Success(value), PipeFraming.JsonOptions).Length <= ControlPipe.MaxMessageBytes;

    /// <summary>Shrinks an answer until it fits in one frame, or until it cannot shrink further.</summary>
    private static T Fit<T>(T value, Func<T, T?> shrink) where T : class
    {
        while (!Fits(value) && shrink(value) is { } smaller)
        {
            value = smaller;
        }

        return value;
    }
}
