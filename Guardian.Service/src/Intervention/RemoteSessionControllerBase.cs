/*
 * Detects, interrupts and blocks the restart of one remote tool's session processes by matching
 * process names against the tool's session patterns, or PIDs bound in advance. BindInstanceTargets
 * stores targets that the next InterruptAsync uses once. InterruptAsync records the processes it
 * targets in a snapshot, and PreventImmediateRestartAsync turns that snapshot into a restart lock
 * in the shared RestartLockStore and enforces it at once. RestoreIfAuthorizedAsync clears that
 * incident's lock. Names in the protected set are left out of interrupts and of the processes that
 * locks are built from. _snapshotGate guards the snapshot and the bound targets between these
 * calls.
 */
using Guardian.Core.Abstractions;
using Guardian.Core.Intelligence;
using Guardian.Core.Models;
using Microsoft.Extensions.Logging;

namespace Guardian.Service.Intervention;

/// <summary>
/// Base remote-session controller: detect / interrupt / restart-lock via process + app operations.
/// Uses custom <see cref="RemoteToolDefinition.SessionProcessHints"/> when supplied.
/// </summary>
public abstract class RemoteSessionControllerBase : IRemoteSessionController
{
    private readonly ISessionProcessOperations _processes;
    private readonly RestartLockStore _locks;
    private readonly ILogger _logger;
    /// <summary>
    /// Compared with process names through RestartLockStore.NamesMatch, so matching rules live
    /// there rather than here.
    /// </summary>
    private readonly IReadOnlyList<string> _sessionProcessPatterns;
    /// <summary>
    /// Holds normalized names, so every lookup must normalize the process name first, as the
    /// callers below do.
    /// </summary>
    private readonly HashSet<string> _protectedServicePatterns;
    /// <summary>
    /// Guards both _interruptSnapshot and _boundInstances, which one call writes and a later call,
    /// possibly on another thread, reads.
    /// </summary>
    private readonly object _snapshotGate = new();
    /// <summary>Processes targeted at the last <see cref="InterruptAsync"/> — used to build restart locks.</summary>
    private IReadOnlyList<SessionProcessInfo> _interruptSnapshot = Array.Empty<SessionProcessInfo>();
    /// <summary>
    /// One-shot: ResolveInterruptTargets swaps it back to empty, so a binding applies to a single
    /// interrupt only.
    /// </summary>
    private IReadOnlyList<InterventionTarget> _boundInstances = Array.Empty<InterventionTarget>();

    protected RemoteSessionControllerBase(
        string toolId,
        IReadOnlyList<string> sessionProcessPatterns,
        ISessionProcessOperations processes,
        RestartLockStore locks,
        ILogger logger,
        IEnumerable<string>? protectedServicePatterns = null)
    {
        ToolId = toolId;
        _sessionProcessPatterns = sessionProcessPatterns;
        _processes = processes;
        _locks = locks;
        _logger = logger;
        // A null pattern list gives an empty set, meaning no process name is protected.
        _protectedServicePatterns = new HashSet<string>(
            (protectedServicePatterns ?? Array.Empty<string>()).Select(RestartLockStore.Normalize),
            StringComparer.OrdinalIgnoreCase);
    }

    public string ToolId { get; }

    /// <summary>
    /// Runtime truth: only processes whose names match this tool's session patterns.
    /// </summary>
    public virtual Task<RemoteSessionEvidence> DetectStateAsync(CancellationToken cancellationToken)
    {
        var sessions = FindSessionProcesses();
        // Confidence is fixed: 0.85 when any matching process is seen, 0.2 when none is.
        var state = sessions.Count == 0 ? RemoteSessionState.NotPresent : RemoteSessionState.Connected;
        var evidence = new RemoteSessionEvidence(
            ToolId,
            state,
            sessions.Count == 0 ? 0.2 : 0.85,
            DateTimeOffset.UtcNow,
            sessions.Count == 0
                ? "No session/channel processes observed"
                : "Session processes: " + string.Join(", ", sessions.Select(m => m.ProcessName)),
            ProcessNames: sessions.Select(m => m.ProcessName).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
        return Task.FromResult(evidence);
    }

    /// <summary>
    /// Binds instance-detect PIDs for the next session interrupt.
    /// </summary>
    public void BindInstanceTargets(IEnumerable<InterventionTarget> targets)
    {
        lock (_snapshotGate)
        {
            // Null is treated as no targets, and PIDs of zero or less are dropped; each call
            // replaces the previous binding rather than adding to it.
            _boundInstances = (targets ?? Array.Empty<InterventionTarget>()).Where(t => t.ProcessId > 0).ToList();
        }
    }

    public virtual async Task<InterventionOutcome> InterruptAsync(Guid incidentId, CancellationToken cancellationToken)
    {
        // Consumes any bound targets; boundPids is empty when pattern matching was used instead.
        var resolved = ResolveInterruptTargets(out var boundPids);
        if (resolved.Count == 0)
        {
            // Clearing the snapshot keeps PreventImmediateRestartAsync from locking processes left
            // over from an earlier interrupt.
            lock (_snapshotGate) _interruptSnapshot = Array.Empty<SessionProcessInfo>();
            _logger.LogInformation("Interrupt {ToolId} incident={Incident}: no session processes present — not claiming stopped", ToolId, incidentId);
            return InterventionOutcome.NotAttempted;
        }

        // Never kill the guardian service shell processes.
        var toKill = resolved
            .Where(p => !_protectedServicePatterns.Contains(RestartLockStore.Normalize(p.ProcessName)))
            .ToList();
        // Set before any termination, so the snapshot holds every attempted target whether its
        // kill succeeds or not.
        lock (_snapshotGate) _interruptSnapshot = toKill;

        var failures = 0;
        var killed = 0;
        foreach (var proc in toKill)
        {
            // Cancellation stops between kills; processes already terminated stay terminated and
            // the snapshot is kept.
            cancellationToken.ThrowIfCancellationRequested();
            if (_processes.TryTerminate(proc.ProcessId, out var error))
            {
                killed++;
                _logger.LogWarning(
                    "Interrupted {ToolId} session process {Name} pid={Pid} incident={Incident}",
                    ToolId, proc.ProcessName, proc.ProcessId, incidentId);
            }
            else
            {
                failures++;
                _logger.LogError("Failed interrupting {ToolId} pid={Pid} ({Error}) incident={Incident}", ToolId, proc.ProcessId, error, incidentId);
            }
        }

        // Brief pause before re-checking; bound runs re-check only the bound PIDs, other runs
        // rescan by pattern minus protected names.
        await Task.Delay(50, cancellationToken);
        var remaining = boundPids.Count > 0
            ? _processes.ListProcesses().Where(p => boundPids.Contains(p.ProcessId)).ToList()
            : FindSessionProcesses().Where(p => !_protectedServicePatterns.Contains(RestartLockStore.Normalize(p.ProcessName))).ToList();
        // Example: three targets, two killed and one failed: nothing remaining gives Succeeded,
        // one remaining gives Partial, and with no kills at all the result is Failed. If every
        // pattern match was protected, nothing is attempted and nothing remains, so this returns
        // Succeeded.
        if (remaining.Count == 0 && failures == 0)
            return InterventionOutcome.Succeeded;
        if (killed > 0 && remaining.Count == 0)
            return InterventionOutcome.Succeeded;
        if (killed > 0 && remaining.Count > 0)
            return InterventionOutcome.Partial;
        return InterventionOutcome.Failed;
    }

    /// <summary>
    /// Bound targets win over patterns; they are taken and cleared under the gate so a second
    /// interrupt cannot reuse them.
    /// </summary>
    private IReadOnlyList<SessionProcessInfo> ResolveInterruptTargets(out HashSet<int> boundPids)
    {
        IReadOnlyList<InterventionTarget> bound;
        lock (_snapshotGate)
        {
            bound = _boundInstances;
            _boundInstances = Array.Empty<InterventionTarget>();
        }
        if (bound.Count == 0)
        {
            boundPids = new HashSet<int>();
            return FindSessionProcesses();
        }

        boundPids = bound.Select(t => t.ProcessId).ToHashSet();
        // Candidates come from the full process list, not just pattern matches, filtered by
        // GenericProcessController.MatchesInstance against each bound target.
        return _processes.ListProcesses()
            .Where(p => bound.Any(t => GenericProcessController.MatchesInstance(t, p)))
            .ToList();
    }

    public virtual Task PreventImmediateRestartAsync(Guid incidentId, CancellationToken cancellationToken)
    {
        IReadOnlyList<SessionProcessInfo> interrupted;
        // The snapshot is read but not cleared, so calling this again rebuilds a lock from the
        // same processes.
        lock (_snapshotGate) interrupted = _interruptSnapshot;
        var lockIdentities = RestartLockStore.IdentitiesFromProcesses(interrupted);
        // An empty result can mean an empty snapshot or interrupted processes that yield no
        // identities.
        if (lockIdentities.Count == 0)
        {
            // No interrupt snapshot (e.g. instance-bound but matched nothing): fall back to a
            // best-effort identity from currently observed session processes so a lock is still armed.
            lockIdentities = RestartLockStore.IdentitiesFromProcesses(FindSessionProcesses().Where(p => !_protectedServicePatterns.Contains(RestartLockStore.Normalize(p.ProcessName))));
        }
        if (lockIdentities.Count == 0)
        {
            _logger.LogWarning("Skipping restart lock for {ToolId} incident={Incident}: no path/hash identity on interrupted processes", ToolId, incidentId);
            return Task.CompletedTask;
        }

        // Example: with a DefaultLockDuration of ten minutes, the lock expires ten minutes after
        // this call.
        var expires = DateTimeOffset.UtcNow.Add(_locks.DefaultLockDuration);
        _locks.SetLock(RestartLock.FromIdentities(incidentId, ToolId, lockIdentities, expires));
        // Enforcing right away terminates a copy already relaunched since the interrupt, instead
        // of waiting for the next enforcement pass.
        EnforceRestartLocks();
        _logger.LogInformation("Restart lock armed for {ToolId} incident={Incident} identities={Count} until ~{Expiry}", ToolId, incidentId, lockIdentities.Count, expires);
        return Task.CompletedTask;
    }

    public virtual Task<bool> RestoreIfAuthorizedAsync(Guid incidentId, CancellationToken cancellationToken)
    {
        // Clears by incident id only and always reports true; no authorization check happens in
        // this method.
        _locks.Clear(incidentId);
        _logger.LogInformation("Restart lock cleared for {ToolId} incident={Incident} (authorized restore)", ToolId, incidentId);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Kill watched tool processes (for tools on this controller) that match locked image identities.
    /// </summary>
    public int EnforceRestartLocks(DateTimeOffset? now = null)
    {
        // A controller whose ToolId is "generic" enforces active locks of every tool, not just its
        // own.
        var active = _locks.GetActiveLocks(now)
            .Where(l => string.Equals(l.ToolId, ToolId, StringComparison.OrdinalIgnoreCase) || ToolId == "generic")
            .ToList();
        if (active.Count == 0) return 0;

        var killed = 0;
        // Each process is tested against each active lock; the return value counts successful
        // terminations only.
        foreach (var proc in _processes.ListProcesses())
        {
            foreach (var armed in active)
            {
                if (!RestartLockStore.LockMatchesProcess(armed, proc)) continue;
                if (_processes.TryTerminate(proc.ProcessId, out var error))
                {
                    killed++;
                    _logger.LogWarning(
                        "Blocked respawn of {Name} path={Path} pid={Pid} under restart lock incident={Incident}",
                        proc.ProcessName, proc.Path ?? "(none)", proc.ProcessId, armed.IncidentId);
                }
            }
        }

        return killed;
    }

    protected IReadOnlyList<SessionProcessInfo> FindSessionProcesses()
    {
        // Lists all processes on each call; the result is a fresh list, not cached.
        return _processes.ListProcesses().Where(p => _sessionProcessPatterns.Any(pattern => RestartLockStore.NamesMatch(pattern, p.ProcessName))).ToList();
    }

    protected static IReadOnlyList<string> SessionPatternsFromTool(RemoteToolDefinition? tool, params string[] fallback)
    {
        var hints = tool?.SessionProcessHints;
        // Tool hints replace the fallback only when there is at least one; a null tool or empty
        // hints gives the fallback.
        if (hints is { Count: > 0 }) return hints.ToList();
        return fallback;
    }
}
