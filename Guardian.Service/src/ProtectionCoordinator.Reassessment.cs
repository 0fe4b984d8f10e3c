/*
 * Reassesses remote-session risk from a fresh batch of session evidence and turns it into
 * per-session assessments and connection-gate actions. It snapshots shared coordinator state under
 * _gate, builds the set of live session keys so stale approvals are released, then evaluates an
 * approval gate for each addressable session. From the gates, trust grants and browser category it
 * builds risk signals, runs correlation and the risk engine, and applies the result per session
 * key. Connection-gate side effects, including queued guardian asks, are applied last.
 */
using System.Text.Json;
using Guardian.Cloud;
using Guardian.Core.Approval;
using Guardian.Core.Browser;
using Guardian.Core.Correlation;
using Guardian.Core.Explanation;
using Guardian.Core.Models;
using Guardian.Core.Persistence;
using Guardian.Core.Risk;
using Guardian.Core.Telemetry;
using Guardian.Core.Trust;
using Guardian.Service.Quasarex;

namespace Guardian.Service;

public sealed partial class ProtectionCoordinator
{
    private async Task ReassessRemoteEvidenceAsync(IReadOnlyList<RemoteSessionEvidence> evidence, CancellationToken cancellationToken)
    {
        // The context carries evidence, the timestamp, trust grants, gate results and the dominant
        // tool id between the steps below and the key filter used later.
        var context = new AssessmentContext();
        context.evidence = evidence;
        context.now = _utcNow();

        BrowserCategory? browserCategory;
        double browserConfidence;
        string? browserSignalSource;
        // Snapshot every shared field in one lock so the browser category, grants and confidence
        // all describe the same moment; the evidence list is copied so later callers don't share
        // the caller's list.
        lock (_gate)
        {
            _lastRemoteEvidence = context.evidence.ToList();
            browserCategory = GetActiveBrowserCategoryUnlocked(context.now);
            context.grants = _trustedSessions;
            browserConfidence = _browserConfidence;
            browserSignalSource = _browserSignalSource;
            // A coordinator that is neither linked nor removed from the account stops here:
            // evidence is recorded but nothing is assessed or gated.
            if (_quasarex is { IsLinked: false, RemovedFromAccount: false })
            {
                return;
            }

            // Without a live remote session, the remembered financial hit, blocked hosts and
            // scareware key are cleared so they can't leak into the next session.
            if (!HasLiveRemoteSessionUnlocked())
            {
                _storedFinancialRemoteHit = false;
                _persistedBlockedHosts.Clear();
                _persistedScarewareKey = null;
            }
        }

        // Relies on enum order: every category from Banking through Financial counts as
        // financial, so reordering BrowserCategory changes this range.
        var financialActivity = browserCategory is >= BrowserCategory.Banking and <= BrowserCategory.Financial;
        if (financialActivity)
        {
            await PersistFinancialRemoteHitIfNeededAsync(browserCategory!.Value, browserSignalSource, browserConfidence, cancellationToken).ConfigureAwait(false);
        }

        // The overall state is the highest state in the batch, except that a hint-only active
        // session with no address, no partner id and no unaddressed incoming hold is downgraded to
        // ToolRunning. For example, one hint-only active item plus one ToolRunning item gives
        // ToolRunning, not RemoteSessionActive. An empty batch gives None.
        var remoteSessionState = context.evidence.Count != 0
            ? context.evidence
                .Select(e => e.State == RemoteSessionState.RemoteSessionActive
                    && ConnectionApprovalPolicy.NormalizeAddress(e.DeviceFingerprint) == null
                    && RemoteToolApiNames.RemoteId(e.PartnerId) == null
                    && string.Equals(e.DetectionRule, "KNOWN_TOOL_SESSION_HINT", StringComparison.OrdinalIgnoreCase)
                    && !IsUnaddressedIncomingSession(e)
                        ? RemoteSessionState.ToolRunning
                        : e.State)
                .DefaultIfEmpty(RemoteSessionState.None)
                .Max()
            : RemoteSessionState.None;
        // The dominant tool id comes from the highest-state item; among equal states the earliest
        // item wins because the ordering is stable. It is null for an empty batch.
        context.toolId = context.evidence.OrderByDescending(e => e.State).FirstOrDefault()?.ToolId;

        // Process names from every item, with blanks dropped and duplicates removed ignoring case.
        var processNames = context.evidence
            .SelectMany(e => e.ProcessNames ?? Array.Empty<string>())
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        lock (_gate)
        {
            _lastEvidenceProcessNames = processNames;
        }

        var now = _utcNow();
        var liveSessionKeys = new List<string>();
        // A session is live only if it is at least RemoteSessionActive and is addressable: it has
        // a normalized address, a partner id, or an unaddressed incoming session being held. The
        // gate loop below uses the same test, so the live keys and the gated sessions line up.
        for (var i = 0; i < context.evidence.Count; i++)
        {
            var item = context.evidence[i];
            if (item.State < RemoteSessionState.RemoteSessionActive)
            {
                continue;
            }

            var address = ConnectionApprovalPolicy.NormalizeAddress(item.DeviceFingerprint);
            if (address != null
                || RemoteToolApiNames.RemoteId(item.PartnerId) != null
                || HoldUnaddressedIncomingSession(item, context.grants, context.now))
            {
                liveSessionKeys.Add(ConnectionApprovalPolicy.SessionKey(address, item.ObservationKey, item.ToolId, item.PartnerId));
            }
        }

        // Approvals whose session keys are no longer live are released before any new gate is
        // evaluated.
        _approvals.ReleaseAbsent(liveSessionKeys, now);
        _quasarex?.NoteLiveSessions(liveSessionKeys);

        // gateByIndex is keyed by position in the evidence list, so later loops can find an item's
        // gate by index. Items that are not addressable get no entry.
        context.gateByIndex = new Dictionary<int, ConnectionGateResult>();
        var pendingAsks = new Dictionary<string, PendingConnectionAsk>(StringComparer.OrdinalIgnoreCase);
        var allowsCloudRequests = _quasarex is { AllowsNewCloudRequests: true };
        // True when there is no coordinator, or it is linked, or it has not been removed from the
        // account.
        var linkedOrUnmanaged = _quasarex == null || _quasarex.IsLinked || !_quasarex.RemovedFromAccount;
        for (var i = 0; i < context.evidence.Count; i++)
        {
            var item = context.evidence[i];
            if (item.State < RemoteSessionState.RemoteSessionActive)
            {
                continue;
            }

            if (ConnectionApprovalPolicy.NormalizeAddress(item.DeviceFingerprint) == null
                && RemoteToolApiNames.RemoteId(item.PartnerId) == null
                && !HoldUnaddressedIncomingSession(item, context.grants, now))
            {
                continue;
            }

            context.gateByIndex[i] = _approvals.Evaluate(item.DeviceFingerprint, item.ObservationKey, item.ToolId, now, item.PartnerId, allowsCloudRequests, linkedOrUnmanaged);
            // While server protection is paused, each session is refused closed and then evaluated
            // again, so the stored gate shows the refusal rather than the first decision.
            if (_quasarex is { ServerProtectionPaused: true })
            {
                _approvals.RefuseClosed(context.gateByIndex[i].Address, item.ObservationKey, item.ToolId, item.PartnerId, null);
                context.gateByIndex[i] = _approvals.Evaluate(item.DeviceFingerprint, item.ObservationKey, item.ToolId, now, item.PartnerId, allowsCloudRequests, linkedOrUnmanaged);
            }
            else if (context.gateByIndex[i].Decision == ConnectionGateDecision.Pending && ShouldAskGuardian(item))
            {
                // Pending asks are keyed by session key, ignoring case, so two items sharing a key
                // produce one ask and the later item's details win.
                if (_quasarex is { AllowsNewCloudRequests: true })
                {
                    var gate = context.gateByIndex[i];
                    pendingAsks[gate.SessionKey] = new PendingConnectionAsk(gate.Address, RemoteToolApiNames.ApiToolId(item.ToolId), gate.SessionKey, RemoteToolApiNames.RemoteId(item.PartnerId));
                }
                else if (_quasarex is { IsLinked: true, AllowsNewCloudRequests: false })
                {
                    // When the device is linked but can't send new cloud requests, the pending
                    // session is dropped without a strike and evaluated again, so it doesn't wait
                    // on an ask that can't be sent.
                    _approvals.DropWithoutStrike(context.gateByIndex[i].Address, item.ObservationKey, item.ToolId, item.PartnerId, null);
                    context.gateByIndex[i] = _approvals.Evaluate(item.DeviceFingerprint, item.ObservationKey, item.ToolId, now, item.PartnerId, allowsCloudRequests, linkedOrUnmanaged);
                }
            }
        }

        // Distinct non-blank gate addresses, ignoring case, are reported as the active remote
        // addresses.
        var activeAddresses = context.gateByIndex.Values
            .Select(g => g.Address)
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Cast<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        _quasarex?.ReportActiveRemoteAddresses(activeAddresses);
        // Approval state is saved only when at least one gate was evaluated in this pass.
        if (context.gateByIndex.Count > 0)
        {
            _persistApprovals?.Invoke();
        }

        var riskSignals = new List<RiskSignal>();
        var alertRaised = false;
        var trustedSessionSeen = false;
        for (var i = 0; i < context.evidence.Count; i++)
        {
            var item = context.evidence[i];
            // Grant kind decides trust. Only TrustedSupportSession counts as verified, while both
            // TrustedTool and TrustedSupportSession count as granted.
            var grantKind = SessionTrustMatcher.EvaluateGrantKind(context.grants, item.ToolId, item.ExecutableIdentity, item.PartnerId, item.DeviceFingerprint, item.UserSid, context.now, item.ObservationKey);
            var verifiedGrant = grantKind == TrustGrantKind.TrustedSupportSession;
            var granted = grantKind is TrustGrantKind.TrustedTool or TrustGrantKind.TrustedSupportSession;
            var sessionTrust = granted ? SessionTrustState.Trusted : SessionTrustState.Untrusted;

            if (item.State == RemoteSessionState.ToolRunning)
            {
                riskSignals.Add(new RiskSignal(SignalType.RemoteToolDetected, item.ObservedAt, "process-monitor", item.Confidence, DescribeSession(item, sessionTrust, grantKind, false), null));
            }
            else if (item.State >= RemoteSessionState.RemoteSessionActive)
            {
                var hasAddress = ConnectionApprovalPolicy.NormalizeAddress(item.DeviceFingerprint) != null;
                var hasPartner = RemoteToolApiNames.RemoteId(item.PartnerId) != null;
                // A hint-only session below RemoteControlActive, with no address, no partner id
                // and no unaddressed incoming session, is reported as a detected tool with peer
                // set to none instead of as a remote session.
                if (!hasAddress
                    && !hasPartner
                    && item.State < RemoteSessionState.RemoteControlActive
                    && string.Equals(item.DetectionRule, "KNOWN_TOOL_SESSION_HINT", StringComparison.OrdinalIgnoreCase)
                    && !IsUnaddressedIncomingSession(item))
                {
                    riskSignals.Add(new RiskSignal(SignalType.RemoteToolDetected, item.ObservedAt, "process-monitor", item.Confidence, DescribeSession(item, sessionTrust, grantKind, true), null));
                }
                else
                {
                    var signalType = item.State == RemoteSessionState.RemoteControlActive ? SignalType.RemoteSessionConfirmed : SignalType.RemoteSessionSuspected;
                    riskSignals.Add(new RiskSignal(signalType, item.ObservedAt, "process-monitor", item.Confidence, DescribeSession(item, sessionTrust, grantKind, false), null));

                    context.gateByIndex.TryGetValue(i, out var gate);
                    var gateAllowed = gate != null && gate.Decision == ConnectionGateDecision.Approved;
                    // Any decision other than NoAddress or Pending counts as settled, so a refused session
                    // raises no untrusted alert here.
                    var gateDecided = gate is { Decision: not (ConnectionGateDecision.NoAddress or ConnectionGateDecision.Pending) };
                    // A trust grant or an approved gate yields TrustedHelperConfirmed. Confidence
                    // is 0.95 for a verified grant or approved gate and 0.7 for a TrustedTool
                    // grant alone. Only the 0.95 cases set trustedSessionSeen.
                    if (verifiedGrant || granted || gateAllowed)
                    {
                        if (verifiedGrant || gateAllowed)
                        {
                            trustedSessionSeen = true;
                        }

                        riskSignals.Add(new RiskSignal(
                            SignalType.TrustedHelperConfirmed,
                            item.ObservedAt,
                            "session-trust",
                            verifiedGrant || gateAllowed ? 0.95 : 0.7,
                            new Dictionary<string, string>
                            {
                                ["toolId"] = item.ToolId,
                                ["trustGrantKind"] = grantKind.GetValueOrDefault().ToString(),
                            },
                            null));
                    }
                    else if (!gateDecided)
                    {
                        // Reached only for an untrusted session with no gate, or a gate that is
                        // NoAddress or Pending. It raises an UnknownHelper signal at 0.8 and marks
                        // the pass as alerted.
                        alertRaised = true;
                        riskSignals.Add(new RiskSignal(
                            SignalType.UnknownHelper,
                            item.ObservedAt,
                            "session-trust",
                            0.8,
                            new Dictionary<string, string>
                            {
                                ["toolId"] = item.ToolId,
                                ["trustGrantKind"] = "Untrusted",
                            },
                            null));
                    }
                }
            }
        }

        // Browser signals last ten minutes from now. A financial category and ScarewareSuspect are
        // handled by separate branches, so at most one of these two signals is added.
        if (financialActivity)
        {
            riskSignals.Add(new RiskSignal(
                SignalType.FinancialWebsiteObserved,
                context.now,
                browserSignalSource,
                browserConfidence,
                new Dictionary<string, string> { ["category"] = browserCategory!.Value.ToString() },
                context.now.AddMinutes(10)));
        }
        else if (browserCategory == BrowserCategory.ScarewareSuspect)
        {
            riskSignals.Add(new RiskSignal(
                SignalType.SuspiciousPageDetected,
                context.now,
                browserSignalSource,
                browserConfidence,
                new Dictionary<string, string> { ["category"] = browserCategory.Value.ToString() },
                context.now.AddMinutes(10)));
        }

        DateTimeOffset? suspiciousPageExpiresAt;
        lock (_gate)
        {
            suspiciousPageExpiresAt = _suspiciousPageExpiresAt;
        }

        // A stored suspicious-page expiry that is still in the future adds a blocked-host signal
        // lasting until that expiry. It is skipped when the live category is ScarewareSuspect,
        // since that case already added a SuspiciousPageDetected signal above.
        if (suspiciousPageExpiresAt is { } expiresAt
            && expiresAt > context.now
            && browserCategory != BrowserCategory.ScarewareSuspect)
        {
            riskSignals.Add(new RiskSignal(
                SignalType.SuspiciousPageDetected,
                context.now,
                browserSignalSource,
                browserConfidence,
                new Dictionary<string, string> { ["kind"] = "blocked-host" },
                expiresAt));
        }

        // True only when some session was trusted and none raised an untrusted alert.
        var trustedHelperConfirmed = trustedSessionSeen && !alertRaised;
        var correlationResult = await RunCorrelationAsync(context.grants, context.now, cancellationToken);
        // The last argument is true only when at least one gate was evaluated and no untrusted
        // alert was raised.
        var riskAssessment = _riskEngine.Assess(
            riskSignals,
            remoteSessionState,
            browserCategory,
            trustedHelperConfirmed,
            correlationResult.Features,
            context.now,
            context.gateByIndex.Count > 0 && !alertRaised);
        ReportInSessionCloudEvents(context.evidence, correlationResult.Features);

        var allowedSessionKeys = context.gateByIndex.Values
            .Where(g => g.Decision == ConnectionGateDecision.Approved)
            .Select(g => g.SessionKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        List<string> sessionKeys;
        // At High or above, the assessment is applied to each collected session key. If none are
        // found it falls back to the dominant item's incident key, and when any keys are untrusted
        // only those are kept.
        if (riskAssessment.Level >= RiskLevel.High)
        {
            sessionKeys = CollectAssessmentSessionKeys(context.evidence, context.toolId, context.gateByIndex);
            if (sessionKeys.Count == 0)
            {
                sessionKeys.Add(IncidentSessionKey(context.evidence.OrderByDescending(e => e.State).FirstOrDefault(), context.toolId));
            }

            var untrustedKeys = sessionKeys.Where(context.IsKeyUntrusted).ToList();
            if (untrustedKeys.Count > 0)
            {
                sessionKeys = untrustedKeys;
            }
        }
        else
        {
            // Below High, a single incident key for the highest-state item and the dominant tool
            // id is assessed.
            sessionKeys = new List<string>(1)
            {
                IncidentSessionKey(context.evidence.OrderByDescending(e => e.State).FirstOrDefault(), context.toolId),
            };
        }

        foreach (var sessionKey in sessionKeys)
        {
            // Each key is applied with its own tool id and Windows session taken from the
            // evidence. The allowed flag is true only for keys whose gate was Approved.
            await ApplyAssessmentAsync(
                riskAssessment,
                ToolIdForSessionKey(context.evidence, sessionKey, context.toolId),
                remoteSessionState,
                browserCategory,
                trustedHelperConfirmed,
                correlationResult.Features.RelatedEventIds,
                "p5-chain-v1",
                cancellationToken,
                sessionKey,
                allowedSessionKeys.Contains(sessionKey),
                WindowsSessionForKey(context.evidence, sessionKey));
        }

        // Incident keys cover every item at RemoteSessionActive or above, using each item's own
        // tool id and falling back to the dominant one when it is null.
        var incidentKeys = new List<string>();
        foreach (var item in context.evidence)
        {
            if (item.State >= RemoteSessionState.RemoteSessionActive)
            {
                incidentKeys.Add(IncidentSessionKey(item, item.ToolId ?? context.toolId));
            }
        }

        // Runs after the per-session assessments, and receives the pending asks gathered during
        // gate evaluation.
        await ApplyConnectionGateAsync(context.gateByIndex.Values, riskAssessment, cancellationToken, incidentKeys, pendingAsks);

        // Builds the metadata for a session signal. The grant kind appears as Untrusted when there
        // is none. The peer key is added only for hint-only sessions, and the observation key and
        // detection rule are added only when they are non-blank.
        static Dictionary<string, string> DescribeSession(RemoteSessionEvidence item, SessionTrustState sessionTrust, TrustGrantKind? grantKind, bool withoutPeer)
        {
            var metadata = new Dictionary<string, string>
            {
                ["toolId"] = item.ToolId,
                ["sessionTrust"] = sessionTrust.ToString(),
                ["trustGrantKind"] = grantKind?.ToString() ?? "Untrusted",
            };
            if (withoutPeer)
            {
                metadata["peer"] = "none";
            }

            if (!string.IsNullOrWhiteSpace(item.ObservationKey))
            {
                metadata["observationKey"] = item.ObservationKey;
            }

            if (!string.IsNullOrWhiteSpace(item.DetectionRule))
            {
                metadata["detectionRule"] = item.DetectionRule;
            }

            return metadata;
        }
    }
}
