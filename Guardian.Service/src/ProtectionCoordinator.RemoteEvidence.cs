/*
 * Decides which remote-session evidence needs a guardian prompt or a hold, derives the session
 * keys that incidents, holds and Windows sessions are tracked by, and reports session and
 * in-session events through _quasarex when that field is set. Also runs event correlation over the
 * stored window and persists incident decisions with their evidence rows. The evidence and
 * observation lists are shared state: they are read under the _gate lock and then used outside it.
 * Reassessment of new evidence is serialized through the _reassess semaphore.
 */
using Guardian.Core.Approval;
using Guardian.Core.Anomaly;
using Guardian.Core.Correlation;
using Guardian.Core.Events;
using Guardian.Core.Ipc;
using Guardian.Core.Models;
using Guardian.Core.Remote;
using Guardian.Core.Status;
using Guardian.Core.Story;
using Guardian.Core.Trust;
using Guardian.Core.Updates;
using Guardian.Core.Quasarex;
using Guardian.Cloud;
using Guardian.Cloud.Sync;
using Guardian.Service.Actions;
using Guardian.Service.Data;
using Guardian.Service.Intervention;
using Guardian.Service.Monitoring;
using Guardian.Service.Remote;
using Guardian.Service.Updates;
using Guardian.Service.Quasarex;
using Microsoft.Extensions.Logging;

namespace Guardian.Service;

public sealed partial class ProtectionCoordinator
{
    /// <summary>
    /// The checks run in order and the first matching branch decides. RDP-style and unknown-session
    /// evidence needs a non-blank fingerprint and at least Connected state. Any other item needs a
    /// tool id. An item with neither an address nor a remote ID goes to the unaddressed rules. The
    /// rest need Connected state, and when the rule is not the session hint they must also reach
    /// ActiveUnverified.
    /// </summary>
    internal static bool ShouldAskGuardian(RemoteSessionEvidence item)
    {
        if (string.Equals(item.DetectionRule, "WTS_REMOTE_ACTIVE", StringComparison.OrdinalIgnoreCase)
            || string.Equals(item.ToolId, "rdp", StringComparison.OrdinalIgnoreCase))
            return !string.IsNullOrWhiteSpace(item.DeviceFingerprint) && item.State >= RemoteSessionState.Connected;

        // The DetectionRule pattern here is an exact, case-sensitive match, unlike the
        // OrdinalIgnoreCase comparisons around it.
        if (string.Equals(item.ToolId, "unknown-remote-session", StringComparison.OrdinalIgnoreCase)
            || item.DetectionRule is "UNKNOWN_NETWORKED_CONTROLLER" or "REMOTE_CHILD_ACTIVITY")
            return !string.IsNullOrWhiteSpace(item.DeviceFingerprint) && item.State >= RemoteSessionState.Connected;

        // Past the two special kinds, evidence without a tool id is never asked about.
        if (string.IsNullOrWhiteSpace(item.ToolId))
            return false;

        // No address and no remote ID yet: decide per connection whether the
        // inbound session is one that must be asked about.
        if (string.IsNullOrWhiteSpace(item.DeviceFingerprint)
            && RemoteToolApiNames.RemoteId(item.PartnerId) is null)
            return IsUnaddressedIncomingSession(item);

        // For example, ToolId "x" with a fingerprint, DetectionRule "OTHER" and State Connected
        // returns false. The same item at ActiveUnverified returns true.
        return item.State >= RemoteSessionState.Connected
            && (item.DetectionRule == null
                || item.DetectionRule == "KNOWN_TOOL_SESSION_HINT"
                || item.State >= RemoteSessionState.ActiveUnverified);
    }

    /// <summary>True for inbound control-tool sessions we cannot yet key to an approvable address.</summary>
    internal static bool IsUnaddressedIncomingSession(RemoteSessionEvidence item)
    {
        // Each guard rejects on its own, so the session counts as unaddressed only when all five
        // pass.
        if (item.State < RemoteSessionState.Connected)
            return false;
        // An address that normalizes can be approved by address, so the session is not treated as
        // unaddressed.
        if (ConnectionApprovalPolicy.NormalizeAddress(item.DeviceFingerprint) != null)
            return false;
        if (RemoteToolApiNames.RemoteId(item.PartnerId) != null)
            return false;
        if (!IsUnaddressedIncomingTool(item.ToolId))
            return false;
        // A rule other than the hint (compared ignoring case) only qualifies once the state
        // reaches ActiveUnverified, which mirrors the final check in ShouldAskGuardian.
        if (item.DetectionRule != null
            && !string.Equals(item.DetectionRule, "KNOWN_TOOL_SESSION_HINT", StringComparison.OrdinalIgnoreCase)
            && item.State < RemoteSessionState.ActiveUnverified)
            return false;
        return true;
    }

    /// <summary>
    /// Tools whose inbound sessions may be handled before an address is known.
    /// RDP, unknown sessions and always-on tray agents are excluded — see
    /// <see cref="RemoteToolMatcher.IsAlwaysOnTrayTool"/>.
    /// </summary>
    internal static bool IsUnaddressedIncomingTool(string? toolId)
    {
        if (string.IsNullOrWhiteSpace(toolId))
            return false;
        // The exclusions compare the ApiToolId form of the id, not the raw id.
        var api = RemoteToolApiNames.ApiToolId(toolId);
        if (string.Equals(api, "rdp", StringComparison.OrdinalIgnoreCase))
            return false;
        if (string.Equals(api, "unknown-remote-session", StringComparison.OrdinalIgnoreCase))
            return false;
        if (RemoteToolMatcher.IsAlwaysOnTrayTool(api))
            return false;
        return true;
    }

    /// <summary>
    /// Hold an unaddressed inbound session unless a trust grant marks its
    /// identity as trusted.
    /// </summary>
    private static bool HoldUnaddressedIncomingSession(
        RemoteSessionEvidence item,
        IReadOnlyList<TrustedSessionIdentity> grants,
        DateTimeOffset now)
    {
        // Sessions that are not unaddressed return false, so this method never holds them.
        if (!IsUnaddressedIncomingSession(item))
            return false;

        // All identity fields, including ObservationKey, are passed so that a grant can match on
        // any of them.
        var kind = SessionTrustMatcher.EvaluateGrantKind(
            grants,
            item.ToolId,
            item.ExecutableIdentity,
            item.PartnerId,
            item.DeviceFingerprint,
            item.UserSid,
            now,
            item.ObservationKey);
        // Any result other than TrustedSupportSession or TrustedTool holds the session, including the case
        // where no grant matched.
        return kind is not (TrustGrantKind.TrustedSupportSession or TrustGrantKind.TrustedTool);
    }

    /// <summary>
    /// Picks the evidence item with the highest state for the given tool. If the tool id is blank
    /// or no item has it, the highest-state item of any tool is used instead.
    /// </summary>
    private void ReportSessionStopped(string? toolId)
    {
        // Without _quasarex there is nowhere to report to, so the method does nothing.
        if (_quasarex == null)
            return;

        IReadOnlyList<RemoteSessionEvidence> evidence;
        // Only the list reference is read under the lock; filtering and sorting happen outside it.
        lock (_gate)
        {
            evidence = _lastRemoteEvidence;
        }

        // A blank toolId makes this filter match nothing, so the fallback below decides.
        var match = evidence
            .Where(e => !string.IsNullOrWhiteSpace(toolId)
                && string.Equals(e.ToolId, toolId, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(e => (int)e.State)
            .FirstOrDefault();

        match ??= evidence.OrderByDescending(e => (int)e.State).FirstOrDefault();

        // The given toolId wins over the matched item's tool id. When the evidence is empty, every
        // argument may be null.
        _quasarex.ReportSessionStopped(
            match?.DeviceFingerprint,
            RemoteToolApiNames.ApiToolId(toolId ?? match?.ToolId),
            RemoteToolApiNames.RemoteId(match?.PartnerId));
    }

    /// <summary>Refuse an incoming connection; without a broker, drop its address locally without a strike.</summary>
    public Task<bool> RefuseConnectionAsync(string? requestId, string? address, CancellationToken cancellationToken = default)
    {
        // Without _quasarex the refusal is handled locally and requestId is ignored.
        if (_quasarex == null)
        {
            var normalized = ConnectionApprovalPolicy.NormalizeAddress(address);
            // An address that does not normalize cannot be dropped, so the method reports failure.
            if (normalized == null)
                return Task.FromResult(false);

            // The normalized address is dropped with an empty reason and null details, and no
            // strike is recorded.
            _approvals.DropWithoutStrike(normalized, null, "", null, null);
            // Approvals are saved only when a persistence callback is set.
            _persistApprovals?.Invoke();
            return Task.FromResult(true);
        }

        return _quasarex.RefuseConnectionAsync(requestId, address, cancellationToken);
    }

    public async Task OnRemoteEvidenceUpdatedAsync(
        IReadOnlyList<RemoteSessionEvidence> evidence,
        CancellationToken cancellationToken)
    {
        // Only one reassessment runs at a time. If the wait is cancelled it throws before the try
        // block, so no release is owed.
        await _reassess.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await ReassessRemoteEvidenceAsync(evidence, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The permit is released in finally, so a failed or cancelled reassessment does not
            // block later updates.
            _reassess.Release();
        }
    }

    /// <summary>
    /// Returns distinct session keys, in evidence order, for items in Connected state or later. A
    /// gate result at the same index supplies the key in place of the derived one.
    /// </summary>
    internal static List<string> CollectAssessmentSessionKeys(
        IReadOnlyList<RemoteSessionEvidence> evidence,
        string? fallbackToolId,
        IReadOnlyDictionary<int, ConnectionGateResult> gateByIndex)
    {
        var keys = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var idx = 0; idx < evidence.Count; idx++)
        {
            var item = evidence[idx];
            if (item.State < RemoteSessionState.Connected)
                continue;

            var key = gateByIndex.TryGetValue(idx, out var gate)
                ? gate.SessionKey
                : IncidentSessionKey(item, item.ToolId ?? fallbackToolId);
            // Keys are deduplicated ignoring case, so "obs:A" and "obs:a" yield a single entry.
            // Blank keys are skipped.
            if (!string.IsNullOrWhiteSpace(key) && seen.Add(key))
                keys.Add(key);
        }

        return keys;
    }

    /// <summary>
    /// The first item whose derived key or gate key equals the given key decides the result. Later
    /// items with the same key are not consulted.
    /// </summary>
    private static bool SessionKeyIsToolTrusted(
        string key,
        IReadOnlyList<RemoteSessionEvidence> evidence,
        string? fallbackToolId,
        IReadOnlyList<TrustedSessionIdentity> grants,
        DateTimeOffset now,
        IReadOnlyDictionary<int, ConnectionGateResult> gateByIndex)
    {
        for (var i = 0; i < evidence.Count; i++)
        {
            var item = evidence[i];
            var itemKey = IncidentSessionKey(item, item.ToolId ?? fallbackToolId);
            var sameKey = string.Equals(itemKey, key, StringComparison.OrdinalIgnoreCase);
            if (!sameKey && gateByIndex.TryGetValue(i, out var gate))
                sameKey = string.Equals(gate.SessionKey, key, StringComparison.OrdinalIgnoreCase);
            if (!sameKey)
                continue;

            var kind = SessionTrustMatcher.EvaluateGrantKind(
                grants,
                item.ToolId ?? "",
                item.ExecutableIdentity,
                item.PartnerId,
                item.DeviceFingerprint,
                item.UserSid,
                now,
                item.ObservationKey);
            // Only TrustedSupportSession and TrustedTool count as trusted here.
            return kind is TrustGrantKind.TrustedSupportSession or TrustGrantKind.TrustedTool;
        }

        // A key that matches no evidence item is not trusted.
        return false;
    }

    /// <summary>
    /// Matching uses only derived keys, not gate keys. fallbackToolId is returned when nothing
    /// matches.
    /// </summary>
    private static string? ToolIdForSessionKey(
        IReadOnlyList<RemoteSessionEvidence> evidence,
        string sessionKey,
        string? fallbackToolId)
    {
        foreach (var item in evidence)
        {
            var key = IncidentSessionKey(item, item.ToolId ?? fallbackToolId);
            if (string.Equals(key, sessionKey, StringComparison.OrdinalIgnoreCase))
                return item.ToolId ?? fallbackToolId;
        }

        return fallbackToolId;
    }

    private void ReportInSessionCloudEvents(
        IReadOnlyList<RemoteSessionEvidence> evidence,
        BehavioralChainFeatures features)
    {
        // Nothing is reported without _quasarex.
        if (_quasarex == null)
            return;

        // Only elevation or an unexpected installer triggers a report.
        if (!features.HasElevation && !features.HasUnexpectedInstaller)
            return;

        // Both reports are attributed to the connected item with the highest state.
        var item = evidence
            .Where(e => e.State >= RemoteSessionState.Connected)
            .OrderByDescending(e => (int)e.State)
            .FirstOrDefault();
        if (item == null)
            return;

        // Both reports can fire in one call when both features are present.
        if (features.HasElevation)
            _quasarex.ReportPrivilegeEscalation(item.DeviceFingerprint, item.ToolId, item.PartnerId);

        if (features.HasUnexpectedInstaller)
            _quasarex.ReportInstallerTransferred(
                item.DeviceFingerprint,
                item.ToolId,
                item.PartnerId,
                features.UnexpectedInstallerFileName);
    }

    public async Task<CorrelationResult> RunCorrelationAsync(
        IReadOnlyList<TrustedSessionIdentity>? grants,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // A null grants argument falls back to the currently held trusted sessions.
        grants ??= PeekTrustedSessions();

        var since = now - _correlationWindow;
        // Events and links are both bounded by the same window start, now minus
        // _correlationWindow.
        var events = await _store.GetEventsSinceAsync(since, cancellationToken);
        var recentLinks = await CollectLinksForEventsAsync(events, since, cancellationToken);
        bool remoteConnected;
        // The remote-connected flag is true if either the observations or the raw evidence holds
        // an item in Connected state or later.
        lock (_gate)
        {
            remoteConnected = _lastObservations.Any(o => o.Evidence.State >= RemoteSessionState.Connected)
                || _lastRemoteEvidence.Any(e => e.State >= RemoteSessionState.Connected);
        }

        var enrichments = BuildEnrichments(events, grants, now);
        var result = _chainBuilder.Build(
            events,
            recentLinks,
            enrichments,
            now,
            _correlationWindow,
            remoteConnected,
            OwnUpdateSetupTrust.IsActive(now));

        // At most MaxCorrelationLinksPerPass links are stored per pass, and the rest are not
        // appended. The returned result still lists every new link.
        foreach (var link in result.NewLinks.Take(MaxCorrelationLinksPerPass))
            await _store.AppendLinkAsync(link, cancellationToken);

        if (result.NewLinks.Count > 0)
        {
            // For example, 120 new links with a cap of 50 logs 50 with " (capped from 120)".
            var capped = Math.Min(result.NewLinks.Count, MaxCorrelationLinksPerPass);
            _logger.LogInformation(
                "Correlation appended {Count} EventLink(s) version={Version}{Truncated}",
                capped,
                "p5-chain-v1",
                result.NewLinks.Count > MaxCorrelationLinksPerPass
                    ? $" (capped from {result.NewLinks.Count})"
                    : "");
        }

        return result;
    }

    /// <summary>
    /// Merges the links created within the window with the links from and to each event,
    /// deduplicated by LinkId. This issues two store queries per event.
    /// </summary>
    private async Task<IReadOnlyList<EventLink>> CollectLinksForEventsAsync(
        IReadOnlyList<SecurityEvent> events,
        DateTimeOffset since,
        CancellationToken cancellationToken)
    {
        var byId = new Dictionary<Guid, EventLink>();
        foreach (var link in await _store.GetLinksSinceAsync(since, cancellationToken))
            byId[link.LinkId] = link;

        foreach (var evt in events)
        {
            foreach (var link in await _store.GetLinksFromAsync(evt.EventId, cancellationToken))
                byId[link.LinkId] = link;
            foreach (var link in await _store.GetLinksToAsync(evt.EventId, cancellationToken))
                byId[link.LinkId] = link;
        }

        return byId.Values.ToList();
    }

    /// <summary>
    /// Builds one enrichment per event ID. A later event with the same ID overwrites the earlier
    /// entry.
    /// </summary>
    private static IReadOnlyDictionary<Guid, EventEnrichment> BuildEnrichments(
        IReadOnlyList<SecurityEvent> events,
        IReadOnlyList<TrustedSessionIdentity> grants,
        DateTimeOffset now)
    {
        var map = new Dictionary<Guid, EventEnrichment>();
        foreach (var evt in events)
        {
            // The tool id comes from the event itself, else from the "toolId" metadata entry.
            var toolId = evt.ToolId
                ?? (evt.Metadata != null && evt.Metadata.TryGetValue("toolId", out var t) ? t : null);

            TrustGrantKind? grantKind = null;
            // Without a tool id no grant is evaluated, and grantKind stays null.
            if (!string.IsNullOrWhiteSpace(toolId))
            {
                var exeIdentity = SessionTrustMatcher.BuildExecutableIdentity(
                    evt.ExecutablePath, evt.Signer, evt.FileHash);

                string? partnerId = null;
                string? deviceFp = null;
                if (evt.Metadata != null)
                {
                    if (evt.Metadata.TryGetValue("partnerId", out var partner) && !string.IsNullOrWhiteSpace(partner))
                        partnerId = partner;
                    if (evt.Metadata.TryGetValue("deviceFingerprint", out var fingerprint) && !string.IsNullOrWhiteSpace(fingerprint))
                        deviceFp = fingerprint;
                }

                // Unlike the session paths, no observation key is passed here.
                grantKind = SessionTrustMatcher.EvaluateGrantKind(
                    grants, toolId, exeIdentity, partnerId, deviceFp, evt.UserSid, now);
            }

            // The flag is set only when the metadata value equals "true" ignoring case.
            var recentlyIntroduced = evt.Metadata != null
                && evt.Metadata.TryGetValue("recentlyIntroduced", out var intro)
                && string.Equals(intro, "true", StringComparison.OrdinalIgnoreCase);

            // Identity level defaults to Unknown and is parsed ignoring case. Enum.TryParse also
            // accepts numeric text.
            var identityLevel = IdentityLevel.Unknown;
            if (evt.Metadata != null
                && evt.Metadata.TryGetValue("identityLevel", out var identityLevelText)
                && Enum.TryParse<IdentityLevel>(identityLevelText, true, out var parsedLevel))
                identityLevel = parsedLevel;

            map[evt.EventId] = new EventEnrichment(
                evt.EventId, grantKind, identityLevel, recentlyIntroduced, toolId);
        }

        return map;
    }

    /// <summary>
    /// Prefers the Windows session of an item whose key, derived from its own ToolId without any
    /// fallback, matches the given key. Otherwise it takes the first positive session ID of any
    /// item, or null.
    /// </summary>
    private static int? WindowsSessionForKey(IReadOnlyList<RemoteSessionEvidence> evidence, string key)
    {
        foreach (var e in evidence)
        {
            if (e.WindowsSessionId is > 0 && string.Equals(IncidentSessionKey(e, e.ToolId), key, StringComparison.OrdinalIgnoreCase))
                return e.WindowsSessionId;
        }

        return evidence
            .Select(e => e.WindowsSessionId)
            .FirstOrDefault(id => id is > 0);
    }

    /// <summary>
    /// Searches the observation snapshot by SessionKeyFor and has no fallback, returning null when
    /// nothing matches.
    /// </summary>
    private int? WindowsSessionForGate(string sessionKey)
    {
        IReadOnlyList<RemoteSessionObservation> observations;
        lock (_gate)
        {
            observations = _lastObservations;
        }

        foreach (var obs in observations)
        {
            var e = obs.Evidence;
            if (e.WindowsSessionId is > 0
                && string.Equals(SessionKeyFor(obs), sessionKey, StringComparison.OrdinalIgnoreCase))
                return e.WindowsSessionId;
        }

        return null;
    }

    /// <summary>
    /// Key precedence: an address or partner key, then "obs:" plus the trimmed ObservationKey, then
    /// "tool:" plus the item's tool id, and finally the toolId argument or "global". For example,
    /// an item with only ObservationKey " k1 " gives "obs:k1".
    /// </summary>
    internal static string IncidentSessionKey(RemoteSessionEvidence? item, string? toolId)
    {
        if (item != null)
        {
            var normalized = ConnectionApprovalPolicy.NormalizeAddress(item.DeviceFingerprint);
            if (normalized != null || !string.IsNullOrWhiteSpace(item.PartnerId))
                return ConnectionApprovalPolicy.SessionKey(normalized, item.ObservationKey, item.ToolId, item.PartnerId);

            if (!string.IsNullOrWhiteSpace(item.ObservationKey))
                return "obs:" + item.ObservationKey.Trim();

            if (!string.IsNullOrWhiteSpace(item.ToolId))
                return "tool:" + item.ToolId.Trim();
        }

        // The toolId argument is used only when item is null or has no observation key and no tool
        // id.
        return !string.IsNullOrWhiteSpace(toolId)
            ? "tool:" + toolId.Trim()
            : "global";
    }

    public void ReleaseHoldsForApprovedSession(string sessionKey)
    {
        // Blank keys are ignored, so no hold is released.
        if (string.IsNullOrWhiteSpace(sessionKey))
            return;

        // The firewall hold is released first, and the restart lock is cleared only if the
        // restart-lock tracker exists.
        FirewallAppHold.Release(sessionKey);
        _restartLocks?.ClearSession(sessionKey);
        _logger.LogInformation("Released hold and restart lock for approved session {Key}", sessionKey);
    }

    /// <summary>
    /// Chooses the active incident across all sessions. Duplicate incident IDs are reduced to one,
    /// and the unresolved incident at Medium or higher with the highest level, then the latest
    /// attempt, is selected.
    /// </summary>
    private void PromoteGlobalIncidentUnlocked()
    {
        var global = _incidentsBySession.Values
            .DistinctBy(s => s.IncidentId)
            .Where(s => s.Level >= RiskLevel.Medium
                && s.Status is not IncidentStatus.Resolved)
            .OrderByDescending(s => s.Level)
            .ThenByDescending(s => s.LastAttemptUtc)
            .FirstOrDefault();

        // With no qualifying incident, all active-incident state is cleared, including the sticky
        // alert and the last intervention outcome.
        if (global == null)
        {
            _activeIncidentId = null;
            _activeIncidentLevel = RiskLevel.None;
            _activeIncidentStatus = null;
            _lastInterventionOutcome = null;
            _stickyAlert = null;
            return;
        }

        // When an incident is found, the sticky alert and the last intervention outcome are left
        // as they were.
        _activeIncidentId = global.IncidentId;
        _activeIncidentLevel = global.Level;
        _activeIncidentStatus = global.Status;
    }

    private async Task PersistDecisionEvidenceAsync(
        Guid incidentId,
        DateTimeOffset decidedAt,
        RiskAssessment assessment,
        InterventionOutcome interventionOutcome,
        IReadOnlyList<Guid> relatedEventIds,
        string correlationVersion,
        CancellationToken cancellationToken)
    {
        // A fresh decision ID links the decision row to its evidence rows.
        var decisionId = Guid.NewGuid();
        // Risk level and outcome are stored as their enum names via ToString.
        var decision = new IncidentDecisionRecord(
            DecisionId: decisionId,
            IncidentId: incidentId,
            DecidedAt: decidedAt,
            RiskLevel: assessment.Level.ToString(),
            ReasonCode: assessment.ReasonCode,
            Outcome: interventionOutcome.ToString(),
            CorrelationVersion: correlationVersion);

        // The decision is saved before any evidence rows that reference its ID.
        await _store.SaveIncidentDecisionAsync(decision, cancellationToken);

        // With no related events only the decision is saved, and nothing is logged.
        if (relatedEventIds.Count == 0)
            return;

        // Duplicate event IDs are removed, and each row gets the role "Related".
        var rows = relatedEventIds
            .Distinct()
            .Select(eventId => new IncidentEvidenceRecord(decisionId, eventId, "Related"))
            .ToList();

        await _store.SaveIncidentEvidenceAsync(rows, cancellationToken);
        _logger.LogInformation(
            "Persisted incident decision {DecisionId} for incident {IncidentId} with {EvidenceCount} evidence row(s)",
            decisionId, incidentId, rows.Count);
    }
}
