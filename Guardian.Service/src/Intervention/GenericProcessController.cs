/*
 * Acts only on processes bound per incident, either by name or by exact instance (PID plus
 * creation time). Each Bind call replaces the other kind of target under _gate. Detection and
 * interruption snapshot the targets and prefer instances whenever any are bound. Interruption
 * terminates the matches, pauses 50 ms and rescans to grade the outcome. A restart lock is set
 * only after instance binding allowed it and a target carries a hash or a path plus signer.
 * EnforceRestartLocks later kills processes matching this tool's active locks.
 */
using Guardian.Core.Abstractions;
using Guardian.Core.Models;
using Microsoft.Extensions.Logging;

namespace Guardian.Service.Intervention;

/// <summary>
/// Interrupt / lock path for the conservative <c>generic</c> fallback tool.
/// Prefers instance PID+CreationTime targets and refuses name-wide kills.
/// </summary>
public sealed class GenericProcessController : IRemoteSessionController
{
    public const string GenericToolId = "generic";

    private readonly ISessionProcessOperations _processes;
    private readonly RestartLockStore _locks;
    private readonly ILogger<GenericProcessController> _logger;
    /// <summary>
    /// Guards the three binding fields. Readers copy the list references under the lock and then
    /// work on those snapshots, which are replaced wholesale, never mutated.
    /// </summary>
    private readonly object _gate = new();
    private IReadOnlyList<string> _incidentTargets = [];
    private IReadOnlyList<InterventionTarget> _instanceTargets = [];
    private bool _allowNameRestartLock;

    public GenericProcessController(
        ISessionProcessOperations processes,
        RestartLockStore locks,
        ILogger<GenericProcessController> logger)
    {
        _processes = processes;
        _locks = locks;
        _logger = logger;
    }

    public string ToolId => GenericToolId;

    /// <summary>
    /// A null input is treated as empty. Blank names are dropped, and the rest are normalized and
    /// deduplicated case-insensitively. Binding names clears any instance targets and always
    /// disables the restart lock, so the name path can never lock.
    /// </summary>
    public void BindIncidentTargets(IEnumerable<string> processNames)
    {
        lock (_gate)
        {
            _incidentTargets = (processNames ?? Array.Empty<string>())
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(RestartLockStore.Normalize)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            _instanceTargets = [];
            _allowNameRestartLock = false;
        }
    }

    public void BindInstanceTargets(IEnumerable<InterventionTarget> targets, bool allowNameRestartLock = false)
    {
        lock (_gate)
        {
            // Null becomes an empty list. Binding instances wipes any name targets.
            _instanceTargets = (targets ?? Array.Empty<InterventionTarget>()).ToList();
            _incidentTargets = [];
            // The flag sticks only if the caller asked for it and at least one target has a stable
            // identity.
            _allowNameRestartLock = allowNameRestartLock && _instanceTargets.Count > 0
                && _instanceTargets.Any(HasStableIdentity);
        }
    }

    /// <summary>
    /// When instance targets are bound, name targets are ignored entirely. Confidence is 0.7 with
    /// matches and 0.1 without. With nothing bound, the name list is empty, so no process matches
    /// and the result is NotPresent.
    /// </summary>
    public Task<RemoteSessionEvidence> DetectStateAsync(CancellationToken cancellationToken)
    {
        var instances = CurrentInstances();
        if (instances.Count > 0)
        {
            var matches = FindInstanceMatches(instances);
            return Task.FromResult(new RemoteSessionEvidence(
                ToolId,
                matches.Count == 0 ? RemoteSessionState.NotPresent : RemoteSessionState.SessionSuspected,
                matches.Count == 0 ? 0.1 : 0.7,
                DateTimeOffset.UtcNow,
                "Generic instance-target controller",
                ProcessNames: matches.Select(m => m.ProcessName).ToList()));
        }

        var targets = CurrentNameTargets();
        var nameMatches = FindMatchingNames(targets);
        return Task.FromResult(new RemoteSessionEvidence(
            ToolId,
            nameMatches.Count == 0 ? RemoteSessionState.NotPresent : RemoteSessionState.SessionSuspected,
            nameMatches.Count == 0 ? 0.1 : 0.7,
            DateTimeOffset.UtcNow,
            "Generic conservative controller",
            ProcessNames: nameMatches.Select(m => m.ProcessName).ToList()));
    }

    public async Task<InterventionOutcome> InterruptAsync(Guid incidentId, CancellationToken cancellationToken)
    {
        var instances = CurrentInstances();
        if (instances.Count > 0)
            return await InterruptInstancesAsync(incidentId, instances, cancellationToken).ConfigureAwait(false);

        var targets = CurrentNameTargets();
        if (targets.Count == 0)
        {
            // Refuse name-wide kill; prefer normal remote controllers for known tools.
            _logger.LogWarning(
                "Generic interrupt refused: no bound process names or instances incident={Incident}",
                incidentId);
            return InterventionOutcome.Failed;
        }

        var matches = FindMatchingNames(targets);
        // Names are bound but no running process matches, so nothing was tried.
        if (matches.Count == 0)
            return InterventionOutcome.NotAttempted;

        var killed = 0;
        var failures = 0;
        foreach (var match in matches)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_processes.TryTerminate(match.ProcessId, out _))
                killed++;
            else
                failures++;
        }

        // The brief pause lets terminated processes exit before the rescan. The rescan, not
        // TryTerminate alone, decides the outcome. A freshly started process with a bound name
        // also counts as remaining.
        await Task.Delay(50, cancellationToken).ConfigureAwait(false);
        var remaining = FindMatchingNames(targets);
        // Every match counts as killed or failed. For example, with 3 matches, 2 killed and 1
        // failed, an empty rescan gives Succeeded, one survivor gives Partial, and 0 killed gives
        // Failed.
        if (remaining.Count == 0 && failures == 0)
            return InterventionOutcome.Succeeded;
        if (killed > 0 && remaining.Count == 0)
            return InterventionOutcome.Succeeded;
        if (killed > 0)
            return InterventionOutcome.Partial;
        return InterventionOutcome.Failed;
    }

    public Task PreventImmediateRestartAsync(Guid incidentId, CancellationToken cancellationToken)
    {
        bool allow;
        IReadOnlyList<InterventionTarget> instances;
        lock (_gate)
        {
            allow = _allowNameRestartLock;
            instances = _instanceTargets;
        }

        // Name-wide restart locks only for confidently tied intervention (pre-hashed targets).
        if (!allow)
        {
            _logger.LogInformation(
                "Skipping name-wide restart lock for generic incident={Incident} (weak attribution)",
                incidentId);
            return Task.CompletedTask;
        }

        // Only targets with a hash or a path plus signer feed the lock. Identity extraction can
        // still produce none.
        var identities = RestartLockStore.IdentitiesFromTargets(instances.Where(HasStableIdentity));
        if (identities.Count == 0)
        {
            _logger.LogInformation(
                "Skipping restart lock for generic incident={Incident}: stable targets lacked path/hash",
                incidentId);
            return Task.CompletedTask;
        }

        // The lock expires at the current time plus the store's default duration.
        _locks.SetLock(RestartLock.FromIdentities(
            incidentId,
            ToolId,
            identities,
            DateTimeOffset.UtcNow.Add(_locks.DefaultLockDuration)));

        // Immediately kills every running process the store now reports as locked, ignoring
        // termination failures.
        foreach (var process in _processes.ListProcesses())
        {
            if (_locks.IsProcessLocked(process))
                _processes.TryTerminate(process.ProcessId, out _);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Clears the incident's lock and always reports true.
    /// </summary>
    public Task<bool> RestoreIfAuthorizedAsync(Guid incidentId, CancellationToken cancellationToken)
    {
        _locks.Clear(incidentId);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Considers only active locks whose tool id equals generic, ignoring case. Returns 0 without
    /// listing processes when there are none. Otherwise it returns the count of successful
    /// terminations.
    /// </summary>
    public int EnforceRestartLocks(DateTimeOffset? now = null)
    {
        var activeLocks = _locks.GetActiveLocks(now)
            .Where(l => string.Equals(l.ToolId, ToolId, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (activeLocks.Count == 0)
            return 0;

        var killed = 0;
        foreach (var process in _processes.ListProcesses())
        {
            if (!activeLocks.Any(l => RestartLockStore.LockMatchesProcess(l, process)))
                continue;

            if (_processes.TryTerminate(process.ProcessId, out _))
                killed++;
        }

        return killed;
    }

    private async Task<InterventionOutcome> InterruptInstancesAsync(
        Guid incidentId,
        IReadOnlyList<InterventionTarget> instances,
        CancellationToken cancellationToken)
    {
        var matches = FindInstanceMatches(instances);
        // Unlike the name path, no surviving instance returns Succeeded rather than
        // NotAttempted.
        if (matches.Count == 0)
            return InterventionOutcome.Succeeded;

        var killed = 0;
        var failures = 0;
        foreach (var match in matches)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_processes.TryTerminate(match.ProcessId, out _))
                killed++;
            else
                failures++;
        }

        // The rescan matches only the same PID and creation time, so a restarted process under a
        // new PID does not count as remaining.
        await Task.Delay(50, cancellationToken).ConfigureAwait(false);
        var remaining = FindInstanceMatches(instances);
        _logger.LogInformation(
            "Generic instance interrupt incident={Incident} killed={Killed} remaining={Remaining}",
            incidentId, killed, remaining.Count);

        if (remaining.Count == 0 && failures == 0)
            return InterventionOutcome.Succeeded;
        if (killed > 0 && remaining.Count == 0)
            return InterventionOutcome.Succeeded;
        if (killed > 0)
            return InterventionOutcome.Partial;
        return InterventionOutcome.Failed;
    }

    private IReadOnlyList<string> CurrentNameTargets()
    {
        lock (_gate)
            return _incidentTargets;
    }

    private IReadOnlyList<InterventionTarget> CurrentInstances()
    {
        lock (_gate)
            return _instanceTargets;
    }

    /// <summary>
    /// Lists all processes on every call and keeps those whose name matches any bound pattern via
    /// RestartLockStore.NamesMatch.
    /// </summary>
    private IReadOnlyList<SessionProcessInfo> FindMatchingNames(IReadOnlyList<string> patterns)
        => _processes.ListProcesses()
            .Where(p => patterns.Any(pattern => RestartLockStore.NamesMatch(pattern, p.ProcessName)))
            .ToList();

    private IReadOnlyList<SessionProcessInfo> FindInstanceMatches(IReadOnlyList<InterventionTarget> targets)
        => _processes.ListProcesses()
            .Where(p => targets.Any(t => MatchesInstance(t, p)))
            .ToList();

    /// <summary>
    /// The PID must match. When both creation times are known, they must differ by under 2 seconds
    /// in either direction: 1.5 s apart matches, 2.0 s does not. If either time is missing, the PID
    /// alone decides.
    /// </summary>
    internal static bool MatchesInstance(InterventionTarget target, SessionProcessInfo process)
    {
        if (process.ProcessId != target.ProcessId)
            return false;

        if (target.CreationTime is { } created && process.CreationTime is { } actual)
            return Math.Abs((created - actual).TotalSeconds) < 2;

        return true;
    }

    /// <summary>
    /// A SHA-256 hash alone suffices. Otherwise both image path and signer are required, so a path
    /// without a signer is not stable.
    /// </summary>
    internal static bool HasStableIdentity(InterventionTarget target)
        => !string.IsNullOrWhiteSpace(target.FileHashSha256)
            || (!string.IsNullOrWhiteSpace(target.ImagePath) && !string.IsNullOrWhiteSpace(target.Signer));
}
