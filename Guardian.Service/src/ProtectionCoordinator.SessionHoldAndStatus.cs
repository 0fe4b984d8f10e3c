/*
 * Tracks one incident per live remote session and decides whether to cut it, hold off during a
 * retry backoff, or report that it could not be stopped; it also builds the status snapshot and
 * answers approval, unlock and profile requests. Shared fields are copied under the _gate lock and
 * used after it is released, so store and alert awaits never run while the lock is held.
 * TryHoldLiveUnapprovedSessionAsync checks the backoff first. It then reuses or creates an
 * incident id and runs the intervention. On success for a known session it rewrites the stored
 * incident and the in-memory state that SessionWasStopped and CreateStatusSnapshot read. Approval
 * and unlock requests never grant new access.
 */
using Guardian.Core.Approval;
using Guardian.Core.Abstractions;
using Guardian.Core.Evaluation;
using Guardian.Core.Ipc;
using Guardian.Core.Models;
using Guardian.Core.Penalty;
using Guardian.Core.Recovery;
using Guardian.Core.Updates;
using Guardian.Service.Data;
using Guardian.Service.Intervention;
using Guardian.Service.Monitoring;
using Guardian.Service.Recovery;
using Microsoft.Extensions.Logging;

namespace Guardian.Service;

public sealed partial class ProtectionCoordinator
{
    public static readonly TimeSpan DefaultTrustWindow = TimeSpan.FromHours(24);

    private static readonly TimeSpan FinancialWindowGoneAfter = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Counts younger than two seconds are returned from the cache. Once they reach two seconds,
    /// GetCachedTcpPulse starts a background refresh but still returns the old values for that
    /// call.
    /// </summary>
    private static readonly TimeSpan TcpPulseCacheTtl = TimeSpan.FromSeconds(2);
    /// <summary>
    /// CreateStatusSnapshot adds five minutes of grace to this value. Browser protection therefore
    /// counts as connected for up to fifteen minutes after the last browser signal.
    /// </summary>
    public static readonly TimeSpan DefaultBrowserSignalTtl = TimeSpan.FromMinutes(10);
    /// <summary>
    /// The process monitor counts as alive when its last report is at most twenty seconds old,
    /// boundary included. AgentAlive also needs the heartbeat check below.
    /// </summary>
    public static readonly TimeSpan ProcessMonitorHealthyTtl = TimeSpan.FromSeconds(20);
    /// <summary>
    /// A heartbeat up to ninety seconds old counts as alive. The same check stands in for browser
    /// connectivity before any browser signal has been seen.
    /// </summary>
    public static readonly TimeSpan AgentHeartbeatHealthyTtl = TimeSpan.FromSeconds(90);

    /// <summary>One incident per live remote session (ScreenConnect tab / OrionLink connection). Cut the session, freeze, repeat.</summary>
    private sealed class SessionIncidentState
    {
        public required string SessionKey { get; init; }
        public Guid IncidentId { get; set; }
        public RiskLevel Level { get; set; }
        public IncidentStatus Status { get; set; }
        /// <summary>
        /// LastAttemptUtc and Attempts drive IsSessionInterruptInBackoff, which measures
        /// RetryBackoff(Attempts) from this time. An Attempts of zero is treated as one.
        /// </summary>
        public DateTimeOffset LastAttemptUtc { get; set; }
        public int Attempts { get; set; }
    }

    /// <summary>True when the account holder trusted this session's partner or tool.</summary>
    private bool SessionIsTrusted(ConnectionGateResult gate)
    {
        IReadOnlyList<TrustedSessionIdentity> trusted;
        IReadOnlyList<RemoteSessionEvidence> evidence;
        // Both references are copied under the lock and then searched after it is released.
        lock (_gate)
        {
            trusted = _trustedSessions;
            evidence = _lastRemoteEvidence;
        }

        // Each evidence item's session key is rebuilt with the same normalization the gate used,
        // then compared case-insensitively. The first matching item decides the result.
        var evidenceMatch = evidence.FirstOrDefault(e =>
            string.Equals(
                ConnectionApprovalPolicy.SessionKey(
                    ConnectionApprovalPolicy.NormalizeAddress(e.DeviceFingerprint),
                    e.ObservationKey,
                    e.ToolId,
                    e.PartnerId),
                gate.SessionKey,
                StringComparison.OrdinalIgnoreCase));
        // A session with no matching evidence, or evidence without a tool id, is reported as
        // untrusted, so an unidentified session can never be treated as trusted.
        if (evidenceMatch is null || string.IsNullOrWhiteSpace(evidenceMatch.ToolId))
            return false;

        var grantKind = Guardian.Core.Trust.SessionTrustMatcher.EvaluateGrantKind(
            trusted,
            evidenceMatch.ToolId,
            evidenceMatch.ExecutableIdentity,
            evidenceMatch.PartnerId,
            evidenceMatch.DeviceFingerprint,
            evidenceMatch.UserSid,
            _utcNow(),
            evidenceMatch.ObservationKey);
        // Only these two grant kinds count as trust. Any other kind the matcher returns leaves the
        // session untrusted.
        return grantKind is TrustGrantKind.TrustedSupportSession or TrustGrantKind.TrustedTool;
    }

    /// <summary>Session we already cut and alerted on — do not end it again or double-alert.</summary>
    private bool SessionWasStopped(string sessionKey)
    {
        lock (_gate)
        {
            if (!_incidentsBySession.TryGetValue(sessionKey, out var prior))
                return false;
            // Only InterventionSucceeded counts as stopped. Other statuses, such as
            // InterventionFailed, allow further handling.
            return prior.Status is IncidentStatus.InterventionSucceeded;
        }
    }

    /// <summary>
    /// True while we are still inside the retry/backoff window for a remote session whose
    /// last attempt has not finished it off. The main monitor cycle would otherwise see
    /// the same Remote session as a brand-new contact and call TryHoldLiveUnapprovedSessionAsync
    /// again immediately, looping at the monitor cadence without any backoff. This guard
    /// keeps the retry cadence honest and prevents one stubborn session from flooding the log.
    /// </summary>
    private bool IsSessionInterruptInBackoff(string sessionKey)
    {
        lock (_gate)
        {
            if (!_incidentsBySession.TryGetValue(sessionKey, out var incident))
                return false;
            // Only statuses where a prior attempt left the session unfinished hold it in backoff.
            // Any other status lets the caller proceed at once.
            if (incident.Status != IncidentStatus.InterventionFailed
                && incident.Status != IncidentStatus.InterventionSucceeded
                && incident.Status != IncidentStatus.InterventionPartial
                && incident.Status != IncidentStatus.AwaitingRecovery)
                return false;
            // Example: a recorded incident with Attempts 0 uses RetryBackoff(1). The session stays
            // in backoff until the time since LastAttemptUtc reaches that window.
            var window = RetryBackoff(Math.Max(1, incident.Attempts));
            return _utcNow() - incident.LastAttemptUtc < window;
        }
    }

    /// <summary>
    /// The steps run in this order: trust check, then a once-per-key guard under the lock, then
    /// save, then the local alert, then the optional remote notification.
    /// </summary>
    private async Task ReportUnstoppedSessionAsync(ConnectionGateResult gate, CancellationToken cancellationToken)
    {
        // Never tell the account holder we failed to stop a session they chose.
        if (SessionIsTrusted(gate))
            return;

        lock (_gate)
        {
            // The key is added before the failed-incident check. A session that already has an
            // InterventionFailed incident is still marked as told, so every later call for it also
            // returns early.
            if (!_unstoppedTold.Add(gate.SessionKey))
                return;
            if (_incidentsBySession.TryGetValue(gate.SessionKey, out var existing)
                && existing.Status == IncidentStatus.InterventionFailed)
                return;
        }

        var toolDisplay = RemoteToolApiNames.DisplayName(gate.ToolId);
        // The generic wording is used exactly when the display-name lookup returns its fallback
        // text for an unrecognized tool.
        var summary = string.Equals(toolDisplay, "Unknown remote tool", StringComparison.Ordinal)
            ? "Guardian could not stop remote access on this PC."
            : $"Guardian could not stop the {toolDisplay} session on this PC.";

        var incident = new Incident(
            Guid.NewGuid(),
            _utcNow(),
            RiskLevel.Critical,
            IncidentStatus.InterventionFailed,
            "intervention_failed",
            summary,
            gate.ToolId,
            RemoteSessionState.Connected,
            BrowserCategory: null,
            TrustedHelperConfirmed: false,
            LastInterventionOutcome: InterventionOutcome.Failed);

        // The incident is saved before any alert goes out. If the save throws, no alert is queued
        // or raised.
        await _store.SaveIncidentAsync(incident, cancellationToken);

        var unstopped = new RiskAlertPayload(
            incident.IncidentId,
            RiskLevel.Critical.ToString(),
            incident.ReasonCode,
            incident.HumanSummary,
            gate.ToolId,
            ResolveApproverDisplayName(),
            ResolveApproverPhone(),
            false,
            IncidentStatus.InterventionFailed.ToString(),
            InterventionOutcome.Failed.ToString(),
            _approvals.Mode,
            gate.Address);
        // The alert is queued for the Windows session tied to this session key and also raised to
        // in-process subscribers. Both happen even when no remote alert client is configured.
        EnqueueAlert(unstopped, WindowsSessionForGate(gate.SessionKey));
        RiskAlertRaised?.Invoke(unstopped);
        if (_alertClient is null)
            return;
        // A failure of the remote notification, including a cancellation, is only logged, because
        // the local alert has already been delivered.
        try
        {
            await _alertClient.NotifyGuardianAsync(incident, cancellationToken, alertOutcome: "not_stopped")
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unstopped session alert failed session={Session}", gate.SessionKey);
        }
    }

    /// <summary>Cut the session.</summary>
    private async Task<bool> TryHoldLiveUnapprovedSessionAsync(ConnectionGateResult gate, CancellationToken cancellationToken)
    {
        // A session still in backoff returns false without any attempt. The caller sees this
        // exactly as it would see a failed cut.
        if (IsSessionInterruptInBackoff(gate.SessionKey))
            return false;

        Guid incidentId;
        SessionIncidentState prior;
        lock (_gate)
        {
            // Reusing the stored id keeps repeated attempts on one session under one incident.
            // prior stays null when the session has no recorded state.
            incidentId = _incidentsBySession.TryGetValue(gate.SessionKey, out prior)
                ? prior.IncidentId
                : Guid.NewGuid();
        }

        var (outcome, _) = await ExecuteInterventionAsync(incidentId, gate.ToolId, cancellationToken, gate.SessionKey);
        // The session's incident is recorded as interrupted, as the assessment path records a
        // successful interrupt, so the status, history and story follow.
        if (outcome == InterventionOutcome.Succeeded && prior != null
            && await _store.GetIncidentAsync(incidentId, cancellationToken) is { } stored)
        {
            await _store.SaveIncidentAsync(stored with
            {
                Status = IncidentStatus.InterventionSucceeded,
                LastInterventionOutcome = InterventionOutcome.Succeeded
            }, cancellationToken);
            await PersistDecisionEvidenceAsync(incidentId, _utcNow(),
                new RiskAssessment(stored.RiskLevel, [], [], stored.ReasonCode, stored.HumanSummary),
                InterventionOutcome.Succeeded, [], "p5-chain-v1", cancellationToken);
            // Updating the in-memory status makes SessionWasStopped return true for this key and
            // lets CreateStatusSnapshot count it if its level is Critical.
            // PromoteGlobalIncidentUnlocked is called while _gate is still held.
            lock (_gate)
            {
                prior.Status = IncidentStatus.InterventionSucceeded;
                PromoteGlobalIncidentUnlocked();
            }
        }
        return outcome == InterventionOutcome.Succeeded;
    }

    /// <summary>
    /// A non-blank hold key takes precedence. Only an observation whose rebuilt key equals it,
    /// case-insensitively, is returned, with no fallback to the tool id. Without a key, the tool id
    /// must match exactly one observation. Example: two observations for the same tool and no key
    /// give null, so an ambiguous tool never picks one at random.
    /// </summary>
    internal static RemoteSessionObservation? ObservationForHold(
        IReadOnlyList<RemoteSessionObservation> observations,
        string? toolId,
        string? holdKey)
    {
        if (!string.IsNullOrWhiteSpace(holdKey))
        {
            return observations.FirstOrDefault(o =>
                string.Equals(SessionKeyFor(o), holdKey, StringComparison.OrdinalIgnoreCase));
        }

        if (string.IsNullOrWhiteSpace(toolId))
            return null;

        var candidates = observations
            .Where(o => string.Equals(o.Evidence.ToolId, toolId, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (candidates.Count != 1)
            return null;
        return candidates[0];
    }

    /// <summary>
    /// The key is built the same way as in SessionIsTrusted, but a missing evidence ObservationKey
    /// falls back to the observation's own key, and a null tool id becomes an empty string.
    /// </summary>
    private static string SessionKeyFor(RemoteSessionObservation observation)
    {
        var e = observation.Evidence;
        return ConnectionApprovalPolicy.SessionKey(
            ConnectionApprovalPolicy.NormalizeAddress(e.DeviceFingerprint),
            e.ObservationKey ?? observation.ObservationKey,
            e.ToolId ?? "",
            e.PartnerId);
    }

    /// <summary>
    /// Best-effort kill path when we have WTS evidence of a live remote session:
    /// disconnect the matching WinStation directly.
    /// </summary>
    private bool TryHoldRdpSession(string? toolId, string? holdKey)
    {
        // A candidate must be a Hard-capability WTS_REMOTE_ACTIVE observation. Its tool must
        // match, unless toolId is null, "rdp" or "unknown-remote-session", which accept any tool.
        // Its key must match when a hold key is given. The first candidate whose Windows session
        // disconnects returns true; a candidate with no session id, or a failed disconnect, moves
        // on to the next one.
        IReadOnlyList<RemoteSessionObservation> observations;
        lock (_gate)
        {
            observations = _lastObservations;
        }
        foreach (var candidate in observations)
        {
            if (candidate.InterventionCapability != InterventionCapability.Hard)
                continue;
            if (!string.Equals(candidate.DetectionRule, "WTS_REMOTE_ACTIVE", StringComparison.OrdinalIgnoreCase))
                continue;
            if (toolId is not null
                && !string.Equals(candidate.Evidence.ToolId, toolId, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(toolId, "rdp", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(toolId, "unknown-remote-session", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (!string.IsNullOrWhiteSpace(holdKey)
                && !string.Equals(SessionKeyFor(candidate), holdKey, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (candidate.Evidence.WindowsSessionId is { } windowsSessionId
                && WtsNative.TryDisconnectSession(windowsSessionId))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>True when a WTS live session exists that <see cref="TryHoldRdpSession"/> could cut.</summary>
    private bool IsRdpHoldObservation(string? toolId)
    {
        IReadOnlyList<RemoteSessionObservation> observations;
        lock (_gate)
        {
            observations = _lastObservations;
        }
        // The filters are the same as in TryHoldRdpSession, except that the hold key and the
        // presence of a Windows session id are not checked. This can return true where
        // TryHoldRdpSession finds nothing to disconnect.
        return observations.Any(o =>
            o.InterventionCapability == InterventionCapability.Hard
            && string.Equals(o.DetectionRule, "WTS_REMOTE_ACTIVE", StringComparison.OrdinalIgnoreCase)
            && (toolId is null
                || string.Equals(o.Evidence.ToolId, toolId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolId, "rdp", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolId, "unknown-remote-session", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Only Pending or Blocked gates with a tool id qualify. An address, or a session key starting
    /// with "caller:", is enough. Otherwise the tool must be one IsUnaddressedIncomingTool accepts,
    /// with a key starting with "obs:" or "tool:".
    /// </summary>
    private static bool IsKnownRemoteToolAddressed(ConnectionGateResult gate)
    {
        if (gate.Decision is not (ConnectionGateDecision.Pending
            or ConnectionGateDecision.Blocked))
            return false;

        if (string.IsNullOrWhiteSpace(gate.ToolId))
            return false;

        if (!string.IsNullOrWhiteSpace(gate.Address) || gate.SessionKey.StartsWith("caller:", StringComparison.OrdinalIgnoreCase))
            return true;

        return IsUnaddressedIncomingTool(gate.ToolId)
            && (gate.SessionKey.StartsWith("obs:", StringComparison.OrdinalIgnoreCase)
                || gate.SessionKey.StartsWith("tool:", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Local PIN approval is disabled. Connections are approved remotely via quasarex.com only.</summary>
    public Task<ConnectionApprovalAck> ApproveConnectionAsync(ApproveConnectionPayload payload, CancellationToken cancellationToken) =>
        Task.FromResult(new ConnectionApprovalAck(false, "local_approval_removed",
            "This PC cannot allow a connection. Only the account holder on quasarex.com can."));


    public ConnectionApprovalSnapshotPayload GetConnectionApprovalSnapshot()
    {
        var now = _utcNow();
        // The pending list is filtered at the current time, so entries whose pending period has
        // lapsed follow whatever PendingConnections does with now.
        return new ConnectionApprovalSnapshotPayload(
            _approvals.Mode,
            false,
            false,
            _approvals.PendingConnections(now)
                .Select(item => new PendingConnectionPayload(item.Address, item.ToolId, item.PendingUntil))
                .ToList(),
            _approvals.BlockedAddresses()
                .Select(item => new BlockedAddressPayload(item.Address, item.Failures, item.BlockedAt))
                .ToList(),
            _approvals.PinFallback);
    }

    public GuardianProfilePayload ConfigureGuardian(string displayName, string phone)
    {
        // The name is trimmed before validation, so a name of only spaces is rejected and
        // surrounding spaces are never saved.
        var name = displayName.Trim();
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Guardian name is required.", nameof(displayName));
        // Phone is intentionally ignored.
        _contacts.Save(name, phone: null);
        // The returned phone comes from ResolveApproverPhone, not from the phone argument.
        return new GuardianProfilePayload(name, ResolveApproverPhone(), false);
    }

    public GuardianProfilePayload GetGuardianProfile() =>
        new(_contacts.DisplayName, ResolveApproverPhone(), false);


    public async Task<TemporaryUnlockResult> RequestTemporaryUnlockAsync(
        RequestTemporaryUnlockPayload payload,
        CancellationToken cancellationToken)
    {
        var now = _utcNow();
        var incident = await _store.GetIncidentAsync(payload.IncidentId, cancellationToken);
        // An id missing from the store passes only if it is the current in-memory active incident.
        // Any other unknown id returns NoIncident.
        if (incident is null)
        {
            lock (_gate)
            {
                if (_activeIncidentId != payload.IncidentId)
                    return TemporaryUnlockResult.NoIncident();
            }
        }

        // The already-released check comes before mode validation, so an incident that is already
        // released reports Granted even for an unsupported mode. Every other path ends in
        // UnsupportedMode or Rejected.
        if (incident is not null && incident.Status is IncidentStatus.TemporaryReleaseGranted)
            return TemporaryUnlockResult.Granted("Already unlocked");
        if (!RecoveryPolicy.IsSupportedUnlockMode(payload.Mode))
            return TemporaryUnlockResult.UnsupportedMode(payload.Mode);
        // This PC's own window can never authorize itself — only an quasarex.com confirmation can.
        return TemporaryUnlockResult.Rejected(
            "This PC cannot unlock itself. Stay on this screen until the account holder allows the connection from quasarex.com.");
    }

    public StatusSnapshotPayload CreateStatusSnapshot(string deviceId)
    {
        ProtectionState state;
        IncidentStatus? stateIncidentStatus;
        InterventionOutcome? lastInterventionOutcome;
        DateTimeOffset? lastBrowserSignalAt;
        RiskAlertPayload? sticky;
        Guid[] activeIncidentIds;
        // The state is read in three separate lock blocks, so values from different blocks can
        // reflect slightly different moments.
        lock (_gate)
        {
            state = _state;
            stateIncidentStatus = _activeIncidentStatus;
            lastInterventionOutcome = _lastInterventionOutcome;
            lastBrowserSignalAt = _lastBrowserSignalAt;
            sticky = _stickyAlert;
            // Only sessions stopped at Critical count as active incident ids.
            // Distinct guards against one incident id being shared by several sessions.
            activeIncidentIds = _incidentsBySession.Values
                .Where(s => s.Status == IncidentStatus.InterventionSucceeded && s.Level >= RiskLevel.Critical)
                .Select(s => s.IncidentId)
                .Distinct()
                .ToArray();
        }

        // Live values take precedence. The sticky alert's strings are used only when no active
        // status or outcome is held.
        var incidentStatus = stateIncidentStatus?.ToString() ?? sticky?.IncidentStatus;
        var outcome = lastInterventionOutcome?.ToString() ?? sticky?.LastInterventionOutcome;
        var now = _utcNow();
        DateTimeOffset? lastProcessMonitorAt;
        DateTimeOffset? lastAgentHeartbeatAt;
        Guardian.Core.Intelligence.IntelligenceBundle intelligence;
        lock (_gate)
        {
            lastProcessMonitorAt = _lastProcessMonitorAt;
            lastAgentHeartbeatAt = _lastAgentHeartbeatAt;
            intelligence = _intelligence;
        }

        // AgentAlive: the process monitor and the agent heartbeat both checked in recently.
        var processMonitorAlive = lastProcessMonitorAt is not null
            && now - lastProcessMonitorAt.Value <= ProcessMonitorHealthyTtl;
        var agentHeartbeatAlive = lastAgentHeartbeatAt is not null
            && now - lastAgentHeartbeatAt.Value <= AgentHeartbeatHealthyTtl;
        var agentAlive = processMonitorAlive && agentHeartbeatAlive;

        // Without a browser signal yet, the agent heartbeat stands in.
        var browserProtectionConnected = lastBrowserSignalAt is null
            ? agentHeartbeatAlive
            : now - lastBrowserSignalAt.Value <= DefaultBrowserSignalTtl + TimeSpan.FromMinutes(5);

        // This never waits for a refresh of the connection counts. It returns whatever counts were
        // cached last.
        var (listeningConnections, establishedConnections) = GetCachedTcpPulse();

        string? leaseMessage;
        DateTimeOffset? protectedUntil;
        lock (_gate)
        {
            leaseMessage = _leaseMessage;
            protectedUntil = _protectedUntil;
        }

        // A default GeneratedAt means no bundle date is known, so the date is left null. Otherwise
        // the UTC calendar date is formatted as year-month-day.
        var termsAsOf = intelligence.GeneratedAt == default
            ? (string?)null
            : intelligence.GeneratedAt.ToUniversalTime().ToString("yyyy-MM-dd");

        // With no quasarex client configured, protection is reported as running.
        var quasarexProtRunning = _quasarex is null
            || (_quasarex.ProtectionEnabled && !_quasarex.ServerProtectionPaused);

        var terms = _quasarex?.PendingTermsNotice;
        // browserProtectionConnected fills two consecutive fields of the payload.
        return new StatusSnapshotPayload(
            deviceId,
            state.Display.ToString(),
            state.CurrentRisk.ToString(),
            state.StatusMessage ?? string.Empty,
            state.ActiveIncidentId,
            state.UpdatedAt,
            incidentStatus,
            outcome,
            agentAlive,
            processMonitorAlive,
            browserProtectionConnected,
            browserProtectionConnected,
            listeningConnections,
            establishedConnections,
            leaseMessage,
            protectedUntil,
            ProductVersionStamp.FromAssembly(typeof(ProtectionCoordinator).Assembly),
            intelligence.BundleVersion,
            termsAsOf,
            quasarexProtRunning,
            activeIncidentIds,
            terms?.Sentence,
            terms?.Url,
            terms?.Version);
    }

    /// <summary>
    /// Cached counts are returned immediately. When they are stale, the compare-exchange on
    /// _tcpPulseRefreshBusy lets only one background refresh run at a time; other callers skip
    /// starting a refresh while one is in flight.
    /// </summary>
    private (int Listening, int Established) GetCachedTcpPulse()
    {
        var now = _utcNow();
        int listening;
        int established;
        bool needsRefresh;
        lock (_gate)
        {
            listening = _cachedListeningConnections;
            established = _cachedEstablishedConnections;
            needsRefresh = now - _tcpPulseCachedAt >= TcpPulseCacheTtl;
        }

        if (needsRefresh && Interlocked.CompareExchange(ref _tcpPulseRefreshBusy, 1, 0) == 0)
        {
            _ = Task.Run(() =>
            {
                try
                {
                    var fresh = (Listening: 0, Established: 0);
                    try
                    {
                        // On platforms other than Windows the counts stay zero, and those zeros
                        // are stored with a fresh timestamp.
                        if (OperatingSystem.IsWindows())
                            fresh = TcpNative.CountPulse();
                    }
                    catch
                    {
                        // If counting throws, the cache and its timestamp are left unchanged, so
                        // the next call retries. The finally block still clears the busy flag.
                        return;
                    }

                    lock (_gate)
                    {
                        _cachedListeningConnections = fresh.Listening;
                        _cachedEstablishedConnections = fresh.Established;
                        // The timestamp is taken when the count finishes, so the two-second age is
                        // measured from completion.
                        _tcpPulseCachedAt = _utcNow();
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref _tcpPulseRefreshBusy, 0);
                }
            });
        }

        return (listening, established);
    }

    private async Task ReloadTrustedSessionsAsync(CancellationToken cancellationToken)
    {
        // Only active trusted sessions are loaded. SessionIsTrusted uses the new list on its next
        // call, because it reads _trustedSessions under the same lock.
        var trusted = await _store.GetTrustedSessionsAsync(activeOnly: true, cancellationToken: cancellationToken);
        lock (_gate)
        {
            _trustedSessions = trusted;
        }
    }

    private bool CanAttemptInterrupt(string? toolId)
    {
        IReadOnlyList<RemoteSessionObservation> observations;
        InterventionCapability stateCapability;
        lock (_gate)
        {
            observations = _lastObservations;
            stateCapability = _lastInterventionCapability;
        }
        // With no observations at all, an interrupt is always allowed.
        if (observations.Count == 0)
            return true;
        // The strongest observation for the tool is preferred, ordered by session state and then
        // capability. If none matches the tool, the strongest observation of any tool is used
        // instead.
        var match = observations
                        .Where(o => toolId is null || string.Equals(o.Evidence.ToolId, toolId, StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(o => (int)o.Evidence.State)
                        .ThenByDescending(o => o.InterventionCapability)
                        .FirstOrDefault()
                    ?? observations
                        .OrderByDescending(o => (int)o.Evidence.State)
                        .ThenByDescending(o => o.InterventionCapability)
                        .FirstOrDefault();
        if (match is null)
            return stateCapability >= InterventionCapability.Soft;
        // An unidentified remote session is only interruptible with Hard capability.
        if (string.Equals(match.Evidence.ToolId, "unknown-remote-session", StringComparison.OrdinalIgnoreCase))
            return match.InterventionCapability == InterventionCapability.Hard;
        if (match.InterventionCapability >= InterventionCapability.Soft)
            return true;
        // Below Soft capability, an interrupt is still allowed when a dedicated controller, not
        // the generic process controller, resolves for the tool. With no controllers configured it
        // is refused.
        return _controllers is not null && _controllers.Resolve(match.Evidence.ToolId) is not GenericProcessController;
    }

    private static string BuildTrustId(string? helperId, string toolId, string? partnerId, string? observationKey = null)
    {
        // Example: a null helper id, tool "X" and no partner or observation key give "anon|x|*|*".
        // Lowercasing means inputs that differ only in case give the same id.
        var raw = $"{helperId ?? "anon"}|{toolId}|{partnerId ?? "*"}|{observationKey ?? "*"}".ToLowerInvariant();
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw));
        // The id is the first 16 hex characters of the SHA-256 digest, which is 64 bits,
        // lowercased and prefixed with "ts-".
        return "ts-" + Convert.ToHexString(hash)[..16].ToLowerInvariant();
    }

    /// <summary>Lab-only ingestion of a remote payload chain; not available in this build.</summary>
    public Task IngestLabRemotePayloadChainAsync(LabIngestRemotePayloadChainPayload payload, CancellationToken cancellationToken) =>
        Task.FromException(new InvalidOperationException("lab_ingest_not_available"));


    private readonly partial record struct FinancialWindowHold(BrowserCategory Category, DateTimeOffset LastSeen, string? DomainHost);
}
