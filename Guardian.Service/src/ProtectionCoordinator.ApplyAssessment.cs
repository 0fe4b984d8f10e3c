/*
 * Turns one risk assessment for a remote-access session into stored incident and protection-state
 * changes, and carries out any interrupt. An incident is looked up under the session key, falling
 * back to a tool-wide key. Assessments below High clear a stale incident and restore a calm state
 * once no other session holds an active High incident. High and above either retry a tracked
 * incident after a backoff or open a new one. It then runs the intervention, saves the incident,
 * its evidence and the display state, and raises alerts on first attempts only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Guardian.Core.Ipc;
using Guardian.Core.Licensing;
using Guardian.Core.Models;
using Guardian.Core.Recovery;
using Guardian.Core.Risk;
using Microsoft.Extensions.Logging;

namespace Guardian.Service;

public sealed partial class ProtectionCoordinator
{
    /// <summary>
    /// Shared tracking (_incidentsBySession, _state, the active-incident fields, _stickyAlert) is
    /// read and written only inside lock (_gate), and every await on the store or controllers
    /// happens outside it.
    /// </summary>
    private async Task ApplyAssessmentAsync(
        RiskAssessment assessment,
        string toolId,
        RemoteSessionState sessionState,
        BrowserCategory? browser,
        bool trusted,
        IReadOnlyList<Guid> relatedEventIds,
        string correlationVersion,
        CancellationToken cancellationToken,
        string sessionKey = null,
        bool skipInterrupt = false,
        int? windowsSessionId = null)
    {
        // A blank or missing sessionKey falls back to the key IncidentSessionKey builds from
        // toolId alone; a given key is trimmed so " abc " and "abc" track the same incident.
        string resolvedKey = string.IsNullOrWhiteSpace(sessionKey) ? IncidentSessionKey(null, toolId) : sessionKey.Trim();
        DateTimeOffset evaluatedAtUtc = _utcNow();
        SessionIncidentState existingIncident;
        lock (_gate)
        {
            // An incident may have been recorded under the tool-wide "tool:<id>" key before a
            // session key was known, so that key is tried when the session key has no entry.
            if (!_incidentsBySession.TryGetValue(resolvedKey, out existingIncident) && !string.IsNullOrWhiteSpace(toolId))
            {
                _incidentsBySession.TryGetValue("tool:" + toolId.Trim(), out existingIncident);
            }
        }

        // Below High the call only ever de-escalates: it never creates an incident or attempts an
        // interrupt.
        if (assessment.Level < RiskLevel.High)
        {
            if (existingIncident != null && existingIncident.Level >= RiskLevel.High)
            {
                // A successful intervention needs no store update; dropping the tracking entry is
                // enough.
                if (existingIncident.Status == IncidentStatus.InterventionSucceeded)
                {
                    lock (_gate)
                    {
                        _incidentsBySession.Remove(existingIncident.SessionKey);
                    }
                }
                else
                {
                    // The stored copy decides clearance: only an incident still Open with no
                    // intervention attempted is resolved. A failed, partial or awaiting incident
                    // returns here and keeps its warning although risk has dropped.
                    Incident storedIncident = await _store.GetIncidentAsync(existingIncident.IncidentId, cancellationToken);
                    if (storedIncident is null
                        || storedIncident.Status != IncidentStatus.Open
                        || storedIncident.LastInterventionOutcome != InterventionOutcome.NotAttempted)
                    {
                        return;
                    }

                    await _store.SaveIncidentAsync(storedIncident with { Status = IncidentStatus.Resolved }, cancellationToken);
                    _logger.LogInformation(
                        "Cleared stale Open/NotAttempted incident={Incident} session={Session} after risk dropped to {Level}",
                        storedIncident.IncidentId, resolvedKey, assessment.Level);
                    lock (_gate)
                    {
                        _incidentsBySession.Remove(existingIncident.SessionKey);
                    }
                }
            }

            lock (_gate)
            {
                // Another session with an unresolved High-or-above incident keeps the global
                // warning in place, so the calm state is not written.
                if (_incidentsBySession.Values.Any(s =>
                        s.Level >= RiskLevel.High
                        && s.Status != IncidentStatus.Resolved
                        && s.Status != IncidentStatus.InterventionSucceeded))
                {
                    return;
                }
            }

            LicenseLeasePhase phase;
            lock (_gate)
            {
                phase = _licensePhase;
            }

            // With the lease in its grace phase the display becomes LicenseGrace and shows the
            // soft-degrade message instead of the assessment summary.
            ProtectionDisplayState calmDisplay = LicenseLeaseEvaluator.ResolveDisplay(ProtectionDisplayState.Protected, phase);
            string calmMessage = calmDisplay == ProtectionDisplayState.LicenseGrace
                ? LicenseLeaseEvaluator.SoftDegradeStatusMessage(phase)
                : assessment.HumanSummary;
            var calmState = new ProtectionState(calmDisplay, assessment.Level, DateTimeOffset.UtcNow, null, calmMessage);
            lock (_gate)
            {
                // Clearing the active incident fields and the sticky alert makes the calm state
                // the single global state.
                _state = calmState;
                _activeIncidentId = null;
                _activeIncidentLevel = RiskLevel.None;
                _activeIncidentStatus = null;
                _lastInterventionOutcome = null;
                _stickyAlert = null;
            }

            await _store.SaveProtectionStateAsync(calmState, cancellationToken);
            return;
        }

        bool isRetry = false;
        Guid incidentId = Guid.NewGuid();
        // The retry path applies only when the tracked incident is at least as severe. An
        // escalation, such as a tracked High now assessed Critical, gets a fresh incidentId
        // instead.
        if (existingIncident != null && existingIncident.Level >= assessment.Level)
        {
            // Succeeded and Resolved incidents are not retried, so a repeated assessment of the
            // same level returns silently.
            bool retryable = existingIncident.Status is IncidentStatus.Open
                or IncidentStatus.InterventionFailed
                or IncidentStatus.AwaitingRecovery
                or IncidentStatus.InterventionPartial;
            if (!retryable)
            {
                return;
            }

            // Attempts is floored at 1 so a tracked incident with 0 attempts still waits
            // RetryBackoff(1) after LastAttemptUtc before retrying.
            TimeSpan backoff = RetryBackoff(Math.Max(1, existingIncident.Attempts));
            if (evaluatedAtUtc - existingIncident.LastAttemptUtc < backoff)
            {
                return;
            }

            isRetry = true;
            incidentId = existingIncident.IncidentId;
            _logger.LogWarning(
                "Retrying interrupt for session={Session} incident={Incident} attempt={Attempt} after {Wait}s",
                resolvedKey, incidentId, existingIncident.Attempts + 1, (int)backoff.TotalSeconds);
        }

        // These defaults stand when no interrupt is attempted, giving an Open incident with
        // outcome NotAttempted.
        IncidentStatus incidentStatus = IncidentStatus.Open;
        InterventionOutcome interventionOutcome = InterventionOutcome.NotAttempted;
        string interventionTag = "none";
        RiskAssessment finalAssessment = assessment;
        bool interventionSucceeded = false;
        // Because | binds tighter than &&, this reads !skipInterrupt && (Contains || isRetry): a
        // retry interrupts even when the assessment lists no interrupt action, and skipInterrupt
        // suppresses both.
        bool shouldInterrupt = !skipInterrupt
            && assessment.Actions.Contains(RiskAction.InterruptRemoteAccess) | isRetry;

        if (shouldInterrupt)
        {
            incidentStatus = IncidentStatus.AwaitingRecovery;
            if (_controllers == null)
            {
                interventionOutcome = InterventionOutcome.NotAttempted;
                interventionSucceeded = false;
            }
            else if (!CanAttemptInterrupt(toolId))
            {
                interventionOutcome = InterventionOutcome.NotAttempted;
                interventionSucceeded = false;
                // No controllers still counts as AwaitingRecovery, while a tool whose capability
                // forbids a hold drops back to Open and is displayed as a plain warning.
                incidentStatus = IncidentStatus.Open;
                _logger.LogWarning("Skipping interrupt for tool={Tool}: InterventionCapability does not permit a hold", toolId);
            }
            else
            {
                // The evidence string tells how a success was achieved, and
                // ExecuteInterventionAsync reuses incidentId, so a retry keeps the tracked
                // incident's id.
                var (outcome, evidence) = await ExecuteInterventionAsync(incidentId, toolId, cancellationToken, resolvedKey);
                interventionOutcome = outcome;
                interventionSucceeded = outcome == InterventionOutcome.Succeeded;
                if (outcome == InterventionOutcome.NotAttempted)
                {
                    incidentStatus = IncidentStatus.Open;
                    interventionSucceeded = false;
                    interventionTag = "none";
                }
                else if (outcome == InterventionOutcome.Succeeded)
                {
                    incidentStatus = IncidentStatus.InterventionSucceeded;
                    // A firewall hold leaves the session blocked rather than ended, so
                    // ReportSessionStopped is called only for other successful evidence.
                    if (string.Equals(evidence, "firewall_hold", StringComparison.Ordinal))
                    {
                        interventionTag = "held";
                    }
                    else
                    {
                        ReportSessionStopped(toolId);
                        interventionTag = "stopped";
                    }
                }
                else if (outcome == InterventionOutcome.PartiallySucceeded)
                {
                    // A partial result swaps in the engine's partial-intervention assessment, and
                    // its level drives the stored incident and display below.
                    finalAssessment = RiskEngine.ForInterventionPartial(assessment);
                    incidentStatus = IncidentStatus.InterventionPartial;
                    interventionSucceeded = false;
                    interventionTag = "held";
                    _logger.LogError(
                        "Intervention partially succeeded for tool={Tool} incident={Incident}; keeping CRITICAL — not protected",
                        toolId, incidentId);
                }
                else
                {
                    finalAssessment = RiskEngine.ForInterventionFailure(assessment);
                    incidentStatus = IncidentStatus.InterventionFailed;
                    // Any outcome other than NotAttempted, Succeeded or PartiallySucceeded is recorded
                    // as Failed, so the stored incident and the alert only ever carry those four
                    // values.
                    interventionOutcome = InterventionOutcome.Failed;
                    interventionTag = "not_stopped";
                    _logger.LogError(
                        "Intervention failed for tool={Tool} incident={Incident}; keeping CRITICAL warning",
                        toolId, incidentId);
                }
            }
        }

        // The summary is rewritten through NameKnownRemoteTool using the reason code and toolId
        // before it is stored, shown or sent.
        finalAssessment = finalAssessment with
        {
            HumanSummary = RiskEngine.NameKnownRemoteTool(finalAssessment.HumanSummary, finalAssessment.ReasonCode, toolId)
        };

        DateTimeOffset recordedAtUtc = DateTimeOffset.UtcNow;
        var incident = new Incident(
            incidentId,
            recordedAtUtc,
            finalAssessment.Level,
            incidentStatus,
            finalAssessment.ReasonCode,
            finalAssessment.HumanSummary,
            toolId,
            sessionState,
            browser,
            trusted,
            interventionOutcome);
        // The incident is saved before its decision evidence and before the protection state, so
        // the state never refers to an incident the store lacks.
        await _store.SaveIncidentAsync(incident, cancellationToken);
        await PersistDecisionEvidenceAsync(incidentId, recordedAtUtc, finalAssessment, interventionOutcome, relatedEventIds, correlationVersion, cancellationToken);

        // For example, an Open incident at High matches no Critical arm and reaches the default
        // arm, which shows AttentionNeeded. An AwaitingRecovery incident at Critical shows
        // InterventionInProgress.
        ProtectionDisplayState display = incidentStatus switch
        {
            IncidentStatus.InterventionSucceeded => LicenseLeaseEvaluator.ResolveDisplay(ProtectionDisplayState.Protected, _licensePhase),
            IncidentStatus.InterventionFailed or IncidentStatus.InterventionPartial => ProtectionDisplayState.InterventionFailed,
            IncidentStatus.AwaitingRecovery when finalAssessment.Level == RiskLevel.Critical => ProtectionDisplayState.InterventionInProgress,
            IncidentStatus.Open when finalAssessment.Level == RiskLevel.Critical => ProtectionDisplayState.AttentionNeeded,
            _ => finalAssessment.Level == RiskLevel.Critical ? ProtectionDisplayState.InterventionInProgress : ProtectionDisplayState.AttentionNeeded
        };
        // A successful intervention presents as fully protected: level None, no incident id in the
        // state, and the soft-degrade message if the lease requires it.
        RiskLevel displayLevel = incidentStatus == IncidentStatus.InterventionSucceeded ? RiskLevel.None : finalAssessment.Level;
        string displayMessage = incidentStatus == IncidentStatus.InterventionSucceeded
            ? (LicenseLeaseEvaluator.ShouldSoftDegradeDisplay(_licensePhase)
                ? LicenseLeaseEvaluator.SoftDegradeStatusMessage(_licensePhase)
                : "No dangerous activity detected")
            : finalAssessment.HumanSummary;
        var state = new ProtectionState(
            display,
            displayLevel,
            DateTimeOffset.UtcNow,
            incidentStatus != IncidentStatus.InterventionSucceeded ? incidentId : null,
            displayMessage);

        lock (_gate)
        {
            // An incident found under the tool-level key now lives under this session's key.
            if (existingIncident != null) _incidentsBySession.Remove(existingIncident.SessionKey);
            if (incidentStatus == IncidentStatus.Resolved)
            {
                _incidentsBySession.Remove(resolvedKey);
            }
            else
            {
                // Attempts carries over from the tracked incident even when an escalation started
                // a new id. A retry of a tracked incident with 2 attempts that interrupts stores
                // 3, and a first incident without an interrupt stores 0.
                _incidentsBySession[resolvedKey] = new SessionIncidentState
                {
                    SessionKey = resolvedKey,
                    IncidentId = incidentId,
                    Level = finalAssessment.Level,
                    Status = incidentStatus,
                    LastAttemptUtc = evaluatedAtUtc,
                    Attempts = (existingIncident?.Attempts ?? 0) + (shouldInterrupt ? 1 : 0)
                };
            }

            // PromoteGlobalIncidentUnlocked runs before the check below, so this state replaces
            // _state only when no incident is active or this incident is the active one.
            PromoteGlobalIncidentUnlocked();
            if (!_activeIncidentId.HasValue || _activeIncidentId == incidentId)
            {
                _state = state;
                // A success leaves _lastInterventionOutcome unchanged, because the success state
                // carries no incident.
                if (incidentStatus != IncidentStatus.InterventionSucceeded)
                {
                    _lastInterventionOutcome = interventionOutcome;
                }
            }
        }

        await _store.SaveProtectionStateAsync(state, cancellationToken);

        // Retries skip the user alert so a repeated interrupt attempt does not show the same
        // emergency warning again.
        if (finalAssessment.Actions.Contains(RiskAction.ShowEmergencyWarning) && !isRetry)
        {
            var alert = new RiskAlertPayload(
                incidentId,
                finalAssessment.Level.ToString(),
                finalAssessment.ReasonCode,
                finalAssessment.HumanSummary,
                toolId,
                ResolveApproverDisplayName(),
                ResolveApproverPhone(),
                interventionSucceeded,
                incidentStatus.ToString(),
                interventionOutcome.ToString());

            EnqueueAlert(alert, windowsSessionId);
            // RecoveryPolicy decides from status and level whether the alert stays as
            // _stickyAlert, which the calm path later clears.
            if (RecoveryPolicy.RequiresStickyEmergencyWarning(incidentStatus, finalAssessment.Level))
            {
                lock (_gate)
                {
                    _stickyAlert = alert;
                }
            }

            RiskAlertRaised?.Invoke(alert);
            _logger.LogWarning(
                "Risk alert {Level} reason={Reason} incident={IncidentId} interventionSucceeded={Ok}",
                finalAssessment.Level, finalAssessment.ReasonCode, incidentId, interventionSucceeded);
        }

        // The guardian is notified once per incident at High or above, with the intervention tag.
        // Any failure is only logged, so the incident and state already saved are kept.
        if (!isRetry && _alertClient != null && finalAssessment.Level >= RiskLevel.High)
        {
            try
            {
                await _alertClient.NotifyGuardianAsync(incident, cancellationToken, interventionTag).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "AlertGuardian upload failed (non-fatal) incident={Incident}", incidentId);
            }
        }
    }
}
