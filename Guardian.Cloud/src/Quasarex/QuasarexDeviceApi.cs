using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Guardian.Cloud.Quasarex;

/// <summary>
/// HTTP client of the account cloud. The base URL comes from <see cref="CloudClientOptions.FromEnvironment"/>
/// (GUARDIAN_CLOUD_MODE=https, GUARDIAN_CLOUD_BASE_URL; plain http only for a loopback host). In
/// file mode no call leaves the machine and every call reports the cloud unreachable. Linked calls
/// carry the device token as a Bearer token.
/// </summary>
public sealed class QuasarexDeviceApi : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads; these options are separate
    /// from CloudJson.Options and carry no string enum converter.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The client itself never times out; each call sets its own deadline in SendAsync, which lets
    /// the long poll run longer than other calls.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly Uri? _baseUrl;
    private readonly TimeSpan _timeout;

    public QuasarexDeviceApi(string productVersion)
    {
        var options = CloudClientOptions.FromEnvironment();
        _timeout = options.RequestTimeout;
        if (string.Equals(options.Mode, "https", StringComparison.OrdinalIgnoreCase)
            && Uri.TryCreate(options.BaseUrl?.TrimEnd('/') + "/", UriKind.Absolute, out var url)
            && (url.Scheme == Uri.UriSchemeHttps || (url.Scheme == Uri.UriSchemeHttp && url.IsLoopback)))
            _baseUrl = url;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Guardian/" + productVersion);
    }

    public Task<QuasarexCall<QuasarexAccountEnvelope>> PreviewAsync(string code, CancellationToken cancellationToken) =>
        SendAsync<QuasarexAccountEnvelope>(HttpMethod.Get, "account?code=" + Uri.EscapeDataString(code), null, null, _timeout, cancellationToken);

    /// <summary>
    /// A null name is sent as an empty string.
    /// </summary>
    public Task<QuasarexCall<QuasarexLinkResult>> LinkAsync(string code, string? name, string appVersion, string osVersion,
        string computerName, CancellationToken cancellationToken, string installId, string? termsVersion) =>
        SendAsync<QuasarexLinkResult>(HttpMethod.Post, "link", null,
            new QuasarexLinkRequest(code, name ?? "", appVersion, osVersion, computerName, installId, termsVersion), _timeout, cancellationToken);

    public Task<QuasarexCall<QuasarexUpdateEnvelope>> CheckUpdateAsync(string appVersion, string channel, string installId, CancellationToken cancellationToken) =>
        SendAsync<QuasarexUpdateEnvelope>(HttpMethod.Get,
            $"update?version={Uri.EscapeDataString(appVersion)}&channel={Uri.EscapeDataString(channel)}&install_id={Uri.EscapeDataString(installId)}",
            null, null, _timeout, cancellationToken);

    public Task<QuasarexCall<QuasarexCheckIn>> CheckInAsync(string token, QuasarexCheckInRequest request, CancellationToken cancellationToken) =>
        SendAsync<QuasarexCheckIn>(HttpMethod.Post, "device/status", token, request, _timeout, cancellationToken);

    public Task<QuasarexCall<QuasarexRequestEnvelope>> CreateRequestAsync(string token, string? ip, string? tool, string? remoteId, CancellationToken cancellationToken) =>
        SendAsync<QuasarexRequestEnvelope>(HttpMethod.Post, "requests", token, new QuasarexConnectionRequestBody(ip, tool, remoteId), _timeout, cancellationToken);

    /// <summary>Long poll: the server holds the reply up to waitSeconds, so the call gets that much more time.</summary>
    public Task<QuasarexCall<QuasarexRequestEnvelope>> WaitRequestAsync(string token, string requestId, int waitSeconds, CancellationToken cancellationToken) =>
        SendAsync<QuasarexRequestEnvelope>(HttpMethod.Get, $"requests/{Uri.EscapeDataString(requestId)}?wait={waitSeconds}", token, null,
            _timeout + TimeSpan.FromSeconds(waitSeconds), cancellationToken);

    public Task<QuasarexCall<JsonElement>> PostEventsAsync(string token, IReadOnlyList<QuasarexEvent> events, CancellationToken cancellationToken) =>
        SendAsync<JsonElement>(HttpMethod.Post, "events", token, events, _timeout, cancellationToken);

    /// <summary>
    /// Intelligence check. The bundle arrives as JSON or as a JSON string; its exact text is kept in
    /// <see cref="QuasarexIntelligenceUpdate.BundleText"/> because the signed hash covers that text.
    /// </summary>
    public async Task<QuasarexCall<QuasarexIntelligenceEnvelope>> CheckIntelligenceAsync(string? token, int currentBundleVersion, CancellationToken cancellationToken)
    {
        var call = await SendAsync<JsonElement>(HttpMethod.Get, $"intelligence?version={currentBundleVersion}", token, null, _timeout, cancellationToken).ConfigureAwait(false);
        // An empty reply parses to a default element whose kind is Undefined, so it takes this
        // path too and is reported as a failure with the original status.
        if (!call.Ok || call.Body.ValueKind != JsonValueKind.Object)
            return new QuasarexCall<QuasarexIntelligenceEnvelope>(false, call.Status, call.Error, call.Message, null, call.Reason, call.PausedSince);
        // Body is a JSON object here, so Deserialize does not return null; the '!' only silences
        // the nullable type.
        var envelope = call.Body.Deserialize<QuasarexIntelligenceEnvelope>(Json)!;
        // The bundle is read from the raw element rather than the typed result so its exact text
        // survives: a string bundle keeps its unescaped content and an object keeps its raw JSON.
        if (envelope.Update is not null && call.Body.GetProperty("update").TryGetProperty("bundle", out var bundle))
            envelope = envelope with
            {
                Update = envelope.Update with
                {
                    BundleText = bundle.ValueKind == JsonValueKind.String ? bundle.GetString()! : bundle.GetRawText(),
                    BundleWasJsonString = bundle.ValueKind == JsonValueKind.String,
                },
            };
        return new QuasarexCall<QuasarexIntelligenceEnvelope>(true, call.Status, null, null, envelope);
    }

    public void Dispose() => _http.Dispose();

    private async Task<QuasarexCall<T>> SendAsync<T>(HttpMethod method, string route, string? token, object? body,
        TimeSpan timeout, CancellationToken cancellationToken)
    {
        // No request is made and no deadline starts when no base URL was accepted.
        if (_baseUrl is null)
            return QuasarexCall<T>.Unreachable("No account cloud is configured (GUARDIAN_CLOUD_MODE is not https).");
        // Linked to the caller's token, so either the caller's cancellation or the per-call
        // deadline stops the request.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // For WaitRequestAsync the deadline is the request timeout plus waitSeconds; with a
        // 30-second timeout and waitSeconds 25 the call gets 55 seconds.
        timeoutSource.CancelAfter(timeout);
        // When the caller's own token is cancelled, the exception propagates instead of being
        // reported as unreachable; exception types outside the filter always propagate.
        try
        {
            // route is relative to _baseUrl and must not start with '/', or it would replace the
            // base path.
            using var request = new HttpRequestMessage(method, new Uri(_baseUrl, route));
            if (!string.IsNullOrWhiteSpace(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body is not null)
                request.Content = JsonContent.Create(body, body.GetType(), options: Json);
            using var response = await _http.SendAsync(request, timeoutSource.Token).ConfigureAwait(false);
            // The body is read under the same deadline, so a slow body also counts as a timeout.
            var text = await response.Content.ReadAsStringAsync(timeoutSource.Token).ConfigureAwait(false);
            // A non-success status returns its body text as the failure detail rather than
            // throwing.
            if (!response.IsSuccessStatusCode)
                return QuasarexCall<T>.Failed((int)response.StatusCode, text);
            // An empty or whitespace body counts as success with a default value: null for
            // reference types, an Undefined JsonElement for JsonElement.
            var parsed = string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text, Json);
            return new QuasarexCall<T>(true, (int)response.StatusCode, null, null, parsed);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested
            && exception is HttpRequestException or OperationCanceledException or JsonException)
        {
            // A timeout, a refused connection or an unreadable reply all count as no answer.
            return QuasarexCall<T>.Unreachable(exception.Message);
        }
    }
}
