namespace CalbeLor.EtaSigningAgent;

/// <summary>
/// Where the agent keeps its files. Each path is computed on every read, so a process that changes
/// its profile variables (tests do) before first use gets its own folder.
/// </summary>
public static class AgentPaths
{
    /// <summary>Per-user data; under Mono this is $XDG_DATA_HOME or ~/.local/share.</summary>
    private static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalbeLor", "EtaSigningAgent");

    public static string LogDirectory => Path.Combine(DataDirectory, "logs");

    public static string TokenAliasesPath => Path.Combine(DataDirectory, "token-aliases.json");

    public static string StorePath => Path.Combine(DataDirectory, "agent-store.json");

    /// <summary>The settings file the host reads, beside the executable.</summary>
    public static string SettingsFilePath => Path.Combine(AppContext.BaseDirectory, "appsettings.json");
}
