/*
 * Runs a background loop that polls the PostRemediationWatch every two seconds and passes each
 * reappearance to the emitter, which stores an event and, when a prior id is known, a causal link.
 * A failing poll is logged and the loop keeps going; stopping the host ends the loop.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Guardian.Service.Monitoring.Persistence;

public sealed class PostRemediationWatchHostedService : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly ILogger<PostRemediationWatchHostedService> _logger;
    private readonly PostRemediationWatch _watch;
    private readonly PersistenceSecurityEventEmitter _emitter;

    public PostRemediationWatchHostedService(
        ILogger<PostRemediationWatchHostedService> logger,
        PostRemediationWatch watch,
        PersistenceSecurityEventEmitter emitter)
    {
        _logger = logger;
        _watch = watch;
        _emitter = emitter;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation(
            "Post-remediation watch started (reappearWindow={Window}s)",
            _watch.ReappearWindow.TotalSeconds);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await PollOnceAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Post-remediation watch poll failed");
            }

            try
            {
                // The delay throws when the host stops, and the break ends the loop without an
                // error.
                await Task.Delay(PollInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    internal async Task PollOnceAsync(CancellationToken cancellationToken)
    {
        // Poll has already marked these paths as reported, so if one emit throws, the rest of this
        // batch are not offered again by the watch.
        IReadOnlyList<ReappearObservation> observations = _watch.Poll();
        foreach (var observation in observations)
        {
            await _emitter.TryEmitReappearAsync(
                observation.Path,
                observation.VanishedAt,
                observation.ReappearedAt,
                observation.PriorEventId,
                cancellationToken);
        }
    }
}
