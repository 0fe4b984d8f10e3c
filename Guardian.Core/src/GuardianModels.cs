/*
 * Strips sensitive substrings from free-text evidence and defines the plain data classes for
 * events, investigation reports, devices, settings, proposed actions and sensor setup operations.
 * EvidenceRedactor.Redact first caps the input length, then runs a fixed chain of source-generated
 * regexes in which each pass works on the previous pass's output. ActionSafety reads an
 * ActionRecord's demo flag, playbook id and state string to decide whether a network block still
 * needs a verified rollback. The model classes hold no logic beyond their default values.
 */
using System.Text.RegularExpressions;

namespace Guardian.Core;

public static partial class EvidenceRedactor
{
    /// <summary>
    /// Null becomes "" and empty is returned unchanged. Any other input passes through eight
    /// replacements in a fixed order, and each pass sees the placeholders left by earlier ones: an
    /// email inside a URL query is already "[email]" when UrlQuery runs.
    /// </summary>
    public static string Redact(string value)
    {
        if (string.IsNullOrEmpty(value)) return value ?? "";
        // Truncation happens before any pattern runs, so regex work stays bounded. A 20000-char
        // input keeps its first 16384 chars plus " [truncated]".
        var result = value.Length > 16384 ? value[..16384] + " [truncated]" : value;
        result = HomePath().Replace(result, @"C:\Users\[user]");
        result = Email().Replace(result, "[email]");
        // "$1" puts back the captured "Bearer " prefix, so "Bearer abc.def" becomes "Bearer
        // [secret]".
        result = Bearer().Replace(result, "$1[secret]");
        result = Cookie().Replace(result, "$1[secret]");
        result = SecretAssignment().Replace(result, "$1[secret]");
        result = UrlCredentials().Replace(result, "$1[credentials]@");
        result = ApiKey().Replace(result, "[api-key]");
        result = UrlQuery().Replace(result, "$1[redacted]");
        return result;
    }

    /// <summary>
    /// Any drive letter matches, but the replacement always writes "C:". The profile folder name
    /// ends at a backslash, whitespace or quote, so "D:\Users\ann\x" becomes "C:\Users\[user]\x".
    /// </summary>
    [GeneratedRegex(@"[A-Za-z]:\\Users\\[^\\\s""']+", RegexOptions.IgnoreCase)] private static partial Regex HomePath();
    [GeneratedRegex(@"\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b", RegexOptions.IgnoreCase)] private static partial Regex Email();
    [GeneratedRegex(@"(\bBearer\s+)[A-Za-z0-9._~+/=-]+", RegexOptions.IgnoreCase)] private static partial Regex Bearer();
    /// <summary>
    /// The keyword may be preceded by "-", "--" or "/" and followed by ":", "=" or whitespace. A
    /// value is either a quoted string or a run up to whitespace, "&amp;", "," or ";". For example,
    /// "--password=hunter2" becomes "--password=[secret]".
    /// </summary>
    [GeneratedRegex(@"((?:--?|/)?(?:password|passwd|pwd|token|api[_-]?key|secret|authorization|access[_-]?key)\s*(?:[:=]|\s)\s*)(?:""[^""]*""|'[^']*'|[^\s&,;]+)", RegexOptions.IgnoreCase)] private static partial Regex SecretAssignment();
    /// <summary>
    /// Everything after the header name up to the line end is replaced, so all cookie pairs on that
    /// line go together.
    /// </summary>
    [GeneratedRegex(@"(\b(?:Cookie|Set-Cookie)\s*:\s*)[^\r\n]+", RegexOptions.IgnoreCase)] private static partial Regex Cookie();
    [GeneratedRegex(@"(\b[a-z][a-z0-9+.-]*://)[^/@\s]+:[^/@\s]+@", RegexOptions.IgnoreCase)] private static partial Regex UrlCredentials();
    /// <summary>
    /// This pattern has no IgnoreCase option, so "akia…" in lower case is not matched.
    /// </summary>
    [GeneratedRegex(@"\b(?:sk-[A-Za-z0-9_-]{12,}|AKIA[A-Z0-9]{16})\b")] private static partial Regex ApiKey();
    [GeneratedRegex(@"(https?://[^\s?""']+\?)[^\s""']+", RegexOptions.IgnoreCase)] private static partial Regex UrlQuery();
}

public class GuardianEvent
{
    public string SchemaVersion { get; set; } = "1.0";
    public string EventId { get; set; } = "";
    public string Source { get; set; } = "";
    public string SourceVersion { get; set; } = "1.0";
    public DateTimeOffset EventTime { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset IngestTime { get; set; } = DateTimeOffset.UtcNow;
    public string DeviceId { get; set; } = "";
    public string BootId { get; set; } = "";
    public string ProcessInstanceId { get; set; } = "";
    public string? ParentProcessInstanceId { get; set; }
    public string Image { get; set; } = "";
    public int ProcessId { get; set; }
    public string Kind { get; set; } = "";
    public string Summary { get; set; } = "";
    /// <summary>
    /// Keys are compared ignoring case, so "Path" and "path" address the same entry.
    /// </summary>
    public Dictionary<string,string> Data { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool IsDemo { get; set; }
}

public class ObservedFact { public string Text { get; set; } = ""; public List<string> EvidenceIds { get; set; } = new(); }
public class Hypothesis { public string Explanation { get; set; } = ""; public string Kind { get; set; } = "benign"; public List<string> EvidenceIds { get; set; } = new(); }
public class ThreatMatch
{
    public string Provider { get; set; } = "";
    public string Status { get; set; } = "unavailable";
    public string Indicator { get; set; } = "";
    public string SourceReference { get; set; } = "";
    public DateTimeOffset QueriedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
}
public class InvestigationReport
{
    public string Status { get; set; } = "local_only";
    public string Provider { get; set; } = "local";
    public string Model { get; set; } = "deterministic-rules-v1";
    public string Summary { get; set; } = "";
    public List<ObservedFact> ObservedFacts { get; set; } = new();
    public List<Hypothesis> Hypotheses { get; set; } = new();
    public List<string> MissingEvidence { get; set; } = new();
    public List<ThreatMatch> ThreatMatches { get; set; } = new();
    public List<string> RecommendedPlaybookIds { get; set; } = new();
    public string Uncertainty { get; set; } = "";
    public DateTimeOffset CompletedAt { get; set; }
    public List<string> Citations { get; set; } = new();
}

public class DeviceInfo
{
    public string DeviceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string OsVersion { get; set; } = "";
    public string AgentVersion { get; set; } = "0.3.0";
    public DateTimeOffset LastSeen { get; set; } = DateTimeOffset.UtcNow;
    public bool IsDemo { get; set; }
    public List<SensorCapability> Sensors { get; set; } = new();
    public List<HardwareComponent> Hardware { get; set; } = new();
}

public class GuardianSettings
{
    public string Mode { get; set; } = "Observe";
    public bool CollectionEnabled { get; set; }
    public int RetentionHours { get; set; } = 72;
    public int MaxStorageMb { get; set; } = 512;
    public int DailyAiLimit { get; set; } = 20;
    public bool CloudConsent { get; set; }
    public bool SafetySwitch { get; set; } = true;
    public Dictionary<string,bool> SensorPreferences { get; set; } = new();
}

public class ActionRecord
{
    public string ActionId { get; set; } = "";
    public string IncidentId { get; set; } = "";
    public string PlaybookId { get; set; } = "";
    /// <summary>
    /// The default "proposed" is not in ActionSafety's state list, so a new record never requires a
    /// verified rollback.
    /// </summary>
    public string State { get; set; } = "proposed";
    public string TargetIdentity { get; set; } = "";
    public string PlanHash { get; set; } = "";
    public string Reason { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset? ApprovedAt { get; set; }
    public string? Verification { get; set; }
    public bool IsDemo { get; set; }
}
/// <summary>
/// The method returns true only for a non-demo record with exactly that playbook id and one of the
/// listed state strings. Comparisons are exact and case-sensitive, so any other spelling yields
/// false.
/// </summary>
public static class ActionSafety
{
    // A block that may have been applied must not be abandoned merely because its
    // approval TTL elapsed.
    public static bool RequiresVerifiedNetworkRollback(ActionRecord action) =>
        !action.IsDemo && action.PlaybookId == "PB_NETWORK_BLOCK_01" && action.State is
        "succeeded" or "executing" or "verifying" or "completed" or "partial" or
        "authorized" or "rollback_requested" or "rollback_failed" or "verification_required";
}

public class SetupOperation
{
    public string OperationId { get; set; } = "";
    public string SensorId { get; set; } = "";
    public string OperationKind { get; set; } = "";
    public bool Enable { get; set; } = true;
    /// <summary>
    /// New operations start in "approved" rather than a pending state.
    /// </summary>
    public string State { get; set; } = "approved";
    public string RequestedBySid { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset? ApprovedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public string ConsentText { get; set; } = "";
    public bool AcceptLicense { get; set; }
    public string? Verification { get; set; }
    public string? Error { get; set; }
}
