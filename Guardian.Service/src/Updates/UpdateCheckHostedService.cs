/*
 * Runs for the service's lifetime: each pass fetches a bundle newer than the coordinator's current
 * one, saves it, and swaps it into the coordinator, risk engine and tool matcher, then sleeps. The
 * sleep comes from the client's suggestion, an hour when there is none, clamped to between five
 * minutes and a day. A failed pass is logged and the loop goes on; cancellation ends it.
 */
using Guardian.Core.Abstractions;
using Guardian.Core.Risk;
using Guardian.Service.Monitoring;

namespace Guardian.Service.Updates;

/// <summary>
/// Asks for a newer verified intelligence bundle, saves it and applies it to the coordinator, the
/// risk engine and the remote tool catalog; the next check comes when the cloud suggests.
/// </summary>
public sealed class UpdateCheckHostedService : BackgroundService
{
    private const int DefaultCheckSeconds = 3600;
    /// <summary>
    /// Bounds for the cloud's suggestion: through Math.Clamp, 60 becomes 300 and 200000 becomes
    /// 86400.
    /// </summary>
    private const int MinCheckSeconds = 300;
    private const int MaxCheckSeconds = 86400;

    private readonly ILogger<UpdateCheckHostedService> _logger;
    private readonly IIntelligenceClient _client;
    private readonly IIntelligenceStore _store;
    private readonly ProtectionCoordinator _coordinator;
    private readonly RiskEngine _riskEngine;
    private readonly RemoteToolMatcher _matcher;

    public UpdateCheckHostedService(
        ILogger<UpdateCheckHostedService> logger,
        IIntelligenceClient client,
        IIntelligenceStore store,
        ProtectionCoordinator coordinator,
        RiskEngine riskEngine,
        RemoteToolMatcher matcher)
    {
        _logger = logger;
        _client = client;
        _store = store;
        _coordinator = coordinator;
        _riskEngine = riskEngine;
        _matcher = matcher;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Intelligence update check started (bundle {Version})", _coordinator.CurrentIntelligence.BundleVersion);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // An exception thrown after stopping was requested is not caught and ends
                // ExecuteAsync; any other is logged so the next pass still runs.
                await CheckOnceAsync(stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Intelligence update check failed");
            }

            try
            {
                // Until a reply succeeds, SuggestedNextCheckSeconds is null and the loop waits
                // DefaultCheckSeconds.
                await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(_client.SuggestedNextCheckSeconds ?? DefaultCheckSeconds,
                    MinCheckSeconds, MaxCheckSeconds)), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the wait leaves at once instead of running another check.
                break;
            }
        }
    }

    internal async Task CheckOnceAsync(CancellationToken cancellationToken)
    {
        // The current version is read each pass, so a bundle applied last pass becomes the bar for
        // the next.
        var result = await _client.FetchLatestAsync(_coordinator.CurrentIntelligence.BundleVersion, cancellationToken);
        if (result is null)
            return;
        // The envelope is saved before the text or bundle, and all saves come before the bundle is
        // applied; a throwing save stops the pass before anything is swapped in.
        if (result.Envelope is not null)
            await _store.SaveEnvelopeAsync(result.Envelope, cancellationToken);
        // The verified text is stored as received when present; otherwise the parsed bundle itself
        // is saved.
        if (result.VerifiedSourceText is not null)
            await _store.SaveVerifiedTextAsync(result.VerifiedSourceText, cancellationToken);
        else
            await _store.SaveAsync(result.Bundle, cancellationToken);
        _coordinator.ApplyIntelligenceBundle(result.Bundle);
        _riskEngine.ReplaceFromBundle(result.Bundle);
        _matcher.ReplaceCatalog(result.Bundle);
        _logger.LogInformation("Intelligence bundle {Version} applied", result.Bundle.BundleVersion);
    }
}
