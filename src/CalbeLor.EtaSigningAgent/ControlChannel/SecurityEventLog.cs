using System.Globalization;
using CalbeLor.EtaSigningAgent.Contracts;
using Microsoft.Extensions.Logging;

namespace CalbeLor.EtaSigningAgent.ControlChannel;

/// <summary>
/// Threat-model-enforcement recordings the user can inspect after the fact — peer-credential
/// rejections, challenge mismatches, admin actions. In memory, backed by a log file.
/// </summary>
public sealed class SecurityEventLog
{
    private readonly ILogger<SecurityEventLog> _logger;
    private readonly Lock _lock = new();
    private readonly LinkedList<SecurityEventDto> _events = new();
    private readonly string? _filePath;
    private readonly int _capacity;
    private long _sequence;

    public SecurityEventLog(ILogger<SecurityEventLog> logger)
        : this(logger, Path.Combine(AgentPaths.LogDirectory, "security-events.log"))
    {
    }

    internal SecurityEventLog(ILogger<SecurityEventLog> logger, string filePath, int capacity = 500)
    {
        _logger = logger;
        _filePath = filePath;
        _capacity = capacity;
    }

    /// <summary>Current number of retained events.</summary>
    public int Count
    {
        get { lock (_lock) return _events.Count; }
    }

    public void Record(SecurityEventKind kind, string detail, string? clientUser = null, int? clientProcessId = null, string? operation = null)
    {
        SecurityEventDto entry;
        lock (_lock)
        {
            // The sequence is taken under the lock, so numbers rise with list order and Recent can
            // page with afterSequence.
            entry = new SecurityEventDto(++_sequence, DateTimeOffset.UtcNow, kind, clientUser, clientProcessId, Sanitize(operation), detail);
            _events.AddLast(entry);
            // Drops the oldest events once the count exceeds the capacity, so with the default of
            // 500 the 501st event evicts sequence 1.
            while (_events.Count > _capacity)
                _events.RemoveFirst();

            if (_filePath is not null)
            {
                try
                {
                    // The file is appended inside the lock so that concurrent records keep the
                    // file in the same order as the list.
                    Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
                    File.AppendAllText(_filePath,
                        $"{entry.At.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture)}\t{entry.Kind}\t{entry.ClientUser ?? "-"}\t{entry.ClientProcessId?.ToString(CultureInfo.InvariantCulture) ?? "-"}\t{entry.Operation ?? "-"}\t{entry.Detail}{Environment.NewLine}");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A failed file write is logged only at Debug level; the event stays in memory
                    // and is still logged below.
                    _logger.LogDebug("The security event could not be written to the file ({Error}).", ex.GetType().Name);
                }
            }
        }

        // Admin actions are legitimate, not attacks — they are logged at Information level.
        if (kind == SecurityEventKind.AdminAction)
            _logger.LogInformation("Admin operation {Operation} by {User}: {Detail}", entry.Operation, clientUser ?? "unknown", detail);
        else
            _logger.LogWarning("Security event {Kind} from {User} (pid {Pid}), operation {Operation}: {Detail}",
                kind, clientUser ?? "unknown", clientProcessId, entry.Operation ?? "-", detail);
    }

    /// <summary>
    /// Recent events, newest last — at most <paramref name="max"/>. With <paramref name="afterSequence"/>
    /// only newer events are returned; the number is clamped to the range 1..500.
    /// </summary>
    public IReadOnlyList<SecurityEventDto> Recent(int max, long afterSequence = 0)
    {
        // The upper bound matches the default capacity; a zero or negative max still returns one
        // event.
        max = Math.Clamp(max, 1, 500);
        lock (_lock)
            return [.. _events.Where(e => e.Sequence > afterSequence).TakeLast(max)];
    }

    /// <summary>Replaces non-printable characters and clamps the length — the value is client-supplied.</summary>
    private static string? Sanitize(string? operation)
    {
        if (operation is null)
            return null;
        // Caps the operation at 64 characters before the character check; null stays null and
        // prints as "-".
        var clipped = operation.Length > 64 ? operation[..64] : operation;
        // Only printable ASCII from space to tilde survives, so a tab or newline in the operation
        // becomes '?' and cannot break the tab-separated line in the log file.
        return new string(clipped.Select(c => c is >= ' ' and <= '~' ? c : '?').ToArray());
    }
}
