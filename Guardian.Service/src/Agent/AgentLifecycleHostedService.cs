/*
 * Supervises the Agent process in each user session, from a background loop and through the
 * IAgentLifecycle entry point. After each pass the loop waits 15 seconds, then reads from the
 * SQLite store the sessions whose heartbeat is older than 45 seconds, stops approved Agents that
 * have gone silent and asks EnsureAgentRunningAsync to relaunch. Once 30 seconds have passed since
 * the last sweep, it also sweeps known interactive sessions that may never have sent a heartbeat.
 * EnsureAgentRunningAsync attests the Agent image, kills impostor processes, throttles launch
 * attempts per session and hands the launch to the session launcher. Per-session launch
 * bookkeeping and the agent_missing report set are shared collections guarded by _launchGate.
 */
using System.Security.Principal;
using Guardian.Core.Abstractions;
using Guardian.Service.Data;
using Guardian.Service.ThreatIntel;

namespace Guardian.Service.Agent;

public sealed class AgentLifecycleHostedService(
    ILogger<AgentLifecycleHostedService> logger,
    SqliteStore store,
    IInteractiveSessionLauncher launcher,
    Guardian.Service.Ipc.IpcClientEnrollmentStore enrollment,
    Guardian.Service.Quasarex.IQuasarexApprovalBroker? quasarex = null) : BackgroundService, IAgentLifecycle
{
    /// <summary>
    /// Optional hooks that replace the session, path, running and stop checks; when a hook is null,
    /// the private wrappers at the end of the class fall through to InteractiveSessionPolicy and
    /// AgentPathResolver.
    /// </summary>
    internal Func<int, bool>? IsInteractiveSessionForTest { get; set; }
    internal Func<string?>? ResolveAgentPathForTest { get; set; }
    internal Func<int, bool>? IsApprovedAgentRunningForTest { get; set; }
    internal Func<int, int>? StopApprovedAgentForTest { get; set; }

    /// <summary>
    /// Sessions already reported as agent_missing; ReportAgentMissingOnce skips any id in here
    /// until a healthy Agent is seen and the id is removed.
    /// </summary>
    private readonly HashSet<int> _agentMissingReported = [];
    /// <summary>
    /// Sessions where the launcher accepted a launch; once the quick retries are spent, this turns
    /// a throttled attempt into an agent_missing report, because the Agent started and then went
    /// away again.
    /// </summary>
    private readonly HashSet<int> _launchReportedSuccess = [];

    /// <summary>
    /// Heartbeat age at which the store reports a session as stale; it is also the freshness cutoff
    /// for the cold-boot sweep.
    /// </summary>
    private readonly TimeSpan _staleAfter = TimeSpan.FromSeconds(45);
    private readonly TimeSpan _poll = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Minimum wait between launches once QuickRelaunchAttempts have been used up.
    /// </summary>
    private readonly TimeSpan _relaunchCooldown = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Guards _agentMissingReported, _launchReportedSuccess, _lastLaunchAttemptUtc and
    /// _launchCounts; every read and write of them goes through this lock.
    /// </summary>
    private readonly object _launchGate = new();
    private readonly Dictionary<int, DateTimeOffset> _lastLaunchAttemptUtc = new();
    private readonly Dictionary<int, int> _launchCounts = new();
    private static readonly TimeSpan QuickRelaunchGap = TimeSpan.FromSeconds(10);
    private const int QuickRelaunchAttempts = 3;
    /// <summary>
    /// Time source for TryBeginLaunchAttempt only; the other timing checks read
    /// DateTimeOffset.UtcNow directly.
    /// </summary>
    internal Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;
    /// <summary>
    /// MinValue makes the first loop pass run the cold-boot sweep at once.
    /// </summary>
    private DateTimeOffset _lastColdBootSweep = DateTimeOffset.MinValue;

    /// <summary>
    /// Runs synchronously and returns a completed task. Checks run in this order: interactive
    /// session, resolvable path, image attestation, already running, impostor cleanup, throttle,
    /// launch; each failure logs, and several also report agent_missing at most once per session.
    /// </summary>
    public Task EnsureAgentRunningAsync(int sessionId, CancellationToken cancellationToken)
    {
        if (!IsInteractive(sessionId))
        {
            logger.LogWarning("EnsureAgentRunning session={SessionId}: not a logged-on interactive session", sessionId);
            return Task.CompletedTask;
        }

        var path = ResolveAgentPath();
        if (path is null)
        {
            logger.LogError("EnsureAgentRunning session={SessionId}: Agent image refused ({Error})", sessionId, "agent_executable_missing");
            ReportAgentMissingOnce(sessionId);
            return Task.CompletedTask;
        }

        // Test seam: when ResolveAgentPathForTest is set, the test controls the path and
        // is responsible for arranging a real Guardian.Agent.exe image. Production callers
        // always go through AgentPathResolver.Resolve so attestation always runs here.
        if (ResolveAgentPathForTest is null &&
            !AgentPathResolver.IsApprovedAgentImage(path, out var imgCheckError))
        {
            logger.LogError(
                "EnsureAgentRunning session={SessionId}: Agent image refused ({Error})",
                sessionId, imgCheckError ?? "agent_image_not_allowed");
            ReportAgentMissingOnce(sessionId);
            return Task.CompletedTask;
        }

        if (IsApprovedRunning(sessionId))
        {
            logger.LogDebug(
                "Skipping Agent relaunch for session {SessionId} — approved Agent image is running",
                sessionId);
            // A healthy approved Agent resets the throttle, so a later crash starts again on the
            // quick-retry schedule instead of the two-minute cooldown.
            lock (_launchGate)
            {
                _launchReportedSuccess.Remove(sessionId);
                _launchCounts.Remove(sessionId);
                _lastLaunchAttemptUtc.Remove(sessionId);
            }
            return Task.CompletedTask;
        }

        // Kill impostor native hosts first, then decide whether to relaunch (cooldown).
        var killed = AgentPathResolver.TryStopImpostorAgentsInSession(sessionId);
        if (killed > 0)
        {
            logger.LogWarning(
                "Stopped {Count} impostor Guardian.Agent process(es) in session {SessionId}",
                killed, sessionId);
        }

        // Impostors have already been stopped even if the launch is refused here. reportMissing is
        // true only after the quick retries are spent and an earlier launch was accepted, meaning
        // the Agent keeps starting and exiting.
        if (!TryBeginLaunchAttempt(sessionId, out var reportMissing))
        {
            if (reportMissing)
            {
                logger.LogError(
                    "Agent exited after repeated launch attempts for session {SessionId}",
                    sessionId);
                ReportAgentMissingOnce(sessionId);
            }
            else
            {
                logger.LogDebug(
                    "Skipping Agent relaunch for session {SessionId} until the next retry",
                    sessionId);
            }

            return Task.CompletedTask;
        }

        // TryLaunchInSession repeats the attestation and interactive-session checks before it
        // creates the process.
        if (launcher.TryLaunchInSession(sessionId, path, out var error))
        {
            lock (_launchGate)
            {
                // Records only that the launch was requested; whether the Agent stays up is judged
                // later through heartbeats and the throttle.
                _launchReportedSuccess.Add(sessionId);
            }

            logger.LogWarning(
                "Agent relaunch requested for session {SessionId} path={Path}",
                sessionId, path);
        }
        else
        {
            logger.LogError(
                "Agent relaunch failed for session {SessionId}: {Error}",
                sessionId, error);
            ReportAgentMissingOnce(sessionId);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Either records and allows an attempt or refuses it. The first three attempts need only 10
    /// seconds between them; later ones need the two-minute cooldown. Example with the clock at 0,
    /// 5, 12, 25, 40 and 150 seconds: 0 is allowed (count 1), 5 is refused, 12 is allowed (2), 25
    /// is allowed (3), 40 is refused with reportMissing set if a launch was accepted, and 150 is
    /// allowed (4).
    /// </summary>
    private bool TryBeginLaunchAttempt(int sessionId, out bool reportMissing)
    {
        reportMissing = false;
        var now = Clock();

        lock (_launchGate)
        {
            // With no entry, priorAttempts stays 0, so a first attempt is always allowed.
            _launchCounts.TryGetValue(sessionId, out var priorAttempts);

            if (_lastLaunchAttemptUtc.TryGetValue(sessionId, out var last))
            {
                var elapsed = now - last;
                if (priorAttempts < QuickRelaunchAttempts ? elapsed < QuickRelaunchGap
                        : elapsed < _relaunchCooldown)
                {
                    if (priorAttempts >= QuickRelaunchAttempts)
                    {
                        reportMissing = _launchReportedSuccess.Contains(sessionId);
                    }

                    return false;
                }
            }

            _lastLaunchAttemptUtc[sessionId] = now;
            _launchCounts[sessionId] = priorAttempts + 1;

            return true;
        }
    }

    /// <summary>
    /// Each pass relaunches stale sessions, clears agent_missing for healthy ones, then runs the
    /// cold-boot sweep when it is due. A failing pass is logged and the loop carries on after the
    /// poll delay; cancellation during the delay ends the loop.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("Agent lifecycle supervisor started (interactive relaunch + cold-boot enabled)");
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var stale = await store.GetStaleAgentsAsync(_staleAfter, stoppingToken);
                foreach (var entry in stale)
                    await HandleStaleAgentAsync(entry.sessionId, entry.userSid, entry.lastHeartbeat, stoppingToken);

                await ClearMissingFlagWhenHeartbeatIsFreshAsync(stale, stoppingToken);

                // Cold-boot / reinstall sweep: at most every 30 seconds, also check known interactive
                // sessions where Agent has no recent heartbeat at all (fresh install case).
                if (DateTimeOffset.UtcNow - _lastColdBootSweep > TimeSpan.FromSeconds(30))
                {
                    // The timestamp is taken before the sweep, so the 30-second spacing counts
                    // from the start of the previous sweep.
                    _lastColdBootSweep = DateTimeOffset.UtcNow;
                    await EnsureColdBootSessionsAsync(stoppingToken);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Agent lifecycle check failed");
            }

            try { await Task.Delay(_poll, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Clears the agent_missing flag for known sessions that are not stale and have an approved
    /// Agent running, so a later failure can be reported again. Stale sessions keep their flag,
    /// because HandleStaleAgentAsync deals with them.
    /// </summary>
    private async Task ClearMissingFlagWhenHeartbeatIsFreshAsync(
        IReadOnlyList<(int sessionId, string userSid, DateTimeOffset lastHeartbeat)> stale,
        CancellationToken cancellationToken)
    {
        var staleIds = stale.Select(s => s.sessionId).ToHashSet();
        var known = await store.GetKnownInteractiveSessionsAsync(cancellationToken);
        foreach (var session in known)
        {
            var sessionId = session.sessionId;
            if (staleIds.Contains(sessionId))
            {
                continue;
            }

            if (!IsApprovedRunning(sessionId))
            {
                continue;
            }

            lock (_launchGate)
            {
                _agentMissingReported.Remove(sessionId);
            }
        }
    }

    /// <summary>
    /// An approved Agent that is running but silent past the healthy TTL, and was not launched
    /// within that TTL, is stopped; if it survives, agent_missing is reported and nothing is
    /// launched. With no approved Agent left running, the user gets read access to the token file,
    /// a launch is attempted and the session is recorded as known.
    /// </summary>
    internal async Task HandleStaleAgentAsync(
        int sessionId, string userSid, DateTimeOffset lastHeartbeat, CancellationToken cancellationToken)
    {
        // Healthy Agent IPC refreshes last_seen_at. A process with no recent heartbeat is wedged or
        // hidden from the UI — stop it so the same path as an ordinary stale heartbeat can start a
        // new Agent under the active Windows desktop session.
        if (IsApprovedRunning(sessionId))
        {
            // A freshly launched or recently heard-from Agent is left running, which gives a new
            // Agent time to send its first heartbeat.
            if (!ShouldKillSilentAgent(lastHeartbeat, DateTimeOffset.UtcNow, sessionId))
            {
                return;
            }

            var stopped = StopApprovedAgent(sessionId);
            logger.LogWarning(
                "Silent Agent in session {SessionId} (stale heartbeat={Last}); stopped {Count} process(es) for relaunch",
                sessionId, lastHeartbeat, stopped);

            // Re-checks after the kill, because launching now would put a second Agent beside the
            // one that survived.
            if (IsApprovedRunning(sessionId))
            {
                logger.LogError(
                    "Silent Agent in session {SessionId} could not be stopped; reporting agent_missing",
                    sessionId);
                ReportAgentMissingOnce(sessionId);
                return;
            }
        }

        logger.LogWarning(
            "Agent stale for session {SessionId} sid={Sid} lastHeartbeat={Last}. Requesting restart.",
            sessionId, userSid, lastHeartbeat);

        // Make sure the user can read the service-side token file when Agent restarts.
        enrollment.GrantTokenReadToUserSid(userSid);

        await EnsureAgentRunningAsync(sessionId, cancellationToken);
        // The upsert runs once the launch attempt returns, whatever its outcome, so the session
        // stays in the cold-boot sweep.
        await store.UpsertKnownInteractiveSessionAsync(sessionId, userSid, cancellationToken);
    }

    internal Task EnsureColdBootSessionsAsync(CancellationToken cancellationToken)
        => EnsureColdBootSessionsCoreAsync(cancellationToken);

    /// <summary>
    /// Covers sessions the stale query cannot see, such as a first install where no heartbeat row
    /// exists yet; sessions that are no longer interactive are skipped.
    /// </summary>
    private async Task EnsureColdBootSessionsCoreAsync(CancellationToken cancellationToken)
    {
        var known = await store.GetKnownInteractiveSessionsAsync(cancellationToken);
        if (known.Count == 0) return;

        var heartbeats = await store.GetAllAgentSessionsAsync(cancellationToken);
        var cutoff = DateTimeOffset.UtcNow - _staleAfter;

        foreach (var (sessionId, sid) in known)
        {
            if (!IsInteractive(sessionId))
            {
                continue;
            }

            // When no row matches, FirstOrDefault yields a default value whose userSid is null,
            // which marks a session that has never sent a heartbeat.
            var hb = heartbeats.FirstOrDefault(h => h.sessionId == sessionId);
            var hasFresh = hb.userSid is not null && hb.lastSeenAt >= cutoff;
            var running = IsApprovedRunning(sessionId);
            // Without a heartbeat row, the Agent counts as silent unless it was launched within
            // the healthy TTL; with a row, ShouldKillSilentAgent decides.
            var silent = hb.userSid is null
                ? !RecentlyLaunched(sessionId, DateTimeOffset.UtcNow)
                : ShouldKillSilentAgent(hb.lastSeenAt, DateTimeOffset.UtcNow, sessionId);

            if (running && silent)
            {
                var stopped = StopApprovedAgent(sessionId);
                logger.LogWarning(
                    "Cold-boot: silent Agent in session {SessionId}; stopped {Count} for relaunch",
                    sessionId, stopped);
                running = IsApprovedRunning(sessionId);
            }

            // Launch when there is no approved Agent, or when the prior Agent is silent.
            // Never spawn a duplicate while a healthy Agent still owns the tray.
            var needsLaunch = running || (hb.userSid is not null && hasFresh)
                ? false
                : true;

            // needsLaunch is false while an approved Agent runs or a fresh heartbeat exists.
            // Example: a silent Agent that was just stopped and has a stale row gives running
            // false and hasFresh false, so a new Agent is launched.
            if (!needsLaunch)
            {
                // Only a running Agent with a fresh heartbeat clears all bookkeeping; a fresh
                // heartbeat with no approved process visible resets nothing.
                if (running && hasFresh)
                {
                    lock (_launchGate)
                    {
                        _agentMissingReported.Remove(sessionId);
                        _launchReportedSuccess.Remove(sessionId);
                        _launchCounts.Remove(sessionId);
                        _lastLaunchAttemptUtc.Remove(sessionId);
                    }
                }

                continue;
            }

            // No fresh heartbeat => likely fresh install or Agent crashed before beating.
            logger.LogWarning(
                "Cold-boot Agent launch for known session {SessionId} sid={Sid}",
                sessionId, sid);
            // Grants access before launching so the new Agent can read the service-side token
            // file.
            enrollment.GrantTokenReadToUserSid(sid);
            await EnsureAgentRunningAsync(sessionId, cancellationToken);
        }
    }

    /// <summary>
    /// True when the last heartbeat is at least AgentHeartbeatHealthyTtl old and no launch attempt
    /// was recorded within that same TTL.
    /// </summary>
    internal bool ShouldKillSilentAgent(DateTimeOffset lastHeartbeat, DateTimeOffset now, int sessionId)
        => now - lastHeartbeat >= ProtectionCoordinator.AgentHeartbeatHealthyTtl
           && !RecentlyLaunched(sessionId, now);

    /// <summary>
    /// Uses the attempt time that TryBeginLaunchAttempt records before the launcher is called, so
    /// an attempt that failed to launch still counts as recent.
    /// </summary>
    private bool RecentlyLaunched(int sessionId, DateTimeOffset now)
    {
        lock (_launchGate)
        {
            return _lastLaunchAttemptUtc.TryGetValue(sessionId, out var last)
                   && now - last < ProtectionCoordinator.AgentHeartbeatHealthyTtl;
        }
    }

    private bool IsInteractive(int sessionId)
        => IsInteractiveSessionForTest?.Invoke(sessionId) ?? InteractiveSessionPolicy.IsLoggedOnInteractiveSession(sessionId);

    private string? ResolveAgentPath()
        => ResolveAgentPathForTest is null
            ? AgentPathResolver.Resolve()
            : ResolveAgentPathForTest();

    private bool IsApprovedRunning(int sessionId)
        => IsApprovedAgentRunningForTest?.Invoke(sessionId) ?? AgentPathResolver.IsApprovedAgentRunningInSession(sessionId);

    private int StopApprovedAgent(int sessionId)
        => StopApprovedAgentForTest?.Invoke(sessionId) ?? AgentPathResolver.TryStopApprovedAgentsInSession(sessionId);

    /// <summary>
    /// The flag is set under the lock before reporting, so only one report goes out per session
    /// until the flag is cleared, even when the broker call throws or no broker was supplied.
    /// Broker errors are logged at debug level and swallowed.
    /// </summary>
    private void ReportAgentMissingOnce(int sessionId)
    {
        lock (_launchGate)
        {
            if (!_agentMissingReported.Add(sessionId))
            {
                return;
            }
        }

        try
        {
            quasarex?.ReportAgentMissing(sessionId);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Could not report agent_missing for session {SessionId}", sessionId);
        }
    }
}
