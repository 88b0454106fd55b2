using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace CalbeLor.EtaSigningAgent;

/// <summary>
/// The agent's registrations and token PINs, in one JSON file; device secrets and PINs are
/// encrypted for the current user with DPAPI. Cached in memory until <see cref="Invalidate"/>.
/// </summary>
public sealed class SecureAgentStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly ILogger<SecureAgentStore> _logger;
    private readonly string _path;
    private readonly Lock _lock = new();
    private StoreFile? _cache;

    public SecureAgentStore(ILogger<SecureAgentStore> logger)
    {
        _logger = logger;
        _path = AgentPaths.StorePath;
    }

    public void Invalidate()
    {
        lock (_lock)
        {
            _cache = null;
        }
    }

    public IReadOnlyList<DeviceRegistration> Registrations
    {
        get
        {
            lock (_lock)
            {
                return [.. Load().Registrations.Select(r => r with { DeviceSecret = Unprotect(r.DeviceSecret) })];
            }
        }
    }

    public DeviceRegistration? FindRegistration(string tenant) =>
        Registrations.FirstOrDefault(r => string.Equals(r.Tenant, tenant, StringComparison.OrdinalIgnoreCase));

    /// <summary>Adds the registration, replacing one for the same tenant.</summary>
    public void SaveRegistration(DeviceRegistration registration) => Update(file =>
    {
        file.Registrations.RemoveAll(r => string.Equals(r.Tenant, registration.Tenant, StringComparison.OrdinalIgnoreCase));
        file.Registrations.Add(registration with { DeviceSecret = Protect(registration.DeviceSecret) });
        return true;
    });

    public bool RemoveRegistration(string tenant) => Update(file =>
        file.Registrations.RemoveAll(r => string.Equals(r.Tenant, tenant, StringComparison.OrdinalIgnoreCase)) > 0);

    /// <summary>Stores the PIN for a taxpayer, or the default PIN when none is named.</summary>
    public void SetPin(string? taxpayerId, string pin) => Update(file =>
    {
        file.Pins[PinKey(taxpayerId)] = Protect(pin);
        return true;
    });

    public bool ClearPin(string? taxpayerId) => Update(file => file.Pins.Remove(PinKey(taxpayerId)));

    /// <summary>The taxpayer's own PIN, else the default PIN, else null.</summary>
    public string? GetPin(string? taxpayerId)
    {
        var key = string.IsNullOrWhiteSpace(taxpayerId) ? string.Empty : EtaTaxpayer.Normalize(taxpayerId) ?? string.Empty;
        lock (_lock)
        {
            var pins = Load().Pins;
            return pins.TryGetValue(key, out var pin) || pins.TryGetValue(string.Empty, out pin) ? Unprotect(pin) : null;
        }
    }

    /// <summary>The taxpayers with a stored PIN, "" standing for the default PIN, sorted.</summary>
    public IReadOnlyList<string> PinTaxpayers
    {
        get
        {
            lock (_lock)
            {
                return [.. Load().Pins.Keys.OrderBy(k => k, StringComparer.Ordinal)];
            }
        }
    }

    private static string PinKey(string? taxpayerId) =>
        string.IsNullOrWhiteSpace(taxpayerId)
            ? string.Empty
            : EtaTaxpayer.Normalize(taxpayerId)
                ?? throw new ArgumentException($"'{taxpayerId}' is not a tax registration number.", nameof(taxpayerId));

    private bool Update(Func<StoreFile, bool> change)
    {
        lock (_lock)
        {
            // Always from the file, so a change made by another agent process is not overwritten.
            _cache = null;
            var file = Load();
            if (!change(file))
            {
                return false;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Written aside and moved over, so a crash mid-write leaves the previous file intact.
            var temporary = _path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(file, JsonOptions));
            File.Move(temporary, _path, overwrite: true);
            return true;
        }
    }

    private StoreFile Load()
    {
        if (_cache is not null)
        {
            return _cache;
        }

        if (!File.Exists(_path))
        {
            return _cache = new StoreFile();
        }

        try
        {
            return _cache = JsonSerializer.Deserialize<StoreFile>(File.ReadAllText(_path), JsonOptions) ?? new StoreFile();
        }
        catch (JsonException ex)
        {
            // A damaged file is moved aside, not overwritten by the next change: the operator must re-register, and the log says why.
            File.Move(_path, _path + ".damaged", overwrite: true);
            _logger.LogError(ex, "The agent store {Path} is damaged; it was moved to {Damaged} and is read as empty.", _path, _path + ".damaged");
            return _cache = new StoreFile();
        }
    }

    private static string Protect(string value) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));

    private static string Unprotect(string value) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));

    private sealed class StoreFile
    {
        /// <summary>Each DeviceSecret here is the DPAPI-protected form.</summary>
        public List<DeviceRegistration> Registrations { get; set; } = [];

        public Dictionary<string, string> Pins { get; set; } = new(StringComparer.Ordinal);
    }
}
