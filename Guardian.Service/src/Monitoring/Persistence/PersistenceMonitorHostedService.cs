/*
 * Polls a persistence snapshot provider every ten seconds and emits security events only for
 * artifacts absent from the previous poll. The first poll only seeds a case-insensitive baseline
 * of dedup keys. Later polls send each unseen observation to the emitter and pass emitted
 * executable paths to the post-remediation watch. They then replace the baseline with this poll's
 * keys and let the emitter prune vanished keys.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Guardian.Service.Monitoring.Persistence;

public sealed class PersistenceMonitorHostedService : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);

    private readonly ILogger<PersistenceMonitorHostedService> _logger;
    private readonly IPersistenceSnapshotProvider _snapshots;
    private readonly PersistenceSecurityEventEmitter _emitter;
    private readonly PostRemediationWatch _postRemediationWatch;
    /// <summary>
    /// This flag is set after the first capture, and that first capture never emits anything.
    /// </summary>
    private bool _baselineSeeded;
    private readonly HashSet<string> _baselineKeys = new(StringComparer.OrdinalIgnoreCase);

    public PersistenceMonitorHostedService(
        ILogger<PersistenceMonitorHostedService> logger,
        IPersistenceSnapshotProvider snapshots,
        PersistenceSecurityEventEmitter emitter,
        PostRemediationWatch postRemediationWatch)
    {
        _logger = logger;
        _snapshots = snapshots;
        _emitter = emitter;
        _postRemediationWatch = postRemediationWatch;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Persistence monitor started (windows={Windows})", OperatingSystem.IsWindows());
        while (!stoppingToken.IsCancellationRequested)
        {
            // Poll failures other than cancellation are logged and retried after the delay, but a
            // cancellation thrown from the poll ends ExecuteAsync.
            try
            {
                await PollOnceAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Persistence poll failed");
            }

            try
            {
                await Task.Delay(PollInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the wait ends the loop at once, without one more poll.
                break;
            }
        }
    }

    internal async Task PollOnceAsync(CancellationToken cancellationToken)
    {
        var observations = _snapshots.Capture();
        var liveKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (!_baselineSeeded)
        {
            foreach (var o in observations)
                _baselineKeys.Add(o.DedupKey);
            _baselineSeeded = true;
            _logger.LogDebug("Persistence baseline seeded with {Count} artifacts (no emit)", _baselineKeys.Count);
            return;
        }

        foreach (var observation in observations)
        {
            liveKeys.Add(observation.DedupKey);
            if (_baselineKeys.Contains(observation.DedupKey))
                continue;

            var evt = await _emitter.TryEmitPersistenceAsync(observation, cancellationToken);
            // Only emitted events whose observation has an executable path reach the watch, tagged
            // with the event's ID.
            if (evt is not null && !string.IsNullOrWhiteSpace(observation.ExecutablePath))
                _postRemediationWatch.ObserveInterestingPath(observation.ExecutablePath, evt.EventId);
        }

        // The baseline becomes exactly the live set. For baseline {A,B} and a poll seeing {B,C}, C
        // is emitted and the baseline turns into {B,C}, so if A reappears later it is emitted as
        // new.
        _baselineKeys.RemoveWhere(k => !liveKeys.Contains(k));
        foreach (var key in liveKeys)
            _baselineKeys.Add(key);

        _emitter.PruneMissingPersistenceKeys(liveKeys);
    }
}
