/*
 * Holds a pause span plus the readers for removal requests. A PauseWindow is built by Make,
 * written through FileContents and read back by Parse, which accepts exactly what FileContents
 * produces. ApprovedRequest pulls the approved object out of a poll response. RemovalRequestInfo
 * reduces a stored request object to a single state. Both read string fields through the shared
 * Str helper and return null rather than throw on malformed JSON.
 */
using System.Text;

namespace Guardian.Core;

// Plain text: start and end in epoch seconds, separated by whitespace.
public sealed record PauseWindow(long Start, long End)
{
    public const int MaxHours = 720;

    /// <summary>
    /// The span is half-open: with Start 100 and End 200, now 199 is running and now 200 has ended,
    /// so the two checks never both hold.
    /// </summary>
    public bool IsRunning(long now) => now >= Start && now < End;
    public bool HasEnded(long now)  => now >= End;

    public string FileContents => $"{Start} {End}";

    public static PauseWindow? Parse(string? text)
    {
        var p = (text ?? "").Split(new[] { ' ', '\t', '\r', '\n' },
                                   StringSplitOptions.RemoveEmptyEntries);
        // Two tokens are required, both must be integers, and End must be strictly after Start,
        // else the result is null, so "5 5" and "9 3" are rejected.
        return p.Length == 2 && long.TryParse(p[0], out var s)
                             && long.TryParse(p[1], out var e) && e > s
            ? new PauseWindow(s, e) : null;
    }

    /// <summary>
    /// Hours must be 1 to 720, else null, and a negative delay counts as zero. With now 1000, hours
    /// 2 and delay 1, Start is 4600 and End is 11800.
    /// </summary>
    public static PauseWindow? Make(long now, int hours, int delayHours)
        => hours is < 1 or > MaxHours
            ? null
            : new PauseWindow(now + Math.Max(0, delayHours) * 3600L,
                              now + Math.Max(0, delayHours) * 3600L + (long)hours * 3600L);
}

// The poll's {"approved": ...} object, typed.
public sealed record ApprovedRequest(string Id, string Kind, string? Proof,
                                     int? DisableHours, bool Immediate)
{
    public static ApprovedRequest? FromPoll(string json)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("approved", out var o)
                    || o.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
            var id = Str(o, "id");
            if (string.IsNullOrEmpty(id)) return null;
            // Kind falls back to an empty string. disable_hours is null unless it is a JSON number
            // that fits an int. immediate is true only for the literal true, not the string
            // "true".
            return new(
                id,
                Str(o, "kind") ?? "",
                Str(o, "proof"),
                o.TryGetProperty("disable_hours", out var h) && h.ValueKind == System.Text.Json.JsonValueKind.Number
                   && h.TryGetInt32(out var hh) ? hh : (int?)null,
                o.TryGetProperty("immediate", out var im) && im.ValueKind == System.Text.Json.JsonValueKind.True);
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    // Internal, not private: RemovalRequestInfo.FromState needs the same
    // reader, and two copies of a return-null-on-blank helper is how parsers
    // drift apart.
    internal static string? Str(System.Text.Json.JsonElement o, string k)
        => o.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : null;
}

// The slice of the stored request state the settings surface reads back.
public sealed class RemovalRequestInfo
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";

    public string State { get; set; } = "";
    public string? Reason { get; set; }
    public string? DecidedAt { get; set; }

    public int? DisableHours { get; set; }

    /// <summary>
    /// Only pending and approved count as in progress; applied, failed, rejected, refused and
    /// expired do not.
    /// </summary>
    public bool InFlight => State is "pending" or "approved";

    public static RemovalRequestInfo? FromState(string json, DateTimeOffset now)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("request", out var o)
                    || o.ValueKind != System.Text.Json.JsonValueKind.Object) return null;

            var outcome   = ApprovedRequest.Str(o, "outcome");
            var dr        = ApprovedRequest.Str(o, "device_result");
            // A missing or unparsable expires_at leaves expired false. Without a device result,
            // any outcome other than approved, such as denied, reads as refused, and an approved
            // request past its expiry reads as expired.
            bool expired = System.DateTimeOffset.TryParse(ApprovedRequest.Str(o, "expires_at"), out var dl) && dl <= now;

            // The device's own result wins over the remote outcome.
            string state = dr == "rejected" ? "rejected"
                         : dr == "applied"  ? "applied"
                         : dr == "failed"   ? "failed"
                         : outcome == "approved" ? (expired ? "expired" : "approved")
                         : outcome != null       ? "refused"
                         : expired               ? "expired" : "pending";

            return new RemovalRequestInfo
            {
                Id    = ApprovedRequest.Str(o, "id")   ?? "",
                Kind  = ApprovedRequest.Str(o, "kind") ?? "",
                State = state, Reason = ApprovedRequest.Str(o, "reason"), DecidedAt = ApprovedRequest.Str(o, "decided_at"),
                DisableHours = o.TryGetProperty("disable_hours", out var h) && h.ValueKind == System.Text.Json.JsonValueKind.Number
                   && h.TryGetInt32(out var hh) ? hh : (int?)null,
            };
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
