/*
 * Finds remote-control activity in one snapshot from two sources: RDP sessions reported by WTS,
 * and local processes that hold TCP connections and pass the shared promotion checks. Detect runs
 * the WTS pass first and the process pass second, and concatenates their observations without
 * deduplicating across them. WTS observations carry no process target and can only be cut by
 * session disconnect, while process observations name the process as a hard intervention target.
 * All inputs, including the observation time, come from the context, so the detector keeps no
 * state between calls.
 */
using Guardian.Core.Models;

namespace Guardian.Service.Monitoring;

/// <summary>
/// Detects remote/interactive sessions without requiring a specific vendor tool.
/// </summary>
public sealed class GenericRemoteSessionDetector
{
    /// <summary>WTS client protocol type for RDP.</summary>
    public const int RdpClientProtocolType = 2;

    public IReadOnlyList<RemoteSessionObservation> Detect(RemoteSessionDetectionContext context)
    {
        var results = new List<RemoteSessionObservation>();
        results.AddRange(DetectWtsRemote(context));
        results.AddRange(DetectNetworkedControllers(context));
        return results;
    }

    /// <summary>
    /// Emits one observation per session that passes IsStrongRemoteActive, keyed by session id, at
    /// a fixed confidence of 0.90.
    /// </summary>
    private static IReadOnlyList<RemoteSessionObservation> DetectWtsRemote(RemoteSessionDetectionContext context)
    {
        var results = new List<RemoteSessionObservation>();

        foreach (var session in context.WtsSessions)
        {
            if (!IsStrongRemoteActive(session))
            {
                continue;
            }

            var key = RemoteSessionObservationKeys.ForRdpSession(session.SessionId);
            var reason =
                $"Active remote desktop session (WTS protocol={session.ClientProtocolType}, session={session.SessionId})";

            var evidence = new RemoteSessionEvidence(
                "rdp",
                RemoteSessionState.Active,
                Confidence: 0.90,
                ObservedAt: context.ObservationTime,
                EvidenceSummary: reason,
                ProcessNames: null,
                ExecutableIdentity: "unknown",
                PartnerId: BuildRdpPartnerId(session),
                DeviceFingerprint: session.ClientAddress,
                UserSid: session.UserSid,
                ObservationKey: key,
                DetectionRule: "WTS_REMOTE_ACTIVE",
                WindowsSessionId: session.SessionId);

            // A WTS session has no process target, so nothing here can be terminated; it can only
            // be cut by a session disconnect.
            results.Add(new RemoteSessionObservation(
                ObservationKey: key,
                Evidence: evidence,
                DetectionRule: "WTS_REMOTE_ACTIVE",
                InterventionCapability: InterventionCapability.SessionDisconnect,
                InterventionTargets: Array.Empty<InterventionTarget>()));
        }

        return results;
    }

    internal static IReadOnlyList<RemoteSessionObservation> DetectNetworkedControllers(
        RemoteSessionDetectionContext context)
    {
        // Without both endpoints and processes no connection can be matched to a process, so the
        // pass returns an empty result early.
        if (context.TcpEndpoints.Count == 0 || context.Processes.Count == 0)
        {
            return Array.Empty<RemoteSessionObservation>();
        }

        // For duplicate process ids only the first entry is kept, and later duplicates are ignored
        // when endpoints are matched.
        var processesById = context.Processes
            .GroupBy(p => p.ProcessId)
            .ToDictionary(g => g.Key, g => g.First());

        // Children are indexed by parent id so child-activity signals can be collected per
        // process; processes with no parent id are left out.
        var childrenByParent = context.Processes
            .Where(p => p.ParentProcessId is int)
            .GroupBy(p => p.ParentProcessId!.Value)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<ObservedProcess>)g.ToList());

        // Endpoints are grouped by owning pid, so each process is judged once with all of its
        // connections.
        var endpointsByPid = context.TcpEndpoints
            .GroupBy(e => e.OwningProcessId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<ObservedTcpEndpoint>)g.ToList());

        var results = new List<RemoteSessionObservation>();
        var seenIdentities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (processId, endpoints) in endpointsByPid)
        {
            // Endpoints whose owning pid is not in the process list cannot be described or
            // targeted, so they are dropped.
            if (!processesById.TryGetValue(processId, out var process))
            {
                continue;
            }

            // Helper processes and benign developer workloads are excluded before any signals are
            // collected, even if they have external peers.
            if (SessionProcessRole.IsHelper(process.ProcessName, process.Path))
            {
                continue;
            }

            if (RemoteSessionSignalPromotion.IsBenignDeveloperWorkload(process))
            {
                continue;
            }

            // A process qualifies only if it runs in a session with an id above 0 or was recently
            // introduced. For example, a session-0 process that is not recent is skipped.
            if (!IsNetworkCandidate(process, context.ObservationTime))
            {
                continue;
            }

            childrenByParent.TryGetValue(processId, out var children);
            children ??= Array.Empty<ObservedProcess>();

            var signals = RemoteSessionSignalPromotion.CollectProcessSignals(
                process, endpoints, children, context.ObservationTime);

            if (!RemoteSessionSignalPromotion.ShouldPromote(signals))
            {
                continue;
            }

            // Promotion alone is not enough: at least one medium-strength signal must be an
            // established non-loopback peer or remote child activity.
            if (!signals.Any(s => s.Strength == RemoteSessionSignalStrength.Medium
                && (s.Kind == "established_non_loopback_peer" || s.Kind == "remote_child_activity")))
            {
                continue;
            }

            var detectionRule = RemoteSessionSignalPromotion.SelectNetworkDetectionRule(signals);

            // A missing creation time falls back to 0 ticks, so the identity key can still be
            // built from the pid.
            var startTicks = process.CreationTime?.UtcTicks ?? 0L;
            var identityKey = RemoteSessionObservationKeys.ForGenericProcess(processId, startTicks);

            if (!seenIdentities.Add(identityKey))
            {
                continue;
            }

            // The first established, non-listening endpoint with a non-loopback peer supplies the
            // partner and fingerprint. If there is none, the partner id holds only the pid and the
            // fingerprint is null.
            var peer = endpoints.FirstOrDefault(e =>
                !e.IsListening
                && string.Equals(e.State, "Established", StringComparison.OrdinalIgnoreCase)
                && TcpPeerScopeClassifier.IsNonLoopbackPeer(e.PeerScope));

            // The child-activity rule gets its own reason text and a higher confidence: 0.82,
            // against 0.78 for any other selected rule.
            var reason = detectionRule == "REMOTE_CHILD_ACTIVITY"
                ? $"Recently introduced binary with high-risk child activity and non-loopback TCP (pid={processId})"
                : $"Unknown networked controller with non-loopback TCP peer (pid={processId}, scope={peer?.PeerScope ?? "n/a"})";

            var netPeer = peer is null
                ? $"tcp=v1;pid={processId}"
                : $"tcp=v1;pid={processId};peer={peer.RemoteAddress}:{peer.RemotePort};scope={peer.PeerScope}";

            // The target records creation time, path, hash and signer alongside the pid; the
            // signer falls back from the Authenticode publisher to the company name.
            var target = new InterventionTarget(
                ProcessId: process.ProcessId,
                CreationTime: process.CreationTime,
                ImagePath: process.Path,
                WindowsSessionId: process.WindowsSessionId,
                FileHashSha256: process.FileHashSha256,
                Signer: process.AuthenticodePublisher ?? process.CompanyName,
                ProcessName: process.ProcessName);

            var capability = InterventionCapability.Hard;

            var evidence = new RemoteSessionEvidence(
                "unknown-remote-session",
                RemoteSessionState.Active,
                Confidence: detectionRule == "REMOTE_CHILD_ACTIVITY" ? 0.82 : 0.78,
                ObservedAt: context.ObservationTime,
                EvidenceSummary: reason,
                ProcessNames: string.IsNullOrWhiteSpace(process.ProcessName)
                    ? null
                    : new[] { process.ProcessName },
                ExecutableIdentity: process.Path ?? process.ProcessName ?? "unknown",
                PartnerId: netPeer,
                DeviceFingerprint: peer?.RemoteAddress,
                UserSid: process.UserSid,
                ObservationKey: identityKey,
                DetectionRule: detectionRule,
                WindowsSessionId: process.WindowsSessionId);

            results.Add(new RemoteSessionObservation(
                ObservationKey: identityKey,
                Evidence: evidence,
                DetectionRule: detectionRule,
                InterventionCapability: capability,
                InterventionTargets: new[] { target },
                RepresentativeProcess: process,
                IdentityLevel: IdentityLevel.FreshObservation));
        }

        return results;
    }

    /// <summary>
    /// Returns true for any session id above 0; a null or 0 session id falls through to the
    /// recent-introduction check.
    /// </summary>
    internal static bool IsNetworkCandidate(ObservedProcess process, DateTimeOffset observationTime)
    {
        if (process.WindowsSessionId is > 0)
        {
            return true;
        }

        return RemoteSessionSignalPromotion.IsRecentlyIntroduced(process, observationTime);
    }

    /// <summary>
    /// Only RDP, protocol type 2, in the Active, Connected or Shadow state counts; an RDP session
    /// in any other state returns false.
    /// </summary>
    internal static bool IsStrongRemoteActive(WtsSessionInfo session)
    {
        if (session.ClientProtocolType != RdpClientProtocolType)
        {
            return false;
        }

        return session.ConnectState is WtsConnectState.Active
            or WtsConnectState.Connected
            or WtsConnectState.Shadow;
    }

    private static string BuildRdpPartnerId(WtsSessionInfo session)
    {
        var client = string.IsNullOrWhiteSpace(session.ClientAddress) ? "unknown" : session.ClientAddress.Trim();
        return $"protocol=RDP;session={session.SessionId};client={client}";
    }
}
