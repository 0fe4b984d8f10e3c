using System.Text.Json.Serialization;

namespace Guardian.Cloud.Quasarex;

/// <summary>
/// Members from LeaseStatus onward default to null, so positional construction may omit them.
/// NextCheckInSeconds is a non-nullable int, so a missing field reads as 0, and any delay built
/// from it must handle zero. PcsAllowed and ServerTime stay null when absent.
/// </summary>
public sealed record QuasarexCheckIn(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("device")] QuasarexDevice Device,
    [property: JsonPropertyName("account")] QuasarexAccount Account,
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("trial")] QuasarexTrial Trial,
    [property: JsonPropertyName("pcs_allowed")] int? PcsAllowed,
    [property: JsonPropertyName("rules")] QuasarexRules Rules,
    [property: JsonPropertyName("update")] QuasarexUpdate Update,
    [property: JsonPropertyName("next_checkin_seconds")] int NextCheckInSeconds,
    [property: JsonPropertyName("server_time")] DateTimeOffset? ServerTime,
    [property: JsonPropertyName("lease")] QuasarexLease Lease,
    // v1.3.2: server-authoritative state. `lease_status`
    // mirrors `lease.status` at the top level so an agent that
    // hasn't unpacked the nested object yet still produces the
    // right answer. `protected_until` / `lease_message` make
    // the offline-startup decision drivable without parsing
    // the nested object.
    [property: JsonPropertyName("lease_status")] string LeaseStatus = null,
    [property: JsonPropertyName("protected_until")] DateTimeOffset? ProtectedUntil = null,
    [property: JsonPropertyName("lease_message")] string LeaseMessage = null,
    // v1.4.1: when lease_status == "paused", this carries the
    // operator-actionable explanation (paused_since, human
    // message). Null on every other status — the agent must not
    // assume a sub-object exists for non-paused check-ins.
    [property: JsonPropertyName("protection_paused")] QuasarexProtectionPaused ProtectionPaused = null,
    // v2.5 Rust F4.1: legal terms offered on this heartbeat.
    [property: JsonPropertyName("terms")] QuasarexTerms Terms = null);

/// v1.4.1: the server stamps paused_since on the
/// account whenever the persisted status is "grace" or "expired",
/// and clears it the moment status returns to "protected". The
/// client mirrors this shape into authority.json's
/// server.protection_paused so an offline customer sees *why*
/// they're degraded — not just that they are.
public sealed record QuasarexProtectionPaused(
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("paused_since")] DateTimeOffset? PausedSince,
    [property: JsonPropertyName("message")] string Message);

public sealed record QuasarexDevice(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name);

/// <summary>
/// A rule names a remote-support tool and a caller id within that tool. Both are kept exactly as
/// received, with no normalisation.
/// </summary>
public sealed record QuasarexCallerRule(
    [property: JsonPropertyName("tool")] string Tool,
    [property: JsonPropertyName("remote_id")] string RemoteId);

/// <summary>
/// Either array is null when its field is absent. Nothing here stops one caller from appearing in
/// both lists.
/// </summary>
public sealed record QuasarexCallerLists(
    [property: JsonPropertyName("allowed")] QuasarexCallerRule[] Allowed,
    [property: JsonPropertyName("blocked")] QuasarexCallerRule[] Blocked);
