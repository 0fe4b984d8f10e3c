using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Guardian.Cloud.Quasarex;



/// <summary>
/// A completed HTTP exchange with the Quasarex service: did it succeed, the HTTP status
/// code (0 when we never reached the server), any service error text, and the parsed
/// body on success. A failed reply may also carry a <see cref="Reason"/> and the time
/// protection was paused.
/// </summary>
public sealed record QuasarexCall<T>(bool Ok, int Status, string? Error, string? Message, T? Body,
                                    string? Reason = null,
                                    DateTimeOffset? PausedSince = null)
{
    /// <summary>True when the dealer simply has not linked this install (HTTP 401).</summary>
    public bool NotLinked => Status == 401
                             && string.Equals(Error, "not_linked", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the Quasarex service could not be reached at all (no HTTP response). Kept on
    /// the call so callers can distinguish "the service is unreachable" from
    /// "this install is NOT LINKED with the service".
    /// </summary>
    public bool UnreachableServer => Status == 0;

    /// <summary>
    /// Status 0 is what makes UnreachableServer true. The "unreachable" error text never matches
    /// "not_linked" or "protection_paused".
    /// </summary>
    public static QuasarexCall<T> Unreachable(string message) =>
        new(false, Status: 0, Error: "unreachable", Message: message, Body: default);

    /// <summary>
    /// True when the service deliberately paused protection for this install
    /// (HTTP 403 with <c>error = "protection_paused"</c>).
    /// </summary>
    public bool ProtectionPaused => Status == 403
                                    && string.Equals(Error, "protection_paused",
                                                     StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The status is stored unchanged, so a caller passing 0 here would also read as unreachable.
    /// </summary>
    public static QuasarexCall<T> Failed(int status, string text)
    {
        string? error = null, message = null;
        string? reason = null;
        DateTimeOffset? pausedSince = null;
        try
        {
            // A blank body is parsed as "{}" so it raises no JsonException. Every field then stays
            // null and the call still counts as a failure.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
            // NotLinked and ProtectionPaused compare this value case-insensitively. An
            // object-valued error reads as null, so neither flag is set.
            if (doc.RootElement.TryGetProperty("error", out var e))
                error = ReadReplyString(e);
            if (doc.RootElement.TryGetProperty("message", out var m))
                message = ReadReplyString(m);
            if (doc.RootElement.TryGetProperty("reason", out var r))
                reason = ReadReplyString(r);
            // A paused_since that is not a string, or that DateTimeOffset.TryParse rejects, is
            // left null rather than discarding the other fields.
            if (doc.RootElement.TryGetProperty("paused_since", out var ps)
                && ps.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(ps.GetString(), out var pausedAt))
                pausedSince = pausedAt;
        }
        catch (JsonException)
        {
            // The body is not JSON, for example a plain-text or HTML error page. The raw text is
            // kept as the message. Error stays null, so NotLinked and ProtectionPaused are both
            // false.
            message = string.IsNullOrWhiteSpace(text) ? null : text;
        }
        // Ok is always false and Body is always default on this path.
        return new QuasarexCall<T>(false, status, error, message, default, reason, pausedSince);
    }

    /// <summary>
    /// Normalise a server reply cell to a string / short text. Some validation
    /// rejections carry cells as a JSON <i>object</i>; reading those
    /// cells with GetString() throws InvalidOperationException, so they yield null.
    /// </summary>
    private static string? ReadReplyString(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.String                        => el.GetString(),
        JsonValueKind.Number                        => el.GetRawText(),
        JsonValueKind.True                          => "true",
        JsonValueKind.False                         => "false",
        _                                           => null,
    };
}

/// <summary>Body for <c>POST /link</c>.</summary>
public sealed record QuasarexLinkRequest(
    [property: JsonPropertyName("code")]           string  Code,
    [property: JsonPropertyName("name")]           string  Name,
    [property: JsonPropertyName("app_version")]    string  AppVersion,
    [property: JsonPropertyName("os_version")]     string  OsVersion,
    [property: JsonPropertyName("computer_name")]  string  ComputerName,
    [property: JsonPropertyName("install_id")]     string  InstallId,
    [property: JsonPropertyName("terms_version")]  string? TermsVersion = null);

/// <summary>The posted terms version + URL (<c>GET /terms</c> body).</summary>
public sealed record QuasarexTerms(
    [property: JsonPropertyName("version")] string  Version,
    [property: JsonPropertyName("url")]     string? Url);

/// <summary>Dealer account details — the account settings screen.</summary>
public sealed record QuasarexAccount(string? Name, string? Email, string? Phone = null);

/// <summary>The <c>{ ok, account }</c> envelope of read-only <c>GET /account</c>.</summary>
public sealed record QuasarexAccountEnvelope(
    [property: JsonPropertyName("ok")]      bool              Ok,
    [property: JsonPropertyName("account")] QuasarexAccount?   Account,
    [property: JsonPropertyName("terms")]   QuasarexTerms?     Terms = null);
