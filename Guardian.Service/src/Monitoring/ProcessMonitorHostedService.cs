/*
 * Runs a reconcile cycle every five seconds that turns a process snapshot, together with
 * terminal-session and TCP endpoint captures, into remote-session observations and evidence. Each
 * cycle first enforces restart locks, then reports and prunes processes through the emitter and
 * runs the known and generic detectors. Their results are merged and compared with the previous
 * cycle's observations to emit state transitions, and each is saved as a snapshot. The new
 * observation and evidence lists are then published under one lock and handed to the coordinator.
 * Readers call GetCurrentEvidence and GetCurrentObservations, which return whatever the last
 * finished cycle published.
 */
namespace Guardian.Service.Monitoring;

using Guardian.Core.Abstractions;
using Guardian.Core.Models;
using Guardian.Service.Data;
using Guardian.Service.Intervention;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>
/// Periodically reconciles running processes into remote session evidence and observations.
/// </summary>
public sealed class ProcessMonitorHostedService : BackgroundService, IProcessMonitor
{
    /// <summary>
    /// Fixed pause between cycles; it is measured from the end of one reconcile, so cycles drift by
    /// however long each one takes.
    /// </summary>
    private readonly TimeSpan _interval = TimeSpan.FromSeconds(5);
    private readonly ILogger<ProcessMonitorHostedService> _logger;
    private readonly ProcessSnapshotProvider _snapshots;
    private readonly RemoteToolMatcher _matcher;
    private readonly KnownRemoteSessionDetector _knownDetector;
    private readonly GenericRemoteSessionDetector _genericDetector;
    private readonly IWtsSessionProvider _wtsSessions;
    private readonly ITcpEndpointProvider _tcpEndpoints;
    private readonly SqliteStore _store;
    private readonly ProtectionCoordinator _coordinator;
    private readonly ProcessSecurityEventEmitter _emitter;
    /// <summary>
    /// Optional; when null, no restart locks are enforced and the restart count is treated as zero.
    /// </summary>
    private readonly IRemoteSessionControllerSelector? _controllers;
    /// <summary>
    /// Guards both published lists so a reader never sees evidence from one cycle paired with
    /// observations from another.
    /// </summary>
    private readonly object _gate = new();
    private IReadOnlyList<RemoteSessionEvidence> _current = [];
    private IReadOnlyList<RemoteSessionObservation> _currentObservations = [];

    /// <summary>
    /// Missing session and endpoint providers fall back to null implementations, and a missing
    /// known detector is built from the same matcher and evaluator, so only the first seven
    /// dependencies are required.
    /// </summary>
    public ProcessMonitorHostedService(
        ILogger<ProcessMonitorHostedService> logger,
        ProcessSnapshotProvider snapshots,
        RemoteToolMatcher matcher,
        RemoteSessionStateEvaluator evaluator,
        SqliteStore store,
        ProtectionCoordinator coordinator,
        ProcessSecurityEventEmitter emitter,
        IRemoteSessionControllerSelector? controllers = null,
        IWtsSessionProvider? wtsSessions = null,
        ITcpEndpointProvider? tcpEndpoints = null,
        KnownRemoteSessionDetector? knownDetector = null,
        GenericRemoteSessionDetector? genericDetector = null)
    {
        _logger = logger;
        _snapshots = snapshots;
        _store = store;
        _coordinator = coordinator;
        _emitter = emitter;
        _controllers = controllers;
        _wtsSessions = wtsSessions ?? new NullWtsSessionProvider();
        _tcpEndpoints = tcpEndpoints ?? new NullTcpEndpointProvider();
        _matcher = matcher;
        _knownDetector = knownDetector ?? new KnownRemoteSessionDetector(matcher, evaluator);
        _genericDetector = genericDetector ?? new GenericRemoteSessionDetector();
    }

    /// <summary>
    /// The explicit IProcessMonitor start and stop do nothing; the loop's lifetime comes from
    /// BackgroundService and its stopping token.
    /// </summary>
    Task IProcessMonitor.StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    Task IProcessMonitor.StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Returns the list reference published by the last completed cycle, which is empty before the
    /// first cycle finishes.
    /// </summary>
    public IReadOnlyList<RemoteSessionEvidence> GetCurrentEvidence()
    {
        lock (_gate)
        {
            return _current;
        }
    }

    public IReadOnlyList<RemoteSessionObservation> GetCurrentObservations()
    {
        lock (_gate)
        {
            return _currentObservations;
        }
    }

    /// <summary>
    /// A failed cycle is logged and the loop goes on to the next one, while cancellation during the
    /// delay ends the loop cleanly.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation(
            "Process reconcile started (every {Seconds}s, source={Source})",
            _interval.TotalSeconds,
            "process-reconcile");
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await ReconcileAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Process reconcile failed");
            }

            try
            {
                await Task.Delay(_interval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task ReconcileAsync(CancellationToken cancellationToken)
    {
        // Restart locks are enforced before the snapshot is taken, so a blocked respawn is less
        // likely to be picked up as a new process in this cycle.
        var restarted = _controllers?.EnforceAllRestartLocks() ?? 0;
        if (restarted > 0)
        {
            _logger.LogWarning("Restart lock blocked {Count} respawned session process(es)", restarted);
        }

        // Hashes are requested only for new or unsigned processes, which keeps repeated
        // five-second captures cheaper.
        await ReconcileProcessesAsync(_snapshots.Capture(computeHashesForNewOrUnsigned: true), cancellationToken);
    }

    /// <summary>
    /// Test entry point that skips restart locks and live capture, and lets a test supply session
    /// and endpoint lists in place of the providers.
    /// </summary>
    internal Task ReconcileOnceForTestsAsync(
        IReadOnlyList<ObservedProcess> processes,
        CancellationToken cancellationToken = default,
        IReadOnlyList<WtsSessionInfo>? wtsSessions = null,
        IReadOnlyList<ObservedTcpEndpoint>? tcpEndpoints = null) =>
        ReconcileProcessesAsync(processes, cancellationToken, wtsSessions, tcpEndpoints);

    private async Task ReconcileProcessesAsync(
        IReadOnlyList<ObservedProcess> processes,
        CancellationToken cancellationToken,
        IReadOnlyList<WtsSessionInfo>? wtsSessionsOverride = null,
        IReadOnlyList<ObservedTcpEndpoint>? tcpEndpointsOverride = null)
        {
        // Set of this snapshot's PIDs, used below to prune emitter state for processes that have
        // gone away.
        var processIds = processes.Select(p => p.ProcessId).ToHashSet();
        foreach (var process in processes)
        {
            // Every process is offered to the emitter with a confidence of 0.65; whether an event
            // is actually raised is decided inside the emitter.
            await _emitter.TryEmitProcessStartedAsync(
                process,
                "process-reconcile",
                0.65,
                cancellationToken);
        }

        _emitter.PruneMissingProcesses(processIds);

        // One timestamp is shared by the detection context and the file-creation check below, so a
        // cycle is judged against a single instant.
        var observedAt = DateTimeOffset.UtcNow;
        var context = new RemoteSessionDetectionContext(
            processes,
            wtsSessionsOverride ?? _wtsSessions.Capture(),
            tcpEndpointsOverride ?? _tcpEndpoints.Capture(),
            observedAt);
        var known = _knownDetector.Detect(context);
        var generic = _genericDetector.Detect(context);
        // Only matches at SignedHashAndPath identity count as catalog processes; the generic
        // results are then filtered against these PIDs before merging.
        var catalogPids = _matcher.Match(processes)
            .Where(m => m.IdentityLevel == IdentityLevel.SignedHashAndPath)
            .Select(m => m.Process.ProcessId)
            .ToHashSet();
        generic = RemoteSessionObservationDedupe.WithoutCatalogProcessesPromotedAsUnknown(generic, catalogPids);

        var observations = RemoteSessionObservationDedupe.Merge(known, generic);
        var current = observations.Select(o => o.ToEvidence()).ToList();
        // The previous list is read under the lock, and the rest of the loop runs outside it so
        // readers are not blocked during the awaits.
        IReadOnlyList<RemoteSessionObservation> previousObservations;
        lock (_gate)
        {
            previousObservations = _currentObservations;
        }

        foreach (var observation in observations)
        {
            var item = observation.ToEvidence();
            // The previous state is looked up by observation key first, then by a same-tool entry
            // with a blank key, and otherwise defaults to NotPresent. On the first cycle the list
            // is empty, so every observation starts from NotPresent.
            var previous = previousObservations.FirstOrDefault(p =>
                string.Equals(p.ObservationKey, observation.ObservationKey, StringComparison.OrdinalIgnoreCase));
            var previousState = previous?.Evidence.State
                ?? previousObservations.FirstOrDefault(p =>
                    string.Equals(p.Evidence.ToolId, item.ToolId, StringComparison.OrdinalIgnoreCase) &&
                    string.IsNullOrWhiteSpace(p.ObservationKey))?.Evidence.State
                ?? RemoteSessionState.NotPresent;
            // Recent when a known detection with the same key has at least Approximate identity
            // and its process's file or start time falls within the threshold.
            var recentlyIntroduced = observation.RepresentativeProcess is { } monitoredProcess &&
                known.Any(k =>
                    string.Equals(k.ObservationKey, observation.ObservationKey, StringComparison.OrdinalIgnoreCase) &&
                    k.IdentityLevel >= IdentityLevel.Approximate &&
                    IsRecentlyIntroduced(monitoredProcess));
            // Fallback for any observation: only the executable's file creation time is checked
            // here, not the process start time.
            if (!recentlyIntroduced)
            {
                recentlyIntroduced = observation.RepresentativeProcess?.FileCreationTime is { } fileCreated &&
                    observedAt - fileCreated <= RemoteToolMatcher.RecentlyIntroducedThreshold;
            }

            await _emitter.TryEmitSessionStateTransitionAsync(
                previousState,
                item,
                observation.RepresentativeProcess,
                recentlyIntroduced,
                "process-reconcile",
                cancellationToken,
                observation.DetectionRule,
                observation.ObservationKey);
            // The snapshot is saved for every observation on every cycle, whether or not its state
            // changed.
            await _store.SaveRemoteSessionSnapshotAsync(item, cancellationToken);
            _logger.LogDebug(
                "Remote observation key={Key} tool={ToolId} rule={Rule} state={State} capability={Capability} confidence={Confidence} detail={Detail}",
                observation.ObservationKey,
                item.ToolId,
                observation.DetectionRule,
                item.State,
                observation.InterventionCapability,
                item.Confidence,
                item.EvidenceSummary);
        }

        // Both lists are swapped together; observations that vanished are simply absent from the
        // new lists.
        lock (_gate)
        {
            _currentObservations = observations;
            _current = current;
        }

        // The coordinator is called after publishing, so the getters already reflect this cycle
        // when it runs.
        await _coordinator.OnRemoteObservationsUpdatedAsync(observations, cancellationToken);

        _coordinator.NoteProcessMonitorCycle();
    }

    /// <summary>
    /// Uses the current time rather than the cycle's timestamp, and a missing time never counts as
    /// recent. For example, a binary written two minutes ago in a long-running process is recent
    /// whenever the threshold exceeds two minutes.
    /// </summary>
    private static bool IsRecentlyIntroduced(ObservedProcess process)
    {
        var now = DateTimeOffset.UtcNow;
        if (process.FileCreationTime is { } fileCreated && now - fileCreated <= RemoteToolMatcher.RecentlyIntroducedThreshold)
        {
            return true;
        }

        if (process.CreationTime is { } processCreated && now - processCreated <= RemoteToolMatcher.RecentlyIntroducedThreshold)
        {
            return true;
        }

        return false;
    }
}
