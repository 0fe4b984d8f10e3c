/*
 * Stores incoming events and derives incidents from them with fixed rules. Replay writes the
 * batch, then runs Evaluate once for each distinct demo flag, device and process instance in it.
 * Evaluate reloads every stored event of that instance, so new events are judged together with
 * earlier ones. It turns rule matches into findings and stops unless at least one medium or high
 * finding exists. Otherwise it scores the findings and upserts an incident whose id is hashed from
 * scope, device and instance, so repeated replays update the same incident.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Guardian.Core;

namespace Guardian.Infrastructure;

/// <summary>Stores events once by EventId and rebuilds one incident per device and process instance from deterministic rules.</summary>
public sealed class IncidentEngine(GuardianStore store)
{
    /// <summary>
    /// These are compared against the lower-cased output of FileName, so entries must be lower
    /// case.
    /// </summary>
    static readonly string[] Shells = ["powershell.exe", "pwsh.exe", "cmd.exe", "wscript.exe", "cscript.exe", "mshta.exe", "rundll32.exe"];
    static readonly string[] OfficeApps = ["winword.exe", "excel.exe", "powerpnt.exe", "outlook.exe", "msaccess.exe"];
    /// <summary>
    /// These are matched as case-insensitive substrings of a path. The last entry covers Unix temp
    /// paths.
    /// </summary>
    static readonly string[] UserPaths = [@"\AppData\", @"\Temp\", @"\Downloads\", "/tmp/"];
    static readonly string[] DroppedKinds = [".exe", ".dll", ".scr", ".ps1", ".bat", ".vbs", ".js"];
    /// <summary>
    /// Compared as exact strings against the destinationPort value.
    /// </summary>
    static readonly string[] PoolPorts = ["3333", "4444", "5555", "7777", "14444"];

    /// <summary>
    /// The id is the prefix followed by the first 32 lower-case hex digits (128 bits) of SHA-256
    /// over the key. The same key always yields the same id.
    /// </summary>
    public static string StableId(string prefix, string key) => prefix + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..32].ToLowerInvariant();

    public void Replay(IEnumerable<GuardianEvent> events)
    {
        // The batch is materialised once because it is read three times: for the insert, the
        // grouping and the demo check.
        var batch = events.ToList();
        // Holding the store lock across insert and evaluation stops other store users from
        // interleaving between them. The store's own locks re-enter.
        lock (store.SyncRoot)
        {
            store.AddEvents(batch);
            // Events with an empty ProcessInstanceId are stored but never evaluated.
            foreach (var group in batch.Where(e => e.ProcessInstanceId.Length > 0).GroupBy(e => (e.IsDemo, e.DeviceId, e.ProcessInstanceId)))
                Evaluate(group.Key.IsDemo, group.Key.DeviceId, group.Key.ProcessInstanceId);
            // The timestamp is written only when no event in the batch is demo. An empty batch
            // also writes it, since All is true for no elements.
            if (batch.All(e => !e.IsDemo)) store.SetValue("live:detection:last-evaluated-at", DateTimeOffset.UtcNow.ToString("O"));
        }
    }

    void Evaluate(bool demo, string device, string instance)
    {
        // Events are read from the store, not the batch, so earlier events of this instance count
        // toward the rules.
        var rows = store.GetProcessEvents(demo, device, instance);
        if (rows.Count == 0) return;
        // This takes the first process_start in time order. With none, the rules that need a start
        // are skipped.
        var start = rows.FirstOrDefault(e => e.Kind == "process_start");
        // Without a start, the image falls back to the last non-empty image seen in the instance.
        var image = start?.Image ?? rows.Select(e => e.Image).LastOrDefault(i => i.Length > 0) ?? "";
        // The parent's image is taken from its own stored events. The parentImage data field is
        // used only when that yields nothing.
        var parentImage = start?.ParentProcessInstanceId is { } parent
            ? store.GetProcessEvents(demo, device, parent).Select(e => e.Image).FirstOrDefault(i => i.Length > 0) : null;
        parentImage ??= start?.Data.GetValueOrDefault("parentImage") ?? "";
        var findings = new List<Finding>();
        void Add(string rule, string title, string severity, IEnumerable<GuardianEvent> evidence)
        {
            var ids = evidence.Select(e => e.EventId).ToList();
            // A rule whose evidence is empty adds no finding.
            if (ids.Count > 0) findings.Add(new Finding { RuleId = rule, Title = title, Severity = severity, EvidenceIds = ids });
        }
        IEnumerable<GuardianEvent> OfKind(string kind) => rows.Where(e => e.Kind == kind);
        string Value(GuardianEvent e, string key) => e.Data.GetValueOrDefault(key) ?? "";

        // For example, excel.exe starting C:\Tools\PowerShell.EXE matches, because FileName
        // lower-cases both names.
        if (start is not null && Shells.Contains(FileName(image)) && OfficeApps.Contains(FileName(parentImage)))
            Add("office_child_shell", "문서 프로그램이 스크립트·명령 셸을 실행", "high", [start]);
        if (start is not null && UserPaths.Any(p => image.Contains(p, StringComparison.OrdinalIgnoreCase)))
            Add("user_path_execution", "사용자 쓰기 가능 경로에서 실행", "low", [start]);
        // targetFilename must end in one of the listed extensions and also contain a user path.
        Add("dropped_executable", "사용자 경로에 실행 가능한 파일 생성", "medium", OfKind("file_create").Where(e =>
            DroppedKinds.Any(x => Value(e, "targetFilename").EndsWith(x, StringComparison.OrdinalIgnoreCase)) && UserPaths.Any(p => Value(e, "targetFilename").Contains(p, StringComparison.OrdinalIgnoreCase))));
        Add("autostart_change", "자동 시작 항목 변경", "medium", OfKind("persistence_change"));
        Add("security_setting_change", "보안 설정 변경", "high", OfKind("security_change"));
        Add("antivirus_detection", "백신 탐지 기록", "high", OfKind("antivirus_detection"));
        // Invariant culture makes "95.5" parse the same on every locale. Values that do not parse
        // are ignored.
        var busy = OfKind("resource_usage").Where(e => double.TryParse(Value(e, "cpuPercent"), NumberStyles.Float, CultureInfo.InvariantCulture, out var cpu) && cpu >= 90).ToList();
        // At least three samples at or above 90% are needed, and they need not be consecutive.
        if (busy.Count >= 3) Add("sustained_high_cpu", "CPU 90% 이상 지속", "medium", busy);
        Add("mining_pool_connection", "채굴 풀 형태의 연결", "high", OfKind("network_connect").Where(e =>
            PoolPorts.Contains(Value(e, "destinationPort")) || Value(e, "protocol").Contains("stratum", StringComparison.OrdinalIgnoreCase)));
        // A connection counts only after a medium or high finding of the same execution.
        var suspicious = findings.Where(f => f.Severity != "low").SelectMany(f => f.EvidenceIds).ToHashSet();
        if (suspicious.Count > 0)
        {
            // Only connections after the earliest suspicious event count. Connections already
            // cited by a finding, such as a mining-pool match, are excluded so they are not
            // counted twice.
            var since = rows.Where(e => suspicious.Contains(e.EventId)).Min(e => e.EventTime);
            Add("connect_after_suspicious", "의심 행위 이후 외부 연결", "medium", OfKind("network_connect").Where(e => e.EventTime > since && !suspicious.Contains(e.EventId)));
        }
        // An instance with only low findings, such as a plain run from Downloads, saves nothing,
        // and any existing incident for it stays as stored.
        if (suspicious.Count == 0) return;

        var id = StableId("inc-", $"{(demo ? "demo" : "live")}/{device}/{instance}");
        // The existing incident is loaded so that fields this method does not set are kept.
        var incident = store.GetIncident(id) ?? new Incident { IncidentId = id, IsDemo = demo, DeviceId = device, ProcessInstanceId = instance };
        // For example, one high (4) plus two medium (2+2) scores 8, which is critical. One medium
        // plus one low scores 3, which is medium.
        var score = findings.Sum(f => f.Severity switch { "high" => 4, "medium" => 2, _ => 1 });
        incident.Image = image;
        incident.Findings = findings;
        incident.Severity = score >= 8 ? "critical" : score >= 4 ? "high" : "medium";
        // This keeps the 500 latest event ids of the whole instance in time order, not just the
        // ids cited by findings.
        incident.EvidenceIds = rows.Select(e => e.EventId).TakeLast(500).ToList();
        incident.LastSeen = rows.Max(e => e.EventTime);
        // The gap list is rebuilt on every run, so gaps that later evidence closes disappear.
        incident.CoverageGaps = [];
        if (start is null) incident.CoverageGaps.Add("프로세스 시작 이벤트가 없어 실행 주체를 확정하지 못했습니다.");
        else if (start.ParentProcessInstanceId is null) incident.CoverageGaps.Add("부모 실행 관계를 확인하지 못했습니다.");
        // The hash check passes if any event of the instance carries either the hashes or the
        // sha256 data key.
        if (!rows.Any(e => e.Data.ContainsKey("hashes") || e.Data.ContainsKey("sha256"))) incident.CoverageGaps.Add("실행 파일 해시가 수집되지 않았습니다.");
        store.SaveIncident(incident);
    }

    /// <summary>
    /// Returns the text after the last backslash or slash, lower-cased. A bare name is returned
    /// whole.
    /// </summary>
    static string FileName(string path) => path[(path.LastIndexOfAny(['\\', '/']) + 1)..].ToLowerInvariant();
}
