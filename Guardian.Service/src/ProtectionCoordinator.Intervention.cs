/*
 * Turns stored decisions and incidents into customer-facing protection stories, and applies and
 * lifts holds on remote sessions. Story reads prefer a decision's projected evidence and fall back
 * to an incident-only story built by StoryFromIncident. An intervention reads _lastObservations
 * under _gate and firewalls the session's own program paths, except paths that another live
 * session of the same tool also uses. It then binds targets on the resolved controller and
 * interrupts. ApplyConnectionGateAsync turns each gate decision and risk level into a hold, an
 * alert or a new assessment, then drops per-session state and firewall holds for sessions no
 * longer live.
 */
using System.Collections.Concurrent;
using Guardian.Core;
using Guardian.Core.Abstractions;
using Guardian.Core.Approval;
using Guardian.Core.Ipc;
using Guardian.Core.Models;
using Guardian.Core.Presentation;
using Guardian.Cloud;
using Guardian.Core.Story;
using Guardian.Service.Data;
using Guardian.Service.Intervention;
using Guardian.Service.Monitoring;
using Guardian.Service.Quasarex;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Guardian.Service;

public sealed partial class ProtectionCoordinator
{
    /// <summary>
    /// Loads the customer-facing record of a protection moment. An explicit
    /// decision id always wins because it identifies the exact human decision.
    /// An incident id prefers that incident's latest actual decision, then falls
    /// back to incident/intervention evidence through <see cref="StoryFromIncident"/>.
    /// </summary>
    public async Task<IncidentStorySnapshot?> GetIncidentStoryAsync(Guid? incidentId, Guid? decisionId, CancellationToken cancellationToken = default)
    {
        // A non-empty decisionId takes priority over incidentId. If decisionId is present but its
        // lookup returns null, the incident's latest decision is not tried, and the method goes
        // straight to the incident fallback below.
        IncidentDecisionRecord? decision = null;
        if (decisionId is { } exactDecision && exactDecision != Guid.Empty)
        {
            decision = await _store.GetIncidentDecisionAsync(exactDecision, cancellationToken).ConfigureAwait(false);
        }
        else if (incidentId is { } storyIncident && storyIncident != Guid.Empty)
        {
            decision = await _store.GetLatestIncidentDecisionAsync(storyIncident, cancellationToken).ConfigureAwait(false);
        }
        if (decision is not null)
        {
            var evidenceRows = await _store.GetIncidentEvidenceAsync(decision.DecisionId, cancellationToken).ConfigureAwait(false);
            var evidenceEvents = await _store.GetEventsByIdsAsync(
                evidenceRows.Select(static row => row.EventId).ToList(),
                cancellationToken).ConfigureAwait(false);
            // A projection with neither beats nor evidence is returned only when no incident-based
            // story can be built. That happens when incidentId is empty, the incident is missing,
            // or StoryFromIncident returns null for it.
            var projected = IncidentStoryProjector.Project(decision, evidenceRows, evidenceEvents);
            if (projected.Beats.Count > 0 || projected.Evidence.Count > 0) return projected;
            if (incidentId is { } decisionIncident && decisionIncident != Guid.Empty)
            {
                var incident = await _store.GetIncidentAsync(decisionIncident, cancellationToken).ConfigureAwait(false);
                var fallback = incident is null ? null : StoryFromIncident(incident);
                if (fallback is not null) return fallback;
            }
            return projected;
        }

        // With no decision found, a non-empty decisionId is tried as an incident id. This matches
        // StoryFromIncident, which reuses the incident id as the story's DecisionId.
        var id = incidentId is { } incidentIdentity && incidentIdentity != Guid.Empty ? incidentIdentity
            : decisionId is { } requestedDecision && requestedDecision != Guid.Empty ? requestedDecision
            : Guid.Empty;
        if (id == Guid.Empty) return null;
        var incidentRow = await _store.GetIncidentAsync(id, cancellationToken).ConfigureAwait(false);
        return incidentRow is null ? null : StoryFromIncident(incidentRow);
    }

    /// <summary>
    /// Reads only the plain-language protection timeline. Raw remote IDs,
    /// process names, signatures, command lines and geography remain retained
    /// evidence on the decision record; they are not returned here.
    /// </summary>
    public async Task<IReadOnlyList<IncidentStorySnapshot>> GetProtectionHistoryAsync(int limit = 20, CancellationToken cancellationToken = default)
    {
        // The fetch over-reads to leave room for stories that are not meaningful. For example,
        // limit 20 gives take 20 and fetches min(100, 60) = 60 decisions; limit 0 gives take 1 and
        // fetches 3; limit 80 is clamped to 50 and fetches 100.
        var take = Math.Clamp(limit, 1, 50);
        var decisions = await _store.ListLatestIncidentDecisionsAsync(Math.Min(100, take * 3), cancellationToken).ConfigureAwait(false);
        var stories = new List<IncidentStorySnapshot>(take);
        foreach (var decision in decisions)
        {
            if (stories.Count >= take) break;
            var evidenceRows = await _store.GetIncidentEvidenceAsync(decision.DecisionId, cancellationToken).ConfigureAwait(false);
            var evidenceEvents = await _store.GetEventsByIdsAsync(
                evidenceRows.Select(static row => row.EventId).ToList(),
                cancellationToken).ConfigureAwait(false);
            var projected = IncidentStoryProjector.Project(decision, evidenceRows, evidenceEvents);
            // Decisions whose projection fails IsMeaningfulStory are skipped, so the loop may read
            // every fetched decision and still end short of take.
            if (CustomerStoryMapper.IsMeaningfulStory(projected)) stories.Add(projected);
        }

        if (stories.Count < take)
        {
            // The seen set holds the incident ids already covered by decision stories. Add also
            // returns false for a repeated incident id, so each incident yields at most one story.
            var seen = stories.Select(static story => story.IncidentId).ToHashSet();
            var incidents = await _store.ListRecentIncidentsAsync(Math.Min(100, take * 3), cancellationToken).ConfigureAwait(false);
            foreach (var incident in incidents)
            {
                if (stories.Count >= take || !seen.Add(incident.IncidentId)) continue;
                var story = StoryFromIncident(incident);
                if (story is not null && CustomerStoryMapper.IsMeaningfulStory(story)) stories.Add(story);
            }
            // Sorting happens only when incident stories were merged in; pure decision results
            // keep the order the store returned them in. The order is newest DecidedAt first.
            stories.Sort(static (a, b) => b.DecidedAt.CompareTo(a.DecidedAt));
        }
        return stories;
    }

    /// <summary>
    /// Builds a one-beat story from the incident row alone. The beat's event id is Guid.Empty and
    /// no evidence is attached.
    /// </summary>
    private static IncidentStorySnapshot? StoryFromIncident(Guardian.Core.Models.Incident incident)
    {
        // The three intervention outcomes map to Interrupted, Partial and Failed. Any other
        // outcome yields DetectOnly only at High risk or above. Below High, both parts are null
        // and no story is produced.
        var (outcome, visibleAction) = incident.LastInterventionOutcome switch
        {
            InterventionOutcome.Succeeded => ((StoryOutcome?)StoryOutcome.Interrupted, "GuardianInterrupted"),
            InterventionOutcome.Partial => ((StoryOutcome?)StoryOutcome.Partial, "GuardianInterventionPartial"),
            InterventionOutcome.Failed => ((StoryOutcome?)StoryOutcome.Failed, "GuardianInterventionFailed"),
            _ => incident.RiskLevel >= RiskLevel.High
                ? ((StoryOutcome?)StoryOutcome.DetectOnly, "RemoteSessionConfirmed")
                : ((StoryOutcome?, string?))(null, null)
        };
        if (outcome is null || visibleAction is null) return null;
        return new IncidentStorySnapshot(
            incident.IncidentId,
            DecisionId: incident.IncidentId,
            incident.CreatedAt,
            incident.RiskLevel.ToString(),
            incident.ReasonCode,
            outcome.Value,
            CorrelationVersion: "incident",
            Beats: [new StoryBeat(visibleAction, incident.CreatedAt, Guid.Empty)],
            Evidence: []);
    }

    /// <summary>
    /// Targets that are the session process itself, not incidental helpers.
    /// </summary>
    private static List<InterventionTarget> SessionProcessesToStop(IReadOnlyList<InterventionTarget> targets)
        => targets.Where(t => !SessionProcessRole.IsHelper(t.ProcessName, t.ImagePath)).ToList();

    /// <summary>
    /// Same helper filter as SessionProcessesToStop, but applied to bare process names. No image
    /// path is available here, so null is passed.
    /// </summary>
    private static List<string> SessionProcessNames(RemoteSessionObservation? matched)
        => (matched?.Evidence.ProcessNames ?? [])
            .Where(name => !SessionProcessRole.IsHelper(name, null)).ToList();

    /// <summary>
    /// Interrupts the session named by toolId and holdKey. It returns the controller's outcome with
    /// a null failure tag, or a tag naming the reason when the controller is skipped or
    /// unavailable.
    /// </summary>
    private async Task<(InterventionOutcome Outcome, string? ControllerFailure)> ExecuteInterventionAsync(
        Guid incidentId,
        string toolId,
        CancellationToken cancellationToken,
        string? holdKey = null)
    {
        // RDP is held through a session disconnect, not through a process controller or firewall
        // hold. Unavailability is reported as NotAttempted, not Failed.
        if (IsRdpHoldObservation(toolId))
        {
            // This path returns before any firewall hold or controller call is made.
            return TryHoldRdpSession(toolId, holdKey)
                ? (InterventionOutcome.Succeeded, "wts_disconnect")
                : (InterventionOutcome.NotAttempted, "wts_disconnect_unavailable");
        }
        IReadOnlyList<InterventionTarget> holdTargets;
        RemoteSessionObservation? matchedForBind;
        IReadOnlyList<RemoteSessionObservation> observations;
        // Snapshot the shared observation list and pick the matching session while holding the
        // lock. The later checks then use a consistent view even if _lastObservations is replaced.
        lock (_gate)
        {
            // Read the observation once so the targets and the shared paths
            // judge the same session.
            observations = _lastObservations;
            matchedForBind = ObservationForHold(observations, toolId, holdKey);
            holdTargets = SessionProcessesToStop(matchedForBind?.InterventionTargets ?? []);
        }
        // Computed outside the lock from the same snapshot. It excludes the matched session and
        // any session whose key equals holdKey.
        var sharedPaths = SharedImagePaths(observations, matchedForBind, toolId, holdKey);
        // This is a lazy sequence. It holds only non-blank image paths of this session's
        // non-helper targets that no other live session of the tool uses.
        var denyPaths = holdTargets
            .Select(t => t.ImagePath)
            .Where(p => !string.IsNullOrWhiteSpace(p) && !sharedPaths.Contains(p!))
            .Select(p => p!);
        // Without a hold key, the incident id in "N" format (32 hex digits, no hyphens) names the
        // firewall hold.
        var holdId = string.IsNullOrWhiteSpace(holdKey) ? incidentId.ToString("N") : holdKey!;
        // The firewall hold is attempted before the controller check. It is therefore in place
        // even when no selector exists and the method returns Failed.
        FirewallAppHold.TryHoldPaths(holdId, denyPaths);
        if (_controllers is null)
        {
            _logger.LogWarning("No IRemoteSessionControllerSelector registered; interrupt not executed incident={Incident}", incidentId);
            return (InterventionOutcome.Failed, "no_controller_selector");
        }

        var controller = _controllers.Resolve(toolId);
        if (controller is GenericProcessController generic)
        {
            var ambiguous = false;
            List<InterventionTarget> bindTargets;
            List<string> matchedNames;
            lock (_gate)
            {
                // This re-reads only if the first pass found no match, so it uses whatever
                // _lastObservations holds now.
                matchedForBind ??= ObservationForHold(_lastObservations, toolId, holdKey);
                bindTargets = SessionProcessesToStop(matchedForBind?.InterventionTargets ?? []);
                matchedNames = SessionProcessNames(matchedForBind);
                ambiguous = HasAnotherSessionOfTool(_lastObservations, matchedForBind, toolId, holdKey);
            }
            if (bindTargets.Count > 0)
            {
                // A restart lock by name is allowed only when at least one target has a stable
                // identity and no other running session of the same tool exists. Otherwise the
                // lock could catch that other session's process.
                var canBindInstance = bindTargets.Any(GenericProcessController.HasStableIdentity) && !ambiguous;
                generic.BindInstanceTargets(bindTargets, allowNameRestartLock: canBindInstance);
            }
            else
            {
                // With no instance targets, name-based binding cannot tell two sessions of the
                // tool apart. The method therefore refuses instead of stopping by name.
                if (ambiguous)
                {
                    return (InterventionOutcome.NotAttempted, "ambiguous_session_hold");
                }
                if (matchedNames.Count > 0)
                {
                    generic.BindIncidentTargets(matchedNames);
                }
                else
                {
                    // No session process is known, so there is nothing to interrupt. This is
                    // NotAttempted, not Failed.
                    return (InterventionOutcome.NotAttempted, "no_session_process");
                }
            }
        }
        else if (controller is RemoteSessionControllerBase concrete)
        {
            var ambiguous = false;
            List<InterventionTarget> bindTargets;
            lock (_gate)
            {
                matchedForBind ??= ObservationForHold(_lastObservations, toolId, holdKey);
                bindTargets = SessionProcessesToStop(matchedForBind?.InterventionTargets ?? []);
                ambiguous = HasAnotherSessionOfTool(_lastObservations, matchedForBind, toolId, holdKey);
            }
            // Unlike the generic path, an empty target list with no ambiguity still goes on to
            // InterruptAsync without any binding.
            if (bindTargets.Count > 0)
            {
                concrete.BindInstanceTargets(bindTargets);
            }
            else if (ambiguous)
            {
                return (InterventionOutcome.NotAttempted, "ambiguous_session_hold");
            }
        }
        _logger.LogWarning("Invoking interrupt controller={Controller} tool={Tool} incident={Incident}", controller.GetType().Name, controller.ToolId, incidentId);
        var outcome = await controller.InterruptAsync(incidentId, cancellationToken).ConfigureAwait(false);
        if (outcome is InterventionOutcome.Succeeded or InterventionOutcome.Partial)
        {
            // A target shared by another live session must never be blocked:
            // blocking the manager blocks every customer behind it.
            var sharedBlocked = holdTargets.Any(t =>
                !string.IsNullOrWhiteSpace(t.ImagePath) && sharedPaths.Contains(t.ImagePath!));
            if (!sharedBlocked)
                await controller.PreventImmediateRestartAsync(incidentId, cancellationToken).ConfigureAwait(false);
            // This links the incident's restart lock to the session key, the same key that an
            // Approved gate later passes to ClearSession.
            if (!string.IsNullOrWhiteSpace(holdKey))
                _restartLocks?.AttachSessionKey(incidentId, holdKey!);
        }
        return (outcome, null);
    }

    /// <summary>Restores the remote program only after the user unlocks recovery and approves.</summary>
    public async Task<bool> RestoreSessionAsync(RestoreSessionPayload payload, CancellationToken cancellationToken)
    {
        // With no controller selector, restore returns false without touching the store.
        if (_controllers is null) return false;
        var incident = await _store.GetIncidentAsync(payload.IncidentId, cancellationToken).ConfigureAwait(false);
        if (incident is null)
        {
            _logger.LogWarning("RestoreSession refused: unknown incident={Incident}", payload.IncidentId);
            return false;
        }
        // Restore is allowed only from InterventionSucceeded or AwaitingRecovery. Any other status
        // means the session was never stopped, or recovery is not in reach.
        if (incident.Status is not (IncidentStatus.InterventionSucceeded or IncidentStatus.AwaitingRecovery))
        {
            _logger.LogWarning("RestoreSession refused: incident={Incident} status={Status} (unlock required first)",
                payload.IncidentId, incident.Status);
            return false;
        }
        var unlock = await _store.GetRecoveryUnlockAsync(payload.IncidentId, cancellationToken).ConfigureAwait(false);
        // A granted unlock is checked case-insensitively, and is required from either status.
        if (unlock is null || !string.Equals(unlock.Status, "granted", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning("RestoreSession refused: incident={Incident} missing granted recovery unlock", payload.IncidentId);
            return false;
        }

        // Resolution uses the tool id from the payload, not from the incident row.
        var controller = _controllers.Resolve(payload.RemoteToolId);
        var ok = await controller.RestoreIfAuthorizedAsync(payload.IncidentId, cancellationToken).ConfigureAwait(false);
        if (ok)
        {
            // Restart locks are cleared only after the controller reports success. A false result
            // leaves them in place.
            _restartLocks?.Clear(payload.IncidentId);
            _logger.LogInformation("Session restore authorized incident={Incident} tool={Tool}", payload.IncidentId, payload.RemoteToolId);
        }
        return ok;
    }

    /// <summary>
    /// Runs the connection gate and applies its consequence.
    /// A session that deserves no doubt is held until an approval from the manager arrives. One that
    /// hit its limit is acted on without asking. Everything already approved is waved through.
    /// </summary>
    private async Task ApplyConnectionGateAsync(
        IEnumerable<ConnectionGateResult> gates,
        RiskAssessment assessment,
        CancellationToken cancellationToken,
        IEnumerable<string>? liveHoldKeys = null,
        IReadOnlyDictionary<string, PendingConnectionAsk>? asks = null)
    {
        // Ordinal keys of every gate seen in this call. They drive the cleanup of announcement and
        // unstopped-report state after the loop.
        var liveKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var gate in gates)
        {
            liveKeys.Add(gate.SessionKey);
            // This check stands alone, not in the else chain. An Approved gate matches none of the
            // branches below, so it only releases its firewall hold and restart lock.
            if (gate.Decision == ConnectionGateDecision.Approved)
            {
                FirewallAppHold.Release(gate.SessionKey);
                _restartLocks?.ClearSession(gate.SessionKey);
            }

            // At Critical risk a pending approval is closed without a strike and the change is
            // persisted. A new hold is tried only if the session has no tracked incident yet.
            if (assessment.Level >= RiskLevel.Critical && gate.Decision == ConnectionGateDecision.Pending)
            {
                _approvals.CloseWithoutStrike(gate.SessionKey);
                _persistApprovals?.Invoke();
                bool alreadyTracked;
                lock (_gate)
                {
                    alreadyTracked = _incidentsBySession.ContainsKey(gate.SessionKey);
                }
                var held = false;
                var attempted = false;
                if (!alreadyTracked)
                {
                    attempted = true;
                    held = await TryHoldLiveUnapprovedSessionAsync(gate, cancellationToken).ConfigureAwait(false);
                }
                var stopped = held || SessionWasStopped(gate.SessionKey);
                TrackPendingAsk(gate, stopped, asks);
                // The unstopped report is sent only when this call actually tried and failed. A
                // session that is already tracked or in backoff produces no report.
                if (attempted && !stopped)
                {
                    await ReportUnstoppedSessionAsync(gate, cancellationToken).ConfigureAwait(false);
                }
            }
            else if (gate.Decision == ConnectionGateDecision.Pending && assessment.Level >= RiskLevel.High)
            {
                // At High risk a session that was already stopped, or whose interrupt is in
                // backoff, is not tried again. Its pending ask is still tracked with the current
                // stopped state.
                var stopped = SessionWasStopped(gate.SessionKey);
                var attempted = false;
                if (!stopped && !IsSessionInterruptInBackoff(gate.SessionKey))
                {
                    attempted = true;
                    stopped = await TryHoldLiveUnapprovedSessionAsync(gate, cancellationToken).ConfigureAwait(false);
                }
                TrackPendingAsk(gate, stopped, asks);
                if (attempted && !stopped)
                {
                    await ReportUnstoppedSessionAsync(gate, cancellationToken).ConfigureAwait(false);
                }
            }
            else if (gate.Decision is ConnectionGateDecision.Timeout or ConnectionGateDecision.Blocked)
            {
                var held = false;
                if (!IsSessionInterruptInBackoff(gate.SessionKey))
                {
                    held = await TryHoldLiveUnapprovedSessionAsync(gate, cancellationToken).ConfigureAwait(false);
                }
                // A gate counts as blocked either by its decision or by the NewlyBlocked flag. For
                // example, a Timeout gate with NewlyBlocked set gets the blocked reason text.
                var blocked = gate.Decision == ConnectionGateDecision.Blocked || gate.NewlyBlocked;
                // At Critical risk no assessment is built here. Below Critical, a held or blocked
                // session is re-reported as a High assessment asking to interrupt and warn, routed
                // through ApplyAssessmentAsync under the gate's session key.
                if (assessment.Level < RiskLevel.Critical && (held || blocked))
                {
                    var who = string.IsNullOrWhiteSpace(gate.Address) ? "this session" : gate.Address;
                    var dropped = new RiskAssessment(
                        RiskLevel.High,
                        [RiskAction.InterruptRemoteAccess, RiskAction.ShowEmergencyWarning],
                        [],
                        blocked ? "CONNECTION_ADDRESS_BLOCKED" : "CONNECTION_APPROVAL_EXPIRED",
                        blocked
                            ? "The address " + who + " is blocked after repeated failed approvals."
                            : "The connection from " + who + " was dropped. It was not approved in time.");
                    await ApplyAssessmentAsync(
                        dropped,
                        gate.ToolId,
                        RemoteSessionState.Connected,
                        null,
                        false,
                        [],
                        "p5-chain-v1",
                        cancellationToken,
                        gate.SessionKey,
                        false,
                        null).ConfigureAwait(false);
                }
            }
            else if (gate.Decision == ConnectionGateDecision.Pending && assessment.Level < RiskLevel.High)
            {
                // Low-risk pending sessions are acted on only when IsKnownRemoteToolAddressed
                // holds. Any other low-risk pending gate is left untouched in this pass.
                if (IsKnownRemoteToolAddressed(gate))
                {
                    var held = await TryHoldLiveUnapprovedSessionAsync(gate, cancellationToken).ConfigureAwait(false);
                    TrackPendingAsk(gate, held, asks);
                    if (!held)
                    {
                        await ReportUnstoppedSessionAsync(gate, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        var firstAnnouncement = false;
                        lock (_gate)
                        {
                            // HashSet.Add returns true only the first time, so the waiting alert
                            // is raised once per session key while that key stays live.
                            firstAnnouncement = _gateAnnounced.Add(gate.SessionKey);
                        }
                        if (firstAnnouncement)
                        {
                            var from = string.IsNullOrWhiteSpace(gate.Address) ? "" : " from " + gate.Address;
                            // The wording depends on whether the approval mode is "self". Both
                            // texts point to the email or the dashboard.
                            var selfApproves = string.Equals(_approvals.Mode, "self", StringComparison.OrdinalIgnoreCase);
                            var message = selfApproves
                                ? "A connection" + from + " is waiting. Open the email or the dashboard to allow it. Nothing is entered on this PC."
                                : "A connection" + from + " is waiting. They allow it from the email or the dashboard. Nothing is entered on this PC.";
                            var alert = new RiskAlertPayload(
                                Guid.NewGuid(),
                                RiskLevel.High.ToString(),
                                "CONNECTION_APPROVAL_PENDING",
                                message,
                                gate.ToolId,
                                ResolveApproverDisplayName(),
                                ResolveApproverPhone(),
                                false,
                                IncidentStatus.Open.ToString(),
                                null,
                                _approvals.Mode,
                                gate.Address,
                                gate.PendingUntil,
                                _quasarex?.TryGetRequestId(gate.Address));
                            EnqueueAlert(alert, WindowsSessionForGate(gate.SessionKey));
                            RiskAlertRaised?.Invoke(alert);
                        }
                    }
                }
            }
        }

        lock (_gate)
        {
            // Keys absent from this call's gates are dropped. A session that returns later gets a
            // fresh announcement and a fresh unstopped report.
            _gateAnnounced.RemoveWhere(key => !liveKeys.Contains(key));
            _unstoppedTold.RemoveWhere(key => !liveKeys.Contains(key));
        }
        // This set compares case-insensitively, unlike liveKeys. Non-blank keys from liveHoldKeys
        // are added so that holds not tied to a gate survive.
        var keepHeld = new HashSet<string>(liveKeys, StringComparer.OrdinalIgnoreCase);
        if (liveHoldKeys is not null)
        {
            foreach (var holdKey in liveHoldKeys)
            {
                if (!string.IsNullOrWhiteSpace(holdKey)) keepHeld.Add(holdKey);
            }
        }
        // Any firewall hold whose key is not in keepHeld is released.
        FirewallAppHold.ReleaseAbsent(keepHeld);
    }

    /// <summary>
    /// A session counts as a client session when it has a device fingerprint or a partner id that
    /// RemoteToolApiNames.RemoteId accepts.
    /// </summary>
    private static bool HasPeerOrCaller(RemoteSessionObservation observation)
        => !string.IsNullOrWhiteSpace(observation.Evidence.DeviceFingerprint)
        || RemoteToolApiNames.RemoteId(observation.Evidence.PartnerId) is not null;

    /// <summary>
    /// Collects the image paths of other client sessions of the same tool. A blank toolId disables
    /// the tool filter, and a blank holdKey disables the session-key exclusion.
    /// </summary>
    private static HashSet<string> SharedImagePaths(
        IReadOnlyList<RemoteSessionObservation> observations,
        RemoteSessionObservation? matched,
        string toolId,
        string? holdKey)
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var other in observations)
        {
            if (ReferenceEquals(other, matched)) continue;
            if (!string.IsNullOrWhiteSpace(toolId)
                && !string.Equals(other.Evidence.ToolId, toolId, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.IsNullOrWhiteSpace(holdKey)
                && string.Equals(SessionKeyFor(other), holdKey, StringComparison.OrdinalIgnoreCase)) continue;
            // Only a live client session shares its program with someone else
            // (many customers behind one support manager). A local program
            // that merely ran here is never a client session and shares
            // nothing, so it never protects another session's hold.
            if (!HasPeerOrCaller(other)) continue;
            // Blank target paths are ignored. The set is case-insensitive, so paths that differ
            // only in case count as one.
            foreach (var target in other.InterventionTargets)
            {
                if (!string.IsNullOrWhiteSpace(target.ImagePath)) paths.Add(target.ImagePath!);
            }
        }
        return paths;
    }

    /// <summary>
    /// Another RUNNING session of the same product. Only a live client session
    /// shares a program with someone else, so a recently ended one stays out
    /// of this.
    /// </summary>
    private static bool HasAnotherSessionOfTool(
        IReadOnlyList<RemoteSessionObservation> observations,
        RemoteSessionObservation? matched,
        string toolId,
        string? holdKey)
        => observations.Any(o =>
            !ReferenceEquals(o, matched)
            && (string.IsNullOrWhiteSpace(toolId)
                || string.Equals(o.Evidence.ToolId, toolId, StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrWhiteSpace(holdKey)
                || !string.Equals(SessionKeyFor(o), holdKey, StringComparison.OrdinalIgnoreCase))
            && o.Evidence.State >= RemoteSessionState.Connected
            && HasPeerOrCaller(o));
}
