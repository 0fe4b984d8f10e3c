/*
 * Fetches intelligence bundles for the update-check loop. FetchLatestAsync reads the device token
 * on every call, asks the cloud, then falls back on failure, reports the bundle current when no
 * update is offered, or rebuilds the signed envelope and lets IntelligenceBundleCrypto accept it.
 * SuggestedNextCheckSeconds keeps the interval from the last successful reply for the caller's
 * scheduling.
 */
using Guardian.Cloud.Quasarex;
using Guardian.Core.Abstractions;
using Guardian.Core.Intelligence;

namespace Guardian.Service.Quasarex;

/// <summary>
/// Intelligence updates from the account cloud. A bundle is offered only when its signature verifies
/// and it is newer than the current one. While the cloud cannot be asked (no link, unreachable, refused)
/// the fallback client, when given, answers instead.
/// </summary>
public sealed class QuasarexIntelligenceClient : IIntelligenceClient
{
    private readonly QuasarexDeviceApi _api;
    private readonly Func<string?> _token;
    private readonly IIntelligenceClient? _fallback;
    private readonly Action<string> _onWarning;
    private readonly Action<string> _onInfo;
    /// <summary>
    /// Set at construction and cleared by the first fetch, so at most one call can ever throw on a
    /// 401.
    /// </summary>
    private bool _throwIfFirstFetchUnauth;

    public QuasarexIntelligenceClient(QuasarexDeviceApi api, Func<string?> token, IIntelligenceClient? fallback,
        Action<string> onWarning, Action<string> onInfo, bool throwIfFirstFetchUnauth)
    {
        _api = api;
        _token = token;
        _fallback = fallback;
        _onWarning = onWarning;
        _onInfo = onInfo;
        _throwIfFirstFetchUnauth = throwIfFirstFetchUnauth;
    }

    /// <summary>
    /// Null until a reply succeeds; failed calls return before it is set, so they leave the
    /// previous value in place.
    /// </summary>
    public int? SuggestedNextCheckSeconds { get; private set; }

    public async Task<IntelligenceFetchResult?> FetchLatestAsync(int currentBundleVersion, CancellationToken cancellationToken)
    {
        // A missing or blank token skips the network and is treated like an unreachable cloud, so
        // the fallback answers.
        var token = _token();
        var call = string.IsNullOrWhiteSpace(token)
            ? QuasarexCall<QuasarexIntelligenceEnvelope>.Unreachable("This PC is not linked.")
            : await _api.CheckIntelligenceAsync(token, currentBundleVersion, cancellationToken).ConfigureAwait(false);
        // Only the first fetch may throw on a refused token; later ones fall back.
        var throwIfUnauth = _throwIfFirstFetchUnauth;
        // Cleared before the result is inspected, so a first call that succeeds, or fails with
        // another status, still uses up the one chance to throw.
        _throwIfFirstFetchUnauth = false;
        if (!call.Ok || call.Body is null)
        {
            // Only a 401 on the first call throws; any other status, or a 401 later on, is logged
            // and handed to the fallback, or gives null when there is none.
            if (throwIfUnauth && call.Status == 401)
                throw new UnauthorizedAccessException("The account cloud refused the device token for intelligence updates.");
            _onWarning($"Intelligence check failed (status {call.Status}: {call.Error ?? call.Message})");
            return _fallback is null ? null : await _fallback.FetchLatestAsync(currentBundleVersion, cancellationToken).ConfigureAwait(false);
        }
        SuggestedNextCheckSeconds = call.Body.NextCheckSeconds;
        var update = call.Body.Update;
        // No update in the reply means the caller's version is current, so null tells the caller
        // to change nothing.
        if (update is null)
        {
            _onInfo($"Intelligence bundle {currentBundleVersion} is current");
            return null;
        }
        var envelope = IntelligenceSignedEnvelope.FromParts(update.BundleVersion, update.GeneratedAt, update.Sha256,
            update.Signature, update.BundleText, update.KeyId);
        // requireNewer rejects even a correctly signed bundle that is not newer, for example an
        // offered 12 when current is 12.
        if (!IntelligenceBundleCrypto.TryAcceptEnvelope(envelope, currentBundleVersion, requireNewer: true, out var bundle, out var reason))
        {
            _onWarning($"Intelligence bundle {update.BundleVersion} refused: {reason}");
            return null;
        }
        _onInfo($"Intelligence bundle {update.BundleVersion} verified");
        // The raw text and envelope travel with the parsed bundle so the caller can persist
        // exactly what was signed.
        return new IntelligenceFetchResult(bundle!, envelope.BundleText, envelope, call.Body.NextCheckSeconds);
    }
}
