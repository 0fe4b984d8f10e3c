using System.Text.Json.Serialization;

namespace Guardian.Cloud.Quasarex;

/// <summary>Access-Request policy — Quasarex's rules shape.</summary>
public sealed record QuasarexRules(
    [property: JsonPropertyName("whitelist")] string[]? Whitelist,
    [property: JsonPropertyName("blocked")] string[]? Blocked,
    [property: JsonPropertyName("callers")] QuasarexCallerLists? Callers,
    [property: JsonPropertyName("strikes")] int Strikes);

/// <summary>Quasarex's Access Request envelope: <c>{ok, request}</c>.</summary>
public sealed record QuasarexRequestEnvelope(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("request")] QuasarexConnectionRequest Request);

/// <summary>The body a client sends to create an Access Request — Quasarex's snake_case is <c>remote_id</c>.</summary>
public sealed record QuasarexConnectionRequestBody(
    [property: JsonPropertyName("ip")] string? Ip,
    [property: JsonPropertyName("tool")] string? Tool,
    [property: JsonPropertyName("remote_id")] string? RemoteId);

/// <summary>A Quasarex Access Request — Quasarex's JSON wire shape, <c>{id, status, always, reason, ip, tool, …}</c>.</summary>
public sealed record QuasarexConnectionRequest(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("always")] bool Always,
    [property: JsonPropertyName("reason")] string? Reason,
    [property: JsonPropertyName("ip")] string? Ip,
    [property: JsonPropertyName("tool")] string? Tool,
    [property: JsonPropertyName("created_at")] DateTimeOffset? CreatedAt,
    [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt,
    [property: JsonPropertyName("decided_at")] DateTimeOffset? DecidedAt,
    [property: JsonPropertyName("signature")] string? Signature = null,
    [property: JsonPropertyName("remote_id")] string? RemoteId = null);

/// <summary>A Quasarex audit event — its <c>kind</c> with optional request, caller and detail data.</summary>
public sealed record QuasarexEvent(
    [property: JsonPropertyName("kind")] string? Kind,
    [property: JsonPropertyName("request_id")] string? RequestId = null,
    [property: JsonPropertyName("ip")] string? Ip = null,
    [property: JsonPropertyName("tool")] string? Tool = null,
    [property: JsonPropertyName("remote_id")] string? RemoteId = null,
    [property: JsonPropertyName("occurred_at")] DateTimeOffset? OccurredAt = null,
    [property: JsonPropertyName("detail")] Dictionary<string, string>? Detail = null);
