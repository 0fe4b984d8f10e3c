namespace Guardian.Service.Monitoring;

/// <summary>
/// Latch a caller id onto one remote session (peer address plus process instance).
/// Logs are only consulted within the grace window after the session was first seen;
/// once a caller id is found it stays with that session.
/// </summary>
internal sealed class SessionCallerBinding
{
    private sealed class Entry
    {
        public required string Identity { get; init; }
        public required DateTimeOffset SeenAt { get; init; }
        public string? CallerId { get; set; }
    }

    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);

    public string? Resolve(
        string watchKey,
        string peerAddress,
        long instanceTicks,
        DateTimeOffset observedAt,
        Func<DateTimeOffset, string?> readCaller)
    {
        // The same peer reconnecting under a new process instance gives a new identity and starts
        // a fresh entry.
        var identity = peerAddress + "|" + instanceTicks.ToString(
            System.Globalization.CultureInfo.InvariantCulture);
        if (!_entries.TryGetValue(watchKey, out var entry)
            || !string.Equals(entry.Identity, identity, StringComparison.Ordinal))
        {
            entry = new Entry { Identity = identity, SeenAt = observedAt };
            _entries[watchKey] = entry;
        }

        if (entry.CallerId is not null) return entry.CallerId;
        // After the grace window, an unbound session stays unbound; logs are no longer read for
        // it.
        if (observedAt - entry.SeenAt > RemoteCallerIdReader.SessionCallerGrace) return null;

        // Passes the first-seen time, not now, so every lookup within the window filters log lines
        // against the same anchor.
        var picked = readCaller(entry.SeenAt);
        if (picked is not null) entry.CallerId = picked;
        return entry.CallerId;
    }

    public void ReleaseAbsent(IEnumerable<string> activeKeys)
    {
        // Keys no longer watched are dropped so a later session under that key starts clean.
        var keep = activeKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var key in _entries.Keys.Where(k => !keep.Contains(k)).ToList())
            _entries.Remove(key);
    }
}
