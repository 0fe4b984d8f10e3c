/*
 * Keeps the service's protection status: the displayed ProtectionState, the license lease phase,
 * facts about the active incident, browser context and the approver identity, with the state
 * fields guarded by the _gate lock and state changes saved to the SQLite store. InitializeAsync
 * must run at startup. It reloads the saved state, refreshes the active incident's facts, heals a
 * crisis display that is no longer true, and rebuilds the sticky emergency alert, in that order.
 * License updates and pause notices rewrite the displayed state, and a pause notice also queues an
 * alert and raises RiskAlertRaised. Browser signals may be stored as security events, then update
 * the browser context and replay the last remote-session evidence for reassessment.
 */
using Guardian.Core.Abstractions;
using Guardian.Core.Approval;
using Guardian.Core.Correlation;
using Guardian.Core.Events;
using Guardian.Core.Intelligence;
using Guardian.Core.Ipc;
using Guardian.Core.Licensing;
using Guardian.Core.Models;
using Guardian.Core.Recovery;
using Guardian.Core.Risk;
using Guardian.Service.Data;
using Guardian.Service.Intervention;
using Guardian.Service.Monitoring;
using Guardian.Service.Recovery;
using Guardian.Service.Quasarex;
using Microsoft.Extensions.Logging;

namespace Guardian.Service;

public sealed partial class ProtectionCoordinator
{
    private readonly ILogger<ProtectionCoordinator> _logger;
    private readonly SqliteStore _store;
    private readonly RiskEngine _riskEngine;
    private readonly CorrelationChainBuilder _chainBuilder;
    private readonly IRemoteSessionControllerSelector? _controllers;
    private readonly RestartLockStore? _restartLocks;
    private readonly IAlertClient? _alertClient;
    private readonly ConnectionApprovalBook _approvals;
    private readonly Action? _persistApprovals;
    private readonly IQuasarexApprovalBroker? _quasarex;
    /// <summary>
    /// Replaced as a whole by ApplyIntelligenceBundle under _gate, so a reader that already took
    /// the reference keeps using the old bundle.
    /// </summary>
    private IntelligenceBundle _intelligence;
    private readonly TimeSpan _correlationWindow;
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// The last displayed protection state; read and replaced under _gate, and saved to the store
    /// after each change.
    /// </summary>
    private ProtectionState _state;
    private LicenseLeasePhase _licensePhase;
    private LicenseLease? _licenseLease;
    private string? _leaseMessage;
    private DateTimeOffset? _protectedUntil;
    private BrowserCategory? _browserCategory;
    private DateTimeOffset? _browserCategoryExpiresAt;
    private Guid? _activeIncidentId;
    private RiskLevel _activeIncidentLevel;
    private IncidentStatus? _activeIncidentStatus;
    private InterventionOutcome? _lastInterventionOutcome;
    private DateTimeOffset? _lastBrowserSignalAt;
    private string? _browserDomainHost;
    private bool _storedFinancialRemoteHit;
    private string? _persistedScarewareKey;
    private DateTimeOffset? _suspiciousPageExpiresAt;
    private InterventionCapability _lastInterventionCapability;
    private RiskAlertPayload? _stickyAlert;
    /// <summary>
    /// Together with _pauseNoticeKey, lets repeated pause notices with the same reason and text
    /// reuse one incident id.
    /// </summary>
    private Guid? _pauseNoticeIncidentId;
    private string? _pauseNoticeKey;
    private DateTimeOffset? _lastProcessMonitorAt;
    private DateTimeOffset? _lastAgentHeartbeatAt;
    private int _cachedListeningConnections;
    private int _cachedEstablishedConnections;
    private int _tcpPulseRefreshBusy;
    private const int MaxCorrelationLinksPerPass = 250;

    /// <summary>
    /// Exponential backoff. Attempts are clamped to 1..6, then the delay is 5 * 2^(attempts-1)
    /// seconds, capped at 120. For example, 0 or 1 gives 5s, 3 gives 20s, and 6 gives 160s, which
    /// is capped to 120s; any count above 6 also gives 120s.
    /// </summary>
    public static TimeSpan RetryBackoff(int completedAttempts)
    {
        var attempts = Math.Clamp(completedAttempts, 1, 6);
        return TimeSpan.FromSeconds(Math.Min(120, 5 * (1 << (attempts - 1))));
    }

    /// <summary>
    /// Raised synchronously by NotifyProtectionPaused after the alert has been queued, so handlers
    /// run on the caller's thread.
    /// </summary>
    public event Action<RiskAlertPayload>? RiskAlertRaised;

    private readonly GuardianContactStore _contacts = new(null);
    private readonly HashSet<string> _gateAnnounced = new(StringComparer.Ordinal);
    private readonly HashSet<string> _unstoppedTold = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lock for the coordinator's state fields. The alert queues and the agent session set use
    /// _alertQueues instead, and NoteAgentHeartbeat takes the two locks one after the other, never
    /// nested.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, FinancialWindowHold> _financialWindows = new(StringComparer.Ordinal);
    /// <summary>
    /// Defaults used until a browser signal sets them; InjectBrowserCategory puts the confidence
    /// back to 0.9.
    /// </summary>
    private double _browserConfidence = 0.9;
    private string _browserSignalSource = "browser-nativehost";
    /// <summary>
    /// The latest remote-session evidence; OnBrowserSignalAsync replays it so that browser context
    /// can change the assessment.
    /// </summary>
    private IReadOnlyList<RemoteSessionEvidence> _lastRemoteEvidence = Array.Empty<RemoteSessionEvidence>();
    private IReadOnlyList<RemoteSessionObservation> _lastObservations = Array.Empty<RemoteSessionObservation>();
    private IReadOnlyList<TrustedSessionIdentity> _trustedSessions = Array.Empty<TrustedSessionIdentity>();
    private readonly HashSet<string> _persistedBlockedHosts = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<string> _lastEvidenceProcessNames = Array.Empty<string>();
    private IReadOnlyList<InterventionTarget> _lastInterventionTargets = Array.Empty<InterventionTarget>();
    private readonly object _alertQueues = new();
    private readonly Dictionary<int, Queue<RiskAlertPayload>> _alertsBySession = new();
    private readonly HashSet<int> _agentSessions = new();
    /// <summary>
    /// A count of (1, 1) lets only one holder in at a time.
    /// </summary>
    private readonly SemaphoreSlim _reassess = new(1, 1);
    /// <summary>
    /// Keyed "global" or "tool:" plus the trimmed remote tool id, compared ignoring case;
    /// InitializeAsync seeds it from the saved active incident.
    /// </summary>
    private readonly Dictionary<string, SessionIncidentState> _incidentsBySession = new(StringComparer.OrdinalIgnoreCase);
    private DateTimeOffset _tcpPulseCachedAt = DateTimeOffset.MinValue;

    public ProtectionCoordinator(
        ILogger<ProtectionCoordinator> logger,
        SqliteStore store,
        RiskEngine riskEngine,
        CorrelationChainBuilder? chainBuilder = null,
        TimeSpan? correlationWindow = null,
        IRemoteSessionControllerSelector? controllers = null,
        RestartLockStore? restartLocks = null,
        TimeSpan? temporaryReleaseDelay = null,
        Func<DateTimeOffset>? utcNow = null,
        IAlertClient? alertClient = null,
        ConnectionApprovalBook? approvals = null,
        Action? persistApprovals = null,
        IQuasarexApprovalBroker? quasarex = null,
        IntelligenceBundle? intelligence = null)
    {
        // A missing correlation window defaults to 15 minutes, and a chain builder made here
        // shares that window. A missing bundle falls back to the baseline intelligence, and a
        // missing clock falls back to the system UTC clock.
        _logger = logger;
        _store = store;
        _riskEngine = riskEngine;
        _correlationWindow = correlationWindow ?? TimeSpan.FromMinutes(15);
        _chainBuilder = chainBuilder ?? new CorrelationChainBuilder(_correlationWindow, (OwnInstallLocations?)null);
        _controllers = controllers;
        _restartLocks = restartLocks;
        _alertClient = alertClient;
        _approvals = approvals ?? new ConnectionApprovalBook();
        _persistApprovals = persistApprovals;
        _quasarex = quasarex;
        _intelligence = intelligence ?? IntelligenceBundleSerializer.LoadBaseline();
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        // Starts as Protected with no risk until InitializeAsync loads the saved state.
        _state = new ProtectionState(ProtectionDisplayState.Protected, RiskLevel.None, DateTimeOffset.UtcNow, null,
            "No dangerous activity detected");
    }

    /// <summary>
    /// Every public getter reads under _gate, so callers see the value from the latest completed
    /// update.
    /// </summary>
    public LicenseLeasePhase CurrentLicensePhase
    {
        get
        {
            lock (_gate)
            {
                return _licensePhase;
            }
        }
    }

    public LicenseLease? CurrentLicenseLease
    {
        get
        {
            lock (_gate)
            {
                return _licenseLease;
            }
        }
    }

    public IntelligenceBundle CurrentIntelligence
    {
        get
        {
            lock (_gate)
            {
                return _intelligence;
            }
        }
    }

    /// <summary>
    /// Takes the indicator list under the lock, then filters outside it. Only indicators of type
    /// "phrase" (any case) are kept, trimmed, with empty values dropped and duplicates removed
    /// ignoring case. For example, "Call now", " call now " and "" give one entry, "Call now".
    /// </summary>
    private IReadOnlyList<string> CurrentScarewarePhrases()
    {
        IReadOnlyList<AlertIndicator> indicators;
        lock (_gate)
        {
            indicators = _intelligence.AlertIndicators;
        }

        return indicators
            .Where(i => string.Equals(i.Type, "phrase", StringComparison.OrdinalIgnoreCase))
            .Select(i => i.Value.Trim())
            .Where(v => v.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Null is rejected before the lock, so the current bundle is never cleared.
    /// </summary>
    public void ApplyIntelligenceBundle(IntelligenceBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        lock (_gate)
        {
            _intelligence = bundle;
        }
    }

    /// <summary>
    /// Updates the license phase and lease, and rewrites the displayed state only when something
    /// visible changes; the state is saved after the lock is released.
    /// </summary>
    public async Task ApplyLicensePhaseAsync(
        LicenseLeasePhase phase,
        LicenseLease? lease,
        CancellationToken cancellationToken = default,
        string? statusMessage = null,
        DateTimeOffset? protectedUntil = null,
        string? leaseMessage = null,
        bool updateLeaseMessage = false)
    {
        ProtectionState? updated = null;
        lock (_gate)
        {
            _licensePhase = phase;
            _licenseLease = lease;
            // The lease message changes only when the caller asks for it; blank text becomes null.
            if (updateLeaseMessage)
            {
                _leaseMessage = string.IsNullOrWhiteSpace(leaseMessage) ? null : leaseMessage.Trim();
            }
            // With updateLeaseMessage set, protectedUntil is always copied, so a null there clears
            // the stored date. Without the flag, only a supplied date changes it.
            if (updateLeaseMessage || protectedUntil.HasValue)
            {
                _protectedUntil = protectedUntil;
            }

            var display = LicenseLeaseEvaluator.ResolveDisplay(_state.Display, phase);
            // Message priority: the stored lease message, then the caller's statusMessage, then
            // the soft-degrade text when the phase calls for it, otherwise null.
            var message = string.IsNullOrWhiteSpace(_leaseMessage)
                ? statusMessage ?? (LicenseLeaseEvaluator.ShouldSoftDegradeDisplay(phase)
                    ? LicenseLeaseEvaluator.SoftDegradeStatusMessage(phase, null)
                    : null)
                : _leaseMessage;

            // Covers a lease message that was just cleared while the phase is Valid and the
            // display is Protected but still shows other text. This forces the text back to the
            // default even though message is null.
            var clearsLeaseMessage = updateLeaseMessage &&
                                     _leaseMessage is null &&
                                     phase == LicenseLeasePhase.Valid &&
                                     _state.Display == ProtectionDisplayState.Protected &&
                                     !string.Equals(_state.StatusMessage, "No dangerous activity detected", StringComparison.Ordinal);
            // The state is replaced only on a display change, on new non-null text, or in that
            // clearing case; otherwise nothing is saved.
            if (display != _state.Display ||
                (message is not null && !string.Equals(_state.StatusMessage, message, StringComparison.Ordinal)) ||
                clearsLeaseMessage)
            {
                // With no message, a non-Valid phase keeps the current text (or the default if
                // there is none), and a Valid phase resets to the default. For example, Valid with
                // a blank leaseMessage over a Protected display that shows pause text gives "No
                // dangerous activity detected".
                var resolvedMessage = message ?? (phase != LicenseLeasePhase.Valid
                    ? _state.StatusMessage ?? "No dangerous activity detected"
                    : "No dangerous activity detected");
                updated = new ProtectionState(display, _state.CurrentRisk, _utcNow(), _state.ActiveIncidentId, resolvedMessage);
                _state = updated;
            }
        }

        // Saved outside the lock, because the save is awaited.
        if (updated is not null)
        {
            await _store.SaveProtectionStateAsync(updated, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Puts protection into the paused display and raises a high-risk PROTECTION_PAUSED alert for
    /// the refused connection.
    /// </summary>
    public void NotifyProtectionPaused(string? address, string? toolId, string? message, string? reason)
    {
        // Text priority: the caller's trimmed message, then the text the evaluator maps from
        // reason, then a fixed fallback.
        var pausedMessage = !string.IsNullOrWhiteSpace(message)
            ? message.Trim()
            : LicenseLeaseEvaluator.MessageForLeaseStatus(reason) ??
              "Protection on this PC has paused. The account holder can switch it back on at quasarex.com/account/payments.";

        lock (_gate)
        {
            // Storing the text as the lease message keeps it in front in later
            // ApplyLicensePhaseAsync calls until one of them passes updateLeaseMessage.
            _leaseMessage = pausedMessage;
            _licensePhase = LicenseLeasePhase.Expired;
            _state = new ProtectionState(ProtectionDisplayState.LicenseGrace, _state.CurrentRisk, _utcNow(), _state.ActiveIncidentId, pausedMessage);
        }
        // The save is not awaited, so the method returns before it completes.
        _ = _store.SaveProtectionStateAsync(_state, CancellationToken.None);

        // Reason and message together identify a notice. A repeat with the same key keeps the
        // earlier incident id, and a different key starts a new one.
        var noticeKey = (reason ?? "").Trim() + "\n" + pausedMessage;
        Guid incidentId;
        lock (_gate)
        {
            if (_pauseNoticeIncidentId is { } existing && string.Equals(_pauseNoticeKey, noticeKey, StringComparison.Ordinal))
            {
                incidentId = existing;
            }
            else
            {
                incidentId = Guid.NewGuid();
                _pauseNoticeIncidentId = incidentId;
                _pauseNoticeKey = noticeKey;
            }
        }

        // Always High risk with status Open, carrying the refused address and the approver's name
        // and phone when the broker has them.
        var alert = new RiskAlertPayload(
            incidentId,
            RiskLevel.High.ToString(),
            "PROTECTION_PAUSED",
            pausedMessage,
            toolId,
            ResolveApproverDisplayName(),
            ResolveApproverPhone(),
            false,
            IncidentStatus.Open.ToString(),
            null,
            null,
            address,
            null,
            null);
        // Queued with no session id, then passed to event subscribers.
        EnqueueAlert(alert, null);
        RiskAlertRaised?.Invoke(alert);
        _logger.LogWarning("Protection paused — refused connection from {Address} reason={Reason}",
            address ?? "unknown", reason ?? "n/a");
    }

    /// <summary>
    /// The next pause notice will get a fresh incident id even if its text matches.
    /// </summary>
    public void ClearProtectionPauseNotice()
    {
        lock (_gate)
        {
            _pauseNoticeIncidentId = null;
            _pauseNoticeKey = null;
        }
    }

    public ProtectionState CurrentState
    {
        get
        {
            lock (_gate)
            {
                return _state;
            }
        }
    }

    /// <summary>
    /// Set when a restored incident needs a sticky emergency warning; cleared when the incident is
    /// resolved, its intervention succeeded, or the crisis state is healed.
    /// </summary>
    public RiskAlertPayload? StickyAlert
    {
        get
        {
            lock (_gate)
            {
                return _stickyAlert;
            }
        }
    }

    /// <summary>
    /// The order matters. The saved state supplies the active incident id, refreshing facts can
    /// drop the sticky alert, and healing can clear the active incident so that the sticky rebuild
    /// then skips.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        _state = await _store.GetProtectionStateAsync(cancellationToken);
        await ReloadTrustedSessionsAsync(cancellationToken);
        lock (_gate)
        {
            _activeIncidentId = _state.ActiveIncidentId;
            _activeIncidentLevel = _state.CurrentRisk;
        }
        await RefreshActiveIncidentFactsAsync(cancellationToken);
        await HealStaleCrisisStateAsync(cancellationToken);
        await RebuildStickyAlertFromDurableStateAsync(cancellationToken);

        try
        {
            // The heartbeat time is the latest lastSeenAt of any stored agent session. A failure
            // here is only logged, so startup continues.
            var sessions = await _store.GetAllAgentSessionsAsync(cancellationToken);
            DateTimeOffset? lastHeartbeat = sessions.Count != 0 ? sessions.Max(s => s.lastSeenAt) : null;
            if (lastHeartbeat.HasValue)
            {
                lock (_gate)
                {
                    _lastAgentHeartbeatAt = lastHeartbeat;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load Agent heartbeats for health");
        }

        Guid? activeId;
        lock (_gate)
        {
            activeId = _activeIncidentId;
        }
        // Read after healing, so an incident cleared there is not reseeded. An unresolved incident
        // is recorded as a single attempt at its creation time.
        if (activeId is { } incidentId)
        {
            var incident = await _store.GetIncidentAsync(incidentId, cancellationToken);
            if (incident is not null &&
                incident.Status != IncidentStatus.Resolved)
            {
                var sessionKey = string.IsNullOrWhiteSpace(incident.RemoteToolId) ? "global" : "tool:" + incident.RemoteToolId.Trim();
                lock (_gate)
                {
                    _incidentsBySession[sessionKey] = new SessionIncidentState
                    {
                        SessionKey = sessionKey,
                        IncidentId = incident.IncidentId,
                        Level = incident.RiskLevel,
                        Status = incident.Status,
                        LastAttemptUtc = incident.CreatedAt,
                        Attempts = 1,
                    };
                }
            }
        }

        // Called for its side effect; the result is discarded.
        GetCachedTcpPulse();
    }

    /// <summary>
    /// Records the clock time of the latest process monitor cycle.
    /// </summary>
    public void NoteProcessMonitorCycle()
    {
        lock (_gate)
        {
            _lastProcessMonitorAt = _utcNow();
        }
    }

    public void NoteAgentHeartbeat()
    {
        NoteAgentHeartbeat(null);
    }

    /// <summary>
    /// Every call updates the heartbeat time. Only positive session ids are added to the agent
    /// session set, and null, zero or negative ids are ignored there.
    /// </summary>
    public void NoteAgentHeartbeat(int? sessionId)
    {
        lock (_gate)
        {
            _lastAgentHeartbeatAt = _utcNow();
        }
        if (sessionId is { } id && id > 0)
        {
            lock (_alertQueues)
            {
                _agentSessions.Add(id);
            }
        }
    }

    /// <summary>
    /// Returns a crisis display to Protected when the active incident is finished. That means it is
    /// resolved or its intervention succeeded, or it is Open with the intervention NotAttempted
    /// while risk is High or above.
    /// </summary>
    private async Task HealStaleCrisisStateAsync(CancellationToken cancellationToken)
    {
        ProtectionState state;
        Guid? activeId;
        lock (_gate)
        {
            state = _state;
            activeId = _activeIncidentId;
        }

        Incident? incident = null;
        if (activeId.HasValue)
        {
            incident = await _store.GetIncidentAsync(activeId.Value, cancellationToken);
        }

        var succeeded = incident is not null &&
                        (incident.Status is IncidentStatus.Resolved ||
                         incident.LastInterventionOutcome == InterventionOutcome.Succeeded);
        var staleOpenNotAttempted = incident is not null &&
                                    incident.Status == IncidentStatus.Open &&
                                    incident.LastInterventionOutcome == InterventionOutcome.NotAttempted &&
                                    state.CurrentRisk >= RiskLevel.High;
        // With no active incident, or one found in neither condition, nothing changes.
        if (!succeeded && !staleOpenNotAttempted)
        {
            return;
        }
        // Healing is needed only while the display still shows a crisis state or the risk is High
        // or above.
        if (state.Display != ProtectionDisplayState.AttentionNeeded &&
            state.Display != ProtectionDisplayState.InterventionFailed &&
            state.Display != ProtectionDisplayState.InterventionInProgress &&
            state.CurrentRisk < RiskLevel.High)
        {
            return;
        }

        // The stale open incident is marked resolved in the store so a later start does not
        // restore it.
        if (staleOpenNotAttempted && incident is not null)
        {
            await _store.SaveIncidentAsync(incident with { Status = IncidentStatus.Resolved }, cancellationToken);
        }

        LicenseLeasePhase phase;
        lock (_gate)
        {
            phase = _licensePhase;
        }

        // Protected, adjusted for the license phase, with Low risk, no active incident, and the
        // soft-degrade text when the phase calls for it.
        var healed = new ProtectionState(
            LicenseLeaseEvaluator.ResolveDisplay(ProtectionDisplayState.Protected, phase),
            RiskLevel.Low,
            _utcNow(),
            null,
            LicenseLeaseEvaluator.ShouldSoftDegradeDisplay(phase)
                ? LicenseLeaseEvaluator.SoftDegradeStatusMessage(phase, null)
                : "No dangerous activity detected");
        // Clears the cached incident facts and the sticky alert so they agree with the healed
        // state.
        lock (_gate)
        {
            _state = healed;
            _activeIncidentId = null;
            _activeIncidentLevel = RiskLevel.None;
            _activeIncidentStatus = null;
            _lastInterventionOutcome = null;
            _stickyAlert = null;
        }
        await _store.SaveProtectionStateAsync(healed, cancellationToken);
        _logger.LogInformation(
            "Healed stale crisis protection state (was {Display}/{Risk}, succeeded={Succeeded}, staleOpen={StaleOpen})",
            state.Display, state.CurrentRisk, succeeded, staleOpenNotAttempted);
    }

    /// <summary>
    /// Copies the active incident's status and last intervention outcome from the store; with no
    /// active id, or no stored incident, both become null.
    /// </summary>
    private async Task RefreshActiveIncidentFactsAsync(CancellationToken cancellationToken)
    {
        Guid? activeId;
        lock (_gate)
        {
            activeId = _activeIncidentId;
        }
        if (!activeId.HasValue)
        {
            lock (_gate)
            {
                _activeIncidentStatus = null;
                _lastInterventionOutcome = null;
            }
            return;
        }

        var incident = await _store.GetIncidentAsync(activeId.Value, cancellationToken);
        lock (_gate)
        {
            _activeIncidentStatus = incident?.Status;
            _lastInterventionOutcome = incident?.LastInterventionOutcome;
            // A resolved incident or a successful intervention no longer needs the sticky alert.
            if (incident?.Status is IncidentStatus.Resolved ||
                incident?.LastInterventionOutcome == InterventionOutcome.Succeeded)
            {
                _stickyAlert = null;
            }
        }
    }

    /// <summary>
    /// Rebuilds the sticky alert after a restart, but only for an active incident of High risk or
    /// above whose status and level RecoveryPolicy says need a sticky emergency warning.
    /// </summary>
    private async Task RebuildStickyAlertFromDurableStateAsync(CancellationToken cancellationToken)
    {
        Guid? activeId;
        RiskLevel level;
        lock (_gate)
        {
            activeId = _activeIncidentId;
            level = _activeIncidentLevel;
        }
        if (!activeId.HasValue || level < RiskLevel.High)
        {
            return;
        }

        var incident = await _store.GetIncidentAsync(activeId.Value, cancellationToken);
        if (incident is null)
        {
            return;
        }
        if (!RecoveryPolicy.RequiresStickyEmergencyWarning(incident.Status, incident.RiskLevel))
        {
            return;
        }

        var alert = BuildAlertFromIncident(incident);
        lock (_gate)
        {
            _stickyAlert = alert;
        }
        _logger.LogWarning("Restored sticky emergency alert for incident={Incident} status={Status} after Service start",
            incident.IncidentId, incident.Status);
    }

    /// <summary>
    /// The handled flag is true only when the last intervention succeeded; the trailing fields are
    /// left null.
    /// </summary>
    private RiskAlertPayload BuildAlertFromIncident(Incident incident)
    {
        return new RiskAlertPayload(
            incident.IncidentId,
            incident.RiskLevel.ToString(),
            incident.ReasonCode,
            incident.HumanSummary,
            incident.RemoteToolId,
            ResolveApproverDisplayName(),
            ResolveApproverPhone(),
            incident.LastInterventionOutcome == InterventionOutcome.Succeeded,
            incident.Status.ToString(),
            incident.LastInterventionOutcome.ToString(),
            null,
            null,
            null,
            null);
    }

    /// <summary>
    /// The broker's account name, trimmed; null when there is no broker or the name is blank.
    /// </summary>
    private string? ResolveApproverDisplayName()
    {
        if (!string.IsNullOrWhiteSpace(_quasarex?.AccountName))
        {
            return _quasarex.AccountName.Trim();
        }
        return null;
    }

    /// <summary>
    /// Same rule as the display name, for the account phone.
    /// </summary>
    private string? ResolveApproverPhone()
    {
        if (!string.IsNullOrWhiteSpace(_quasarex?.AccountPhone))
        {
            return _quasarex.AccountPhone.Trim();
        }
        return null;
    }

    /// <summary>
    /// Sets the category directly, valid for DefaultBrowserSignalTtl from now. A null category
    /// clears the expiry and all financial window holds. The confidence and source label are reset
    /// each time.
    /// </summary>
    public void InjectBrowserCategory(BrowserCategory? category)
    {
        lock (_gate)
        {
            _browserCategory = category;
            _browserCategoryExpiresAt = category.HasValue ? _utcNow().Add(DefaultBrowserSignalTtl) : null;
            _browserSignalSource = "browser-signal";
            _browserConfidence = 0.9;
            if (!category.HasValue)
            {
                _financialWindows.Clear();
            }
        }
    }

    /// <summary>
    /// Handles one browser signal. A default timestamp falls back to the observation time, and a
    /// blank source becomes "browser-nativehost".
    /// </summary>
    public async Task OnBrowserSignalAsync(BrowserSignal signal, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(signal);
        var observedAt = _utcNow();
        var occurredAt = signal.Timestamp == default ? observedAt : signal.Timestamp;
        var source = string.IsNullOrWhiteSpace(signal.Source) ? "browser-nativehost" : signal.Source;

        var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["category"] = signal.Category.ToString(),
        };
        if (!string.IsNullOrWhiteSpace(signal.DomainHost))
        {
            properties["domainHost"] = signal.DomainHost;
        }

        // This range check depends on the enum order: every value from Banking to Financial counts as
        // financial.
        var isFinancial = signal.Category is >= BrowserCategory.Banking and <= BrowserCategory.Financial;
        // Financial categories give FinancialCategoryObserved, ScarewareSuspect gives
        // ScarewareDetected, and anything else gives BrowserCategoryObserved.
        var eventType = isFinancial
            ? "FinancialCategoryObserved"
            : signal.Category == BrowserCategory.ScarewareSuspect ? "ScarewareDetected" : "BrowserCategoryObserved";

        // The event is stored only when ShouldPersistBrowserHit accepts the signal, and it is
        // marked before the write.
        if (ShouldPersistBrowserHit(signal))
        {
            MarkBrowserHitPersisted(signal);
            var securityEvent = new SecurityEvent(
                Guid.NewGuid(),
                eventType,
                occurredAt,
                observedAt,
                source,
                signal.Confidence,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                properties);
            await _store.AppendEventAsync(securityEvent, cancellationToken);
            _logger.LogInformation("Browser hit stored source={Source} category={Category} confidence={Confidence}",
                source, signal.Category, signal.Confidence);
        }

        // The browser context is updated and the evidence snapshot taken under one lock, so the
        // reassessment uses the evidence current at that moment.
        IReadOnlyList<RemoteSessionEvidence> evidence;
        lock (_gate)
        {
            RememberBrowserWindowUnlocked(signal, observedAt);
            _browserConfidence = signal.Confidence;
            _browserSignalSource = source;
            _lastBrowserSignalAt = observedAt;
            _browserDomainHost = string.IsNullOrWhiteSpace(signal.DomainHost) ? null : signal.DomainHost.Trim();
            evidence = _lastRemoteEvidence;
        }

        // With no remote evidence, the signal only updates context and triggers no reassessment.
        if (evidence.Count > 0)
        {
            await OnRemoteEvidenceUpdatedAsync(evidence, cancellationToken);
        }
    }
}
