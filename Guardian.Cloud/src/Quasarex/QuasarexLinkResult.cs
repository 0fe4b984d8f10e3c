/*
 * JSON reply shapes for System.Text.Json, where each property maps to a snake_case key through its
 * attribute, and the link result nests a lease and a trial record.
 */
using System.Text.Json.Serialization;

namespace Guardian.Cloud.Quasarex;

/// <summary>
/// The last four parameters default to null, so a positional constructor call can leave them out,
/// while the first seven must always be supplied.
/// </summary>
public sealed record QuasarexLinkResult(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("device_token")] string DeviceToken,
    [property: JsonPropertyName("account")] QuasarexAccount Account,
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("trial")] QuasarexTrial Trial,
    [property: JsonPropertyName("lease")] QuasarexLease Lease,
    [property: JsonPropertyName("lease_status")] string? LeaseStatus = null,
    [property: JsonPropertyName("protected_until")] DateTimeOffset? ProtectedUntil = null,
    [property: JsonPropertyName("lease_message")] string? LeaseMessage = null,
    [property: JsonPropertyName("terms")] QuasarexTerms? Terms = null
);

/// <summary>
/// Holds the issue, expiry and grace-expiry times as DateTimeOffset values, which keep their
/// offsets, along with the plan's device limit and a signature string.
/// </summary>
public sealed record QuasarexLease(
    [property: JsonPropertyName("account_id")] string AccountId,
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("install_id")] string InstallId,
    [property: JsonPropertyName("issued_at")] DateTimeOffset IssuedAt,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("grace_expires_at")] DateTimeOffset GraceExpiresAt,
    [property: JsonPropertyName("plan_name")] string PlanName,
    [property: JsonPropertyName("device_limit")] int DeviceLimit,
    [property: JsonPropertyName("signature")] string Signature
);

/// <summary>
/// Started and Ends are nullable, so a trial can carry only its State with either time left null.
/// </summary>
public sealed record QuasarexTrial(
    [property: JsonPropertyName("started")] DateTimeOffset? Started,
    [property: JsonPropertyName("ends")] DateTimeOffset? Ends,
    [property: JsonPropertyName("state")] string State
);
