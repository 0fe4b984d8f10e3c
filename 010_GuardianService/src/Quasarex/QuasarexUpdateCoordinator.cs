using System.Security.Cryptography;
using Guardian.Cloud.Quasarex;
using Guardian.Core.Updates;
using Guardian.Service.Updates;
using Microsoft.Extensions.Logging;

namespace Guardian.Service.Quasarex;

/// <summary>
/// Takes an update the cloud offers. Only a newer release that has not failed before is taken; while
/// an allowed remote session is live it waits for a later check. The package is downloaded and its
/// size and SHA-256 checked against the offer before the updater is started through
/// <see cref="IUpdateTrigger"/>, which downloads and verifies it again for itself.
/// </summary>
public sealed class QuasarexUpdateCoordinator
{
    private readonly IUpdateTrigger _trigger;
    private readonly ILogger<QuasarexUpdateCoordinator> _logger;
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string? _handedOff;

    public QuasarexUpdateCoordinator(IUpdateTrigger trigger, ILogger<QuasarexUpdateCoordinator> logger, HttpClient? http = null)
    {
        _trigger = trigger;
        _logger = logger;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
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
            if (!await PackageMatchesAsync(manifest, cancellationToken).ConfigureAwait(false))
            {
                _logger.LogWarning("Update {Version} refused: the package at {Url} does not match the offered size and SHA-256", manifest.Version, manifest.Url);
                return;
            }
            if (await _trigger.TriggerAsync(manifest, currentVersion, cancellationToken).ConfigureAwait(false))
                _handedOff = manifest.Version;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            _logger.LogWarning(exception, "Update {Version} could not be fetched", update.Version);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<bool> PackageMatchesAsync(UpdateManifest manifest, CancellationToken cancellationToken)
    {
        if (manifest.Size <= 0 || string.IsNullOrWhiteSpace(manifest.Sha256Hex)
            || !Uri.TryCreate(manifest.Url, UriKind.Absolute, out var url) || url.Scheme is not ("https" or "http"))
            return false;
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return false;
        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await body.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // Reading stops as soon as the package runs past the offered size.
            total += read;
            if (total > manifest.Size)
                return false;
            hash.AppendData(buffer, 0, read);
        }
        return total == manifest.Size
            && Convert.ToHexString(hash.GetHashAndReset()).Equals(manifest.Sha256Hex.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
