using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Guardian.Service.Monitoring;

namespace Guardian.Service.Monitoring;

/// <summary>
/// OccurredAt is the event's own timestamp. EnqueuedAt is wall-clock UTC at buffering time, and it
/// is the only field that expiry looks at.
/// </summary>
internal sealed record PendingEtwEnrichment(
    DateTimeOffset OccurredAt,
    Guid? MinimalEventId,
    DateTimeOffset EnqueuedAt);

/// <summary>
/// Pure buffer logic holding recent process starts per pid until taken or expired.
/// </summary>
internal sealed class EtwProcessStartBuffer
{
    public static readonly TimeSpan DefaultEnrichmentTtl = TimeSpan.FromSeconds(5);

    private readonly TimeSpan _ttl;
    private readonly ConcurrentDictionary<int, PendingEtwEnrichment> _pending = new();

    public EtwProcessStartBuffer(TimeSpan? enrichmentTtl = null)
    {
        _ttl = enrichmentTtl ?? DefaultEnrichmentTtl;
    }

    public TimeSpan EnrichmentTtl => _ttl;

    /// <summary>
    /// A later start with the same pid replaces the earlier entry and restarts its TTL.
    /// </summary>
    public void Observe(int processId, DateTimeOffset occurredAt, Guid? minimalEventId = null)
    {
        _pending[processId] = new PendingEtwEnrichment(occurredAt, minimalEventId, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Removes the entry, so each start is handed out at most once. Returns false when the entry is
    /// absent, already taken or pruned.
    /// </summary>
    public bool TryTake(int processId, out PendingEtwEnrichment? pending)
    {
        return _pending.TryRemove(processId, out pending);
    }

    /// <summary>Non-destructive peek — for tests and diagnostics.</summary>
    public bool TryGet(int processId, out PendingEtwEnrichment? pending)
    {
        return _pending.TryGetValue(processId, out pending);
    }

    /// <summary>
    /// Drops entries older than TTL relative to <paramref name="now"/> (defaults to UtcNow).
    /// Uses <see cref="PendingEtwEnrichment.EnqueuedAt"/> so OS timestamps that lag wall clock
    /// are still retained briefly after enqueue.
    /// </summary>
    public int PruneExpired(DateTimeOffset? now = null)
    {
        var t = now ?? DateTimeOffset.UtcNow;
        var removed = 0;
        // Enumerating while other threads write does not throw, but entries added during the loop
        // may or may not be visited.
        foreach (var (pid, pending) in _pending)
        {
            // An entry is kept up to and including the TTL. With 5 s, an entry enqueued at T is
            // still kept at T+5 s and dropped at T+5.001 s.
            if (t - pending.EnqueuedAt <= _ttl)
            {
                continue;
            }

            // This fails when a concurrent TryTake removed the entry first, and that entry is then
            // not counted.
            if (_pending.TryRemove(pid, out _))
            {
                removed++;
            }
        }

        return removed;
    }

    public IReadOnlyCollection<int> PendingPids => _pending.Keys.ToArray();
}
