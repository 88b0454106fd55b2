namespace CalbeLor.EtaSigningAgent.Admin.Services;

/// <summary>Settings the start code gives the pages: refresh interval, the web app's alerts page, where updates are read,
/// and the web app's ETA settings that the read-only configuration pages point to.</summary>
public sealed record ConsoleOptions(int RefreshSeconds, string WebSecurityAlertsUrl, string UpdateCatalogUrl, string WebConfigurationUrl);

/// <summary>The canonical state a status badge renders.</summary>
public enum IndicatorState
{
    Unknown,
    Ok,
    Info,
    Warning,
    Error,
}
