using Guardian.Core.Models;

namespace Guardian.Service.Monitoring;

/// <summary>
/// Turns matched remote-tool processes into one observation per live link. Peer-edge and caller
/// state persist across passes and are keyed by watch key.
/// </summary>
public sealed class KnownRemoteSessionDetector(
    RemoteToolMatcher matcher,
    RemoteSessionStateEvaluator evaluator)
{
    private readonly SessionPeerEdgeTracker _peerEdges = new();
    private readonly SessionCallerBinding _callers = new();

    /// <summary>
    /// Call once per observation pass. Every call releases the state of links that did not appear
    /// in it.
    /// </summary>
    public IReadOnlyList<RemoteSessionObservation> Detect(RemoteSessionDetectionContext context)
    {
        var allMatches = matcher.Match(context.Processes);
        if (allMatches.Count == 0)
        {
            // With no matches, every tracked link is absent, so an empty live set drops all
            // peer-edge and caller state before returning.
            _peerEdges.ReleaseAbsent([]);
            _callers.ReleaseAbsent([]);
            return [];
        }

        // Grouping is per tool and Windows session, with tool ids compared case-insensitively. A
        // null session id forms its own group.
        var groups = allMatches.GroupBy(
            m => (Tool: m.Tool.ToolId, m.Process.WindowsSessionId),
            new ToolSessionComparer());
        var observations = new List<RemoteSessionObservation>();
        var liveWatchKeys = new List<string>();
        foreach (var group in groups)
        {
            var toolMatches = group.ToList();
            var evidence = evaluator.Evaluate(toolMatches);
            var best = evidence.FirstOrDefault();
            if (best is null)
            {
                // A group with no evidence adds no watch key, so its tracking is released at the
                // end of this pass like any unseen link.
                continue;
            }

            // Prefer a session process, then a stronger identity level, then higher confidence.
            // This same order picks each cluster's representative.
            var firstMatch = toolMatches
                .OrderByDescending(m => m.LooksLikeSessionProcess)
                .ThenByDescending(m => m.IdentityLevel)
                .ThenByDescending(m => m.Identity.Confidence)
                .First();
            var windowsSessionId = group.Key.WindowsSessionId;
            var allSessionMatches = toolMatches.Where(m => m.LooksLikeSessionProcess).ToList();
            var clusters = SplitSessionsByPeer(allSessionMatches, context.TcpEndpoints);
            foreach (var cluster in clusters)
            {
                // An empty cluster has no best entry, so the group's firstMatch stands in, and the
                // key and watch key then name that process.
                var clusterBest = cluster
                    .OrderByDescending(m => m.LooksLikeSessionProcess)
                    .ThenByDescending(m => m.IdentityLevel)
                    .ThenByDescending(m => m.Identity.Confidence)
                    .FirstOrDefault() ?? firstMatch;
                var key = RemoteSessionObservationKeys.ForKnownTool(
                    clusterBest.Tool.ToolId,
                    windowsSessionId,
                    clusterBest.Process.ProcessId,
                    clusterBest.Process.CreationTime?.UtcTicks);
                // A process can match more than one pattern, so targets are deduplicated by pid,
                // keeping the first.
                var targets = cluster.Select(ToTarget)
                    .GroupBy(t => t.ProcessId)
                    .Select(g => g.First())
                    .ToList();
                var split = clusters.Count > 1;
                // Split clusters carry their own peer, so each link keeps its own
                // edge and its own trail. Unsplit ids are unchanged.
                var watchKey = SessionPeerEdgeTracker.WatchKey(clusterBest.Tool.ToolId, windowsSessionId);
                if (split)
                {
                    // The suffix separates links that share tool and Windows session. For example,
                    // pid 1234 with no creation time gives "...|1234:0".
                    watchKey += "|" + clusterBest.Process.ProcessId + ":" + (clusterBest.Process.CreationTime?.UtcTicks ?? 0);
                }
                liveWatchKeys.Add(watchKey);

                // Every matched process of this tool, helper engines included.
                var sameToolPids = allMatches
                    .Where(m => string.Equals(m.Tool.ToolId, clusterBest.Tool.ToolId, StringComparison.OrdinalIgnoreCase))
                    .Select(m => m.Process.ProcessId)
                    .ToHashSet();

                // Only an unsplit link needs the peer process set: the tracker
                // then requires the edge's local socket to belong to a tool process.
                var peerPids = split
                    ? null
                    : ProcessTree.CollectSessionPeerPids(context.Processes, cluster.Select(m => m.Process.ProcessId), sameToolPids);

                // Hold scope. A split link is exactly one peer's session, so its
                // hold stays the cluster: the session plus its own helpers.
                string? peerAddress;
                List<InterventionTarget> holdTargets;
                if (split)
                {
                    peerAddress = UsablePeerAddress(context.TcpEndpoints, clusterBest.Process.ProcessId);
                    holdTargets = targets;
                }
                else
                {
                    peerAddress = _peerEdges.SelectPeer(
                        clusterBest.Tool.ToolId,
                        windowsSessionId,
                        cluster,
                        context.TcpEndpoints,
                        context.ObservationTime,
                        peerPids!);
                    holdTargets = HoldTargetsForPeer(context, peerAddress, peerPids!, sameToolPids, targets);
                }

                // An unsplit link reads every same-tool match. A split link reads
                // only its own sessions.
                var partnerId = _callers.Resolve(
                    watchKey,
                    peerAddress,
                    clusterBest.Process.CreationTime?.UtcTicks ?? 0,
                    context.ObservationTime,
                    seenAt => RemoteCallerIdReader.TryReadFromAny(
                        clusterBest.Tool.ToolId, split ? cluster : toolMatches, context.ObservationTime, seenAt));

                // Process termination needs at least one process to hold. Otherwise the
                // observation carries no intervention capability.
                var capability = holdTargets.Count > 0
                    ? InterventionCapability.ProcessTerminate
                    : InterventionCapability.None;
                // A split link reads its own evidence row, whose host rule
                // describes its own host. The group-built row describes the
                // whole tool's sessions, which is exactly what split removed.
                var linkEvidence = !split
                    ? best
                    : evaluator.Evaluate(cluster).FirstOrDefault() ?? best;
                var itemEvidence = linkEvidence with
                {
                    ObservationKey = key,
                    DetectionRule = "KNOWN_TOOL_SESSION_HINT",
                    WindowsSessionId = windowsSessionId,
                    ObservedAt = context.ObservationTime,
                    DeviceFingerprint = peerAddress ?? linkEvidence.DeviceFingerprint,
                    PartnerId = partnerId ?? linkEvidence.PartnerId
                };

                // An always-on tray tool with no peer and no caller-ID is only
                // installed and running, not in an incoming session.
                if (RemoteToolMatcher.IsAlwaysOnTrayTool(clusterBest.Tool.ToolId)
                    && string.IsNullOrWhiteSpace(peerAddress)
                    && string.IsNullOrWhiteSpace(partnerId)
                    && itemEvidence.State >= RemoteSessionState.SessionSuspected)
                {
                    // The downgrade only ever lowers state, from SessionSuspected or above to RunningIdle. A
                    // tray tool that already sits below SessionSuspected keeps its state and summary.
                    itemEvidence = itemEvidence with
                    {
                        State = RemoteSessionState.RunningIdle,
                        EvidenceSummary = clusterBest.Tool.DisplayName + ": installed and running, with no incoming session"
                    };
                }

                observations.Add(new RemoteSessionObservation(
                    key,
                    itemEvidence,
                    "KNOWN_TOOL_SESSION_HINT",
                    capability,
                    holdTargets,
                    clusterBest.Process,
                    clusterBest.IdentityLevel));
            }
        }

        // Release tracking for every link that was not seen in this pass.
        _peerEdges.ReleaseAbsent(liveWatchKeys);
        _callers.ReleaseAbsent(liveWatchKeys);
        return observations;
    }

    private static InterventionTarget ToTarget(RemoteToolMatch match) => ToTarget(match.Process);

    private static InterventionTarget ToTarget(ObservedProcess p) => new(
        p.ProcessId,
        p.CreationTime,
        p.Path,
        p.WindowsSessionId,
        p.FileHashSha256,
        p.AuthenticodePublisher ?? p.CompanyName,
        p.ProcessName);

    /// <summary>
    /// Processes that hold the peer's socket — session and helper alike.
    /// Falls back to the class scoping when no single address could be
    /// resolved.
    /// </summary>
    private static List<InterventionTarget> HoldTargetsForPeer(
        RemoteSessionDetectionContext context,
        string? peerAddress,
        IReadOnlySet<int> peerPids,
        IReadOnlySet<int> sameToolPids,
        List<InterventionTarget> sessionTargets)
    {
        if (string.IsNullOrWhiteSpace(peerAddress))
        {
            var classOnly = context.Processes
                .Where(p => sameToolPids.Contains(p.ProcessId))
                .Where(p => peerPids.Contains(p.ProcessId))
                // Helpers are scoped by the session's edge, never classified as
                // a session in their own right.
                .Where(p => !SessionProcessRole.IsHelper(p.ProcessName, p.Path))
                .Select(ToTarget)
                .GroupBy(t => t.ProcessId)
                .Select(g => g.First())
                .ToList();
            // Without a single peer address, hold every non-helper tool process on the session's
            // edge. If there is none, fall back to the cluster's own session targets so the hold
            // is never emptied by scoping.
            return classOnly.Count > 0 ? classOnly : sessionTargets;
        }

        var onPeer = context.Processes
            .Where(p => sameToolPids.Contains(p.ProcessId))
            .Where(p => peerPids.Contains(p.ProcessId))
            .Where(p => context.TcpEndpoints.Any(e =>
                e.OwningProcessId == p.ProcessId &&
                string.Equals(e.RemoteAddress, peerAddress, StringComparison.OrdinalIgnoreCase) &&
                TcpPeerScopeClassifier.IsUsableSessionPeer(e)))
            .Where(p => !SessionProcessRole.IsHelper(p.ProcessName, p.Path))
            .Select(ToTarget)
            .GroupBy(t => t.ProcessId)
            .Select(g => g.First())
            .ToList();

        // Only non-helper tool processes that own a usable socket to this exact peer are held. If
        // none qualify, the session targets are used instead.
        return onPeer.Count > 0 ? onPeer : sessionTargets;
    }

    /// <summary>
    /// Splits one session group into one cluster per live peer edge.
    /// Every link of a multi-client tool runs in the same Windows session, so
    /// without this one dialed-out link makes all of them ringing.
    /// </summary>
    private static List<List<RemoteToolMatch>> SplitSessionsByPeer(
        List<RemoteToolMatch> sessionMatches,
        IReadOnlyList<ObservedTcpEndpoint> endpoints)
    {
        // Zero or one session match can never split. An empty list still comes back as one empty
        // cluster, so a tool with no session-like process still yields one observation, built from
        // firstMatch.
        if (sessionMatches.Count < 2)
        {
            return [sessionMatches];
        }

        var clusters = new Dictionary<string, List<RemoteToolMatch>>(StringComparer.OrdinalIgnoreCase);
        foreach (var match in sessionMatches)
        {
            var key = UsablePeerAddress(endpoints, match.Process.ProcessId);
            if (key is null)
            {
                continue;
            }

            if (!clusters.TryGetValue(key, out var group))
            {
                group = [];
                clusters[key] = group;
            }

            group.Add(match);
        }

        // Fewer than two distinct peers means there is nothing to separate, so the whole list
        // stays as one unsplit cluster. When a split does happen, matches with no usable peer
        // belong to no cluster and yield no observation of their own.
        return clusters.Count >= 2 ? clusters.Values.ToList() : [sessionMatches];
    }

    private static string? UsablePeerAddress(IReadOnlyList<ObservedTcpEndpoint> endpoints, int processId)
    {
        var addresses = endpoints
            .Where(e => e.OwningProcessId == processId && TcpPeerScopeClassifier.IsUsableSessionPeer(e))
            .Select(e => e.RemoteAddress.Trim())
            .Where(a => a.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A process holding several usable peers is filed under the first distinct one, in
        // endpoint order, after trimming.
        return addresses.Count == 0 ? null : addresses[0];
    }

    /// <summary>
    /// First usable peer address held by any of the given processes.
    /// </summary>
    internal static string? FindEstablishedPeerAddress(IReadOnlyList<ObservedTcpEndpoint> endpoints, IEnumerable<int> processIds)
    {
        var pids = processIds.ToHashSet();
        // Returns the first usable endpoint in list order, untrimmed, or null when no given
        // process holds one.
        return endpoints
            .Where(e => pids.Contains(e.OwningProcessId) && TcpPeerScopeClassifier.IsUsableSessionPeer(e))
            .Select(e => e.RemoteAddress)
            .FirstOrDefault();
    }

    private sealed class ToolSessionComparer : IEqualityComparer<(string Tool, int? WindowsSessionId)>
    {
        public bool Equals((string Tool, int? WindowsSessionId) x, (string Tool, int? WindowsSessionId) y)
        {
            return string.Equals(x.Tool, y.Tool, StringComparison.OrdinalIgnoreCase) &&
                   x.WindowsSessionId == y.WindowsSessionId;
        }

        public int GetHashCode((string Tool, int? WindowsSessionId) obj)
        {
            // The hash must use the same case-insensitive comparison as Equals, or ids differing
            // only in case would land in different groups.
            return HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Tool), obj.WindowsSessionId);
        }
    }
}
