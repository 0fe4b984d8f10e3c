/*
 * Emits ProcessStarted telemetry, using ETW process-start callbacks when available and a
 * one-second snapshot poll in all cases. An ETW callback records the PID in a pending buffer and
 * queues it on a channel. A background pump drains that channel into minimal emits, and each poll
 * drains it again. The poll then diffs a full snapshot against the PIDs seen at startup and emits
 * full or enrichment events. A single semaphore keeps the pump and the poll from emitting at the
 * same time. Shutdown completes the channel, awaits the pump and then disposes the ETW session.
 */
using System.Threading.Channels;
using Guardian.Core.Events;
using Guardian.Service.Monitoring;
using Microsoft.Extensions.Hosting;


namespace Guardian.Service.Monitoring;


/// <summary>
/// Near-real-time <c>ProcessStarted</c> telemetry.
///
/// Preferred source: Windows ETW process-start events.
/// Fallback source: periodic snapshot diff (1s) when ETW is unavailable on the host.
/// </summary>
public sealed class RealtimeProcessStartHostedService : BackgroundService, IProcessStartSensor
{
    private static readonly TimeSpan PollingInterval = TimeSpan.FromSeconds(1);

    private readonly ILogger<RealtimeProcessStartHostedService> _logger;
    private readonly ProcessSnapshotProvider _snapshots;
    private readonly ProcessSecurityEventEmitter _emitter;
    /// <summary>
    /// Fixed in the constructor. The source stamp and confidence below are chosen from this value
    /// and never change.
    /// </summary>
    private readonly bool _etwAvailable;
    private readonly string _source;
    private readonly double _confidence;
    private WindowsEtwProcessStartSession? _etwSession;
    /// <summary>
    /// Checked before the OS test, so it can force either result on any platform.
    /// </summary>
    internal static Func<bool>? EtwAvailabilityOverride { get; set; }

    /// <summary>PIDs known at service start; suppress duplicate emits.</summary>
    private readonly HashSet<int> _baselineAtStart = new();
    private readonly object _baselineGate = new();
    /// <summary>
    /// Holds ETW-seen PIDs with their event times until a poll takes them or they outlive
    /// EnrichmentTtl.
    /// </summary>
    private readonly EtwProcessStartBuffer _etwBuffer = new();

    /// <summary>Queues ETW observations so minimal emits run without blocking the ETW callback.</summary>
    private readonly Channel<EtwStartObservation> _etwEmitChannel = Channel.CreateUnbounded<EtwStartObservation>(new UnboundedChannelOptions
    {
        SingleReader = false,
        SingleWriter = false
    });

    /// <summary>Serializes minimal emits between the pump and the poll loop.</summary>
    private readonly SemaphoreSlim _etwEmitGate = new(1, 1);

    public RealtimeProcessStartHostedService(
        ILogger<RealtimeProcessStartHostedService> logger,
        ProcessSnapshotProvider snapshots,
        ProcessSecurityEventEmitter emitter)
    {
        _logger = logger;
        _snapshots = snapshots;
        _emitter = emitter;
        _etwAvailable = ResolveEtwAvailability(_logger);

        if (_etwAvailable)
        {
            _source = "process-start-etw";
            _confidence = 0.95;
        }
        else
        {
            _source = "process-start-polling";
            _confidence = 0.75;
        }
    }

    /// <summary>
    /// Unit tests can override this via <see cref="EtwAvailabilityOverride"/>.
    /// </summary>
    internal static bool ResolveEtwAvailability(ILogger? logger = null)
    {
        if (EtwAvailabilityOverride is not null)
        {
            return EtwAvailabilityOverride();
        }

        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        return WindowsEtwProcessStartSession.IsSupported();
    }

    public string Source => _source;

    public bool IsEtwAvailable => _etwAvailable;

    /// <summary>
    /// Goes through the same path as the live ETW callback, so it fills both the buffer and the
    /// emit channel.
    /// </summary>
    internal void ObserveEtwProcessStartForTests(
        int processId,
        DateTimeOffset occurredAt,
        string? imageName = null,
        int? parentProcessId = null,
        int? sessionId = null,
        string? userSid = null)
    {
        EnqueueEtwObservation(
            new KernelProcessStartPayload(
                processId,
                parentProcessId,
                sessionId,
                imageName,
                userSid),
            occurredAt);
    }

    internal Task DrainEtwMinimalEmitsAsync(CancellationToken cancellationToken = default)
    {
        return DrainEtwMinimalEmitsCoreAsync(cancellationToken);
    }

    internal Task PollOnceForTestsAsync(CancellationToken cancellationToken = default)
    {
        return PollOnceAsync(cancellationToken);
    }

    internal EtwProcessStartBuffer EtwBufferForTests => _etwBuffer;

    /// <summary>
    /// No work here; the sensor runs through BackgroundService.ExecuteAsync.
    /// </summary>
    Task IProcessStartSensor.StartAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    Task IProcessStartSensor.StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation(
            "Realtime ProcessStarted sensor started (source={Source}, etw={Etw})",
            _source,
            _etwAvailable);

        if (_etwAvailable
            && WindowsEtwProcessStartSession.TryStart(
                "QuasarexGuardianProcessStart",
                EnqueueEtwObservation,
                _logger,
                out var etwSession))
        {
            _etwSession = etwSession;
        }
        else if (_etwAvailable)
        {
            _logger.LogWarning("ETW probe succeeded but session start failed; falling back to polling source stamps");
        }

        // Seeded after the ETW session starts. A process that starts in between lands in the
        // baseline but also has a pending ETW entry, and the poll still lets it through.
        SeedBaselineWithoutEmitting();

        // CancellationToken.None keeps Task.Run from skipping the pump. The pump itself watches
        // stoppingToken.
        var emitPump = Task.Run(
            () => DrainEtwMinimalEmitsLoopAsync(stoppingToken),
            CancellationToken.None);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await PollOnceAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed poll is only logged, and the next tick runs as usual.
                _logger.LogError(ex, "Realtime process-start poll failed");
            }

            try
            {
                await Task.Delay(PollingInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        // Completing the writer lets the pump's WaitToReadAsync return false once the channel is
        // empty. ETW callbacks that arrive after this point are dropped by TryWrite.
        _etwEmitChannel.Writer.TryComplete();
        try
        {
            await emitPump.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // expected on shutdown
        }

        _etwSession?.Dispose();
        _etwSession = null;
    }

    private void EnqueueEtwObservation(KernelProcessStartPayload payload, DateTimeOffset occurredAt)
    {
        // PIDs of zero or below are dropped before they reach the buffer or the channel.
        if (payload.ProcessId <= 0)
        {
            return;
        }

        // Buffered before it is queued, so a poll can see the pending PID even if its minimal emit
        // has not run yet.
        _etwBuffer.Observe(payload.ProcessId, occurredAt);
        _etwEmitChannel.Writer.TryWrite(new EtwStartObservation(payload, occurredAt));
    }

    private async Task DrainEtwMinimalEmitsLoopAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Wakes on each new observation. It drains everything present under the gate, then
            // waits again.
            while (await _etwEmitChannel.Reader.WaitToReadAsync(stoppingToken))
            {
                await DrainEtwMinimalEmitsCoreAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            // normal shutdown
        }
    }

    private async Task DrainEtwMinimalEmitsCoreAsync(CancellationToken cancellationToken)
    {
        // Serializes the pump and PollOnceAsync. Each queued observation is read by whichever of
        // them holds the gate.
        await _etwEmitGate.WaitAsync(cancellationToken);
        try
        {
            while (_etwEmitChannel.Reader.TryRead(out var observation))
            {
                await EmitMinimalFromEtwAsync(observation, cancellationToken);
            }
        }
        finally
        {
            _etwEmitGate.Release();
        }
    }

    private async Task EmitMinimalFromEtwAsync(EtwStartObservation observation, CancellationToken cancellationToken)
    {
        try
        {
            var minimal = await _emitter.TryEmitMinimalProcessStartedAsync(
                observation.Payload.ProcessId,
                observation.OccurredAt,
                imageName: observation.Payload.ImageName,
                confidence: 0.95,
                parentProcessId: observation.Payload.ParentProcessId,
                windowsSessionId: observation.Payload.SessionId,
                userSid: observation.Payload.UserSid,
                cancellationToken: cancellationToken);

            if (minimal is not null)
            {
                // Re-observes the PID together with the emitted event's id, so the buffer entry
                // carries that id.
                _etwBuffer.Observe(observation.Payload.ProcessId, observation.OccurredAt, minimal.EventId);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The observation is not retried. Its buffer entry from EnqueueEtwObservation remains,
            // so the next poll can still handle the PID.
            _logger.LogDebug(
                ex,
                "Minimal ETW ProcessStarted emit failed for pid={ProcessId}",
                observation.Payload.ProcessId);
        }
    }

    private void SeedBaselineWithoutEmitting()
    {
        try
        {
            // Hashing is skipped because baseline processes are never emitted.
            var snapshot = _snapshots.Capture(computeHashesForNewOrUnsigned: false);
            lock (_baselineGate)
            {
                _baselineAtStart.Clear();
                foreach (var proc in snapshot)
                {
                    _baselineAtStart.Add(proc.ProcessId);
                }
            }

            _logger.LogDebug("Realtime sensor baseline seeded with {Count} processes (no emit)", snapshot.Count);
        }
        catch (Exception ex)
        {
            // On failure the baseline stays empty, so the first poll treats every running process
            // as new.
            _logger.LogDebug(ex, "Realtime sensor seed failed");
        }
    }

    private async Task PollOnceAsync(CancellationToken cancellationToken)
    {
        // Draining first lets minimal ETW emits land before HasEmittedProcess is checked. Those
        // PIDs then take the enrichment path instead of a second start event.
        await DrainEtwMinimalEmitsCoreAsync(cancellationToken);

        var pruned = _etwBuffer.PruneExpired();
        if (pruned > 0)
        {
            _logger.LogDebug("Pruned {Count} expired ETW enrichment pending entries (ttl={Ttl}s)",
                pruned, _etwBuffer.EnrichmentTtl.TotalSeconds);
        }

        var current = _snapshots.Capture(computeHashesForNewOrUnsigned: true);
        var live = new HashSet<int>();

        foreach (var process in current)
        {
            live.Add(process.ProcessId);

            bool isBaseline;
            lock (_baselineGate)
            {
                isBaseline = _baselineAtStart.Contains(process.ProcessId);
            }

            // TryTake removes the pending entry, so each ETW observation feeds at most one poll
            // decision.
            var pendingOk = _etwBuffer.TryTake(process.ProcessId, out var pending);

            // Baseline PIDs are skipped unless ETW saw them start during this run.
            if (isBaseline && !pendingOk)
            {
                continue;
            }

            // Minimal ETW row is already on record for this PID → enrichment only.
            if (_emitter.HasEmittedProcess(process.ProcessId))
            {
                // With ETW available, every already-emitted PID goes to enrichment. Without ETW,
                // only a PID with a pending entry does, so polling-only hosts skip already-emitted
                // PIDs.
                if (!pendingOk && !_etwAvailable)
                {
                    continue;
                }

                await _emitter.TryEmitProcessEnrichmentAsync(process, cancellationToken);
                continue;
            }

            // Example: a pending entry on an ETW host gives "process-start-etw" and 0.95. A
            // polling-only host gives "process-start-polling" and 0.75.
            var source = pendingOk && _etwAvailable ? "process-start-etw" : _source;
            var confidence = pendingOk && _etwAvailable ? 0.95 : _confidence;

            // Use the ETW event time when the snapshot has no creation time.
            var observedProcess = pendingOk && process.CreationTime is null
                ? new ObservedProcess
                {
                    ProcessId = process.ProcessId,
                    ProcessName = process.ProcessName,
                    Path = process.Path,
                    CompanyName = process.CompanyName,
                    AuthenticodePublisher = process.AuthenticodePublisher,
                    ProductVersion = process.ProductVersion,
                    ParentProcessId = process.ParentProcessId,
                    WindowsSessionId = process.WindowsSessionId,
                    CreationTime = pending.OccurredAt,
                    CommandLine = process.CommandLine,
                    UserSid = process.UserSid,
                    IntegrityLevel = process.IntegrityLevel,
                    IsElevated = process.IsElevated,
                    SignatureState = process.SignatureState,
                    FileHashSha256 = process.FileHashSha256,
                    FileCreationTime = process.FileCreationTime
                }
                : process;

            await _emitter.TryEmitProcessStartedAsync(observedProcess, source, confidence, cancellationToken: cancellationToken);
        }

        // Iterates over a copy because TryTake changes the pending set. This drops entries for
        // PIDs that exited before any snapshot saw them.
        foreach (var pid in _etwBuffer.PendingPids.ToArray())
        {
            if (!live.Contains(pid))
            {
                _etwBuffer.TryTake(pid, out _);
            }
        }

        lock (_baselineGate)
        {
            // The baseline shrinks to live PIDs, so a later process that reuses an exited baseline
            // PID is not suppressed.
            _baselineAtStart.RemoveWhere(pid => !live.Contains(pid));
        }

        _emitter.PruneMissingProcesses(live);
    }
}

/// <summary>
/// Pairs an ETW payload with its event time for the emit channel.
/// </summary>
internal readonly record struct EtwStartObservation(
    KernelProcessStartPayload Payload,
    DateTimeOffset OccurredAt);
