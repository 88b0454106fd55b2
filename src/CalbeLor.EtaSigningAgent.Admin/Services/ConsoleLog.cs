using System.IO;
using CalbeLor.EtaSigningAgent.Contracts;

namespace CalbeLor.EtaSigningAgent.Admin.Services;

/// <summary>The console's own log: one file a day under the user's local application data.</summary>
public static class ConsoleLog
{
    private static readonly object Gate = new();

    public static string Directory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalbeLor", "EtaSigningAgent.Admin", "logs");

    /// <summary>Appends one redacted line; a log that cannot be written is given up silently, since logging must never break the console.</summary>
    public static void Write(string level, string message, Exception? exception = null)
    {
        try
        {
            var line = $"{DateTimeOffset.Now:O} [{level.ToLowerInvariant()}] {SecretRedactor.Redact(message)}";
            if (exception is not null)
            {
                line += Environment.NewLine + SecretRedactor.Redact(exception.ToString());
            }

            lock (Gate)
            {
                System.IO.Directory.CreateDirectory(Directory);
                File.AppendAllText(Path.Combine(Directory, $"console-{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine);
            }
        }
        catch (Exception)
        {
        }
    }
}
