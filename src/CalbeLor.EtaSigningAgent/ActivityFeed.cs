using CalbeLor.EtaSigningAgent.Contracts;

namespace CalbeLor.EtaSigningAgent;

/// <summary>
/// What the agent did recently, in memory only, for the console's activity views.
/// </summary>
public sealed class ActivityFeed
{
    private const int Capacity = 500;

    private readonly Lock _lock = new();
    private readonly Queue<ActivityEntryDto> _entries = new();
    private long _sequence;

    public void Record(ActivityKind kind, string message, string? tenant = null, string result = "OK")
    {
        lock (_lock)
        {
            // Numbered under the lock so sequence order is list order and readers can page by it.
            _entries.Enqueue(new ActivityEntryDto(++_sequence, DateTimeOffset.UtcNow, kind, tenant, null, result, message));
            if (_entries.Count > Capacity)
            {
                _entries.Dequeue();
            }
        }
    }

    /// <summary>Entries after <paramref name="afterSequence"/>, newest last, at most <paramref name="max"/> (1..500).</summary>
    public IReadOnlyList<ActivityEntryDto> Recent(int max, long afterSequence = 0)
    {
        max = Math.Clamp(max, 1, Capacity);
        lock (_lock)
        {
            return [.. _entries.Where(e => e.Sequence > afterSequence).TakeLast(max)];
        }
    }
}
