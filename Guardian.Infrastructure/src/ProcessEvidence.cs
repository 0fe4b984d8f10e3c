/*
 * Picks one process start event as proof of exactly which execution an incident targets, and
 * checks that a process seen now is that same execution. RequireUnambiguousEvidence selects the
 * start event, using HasPreciseStartMetadata, which MatchesStartEvidence also uses to compare a
 * kernel start time against stored evidence. LocalProcessTarget records the chosen execution,
 * round-trips through JSON, and AssertSameExecution compares it with a freshly read target.
 */
using Guardian.Core;
using System.Security.Principal;
using System.Text.Json;

namespace Guardian.Infrastructure;

public sealed class ProcessEvidenceException(string message) : InvalidOperationException(message);

public sealed record LocalProcessTarget(string DeviceId, string ProcessInstanceId, string Image, int ProcessId, DateTimeOffset StartTime, string Sha256, string OwnerSid, int SessionId)
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching, so ToJson and
    /// FromJson must share these options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static LocalProcessTarget FromJson(string value)
        => JsonSerializer.Deserialize<LocalProcessTarget>(value, Json) ?? throw new InvalidOperationException("프로세스 종료 대상 정보가 없습니다.");

    /// <summary>
    /// Accepts only a non-demo process_start whose startTime, parsed in round-trip "O" format,
    /// equals EventTime exactly. Snapshot events also need ticks divisible by 10, meaning whole
    /// microseconds.
    /// </summary>
    private static bool HasPreciseStartMetadata(GuardianEvent evidence)
    {
        if (evidence.Kind != "process_start" || evidence.IsDemo || evidence.EventTime <= DateTimeOffset.UnixEpoch || !evidence.Data.TryGetValue("startTime", out var rawStart) || !DateTimeOffset.TryParseExact(rawStart, "O", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var stamped) || stamped != evidence.EventTime)
            return false;
        return evidence.Source == "windows-process-sample" || (evidence.Source == "windows-process-snapshot" && stamped.UtcTicks % 10 == 0);
    }

    /// <summary>
    /// For a snapshot, kernel ticks 1234567 become 1234560 before comparing. A sample must match to
    /// the tick.
    /// </summary>
    public static bool MatchesStartEvidence(GuardianEvent evidence, DateTimeOffset kernelStart)
    {
        if (!HasPreciseStartMetadata(evidence))
            return false;
        // Resource samples store the exact Windows creation file-time. Snapshot storage truncates to microseconds.
        return evidence.Source == "windows-process-snapshot"
            ? kernelStart.UtcTicks / 10 * 10 == evidence.EventTime.UtcTicks
            : kernelStart == evidence.EventTime;
    }

    public static GuardianEvent RequireUnambiguousEvidence(Incident incident, IEnumerable<GuardianEvent> evidence)
    {
        var rows = evidence.ToList();
        // Every finding's evidence IDs, without duplicates, must each resolve below.
        var references = incident.Findings.SelectMany(finding => finding.EvidenceIds).Distinct(StringComparer.Ordinal).ToList();
        if (incident.IsDemo || string.IsNullOrWhiteSpace(incident.ProcessInstanceId) || references.Count == 0)
            throw new ProcessEvidenceException("종료할 실제 실행을 가리키는 탐지 근거가 없습니다.");
        foreach (var reference in references)
        {
            var matches = rows.Where(item => item.EventId == reference).ToList();
            // An ID matching zero or several rows, or a row from another device or instance,
            // rejects the whole incident.
            if (matches.Count != 1 || matches[0].IsDemo || matches[0].DeviceId != incident.DeviceId || matches[0].ProcessInstanceId != incident.ProcessInstanceId)
                throw new ProcessEvidenceException("탐지 근거에 여러 실행이 섞였거나 사건 주체와 일치하지 않습니다. 실행 계열 중 임의의 실행을 종료하지 않습니다. 정확한 실행 하나에 연결된 새 사건을 사용하세요.");
        }
        var starts = rows.Where(item => !item.IsDemo && item.Kind == "process_start" && item.DeviceId == incident.DeviceId && item.ProcessInstanceId == incident.ProcessInstanceId).ToList();
        var candidates = starts.Where(HasPreciseStartMetadata).ToList();
        // A sample is preferred over a snapshot because it keeps full tick precision.
        var start = candidates.OrderBy(item => item.Source == "windows-process-sample" ? 0 : 1).FirstOrDefault()
            ?? throw new ProcessEvidenceException("정밀한 OS 생성 시각 근거가 없습니다. 프로세스 스냅샷 또는 자원 센서에서 이 실행을 새로 관측해야 합니다. 로그 발생 시각만으로는 종료하지 않습니다.");
        // Dividing by 10 compares all candidates at microsecond precision, so a snapshot and a
        // sample of the same start agree.
        if (candidates.Select(item => item.EventTime.UtcTicks / 10).Distinct().Skip(1).Any())
            throw new ProcessEvidenceException("같은 실행으로 기록된 OS 생성 시각이 서로 일치하지 않습니다.");
        // This checks every start for this instance, including imprecise ones, not only the
        // candidates.
        if (starts.Any(item => item.ProcessId != start.ProcessId || !string.Equals(item.Image, start.Image, StringComparison.OrdinalIgnoreCase)) ||
            !string.Equals(incident.Image, start.Image, StringComparison.OrdinalIgnoreCase))
            throw new ProcessEvidenceException("사건과 시작 근거가 서로 다른 프로세스를 가리킵니다.");
        return start;
    }

    /// <summary>
    /// Every field must match, and only Image ignores case.
    /// </summary>
    public void AssertSameExecution(LocalProcessTarget actual)
    {
        if (ProcessId != actual.ProcessId || StartTime != actual.StartTime || SessionId != actual.SessionId ||
            OwnerSid != actual.OwnerSid || DeviceId != actual.DeviceId || ProcessInstanceId != actual.ProcessInstanceId ||
            !string.Equals(Image, actual.Image, StringComparison.OrdinalIgnoreCase) || Sha256 != actual.Sha256)
            throw new InvalidOperationException("승인한 프로세스 실행·파일·사용자·세션이 현재 대상과 일치하지 않습니다.");
    }
}
public sealed record LocalProcessStopResult(bool Success, bool MutationAttempted, string Verification);
