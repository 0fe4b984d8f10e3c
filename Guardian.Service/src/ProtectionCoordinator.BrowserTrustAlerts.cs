/*
 * Turns browser page reports into categorized browser signals and tracks which scareware or
 * financial page is active in each browser window. It also manages trust grants for remote-support
 * tools and buffers risk alerts for each agent session. OnBrowserSignalReportAsync evaluates a
 * report against the current intelligence bundle, may record a blocked-site event, hands a
 * BrowserSignal to OnBrowserSignalAsync, then reports whether a remote session is live. Browser
 * category, financial window holds, persisted-hit markers, trusted sessions and the sticky alert
 * are shared under _gate, while the per-session alert queues are guarded by locking _alertQueues.
 * Methods ending in Unlocked run with _gate already held by the caller, and every call to them
 * here sits inside such a lock.
 */
using System.Text.Json;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Guardian.Core.Intelligence;
using Guardian.Cloud.Telemetry;
using Guardian.Core.Browser;
using Guardian.Core.Events;
using Guardian.Core.Events.Emitters;
using Guardian.Core.Ipc;
using Guardian.Core.Models;
using Guardian.Core.Response;
using Guardian.Core.Scoring;
using Guardian.Core.Trust;
using Guardian.Service.Data;
using Guardian.Service.Policy;
using Guardian.Service.Quasarex;

namespace Guardian.Service;

public sealed partial class ProtectionCoordinator
{
    /// <summary>
    /// Classifies one browser report and returns the classification, whether a remote session is
    /// live, and the current scareware phrases. It may append a BlockedSiteObserved event and push
    /// the suspicious-page expiry forward.
    /// </summary>
    public async Task<BrowserSignalIngestResult> OnBrowserSignalReportAsync(
        BrowserSignalReportPayload payload,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // A category is forced only when the text parses to a known value other than Unknown.
        // Blank, unparseable or Unknown text leaves it null, so the evaluator picks the category
        // itself. Enum.TryParse also accepts numeric text, so "3" parses as a value.
        BrowserCategory? forcedCategory = null;
        if (!string.IsNullOrWhiteSpace(payload.Category) &&
            Enum.TryParse(payload.Category, ignoreCase: true, out BrowserCategory parsed) &&
            parsed != BrowserCategory.Unknown)
        {
            forcedCategory = parsed;
        }

        // The evaluator is rebuilt from CurrentIntelligence on each call, so a newer bundle
        // applies to the next report.
        var evaluator = BrowserGuardEvaluator.FromBundle(CurrentIntelligence);
        BrowserGuardDecision decision = evaluator.Evaluate(
            payload.Url ?? (string.IsNullOrWhiteSpace(payload.DomainHost) ? null : "https://" + payload.DomainHost),
            payload.PageTitle,
            payload.IsFullscreen,
            forcedCategory);

        var source = string.IsNullOrWhiteSpace(payload.Source) ? "browser-nativehost" : payload.Source.Trim();
        // Scareware pages and soft-blocked pages take this branch. Only the
        // soft-block-without-scareware case is written to the store.
        if (decision.IsScareware || decision.ShouldSoftBlock)
        {
            // ShouldPersistBlockedHost is reached only after the first two checks pass, because it
            // adds the host to the persisted set. Each host is therefore written once, and only
            // for this case.
            if (decision.ShouldSoftBlock && !decision.IsScareware &&
                ShouldPersistBlockedHost(decision.DomainHost))
            {
                var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["category"] = decision.Category.ToString(),
                    ["matchMethod"] = decision.MatchMethod,
                    ["fullscreen"] = decision.IsFullscreen ? "1" : "0"
                };
                if (!string.IsNullOrWhiteSpace(decision.DomainHost))
                {
                    metadata["domainHost"] = decision.DomainHost;
                }

                // A default OccurredAt means the report carried no time, so the current UTC time
                // is used. The second timestamp always records when the event was stored.
                await _store.AppendEventAsync(
                    new SecurityEvent(
                        Guid.NewGuid(),
                        "BlockedSiteObserved",
                        payload.OccurredAt == default ? DateTimeOffset.UtcNow : payload.OccurredAt,
                        DateTimeOffset.UtcNow,
                        source,
                        decision.Confidence,
                        Metadata: metadata),
                    cancellationToken);
            }

            // Every soft block pushes the suspicious-page expiry to now plus
            // DefaultBrowserSignalTtl. A scareware verdict without a soft block leaves the expiry
            // unchanged.
            lock (_gate)
            {
                if (decision.ShouldSoftBlock)
                    _suspiciousPageExpiresAt = DateTimeOffset.UtcNow.Add(DefaultBrowserSignalTtl);
            }
        }

        // Confidence of zero or below becomes 0.85, and anything else is clamped to 0..1. For
        // example, 1.4 becomes 1.0, and 0 or -0.2 becomes 0.85.
        var coreSignal = new BrowserSignal(
            decision.Category,
            payload.OccurredAt == default ? DateTimeOffset.UtcNow : payload.OccurredAt,
            source,
            decision.Confidence <= 0 ? 0.85 : Math.Clamp(decision.Confidence, 0d, 1d),
            decision.DomainHost,
            payload.WindowKey);

        await OnBrowserSignalAsync(coreSignal, cancellationToken);

        bool remoteActive;
        // Remote-session state is read under a separate lock after the signal has been handed on.
        lock (_gate)
        {
            remoteActive = HasLiveRemoteSessionUnlocked();
        }

        return new BrowserSignalIngestResult(
            decision.Category.ToString(),
            decision.ShouldSoftBlock,
            decision.IsScareware,
            decision.IsFinancial,
            decision.DomainHost,
            remoteActive,
            CurrentScarewarePhrases());
    }

    /// <summary>
    /// Writes at most one FinancialCategoryObserved event while _storedFinancialRemoteHit stays
    /// set, and writes nothing unless a remote session is live.
    /// </summary>
    private async Task PersistFinancialRemoteHitIfNeededAsync(
        BrowserCategory category,
        string source,
        double confidence,
        CancellationToken cancellationToken)
    {
        string? domainHost;
        lock (_gate)
        {
            if (_storedFinancialRemoteHit || !HasLiveRemoteSessionUnlocked())
                return;
            // The flag is set inside the lock, before the store write awaits. Concurrent callers
            // therefore see it already set and return without writing. Nothing here clears it, and
            // a failed write still leaves it set.
            _storedFinancialRemoteHit = true;
            domainHost = HostForFinancialNoteUnlocked(category);
        }

        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["category"] = category.ToString()
        };
        if (!string.IsNullOrWhiteSpace(domainHost))
        {
            metadata["domainHost"] = domainHost;
        }

        // This time comes from the injected _utcNow clock, unlike OnBrowserSignalReportAsync,
        // which reads DateTimeOffset.UtcNow directly.
        var now = _utcNow();
        await _store.AppendEventAsync(
            new SecurityEvent(
                Guid.NewGuid(),
                "FinancialCategoryObserved",
                now,
                now,
                source,
                confidence,
                Metadata: metadata),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Decides whether a browser signal is worth storing. Scareware is stored when its window/host
    /// key differs from the last stored key. A financial category is stored only while a remote
    /// session is live and no financial hit has been stored yet. Every other category returns
    /// false.
    /// </summary>
    private bool ShouldPersistBrowserHit(BrowserSignal signal)
    {
        if (signal.Category == BrowserCategory.ScarewareSuspect)
        {
            var key = ScarewarePersistKey(signal);
            lock (_gate)
            {
                // Only the most recent scareware key is remembered, so reports for hosts A, B,
                // then A again are each judged new.
                return !string.Equals(_persistedScarewareKey, key, StringComparison.Ordinal);
            }
        }

        if (signal.Category is BrowserCategory.Financial
            or BrowserCategory.Banking
            or BrowserCategory.Crypto
            or BrowserCategory.Payment
            or BrowserCategory.GiftCard)
        {
            lock (_gate)
            {
                return HasLiveRemoteSessionUnlocked() && !_storedFinancialRemoteHit;
            }
        }

        return false;
    }

    /// <summary>
    /// Records the marker that ShouldPersistBrowserHit checks: the scareware key, or the one-time
    /// financial flag. Other categories change nothing.
    /// </summary>
    private void MarkBrowserHitPersisted(BrowserSignal signal)
    {
        lock (_gate)
        {
            if (signal.Category == BrowserCategory.ScarewareSuspect)
            {
                _persistedScarewareKey = ScarewarePersistKey(signal);
                return;
            }

            if (IsFinancialBrowser(signal.Category))
                _storedFinancialRemoteHit = true;
        }
    }

    /// <summary>
    /// For example, window "w1" and host "bank.test" give "w1|bank.test|scareware". Null parts
    /// interpolate as empty text.
    /// </summary>
    private static string ScarewarePersistKey(BrowserSignal signal) =>
        $"{signal.WindowKey}|{signal.DomainHost}|scareware";

    /// <summary>
    /// Returns true only the first time a trimmed host is added. Blank hosts are never persisted.
    /// </summary>
    private bool ShouldPersistBlockedHost(string? domainHost)
    {
        if (string.IsNullOrWhiteSpace(domainHost)) return false;
        var key = domainHost.Trim();
        lock (_gate)
        {
            return _persistedBlockedHosts.Add(key);
        }
    }

    /// <summary>
    /// Live means at least one piece of remote evidence is Active or SessionSuspected. Empty
    /// evidence means no live session.
    /// </summary>
    private bool HasLiveRemoteSessionUnlocked() =>
        _lastRemoteEvidence.Any(e =>
            e.State is RemoteSessionState.Active or RemoteSessionState.SessionSuspected);

    private BrowserCategory? GetActiveBrowserCategory(DateTimeOffset now)
    {
        lock (_gate)
        {
            return GetActiveBrowserCategoryUnlocked(now);
        }
    }

    /// <summary>
    /// Precedence works in three steps. An unexpired scareware category wins first, and a null
    /// expiry counts as unexpired. Next, any surviving financial window hold wins, whatever the
    /// last category's expiry. Otherwise the last category is returned until it expires. Because
    /// this method prunes holds and clears an expired category, even a peek changes state.
    /// </summary>
    private BrowserCategory? GetActiveBrowserCategoryUnlocked(DateTimeOffset now)
    {
        PruneFinancialWindowsUnlocked(now);

        if (_browserCategory == BrowserCategory.ScarewareSuspect &&
            (_browserCategoryExpiresAt is null ||
            now <= _browserCategoryExpiresAt))
        {
            return _browserCategory;
        }

        if (_financialWindows.Count > 0)
        {
            BrowserCategory? best = null;
            foreach (var hold in _financialWindows.Values)
            {
                // The highest rank wins. For example, holds for Payment (2) and Crypto (4) yield
                // Crypto. On equal ranks the first hold enumerated is kept.
                if (best is null || FinancialRank(hold.Category) > FinancialRank(best.Value))
                    best = hold.Category;
            }

            return best;
        }

        if (_browserCategory is null)
            return null;

        if (_browserCategoryExpiresAt is not null && now > _browserCategoryExpiresAt)
        {
            _browserCategory = null;
            _browserCategoryExpiresAt = null;
            return null;
        }

        return _browserCategory;
    }

    /// <summary>
    /// Reads the active category under _gate, using the injected clock unless a time is supplied.
    /// </summary>
    internal BrowserCategory? PeekActiveBrowserCategory(DateTimeOffset? now = null)
    {
        lock (_gate)
        {
            return GetActiveBrowserCategoryUnlocked(now ?? _utcNow());
        }
    }

    /// <summary>
    /// Reports that carry a window key update per-window financial holds. A financial signal
    /// replaces the window's hold. A non-financial signal for a window that already has a hold only
    /// refreshes LastSeen, keeping the financial category and host. That window therefore stays
    /// financial until FinancialWindowGoneAfter passes without reports.
    /// </summary>
    private void RememberBrowserWindowUnlocked(BrowserSignal signal, DateTimeOffset observedAt)
    {
        var windowKey = signal.WindowKey?.Trim();
        if (!string.IsNullOrEmpty(windowKey))
        {
            if (IsFinancialBrowser(signal.Category))
            {
                _financialWindows[windowKey] = new FinancialWindowHold(
                    signal.Category,
                    observedAt,
                    signal.DomainHost);
            }
            else if (_financialWindows.TryGetValue(windowKey, out var existing))
            {
                _financialWindows[windowKey] = existing with { LastSeen = observedAt };
            }
        }

        // The last category and its TTL are updated for every signal, with or without a window
        // key.
        _browserCategory = signal.Category;
        _browserCategoryExpiresAt = observedAt.Add(DefaultBrowserSignalTtl);
    }

    private void PruneFinancialWindowsUnlocked(DateTimeOffset now)
    {
        if (_financialWindows.Count == 0) return;
        // Stale keys are collected into a list first, because removing entries from a Dictionary
        // while enumerating it throws.
        var stale = _financialWindows.Where(kv => now - kv.Value.LastSeen > FinancialWindowGoneAfter)
            .Select(kv => kv.Key)
            .ToList();
        foreach (var key in stale)
            _financialWindows.Remove(key);
    }

    /// <summary>
    /// Picks the host of the most recently seen hold that has this category and a non-blank host.
    /// Because of the strict less-than check, a later hold with an equal LastSeen replaces an
    /// earlier one. Without such a hold, it falls back to the last browser host, but only if the
    /// last category matches.
    /// </summary>
    private string? HostForFinancialNoteUnlocked(BrowserCategory category)
    {
        string? best = null;
        var bestSeen = DateTimeOffset.MinValue;
        foreach (var hold in _financialWindows.Values)
        {
            if (hold.Category != category || string.IsNullOrWhiteSpace(hold.DomainHost))
                continue;
            if (hold.LastSeen < bestSeen) continue;
            bestSeen = hold.LastSeen;
            best = hold.DomainHost;
        }

        if (!string.IsNullOrWhiteSpace(best))
            return best;

        return _browserCategory == category ? _browserDomainHost : null;
    }

    private static bool IsFinancialBrowser(BrowserCategory category) =>
        category is BrowserCategory.Financial
            or BrowserCategory.Banking
            or BrowserCategory.Crypto
            or BrowserCategory.Payment
            or BrowserCategory.GiftCard;

    /// <summary>
    /// Higher ranks win when several windows hold financial categories. Non-financial categories
    /// rank 0.
    /// </summary>
    private static int FinancialRank(BrowserCategory category) => category switch
    {
        BrowserCategory.GiftCard => 5,
        BrowserCategory.Crypto => 4,
        BrowserCategory.Banking => 3,
        BrowserCategory.Payment => 2,
        BrowserCategory.Financial => 1,
        _ => 0
    };

    /// <summary>
    /// Revokes or grants trust for a remote tool, then reloads the in-memory trusted-session list
    /// from the store.
    /// </summary>
    public async Task SetSessionTrustAsync(
        string toolId,
        bool trusted,
        CancellationToken cancellationToken,
        string? partnerId = null,
        string? executableIdentity = null,
        string? deviceFingerprint = null,
        string? userSid = null,
        string? helperId = null,
        string? displayName = null,
        string? trustId = null,
        DateTimeOffset? expiresAt = null,
        string? observationKey = null,
        TrustGrantKind? requestedGrantKind = null)
    {
        if (string.IsNullOrWhiteSpace(toolId))
            throw new ArgumentException("ToolId is required for session trust.", nameof(toolId));

        var now = DateTimeOffset.UtcNow;
        // An explicit trust id is used as given. Otherwise one is built from the helper, tool,
        // partner and observation key.
        var id = string.IsNullOrWhiteSpace(trustId) ? BuildTrustId(helperId, toolId, partnerId, observationKey) : trustId;
        if (!trusted)
        {
            // Revoking disables this id. When a helper id is given, it also disables every session
            // stored for that helper.
            await _store.SetTrustedSessionEnabledAsync(id, false, cancellationToken);
            if (!string.IsNullOrWhiteSpace(helperId))
                await _store.DisableTrustedSessionsForHelperAsync(helperId, cancellationToken);
        }
        else
        {
            var grantKind = requestedGrantKind ?? TrustGrantKind.TrustedTool;
            // The unknown-remote-session tool always requests TrustedSupportSession, whatever the
            // caller asked for.
            if (string.Equals(toolId, "unknown-remote-session", StringComparison.OrdinalIgnoreCase))
                grantKind = TrustGrantKind.TrustedSupportSession;

            // The expiry is capped at now plus DefaultTrustWindow. A missing expiry gets the full
            // window, and an expiry at or before now is refused without touching the store.
            DateTimeOffset expires = expiresAt ?? now.Add(DefaultTrustWindow);
            if (expires > now.Add(DefaultTrustWindow))
                expires = now.Add(DefaultTrustWindow);
            if (expires <= now)
            {
                _logger.LogWarning(
                    "Refusing trust grant that is already expired tool={ToolId}",
                    toolId);
                return;
            }

            var grant = new TrustedSessionIdentity(
                id,
                toolId.Trim(),
                string.IsNullOrWhiteSpace(executableIdentity) ? "unknown" : executableIdentity.Trim(),
                string.IsNullOrWhiteSpace(partnerId) ? null : partnerId.Trim(),
                string.IsNullOrWhiteSpace(deviceFingerprint) ? null : deviceFingerprint.Trim(),
                string.IsNullOrWhiteSpace(userSid) ? null : userSid.Trim(),
                now,
                expires,
                helperId,
                displayName,
                true,
                grantKind,
                string.IsNullOrWhiteSpace(observationKey) ? null : observationKey.Trim());
            // The kind set above is replaced with whatever ClassifyGrantKind returns for the
            // assembled grant. AllowsTrustGrant then judges that reclassified grant.
            grant = grant with { GrantKind = SessionTrustMatcher.ClassifyGrantKind(grant) };
            if (!SessionTrustMatcher.AllowsTrustGrant(grant))
            {
                _logger.LogWarning(
                    "Refusing demoted/invalid trust grant tool={ToolId} kind={Kind} key={Key} partner={Partner}",
                    grant.ToolId,
                    grant.GrantKind,
                    grant.ObservationKey,
                    grant.PartnerId);
                // Refused grants return before the reload and the closing log, so in-memory trust
                // is unchanged.
                return;
            }

            await _store.UpsertTrustedSessionAsync(grant, cancellationToken);
            _quasarex?.ReportTrustedHelperGrant(grant.ToolId, grant.PartnerId, grant.ExpiresAt);
        }

        // The reload runs after both a revoke and a stored grant, so _trustedSessions reflects the
        // store's current state.
        await ReloadTrustedSessionsAsync(cancellationToken);
        _logger.LogInformation(
            "Session trust {State} tool={ToolId} trustId={TrustId} partner={Partner} key={Key}",
            trusted ? "approved" : "revoked",
            toolId,
            id,
            partnerId,
            observationKey);
    }

    /// <summary>
    /// Enabling requires a RemoteToolId and forwards to SetSessionTrustAsync without an observation
    /// key or grant kind, so that method's defaults apply. Disabling with neither a TrustId nor a
    /// HelperId only reloads.
    /// </summary>
    public async Task ApplySetTrustedHelperAsync(SetTrustedHelperPayload payload, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(payload.RemoteToolId) && payload.Enabled)
        {
            _logger.LogWarning("SetTrustedHelper ignored: RemoteToolId required when enabling trust");
            return;
        }

        if (!payload.Enabled)
        {
            if (!string.IsNullOrWhiteSpace(payload.TrustId))
                await _store.SetTrustedSessionEnabledAsync(payload.TrustId!, false, cancellationToken);
            if (!string.IsNullOrWhiteSpace(payload.HelperId))
                await _store.DisableTrustedSessionsForHelperAsync(payload.HelperId!, cancellationToken);
            await ReloadTrustedSessionsAsync(cancellationToken);
            return;
        }

        await SetSessionTrustAsync(
            payload.RemoteToolId!,
            trusted: true,
            cancellationToken,
            payload.PartnerOrDeskId,
            payload.ExecutableIdentity,
            payload.DeviceFingerprint,
            payload.UserSid,
            payload.HelperId,
            payload.DisplayName,
            payload.TrustId,
            payload.ExpiresAt);
    }

    public SessionTrustState EvaluateTrust(
        string toolId,
        string? executableIdentity = null,
        string? partnerId = null,
        string? deviceFingerprint = null,
        string? userSid = null,
        DateTimeOffset? now = null)
    {
        IReadOnlyList<TrustedSessionIdentity> trusted;
        // Only the list reference is read under _gate. Matching runs outside the lock against that
        // snapshot.
        lock (_gate)
        {
            trusted = _trustedSessions;
        }

        return SessionTrustMatcher.Evaluate(trusted, toolId, executableIdentity, partnerId, deviceFingerprint, userSid, now ?? DateTimeOffset.UtcNow);
    }

    public IReadOnlyList<TrustedSessionIdentity> PeekTrustedSessions()
    {
        lock (_gate)
        {
            return _trustedSessions;
        }
    }

    /// <summary>
    /// Lists queued alerts across every session queue without removing them, including unassigned
    /// queue 0. An alert fanned out to several sessions appears once per queue. The sticky alert is
    /// appended unless an alert with the same IncidentId is already listed.
    /// </summary>
    public IReadOnlyList<RiskAlertPayload> PeekPendingAlerts()
    {
        List<RiskAlertPayload> queued;
        lock (_alertQueues)
        {
            queued = _alertsBySession.Values
                .SelectMany(queue => queue)
                .Select(EnrichRequestId)
                .ToList();
        }

        RiskAlertPayload? sticky;
        lock (_gate)
        {
            sticky = _stickyAlert;
        }

        if (sticky is not null && queued.All(a => a.IncidentId != sticky.IncidentId))
            queued.Add(EnrichRequestId(sticky));
        return queued;
    }

    public IReadOnlyList<RiskAlertPayload> DrainPendingAlerts() =>
        DrainPendingAlerts(sessionId: null);

    /// <summary>
    /// A positive session id first fans out the unassigned alerts, then empties only that session's
    /// queue. A null or non-positive id empties every queue, including queue 0. The sticky alert is
    /// never removed, so it appears in each drain.
    /// </summary>
    public IReadOnlyList<RiskAlertPayload> DrainPendingAlerts(int? sessionId)
    {
        var drained = new List<RiskAlertPayload>();
        lock (_alertQueues)
        {
            if (sessionId is > 0)
            {
                FanOutUnassigned(sessionId.Value);
                if (_alertsBySession.TryGetValue(sessionId.Value, out var queue))
                {
                    while (queue.Count > 0)
                        drained.Add(EnrichRequestId(queue.Dequeue()));
                }
            }
            else
            {
                foreach (var queue in _alertsBySession.Values)
                {
                    while (queue.Count > 0)
                        drained.Add(EnrichRequestId(queue.Dequeue()));
                }
            }
        }

        RiskAlertPayload? sticky;
        lock (_gate)
        {
            sticky = _stickyAlert;
        }

        if (sticky is not null && drained.All(a => a.IncidentId != sticky.IncidentId))
            drained.Add(EnrichRequestId(sticky));

        return drained;
    }

    /// <summary>
    /// A positive session id targets that session's queue. With no agent sessions known, the alert
    /// waits in queue 0. Otherwise a copy goes to each agent session's queue.
    /// </summary>
    private void EnqueueAlert(RiskAlertPayload alert, int? sessionId)
    {
        lock (_alertQueues)
        {
            if (sessionId is > 0)
            {
                QueueFor(sessionId.Value).Enqueue(alert);
                return;
            }

            if (_agentSessions.Count == 0)
            {
                QueueFor(0).Enqueue(alert);
                return;
            }

            foreach (var agentSessionId in _agentSessions)
            {
                QueueFor(agentSessionId).Enqueue(alert);
            }
        }
    }

    /// <summary>
    /// Moves unassigned alerts to the draining session and copies them to every other agent
    /// session. For example, with unassigned [a], agent sessions {1, 2} and requester 3, queues 1,
    /// 2 and 3 each receive a. When the requester is itself an agent session, it is skipped in the
    /// inner loop, so it gets a only once.
    /// </summary>
    private void FanOutUnassigned(int sessionId)
    {
        if (!_alertsBySession.TryGetValue(0, out var unassigned) || unassigned.Count == 0)
            return;
        var alerts = unassigned.ToArray();
        unassigned.Clear();
        foreach (var alert in alerts)
        {
            QueueFor(sessionId).Enqueue(alert);
            foreach (var other in _agentSessions)
            {
                if (other != sessionId)
                    QueueFor(other).Enqueue(alert);
            }
        }
    }

    /// <summary>
    /// Creates a session's queue on first use, so callers can enqueue without checking that it
    /// exists.
    /// </summary>
    private Queue<RiskAlertPayload> QueueFor(int sessionId)
    {
        if (!_alertsBySession.TryGetValue(sessionId, out var queue))
        {
            queue = new Queue<RiskAlertPayload>();
            _alertsBySession[sessionId] = queue;
        }

        return queue;
    }

    /// <summary>
    /// Fills RequestId by looking up ClientAddress. An alert that already has a RequestId, or has
    /// no address, is returned unchanged. The result is a copy, so queued entries are enriched
    /// again on every read.
    /// </summary>
    private RiskAlertPayload EnrichRequestId(RiskAlertPayload alert)
    {
        if (!string.IsNullOrWhiteSpace(alert.RequestId) || string.IsNullOrWhiteSpace(alert.ClientAddress))
            return alert;

        var rid = _quasarex?.TryGetRequestId(alert.ClientAddress);
        if (!string.IsNullOrWhiteSpace(rid))
            return alert with { RequestId = rid };
        return alert;
    }

    public async Task OnRemoteObservationsUpdatedAsync(
        IReadOnlyList<Guardian.Service.Monitoring.RemoteSessionObservation> observations,
        CancellationToken cancellationToken)
    {
        // The primary observation has the highest numeric evidence state, with ties broken by the
        // highest intervention capability. An empty list yields null, which falls back to no
        // targets and InterventionCapability.None.
        var primary = observations
            .OrderByDescending(o => (int)o.Evidence.State)
            .ThenByDescending(o => o.InterventionCapability)
            .FirstOrDefault();
        lock (_gate)
        {
            _lastObservations = observations.ToList();
            _lastInterventionTargets = primary?.InterventionTargets ?? Array.Empty<InterventionTarget>();
            _lastInterventionCapability = primary?.InterventionCapability ?? InterventionCapability.None;
        }

        // After the observation snapshot is stored under _gate, the converted evidence goes
        // through the regular evidence path.
        var evidence = observations.Select(o => o.ToEvidence()).ToList();
        await OnRemoteEvidenceUpdatedAsync(evidence, cancellationToken);
    }
}
