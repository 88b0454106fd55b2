/*
 * Holds the agent's settings as bound from the "Agent" configuration section, each with a default
 * for when the file omits it. It also reads the origin allow-list the installer writes to the
 * machine registry. ParseOriginList turns that raw string into a cleaned, de-duplicated list, or
 * null when nothing usable remains.
 */
namespace CalbeLor.EtaSigningAgent;

public sealed class AgentOptions
{
    /// <summary>
    /// UpdateSettings in ControlPipeServer writes into the section of this name, so it must match
    /// the configuration binding.
    /// </summary>
    public const string SectionName = "Agent";

    public string BackendBaseUrl { get; set; } = string.Empty;
    public string Tenant { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public int PollIntervalSeconds { get; set; } = 15;
    public int MaxBatchSize { get; set; } = 20;
    public string CertificateThumbprint { get; set; } = string.Empty;
    public string CertificateSubject { get; set; } = string.Empty;
    public string StoreLocation { get; set; } = "CurrentUser"; // or LocalMachine
    public string TokenPin { get; set; } = string.Empty;
    public string Pkcs11ModulePath { get; set; } = string.Empty;
    public string Pkcs11TokenSerial { get; set; } = string.Empty;
    public string Pkcs11TokenLabel { get; set; } = string.Empty;
    public bool LocalBridgeEnabled { get; set; } = true;
    public int LocalBridgePort { get; set; } = 47810;
    /// <summary>
    /// An empty AllowedOrigins makes Settings report the bridge's built-in list; an empty
    /// TrustedIssuers makes CertificateInspector accept any issuer.
    /// </summary>
    public string[] AllowedOrigins { get; set; } = [];
    public string[] TrustedIssuers { get; set; } = [];
    public int CertificateExpiryWarningDays { get; set; } = 30;
    /// <summary>
    /// CertificateInspector compares this ignoring case, and any value it does not recognise means
    /// online checking.
    /// </summary>
    public string RevocationCheck { get; set; } = "Online"; // Online | Offline | NoCheck
    public string FileLogLevel { get; set; } = "Information";

    /// <summary>
    /// If the key or value is missing, or the value is not a single string, `as string` yields null
    /// and ReadInstallerAllowedOrigins returns null.
    /// </summary>
    internal const string InstallerRegistryKey = @"HKEY_LOCAL_MACHINE\Software\CalbeLor\EtaSigningAgent";

    /// <summary>
    /// Allow-list written by the installer into the machine registry.
    /// </summary>
    public static string[]? ReadInstallerAllowedOrigins()
        => ParseOriginList(Microsoft.Win32.Registry.GetValue(InstallerRegistryKey, "AllowedOrigins", null) as string);

    /// <summary>
    /// Entries may be split by ';', ',' or spaces. A trailing slash is removed, so an origin
    /// written with and without one counts once. Relative entries and schemes other than http/https
    /// are dropped, and the first spelling of a case-insensitive duplicate is kept.
    /// </summary>
    internal static string[]? ParseOriginList(string? value)
    {
        var origins = (value ?? string.Empty)
            .Split([';', ',', ' '], StringSplitOptions.RemoveEmptyEntries).Select(origin => origin.Trim())
            .Select(origin => origin.TrimEnd('/'))
            .Where(origin => Uri.TryCreate(origin, UriKind.Absolute, out var url)
                && (url.Scheme is "https" or "http"))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Returns null rather than an empty array, so callers see "nothing configured" the same
        // way whether the value is missing, empty or has no valid entries.
        return origins.Length > 0 ? origins : null;
    }
}
