/*
 * Picks one remote TCP address per tool and Windows session to show as that tool's peer, and keeps
 * that choice across polls while the process instance that owned it keeps running. SelectPeer
 * keeps endpoints owned by the tool's processes (plus optional extra PIDs) with one row per
 * address, then compares them with the previous poll. Newly appeared processes or addresses win,
 * with private-LAN and link-local addresses first; otherwise the sticky peer survives while an
 * owner instance (PID plus creation time) lives; otherwise a first-sight heuristic decides. All
 * state sits in one dictionary keyed by WatchKey and guarded by _gate, and ReleaseAbsent drops
 * keys that are gone.
 */
using System.Net.Sockets;

namespace Guardian.Service.Monitoring;

/// <summary>
/// Keeps one peer per remote-tool watch so the TCP PATH highlights the legacy peer edge instead of
/// averaging across parallel connections.
/// </summary>
internal sealed class SessionPeerEdgeTracker
{
    /// <summary>
    /// Creation-time window within which a tool that is not always-on-tray counts as freshly
    /// started, which lets first-sight selection take the first peer row.
    /// </summary>
    internal static readonly TimeSpan RecentSessionProcessAge = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Per-watch state keyed by WatchKey; each poll replaces the entry with a new WatchState
    /// instead of mutating it, and the dictionary is only read or written while holding _gate.
    /// </summary>
    private readonly Dictionary<string, WatchState> _watch = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    /// <summary>
    /// A PID alone can be reused by a later process, so it is paired with the creation time in UTC
    /// ticks; the same PID with a different creation time is a different instance.
    /// </summary>
    private readonly record struct ProcessInstance(int Pid, long CreatedTicks);

    /// <summary>
    /// Snapshot from the previous poll: Pids and Peers let the next poll detect newly appeared
    /// processes and addresses, StickyPeer is the last answer, and StickyInstances are the process
    /// instances that owned it.
    /// </summary>
    private sealed class WatchState
    {
        public required HashSet<int> Pids { get; init; }
        public required HashSet<string> Peers { get; init; }
        public string? StickyPeer { get; init; }
        public HashSet<ProcessInstance> StickyInstances { get; init; } = new();
    }

    /// <summary>Returns null when the tool should draw a standby SESSION PATH.</summary>
    public string? SelectPeer(
        string toolId,
        int? windowsSessionId,
        IReadOnlyList<RemoteToolMatch> sessionMatches,
        IReadOnlyList<ObservedTcpEndpoint> endpoints,
        DateTimeOffset now,
        IReadOnlySet<int>? extraPids = null)
    {
        var key = WatchKey(toolId, windowsSessionId);
        // No matching processes means the tool is gone from this session, so its memory is dropped
        // and the next sighting starts again from first-sight selection.
        if (sessionMatches.Count == 0)
        {
            lock (_gate)
                _watch.Remove(key);
            return null;
        }

        // Extra PIDs widen which endpoints count, but only sessionMatches supply live instances;
        // rows owned only by an extra PID are what SelectOnFirstSight treats as foreign.
        var pids = sessionMatches.Select(m => m.Process.ProcessId).ToHashSet();
        if (extraPids is not null)
            foreach (var pid in extraPids)
                pids.Add(pid);

        var liveInstances = InstancesOf(sessionMatches);

        // One row per remote address, trimmed and compared case-insensitively, keeping the first
        // endpoint in capture order; two connections to the same host from different PIDs collapse
        // into the first one, so only its owner feeds InstancesForAddress.
        var peerRows = endpoints
            .Where(e => pids.Contains(e.OwningProcessId) && TcpPeerScopeClassifier.IsUsableSessionPeer(e))
            .Select(e => (
                Address: e.RemoteAddress.Trim(),
                Scope: e.PeerScope,
                OwnerPid: e.OwningProcessId,
                RemotePort: e.RemotePort))
            .GroupBy(p => p.Address, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

        lock (_gate)
        {
            _watch.TryGetValue(key, out var prev);
            // With no usable peers this poll, the old choice may still be kept while its process
            // lives.
            if (peerRows.Count == 0)
                return KeepStickyWhileProcessLives(key, pids, liveInstances, prev);

            var peers = peerRows.Select(p => p.Address).ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (prev is null)
            {
                // Nothing remembered for this key, so the heuristic picks, and the owners of the
                // picked address become the sticky instances.
                var selected = SelectOnFirstSight(peerRows, sessionMatches, now,
                    RemoteToolMatcher.IsAlwaysOnTrayTool(toolId));
                _watch[key] = new WatchState
                {
                    Pids = pids,
                    Peers = peers,
                    StickyInstances = InstancesForAddress(selected, peerRows, sessionMatches),
                    StickyPeer = selected
                };
                return selected;
            }

            // Novelty is judged against the previous poll only: a PID or address is new when it
            // was absent from prev, not from all earlier polls.
            var newPids = pids.Where(pid => !prev.Pids.Contains(pid)).ToHashSet();
            var newPeers = peerRows.Where(p => !prev.Peers.Contains(p.Address)).ToList();
            var newProcessPeers = peerRows.Where(p => newPids.Contains(p.OwnerPid)).ToList();

            // A change since the last poll beats the sticky peer: first a private-LAN or
            // link-local address owned by a new process, then such an address among new addresses,
            // then any address owned by a new process. A new public address from an old process
            // does not displace an existing sticky peer.
            string? selectedPeer =
                PreferPrivateLan(newProcessPeers)
                ?? PreferPrivateLan(newPeers)
                ?? FirstAddress(newProcessPeers);

            // Without an earlier sticky peer, any new address is accepted.
            if (selectedPeer is null && prev.StickyPeer is null)
                selectedPeer = FirstAddress(newPeers);

            HashSet<ProcessInstance> nextInstances;
            if (selectedPeer is not null)
            {
                nextInstances = InstancesForAddress(selectedPeer, peerRows, sessionMatches);
            }
            else if (prev.StickyPeer is not null && InstanceAlive(prev.StickyInstances, liveInstances))
            {
                selectedPeer = prev.StickyPeer;
                nextInstances = prev.StickyInstances
                    .Intersect(liveInstances)
                    .ToHashSet();
                if (nextInstances.Count == 0)
                    nextInstances = prev.StickyInstances;
            }
            else
            {
                // The sticky owner has exited or nothing was sticky, so the choice is made again
                // as on first sight.
                selectedPeer = SelectOnFirstSight(peerRows, sessionMatches, now,
                    RemoteToolMatcher.IsAlwaysOnTrayTool(toolId));
                nextInstances = InstancesForAddress(selectedPeer, peerRows, sessionMatches);
            }

            _watch[key] = new WatchState
            {
                Pids = pids,
                Peers = peers,
                StickyInstances = nextInstances,
                StickyPeer = selectedPeer
            };
            return selectedPeer;
        }
    }

    /// <summary>Drops sticky state for watches that are no longer in the active set (tool quit).</summary>
    public void ReleaseAbsent(IEnumerable<string> activeKeys)
    {
        var keep = activeKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        lock (_gate)
        {
            // Keys are copied with ToList before removal because the dictionary cannot change
            // while its key collection is being enumerated.
            foreach (var key in _watch.Keys.Where(key => !keep.Contains(key)).ToList())
                _watch.Remove(key);
        }
    }

    /// <summary>
    /// Example: (" Tool ", 3) gives "tool:3" and ("x", null) gives "x:none", so a missing session
    /// never collides with a numbered one.
    /// </summary>
    internal static string WatchKey(string toolId, int? windowsSessionId) =>
        $"{toolId.Trim().ToLowerInvariant()}:{windowsSessionId?.ToString() ?? "none"}";

    /// <summary>
    /// Runs under _gate when this poll has no usable peer rows; the caller's pids comes from
    /// non-empty sessionMatches.
    /// </summary>
    private string? KeepStickyWhileProcessLives(
        string key,
        HashSet<int> pids,
        HashSet<ProcessInstance> liveInstances,
        WatchState? prev)
    {
        if (pids.Count == 0)
        {
            _watch.Remove(key);
            return null;
        }

        // TCP table can lag immediately after localhost socket open/close.
        if (prev?.StickyPeer is not null && InstanceAlive(prev.StickyInstances, liveInstances))
        {
            // The reused peer keeps its earlier Peers set, and only the sticky instances still
            // alive are carried forward.
            _watch[key] = new WatchState
            {
                Pids = pids,
                Peers = prev.Peers,
                StickyInstances = prev.StickyInstances.Intersect(liveInstances).ToHashSet(),
                StickyPeer = prev.StickyPeer
            };
            return prev.StickyPeer;
        }

        // The sticky peer is cleared but the previous Peers are kept, so addresses already seen do
        // not count as new when their rows reappear.
        _watch[key] = new WatchState
        {
            Pids = pids,
            Peers = prev?.Peers ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            StickyInstances = new HashSet<ProcessInstance>(),
            StickyPeer = null
        };
        return null;
    }

    /// <summary>
    /// An empty sticky set never counts as alive; InstancesForAddress returns one for a null
    /// address, so a null choice cannot later be revived as sticky.
    /// </summary>
    private static bool InstanceAlive(HashSet<ProcessInstance> sticky, HashSet<ProcessInstance> live) =>
        sticky.Count > 0 && sticky.Overlaps(live);

    /// <summary>
    /// A missing creation time becomes 0 ticks, so such an instance only matches another with the
    /// same PID and no creation time.
    /// </summary>
    private static HashSet<ProcessInstance> InstancesOf(IReadOnlyList<RemoteToolMatch> sessionMatches) =>
        sessionMatches
            .Select(m => new ProcessInstance(m.Process.ProcessId,
                m.Process.CreationTime?.UtcTicks ?? 0L))
            .ToHashSet();

    /// <summary>
    /// Null address yields an empty set; otherwise the session processes owning that address are
    /// used, and if none of the owners is a session match (an address held only by an extra PID),
    /// every session match is used instead.
    /// </summary>
    private static HashSet<ProcessInstance> InstancesForAddress(
        string? address,
        IReadOnlyList<(string Address, string Scope, int OwnerPid, int RemotePort)> peerRows,
        IReadOnlyList<RemoteToolMatch> sessionMatches)
    {
        if (address is null)
            return new HashSet<ProcessInstance>();

        var owners = peerRows
            .Where(p => string.Equals(p.Address, address, StringComparison.OrdinalIgnoreCase))
            .Select(p => p.OwnerPid)
            .ToHashSet();

        var instances = owners.Count > 0
            ? sessionMatches.Where(m => owners.Contains(m.Process.ProcessId)).ToList()
            : sessionMatches.ToList();

        if (instances.Count == 0 && sessionMatches.Count > 0)
            instances = sessionMatches.ToList();

        return InstancesOf(instances);
    }

    private static string? FirstAddress(IReadOnlyList<(string Address, string Scope, int OwnerPid, int RemotePort)> peers) =>
        peers.Count == 0 ? null : peers[0].Address;

    /// <summary>
    /// Ordered fallbacks; callers pass a non-empty list, which peers[0] relies on.
    /// </summary>
    private static string? SelectOnFirstSight(
        IReadOnlyList<(string Address, string Scope, int OwnerPid, int RemotePort)> peers,
        IReadOnlyList<RemoteToolMatch> sessionMatches,
        DateTimeOffset now,
        bool alwaysOnTray)
    {
        var lan = PreferPrivateLan(peers);
        if (lan is not null)
            return lan;

        var sessionPids = sessionMatches.Select(m => m.Process.ProcessId).ToHashSet();
        // Rows owned by extra PIDs rather than by the tool's matched processes come next,
        // private-LAN first.
        var foreignPeers = peers.Where(p => !sessionPids.Contains(p.OwnerPid)).ToList();
        if (foreignPeers.Count > 0)
            return PreferPrivateLan(foreignPeers) ?? foreignPeers[0].Address;

        // When no row matches, FirstOrDefault yields a default tuple with a null Address, hence
        // the string check.
        var signal = peers.FirstOrDefault(p => RemoteSessionSignalPromotion.SuspiciousPorts.Contains(p.RemotePort));
        if (!string.IsNullOrEmpty(signal.Address))
            return signal.Address;

        // Always-on-tray tools do not need the self-test window: the first established remote
        // peer after discovery is the live path (Supremo mousemove host draws instantly).
        if (!alwaysOnTray)
        {
            // Example: a process created 3 minutes before now is fresh and the first row wins; one
            // created 6 minutes ago, or with no creation time, is not.
            var freshSession = sessionMatches.Any(m =>
                m.Process.CreationTime is { } created && now - created <= RecentSessionProcessAge);
            if (freshSession)
                return peers[0].Address;
        }

        // For a tool already running, a guess is made only from several rows.
        return SelectAlreadyRunningRelay(peers);
    }

    private static string? SelectAlreadyRunningRelay(
        IReadOnlyList<(string Address, string Scope, int OwnerPid, int RemotePort)> peers)
    {
        // A single row from a long-running process stays unchosen, and null means standby.
        if (peers.Count < 2)
            return null;

        foreach (var p in peers)
        {
            if (RemoteSessionSignalPromotion.SuspiciousPorts.Contains(p.RemotePort))
                return p.Address;
        }

        // Rows on ports 80 and 443 are skipped; for rows on 443 then 5000 the second address is
        // returned, and if every row is on 80 or 443 the result is null.
        foreach (var p in peers)
        {
            if (p.RemotePort is 80 or 443)
                continue;

            return p.Address;
        }

        return null;
    }

    /// <summary>
    /// First row scoped PrivateLan or LinkLocal, compared case-insensitively; with none,
    /// FirstOrDefault gives a default tuple whose Address is null.
    /// </summary>
    private static string? PreferPrivateLan(
        IReadOnlyList<(string Address, string Scope, int OwnerPid, int RemotePort)> peers) =>
        peers.FirstOrDefault(p =>
            string.Equals(p.Scope, "PrivateLan", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(p.Scope, "LinkLocal", StringComparison.OrdinalIgnoreCase)).Address;

    /// <summary>
    /// Materialises a sequence so the list overload can scan it.
    /// </summary>
    private static string? PreferPrivateLan(
        IEnumerable<(string Address, string Scope, int OwnerPid, int RemotePort)> peers) =>
        PreferPrivateLan(peers.ToList());
}
