using System.IO;
using System.Text.Json;

namespace CalbeLor.EtaSigningAgent.Admin.Services;

/// <summary>What the console remembers per user between starts.</summary>
public sealed class UiPreferences
{
    public string Theme { get; set; } = "System";
    public string? LastPage { get; set; }
}

public interface IUiPreferencesStore
{
    UiPreferences Current { get; }
    void Save();
}

/// <summary>Keeps <see cref="UiPreferences"/> as JSON under the user's local application data.</summary>
public sealed class UiPreferencesStore : IUiPreferencesStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalbeLor", "EtaSigningAgent.Admin", "preferences.json");

    public UiPreferencesStore()
    {
        // A missing or damaged file just means the defaults.
        try { Current = JsonSerializer.Deserialize<UiPreferences>(File.ReadAllText(_path), Json) ?? new(); }
        catch (Exception) { Current = new(); }
    }

    public UiPreferences Current { get; }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(Current, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ConsoleLog.Write("Warning", "The console preferences could not be saved.", ex);
        }
    }
}
