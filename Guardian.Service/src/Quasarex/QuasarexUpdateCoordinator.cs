using Guardian.Cloud.Quasarex;
using Guardian.Core.Updates;
using Guardian.Service.Updates;
using Microsoft.Extensions.Logging;

namespace Guardian.Service.Quasarex;

/// <summary>
/// Takes an update the cloud offers. Only a newer release that has not failed before is taken; while
/// an allowed remote session is live it waits for a later check. The offer is handed to the updater
/// through <see cref="IUpdateTrigger"/>, which downloads the package and checks its size and SHA-256.
/// </summary>
public sealed class QuasarexUpdateCoordinator
{
    private readonly IUpdateTrigger _trigger;
    private readonly ILogger<QuasarexUpdateCoordinator> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string? _handedOff;

    public QuasarexUpdateCoordinator(IUpdateTrigger trigger, ILogger<QuasarexUpdateCoordinator> logger)
    {
        _trigger = trigger;
        _logger = logger;
    }

    public async Task TryApplyAsync(QuasarexUpdate update, string currentVersion, bool liveSessionActive, CancellationToken cancellationToken)
    {
        if (!ProductVersionStamp.IsUpgrade(update.Version, currentVersion, UpdateVersionFloor.Read())
            || UpdateFailedVersions.Contains(update.Version)
            || string.Equals(_handedOff, update.Version, StringComparison.OrdinalIgnoreCase))
            return;
        if (liveSessionActive)
        {
            _logger.LogInformation("Update {Version} waits: a remote session is allowed right now", update.Version);
            return;
        }
        // One offer at a time; a check-in that arrives meanwhile leaves it to the next one.
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            return;
        try
        {
            var manifest = new UpdateManifest(update.Version.Trim(), update.Url, update.Sha256, update.Size);
            if (await _trigger.TriggerAsync(manifest, currentVersion, cancellationToken).ConfigureAwait(false))
                _handedOff = manifest.Version;
        }
        finally
        {
            _gate.Release();
        }
    }
}
