namespace CalbeLor.EtaSigningAgent.Admin.Services;

/// <summary>Settings the start code gives the pages: refresh interval, the web app's alerts page, and where updates are read.</summary>
public sealed record ConsoleOptions(int RefreshSeconds, string WebSecurityAlertsUrl, string UpdateCatalogUrl);

/// <summary>The canonical state a status badge renders.</summary>
public enum IndicatorState
{
    Unknown,
    Ok,
    Info,
    Warning,
    Error,
}
