using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using CalbeLor.EtaSigningAgent.Contracts;
using Microsoft.Extensions.Logging;

namespace CalbeLor.EtaSigningAgent.ControlChannel;

/// <summary>
/// The agent's view of the device: the tokens currently attached and the certificates they hold.
/// 
/// Discovery runs off the caller's thread, one provider at a time; a provider that fails is
/// reported as a partial scan and never wedges the service.
/// </summary>
public sealed class TokenInventory
{
    private readonly IReadOnlyList<ITokenProvider> _providers;
    private readonly CertificateInspector _inspector;
    private readonly SecureAgentStore _store;
    private readonly ActivityFeed _activity;
    private readonly ILogger<TokenInventory> _logger;
    private readonly string _aliasesPath;

    private readonly Lock _lock = new();
    /// <summary>
    /// Token ids are matched exactly. Thumbprints below are matched ignoring case, because hex may
    /// come in either case.
    /// </summary>
    private readonly Dictionary<string, TokenRecord> _tokens = new(StringComparer.Ordinal);
    private Dictionary<string, CertificateDto> _certificates = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, AliasEntry>? _aliases;
    /// <summary>
    /// Held from reading the aliases to swapping the cache, so concurrent edits apply one after
    /// the other and never share the temporary file.
    /// </summary>
    private readonly Lock _aliasWrite = new();

    public TokenInventory(
        IEnumerable<ITokenProvider> providers,
        CertificateInspector inspector,
        SecureAgentStore store,
        ActivityFeed activity,
        ILogger<TokenInventory> logger)
        : this(providers, inspector, store, activity, logger, AgentPaths.TokenAliasesPath)
    {
    }

    internal TokenInventory(
        IEnumerable<ITokenProvider> providers,
        CertificateInspector inspector,
        SecureAgentStore store,
        ActivityFeed activity,
        ILogger<TokenInventory> logger,
        string aliasesPath)
    {
        // Copied once, so the set and order of providers stay fixed for the life of the inventory.
        _providers = [.. providers];
        _inspector = inspector;
        _store = store;
        _activity = activity;
        _logger = logger;
        _aliasesPath = aliasesPath;
    }

    /// <summary>
    /// A stable identifier for a physical device (provider, library, serial and label) so that
    /// reinserting the same token keeps its identity and inserting a different one does not.
    /// </summary>
    internal static string StableId(string provider, string? modulePath, string? serial, string? label)
    {
        // Module path, serial and label are trimmed and upper-cased, so " ab12 " and "AB12" give
        // the same identity. The provider name is used as given, and a missing part becomes an
        // empty field, so the "|" separators keep the fields apart.
        var basis = string.Join(
            '|',
            provider,
            modulePath?.Trim().ToUpperInvariant() ?? string.Empty,
            serial?.Trim().ToUpperInvariant() ?? string.Empty,
            label?.Trim().ToUpperInvariant() ?? string.Empty);
        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(basis));
        // The identifier keeps the first 8 bytes of the SHA-256 hash as 16 lowercase hex
        // characters, prefixed "tok-" for PKCS#11 tokens and "store-" for everything else, e.g.
        // "tok-" followed by 16 hex digits.
        return (provider == "PKCS#11" ? "tok" : "store") + "-" + Convert.ToHexStringLower(hash.AsSpan(0, 8));
    }

    public DateTimeOffset? LastScanAt
    {
        get { lock (_lock) { return _lastScanAt; } }
    }

    private DateTimeOffset? _lastScanAt;
    private string? _lastScanError;
    /// <summary>
    /// Holds one permit, so at most one scan runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _scanGate = new(1, 1);

    /// <summary>
    /// Enumerates tokens and certificates. Safe to call repeatedly; returns the certificates found
    /// and turns device changes into human-readable activity entries.
    /// </summary>
    public async Task<IReadOnlyList<ReportedCertificate>> ScanAsync(CancellationToken ct)
    {
        // Scans are serialized: each one produces a COMPLETE picture, and two overlapping scans
        // could otherwise revert the certificate set to an older one.
        await _scanGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
        var found = new List<(ITokenProvider Provider, DiscoveredToken Token)>();
        var succeeded = new HashSet<ITokenProvider>();
        var errors = new List<string>();

        foreach (var provider in _providers)
        {
            try
            {
                // Discovery runs on the thread pool because provider libraries block. The token
                // only stops a run that has not started yet, and a cancellation is rethrown rather
                // than counted as a provider failure.
                var tokens = await Task.Run(provider.Discover, ct).ConfigureAwait(false);
                found.AddRange(tokens.Select(t => (provider, t)));
                succeeded.Add(provider);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning("Token discovery through {Provider} failed ({Error}).", provider.Name, ex.Message);
                errors.Add($"{provider.Name}: {ex.Message}");
            }
            catch (OperationCanceledException)
            {
                // The finally block below is never reached, so what earlier providers found is
                // disposed here.
                foreach (var certificate in found.SelectMany(f => f.Token.Certificates))
                {
                    certificate.Dispose();
                }
                throw;
            }
        }

        // A token can expose BOTH a PKCS#11 slot and the certificate stores it mirrors. A store
        // entry whose certificates are all on a PKCS#11 token is dropped, so those certificates
        // come only from the library.
        var onTokens = found
            .Where(f => f.Provider.Name == "PKCS#11")
            .SelectMany(f => f.Token.Certificates.Select(c => c.Thumbprint))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Iterates a copy because matching entries are removed from found inside the loop.
        foreach (var entry in found.ToList())
        {
            if (entry.Provider.Name == "PKCS#11")
            {
                continue;
            }

            // The Count check keeps certificate-less store entries, because All on an empty list
            // is true and would otherwise drop them.
            if (entry.Token.Certificates.Count > 0 && entry.Token.Certificates.All(c => onTokens.Contains(c.Thumbprint)))
            {
                found.Remove(entry);
                // Dropped entries are no longer in found, so the finally block below would never
                // dispose their certificates. They are disposed here instead.
                foreach (var certificate in entry.Token.Certificates)
                {
                    certificate.Dispose();
                }
            }
        }

        var reported = new Dictionary<string, ReportedCertificate>(StringComparer.OrdinalIgnoreCase);
        var certDtos = new Dictionary<string, CertificateDto>(StringComparer.OrdinalIgnoreCase);
        var now = DateTimeOffset.UtcNow;
        var changes = new List<string>();

        try
        {
        lock (_lock)
        {
            // --- tokens ---
            var onIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (provider, token) in found)
            {
                var id = StableId(provider.Name, token.ModulePath, token.Serial, token.Label);
                // Two discovered entries with the same identity in one scan: only the first
                // updates the record, and the rest are skipped.
                if (!onIds.Add(id))
                {
                    continue;
                }

                if (!_tokens.TryGetValue(id, out var record))
                {
                    record = _tokens[id] = new TokenRecord(id, provider, token, now);
                    changes.Add($"Token {Display(record)} detected.");
                }
                else
                {
                    if (record.Presence == TokenPresence.Removed)
                    {
                        record.ReinsertCount++;
                        changes.Add($"Token {Display(record)} reinserted.");
                    }
                    record.Token = token;
                    record.Presence = TokenPresence.Present;
                    record.LastSeen = now;
                }

                // Thumbprints and taxpayer ids are replaced on every scan, so they always reflect
                // the latest contents of the token.
                record.Thumbprints = [.. token.Certificates.Select(c => c.Thumbprint)];
                record.TaxpayerIds = [.. token.Certificates
                    .Select(EtaTaxpayer.Of)
                    .OfType<string>()
                    .Distinct(StringComparer.Ordinal)];
            }

            foreach (var record in _tokens.Values)
            {
                // Only a successful scan of that token's provider is evidence it is gone.
                if (record.Presence == TokenPresence.Present && !onIds.Contains(record.Id) && succeeded.Contains(record.Provider))
                {
                    record.Presence = TokenPresence.Removed;
                    changes.Add($"Token {Display(record)} removed.");
                }
            }
        }

            // --- certificates ---
            foreach (var (provider, token) in found)
            {
                var tokenId = StableId(provider.Name, token.ModulePath, token.Serial, token.Label);
                var hardware = provider.Name == "PKCS#11";
                foreach (var certificate in token.Certificates)
                {
                    // A certificate seen on several tokens is inspected once, attributed to the
                    // first token that exposes it. The TryAdd below keeps the first report in the
                    // same way.
                    if (!certDtos.ContainsKey(certificate.Thumbprint))
                    {
                        certDtos[certificate.Thumbprint] = _inspector.Inspect(
                            certificate,
                            provider.Name,
                            tokenId,
                            hardware ? token.Label : null,
                            hardware ? token.Serial : null);
                    }

                    reported.TryAdd(certificate.Thumbprint, Report(
                        certificate,
                        hardware && !string.IsNullOrEmpty(token.Label) ? token.Label : null,
                        hardware && !string.IsNullOrEmpty(token.Serial) ? token.Serial : null));
                }
            }
        }
        finally
        {
            // Every discovered certificate is disposed once the scan has read it. Only the DTOs
            // and reports, built from values read before this point, outlive the scan.
            foreach (var (_, token) in found)
            {
                foreach (var certificate in token.Certificates)
                {
                    certificate.Dispose();
                }
            }
        }

        lock (_lock)
        {
            // A certificate missing from this scan is carried over only when its Source names a
            // provider that failed this time. If the provider succeeded, or no provider has that
            // name, the certificate disappears.
            foreach (var previous in _certificates.Values)
            {
                if (certDtos.ContainsKey(previous.Thumbprint))
                {
                    continue;
                }
                // A certificate whose provider failed this scan is kept from the previous scan. The
                // failure is already surfaced (lastScanError), not hidden.
                var provider = _providers.FirstOrDefault(p => p.Name == previous.Source);
                if (provider is not null && !succeeded.Contains(provider))
                {
                    certDtos[previous.Thumbprint] = previous;
                }
            }

            // The whole dictionary is swapped under the lock, so readers see either the previous
            // set or the new one, never a mix.
            _certificates = certDtos;
            _lastScanAt = now;
            _lastScanError = errors.Count == 0 ? null : string.Join("; ", errors);
        }

        // Activity is recorded after the lock is released, so the feed is never called while the
        // inventory lock is held.
        foreach (var message in changes)
        {
            _activity.Record(ActivityKind.DeviceChanged, message);
        }

        // found.Count counts entries after duplicate store entries are dropped, but before
        // identical identities are merged.
        _activity.Record(
            ActivityKind.DeviceChanged,
            $"Scan found {found.Count} token(s) and {certDtos.Count} certificate(s).",
            result: errors.Count == 0 ? "OK" : "Partial");

            return [.. reported.Values];
        }
        finally
        {
            _scanGate.Release();
        }
    }

    public IReadOnlyList<TokenDto> Tokens()
    {
        var aliases = LoadAliases();
        // Taxpayer ids are compared here in their normalized form, via EtaTaxpayer.Normalize.
        var pinKeys = _store.PinTaxpayers.ToHashSet(StringComparer.Ordinal);
        // The empty string is the fallback PIN: it covers every taxpayer that has none of its own.
        var hasDefault = pinKeys.Contains(string.Empty);
        lock (_lock)
        {
            var result = new List<TokenDto>();
            // Tokens are listed in TokenPresence declaration order, then by label ignoring case.
            result.AddRange(_tokens.Values
                .OrderBy(t => t.Presence)
                .ThenBy(t => t.Token.Label, StringComparer.OrdinalIgnoreCase)
                .Select(t =>
                {
                    aliases.TryGetValue(t.Id, out var alias);
                    return new TokenDto(
                        t.Id,
                        t.Provider.Name,
                        t.Token.ModulePath,
                        t.Token.Label,
                        t.Token.Serial,
                        t.Token.Manufacturer,
                        t.Token.Model,
                        alias?.Alias,
                        alias?.Description,
                        t.Presence,
                        t.FirstSeen,
                        t.LastSeen,
                        t.ReinsertCount,
                        // Only PKCS#11 tokens are reported here; for other providers this is null.
                        t.Provider.Name != "PKCS#11"
                            ? null
                            : hasDefault || t.TaxpayerIds.Any(id => pinKeys.Contains(EtaTaxpayer.Normalize(id) ?? string.Empty)),
                        t.TaxpayerIds,
                        t.Thumbprints,
                        t.LastTest);
                }));
            return result;
        }
    }

    public IReadOnlyList<CertificateDto> Certificates()
    {
        lock (_lock)
        {
            var result = new List<CertificateDto>();
            result.AddRange(_certificates.Values.OrderBy(c => c.NotAfter));
            return result;
        }
    }

    public TokenHealthDto Health()
    {
        lock (_lock)
        {
            var certificates = _certificates.Values.ToList();
            return new TokenHealthDto(
                _lastScanAt,
                _tokens.Values.Count(t => t.Presence == TokenPresence.Present),
                certificates.Count(c => c.State is CertificateState.Valid or CertificateState.ExpiringSoon or CertificateState.Read),
                certificates.Count(c => c.State == CertificateState.ExpiringSoon),
                certificates.Count(c => c.State is CertificateState.Expired or CertificateState.NotYetValid or CertificateState.Revoked or CertificateState.Unreadable),
                _lastScanError);
        }
    }

    /// <summary>
    /// Looks the token up under the lock, but signs OUTSIDE it: a vendor library can take seconds
    /// and must never stall every status request meanwhile. The per-token gate keeps two tests of
    /// the same token from overlapping.
    /// </summary>
    public async Task<TokenTestResultDto?> TestAsync(string tokenId, CancellationToken ct)
    {
        TokenRecord? record;
        lock (_lock)
        {
            _tokens.TryGetValue(tokenId, out record);
        }

        if (record is null)
        {
            return null;
        }

        // Tests of different tokens run in parallel. Only tests of the same token wait for each
        // other here.
        await record.Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            TokenTestResultDto result;
            if (record.Presence != TokenPresence.Present)
            {
                result = new TokenTestResultDto(DateTimeOffset.UtcNow, false, "The token is not attached.", []);
            }
            else
            {
                var outcome = await Task.Run(() => record.Provider.Test(record.Token, record.TaxpayerIds), ct).ConfigureAwait(false);
                result = new TokenTestResultDto(DateTimeOffset.UtcNow, outcome.Succeeded, outcome.Summary, outcome.Steps);
            }

            // LastTest is written under the lock because Tokens() reads it under the same lock.
            lock (_lock)
            {
                record.LastTest = result;
            }

            _activity.Record(ActivityKind.TokenTested, $"Token {Display(record)}: {result.Summary}", result: result.Succeeded ? "OK" : "Failed");
            return result;
        }
        finally
        {
            record.Gate.Release();
        }
    }

    public bool SetAlias(string tokenId, string? alias, string? description)
    {
        // Only known tokens get an alias.
        lock (_lock)
        {
            if (!_tokens.ContainsKey(tokenId))
            {
                return false;
            }
        }

        using var writing = _aliasWrite.EnterScope();
        // Edits go into a copy, because the cached dictionary may be enumerated by readers. The
        // copy replaces the cache only after the file has been written. An unreadable file
        // throws here rather than being overwritten by the edit alone.
        var aliases = new Dictionary<string, AliasEntry>(LoadAliases(throwIfUnreadable: true), StringComparer.Ordinal);

        alias = Clean(alias, 64);
        description = Clean(description, 256);

        if (alias is null && description is null)
        {
            aliases.Remove(tokenId);
        }
        else
        {
            aliases[tokenId] = new AliasEntry(alias, description);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_aliasesPath)!);
        // Writing to a temporary file and then moving it over the target means an interrupted
        // write leaves the previous file in place, not a truncated one.
        var tmp = _aliasesPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(aliases, AliasJson));
        File.Move(tmp, _aliasesPath, overwrite: true);

        lock (_lock)
        {
            // If the write or the move throws, this line is not reached, so the cache keeps its
            // previous contents.
            _aliases = aliases;
        }

        return true;
    }

    private Dictionary<string, AliasEntry> LoadAliases(bool throwIfUnreadable = false)
    {
        lock (_lock)
        {
            if (_aliases is not null)
            {
                return _aliases;
            }
        }

        Dictionary<string, AliasEntry> loaded;
        try
        {
            loaded = File.Exists(_aliasesPath)
                ? JsonSerializer.Deserialize<Dictionary<string, AliasEntry>>(File.ReadAllText(_aliasesPath), AliasJson) ?? []
                : [];
        }
        catch (Exception ex) when (!throwIfUnreadable && ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Unreadable aliases are a cosmetic loss, not an operational one. They are never replaced
            // silently, though: losing them is a problem the operator must be able to diagnose.
            _logger.LogWarning("Token aliases could not be read ({Error}).", ex.GetType().Name);
            // The empty set is not cached, so the next read tries the file again.
            return [];
        }

        lock (_lock)
        {
            // Another thread may have loaded the aliases while the file was read outside the lock.
            // The first dictionary stored wins, and every caller returns the same instance.
            return _aliases ??= new Dictionary<string, AliasEntry>(loaded, StringComparer.Ordinal);
        }
    }

    private static string? Clean(string? value, int max)
    {
        var v = value?.Trim();
        if (string.IsNullOrEmpty(v))
        {
            return null;
        }

        // Control characters are removed after trimming, and the result is then cut to max
        // characters. For example, a 70-character alias keeps its first 64.
        v = new string(v.Where(c => !char.IsControl(c)).ToArray());
        return v.Length <= max ? v : v[..max];
    }

    /// <summary>
    /// Quotes the label and adds the serial when there is one, e.g. 'X' (serial 1234).
    /// </summary>
    private static string Display(TokenRecord record) =>
        string.IsNullOrEmpty(record.Token.Serial) ? $"'{record.Token.Label}'" : $"'{record.Token.Label}' (serial {record.Token.Serial})";

    /// <summary>
    /// NotBefore and NotAfter are local-time values. They are wrapped with the local offset and
    /// then converted to UTC.
    /// </summary>
    private static ReportedCertificate Report(X509Certificate2 certificate, string? label, string? serial) =>
        new(
            certificate.Thumbprint,
            certificate.Subject,
            certificate.Issuer,
            certificate.SerialNumber,
            EtaTaxpayer.Of(certificate),
            new DateTimeOffset(certificate.NotBefore).ToUniversalTime(),
            new DateTimeOffset(certificate.NotAfter).ToUniversalTime(),
            label,
            serial);

    private static readonly JsonSerializerOptions AliasJson = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private sealed record AliasEntry(string? Alias, string? Description);

    private sealed class TokenRecord(string id, ITokenProvider provider, DiscoveredToken token, DateTimeOffset seen)
    {
        public string Id { get; } = id;
        public ITokenProvider Provider { get; } = provider;
        public DiscoveredToken Token { get; set; } = token;
        public TokenPresence Presence { get; set; }
        public DateTimeOffset FirstSeen { get; } = seen;
        public DateTimeOffset LastSeen { get; set; } = seen;
        public int ReinsertCount { get; set; }
        public List<string> Thumbprints { get; set; } = [];
        public List<string> TaxpayerIds { get; set; } = [];
        public TokenTestResultDto? LastTest { get; set; }
        /// <summary>
        /// Per-token gate with a single permit, so tests of the same token never overlap.
        /// </summary>
        public SemaphoreSlim Gate { get; } = new(1, 1);
    }
}
