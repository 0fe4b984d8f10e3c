/*
 * Takes a point-in-time list of running Windows processes from WMI and turns each row with an
 * unambiguous identity into a process_start event. ReadAsync lets only one query run at a time,
 * runs ReadWindows on the thread pool and limits how long the caller waits. ReadWindows collects
 * rows, either for every process or for one process plus its parent. Normalize assigns instance
 * identities by matching earlier snapshot or sysmon events, then links parents. The result reports
 * how many rows were observed and how many produced no event.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Management;
using System.Runtime.Versioning;
using Guardian.Core;
namespace Guardian.Infrastructure;
public sealed record ProcessSnapshotRow(int ProcessId, int ParentProcessId,
DateTimeOffset? CreatedAt, string Image, string? CommandLine);
public sealed record ProcessSnapshotResult(List<GuardianEvent> Events, int ObservedCount, int UnavailableCount,
bool Truncated, DateTimeOffset ObservedAt);
public static class WindowsProcessSnapshotCollector
{
    /// <summary>
    /// Row cap shared by both queries in single-process mode; reaching it sets the truncated flag
    /// and stops enumeration.
    /// </summary>
    const int MaximumRows = 4096;
    /// <summary>
    /// Single permit that the background task releases, not the caller, so a caller that stops
    /// waiting leaves it held until the WMI work actually ends.
    /// </summary>
    static readonly SemaphoreSlim QueryGate = new(1, 1);
    public static async Task<ProcessSnapshotResult> ReadAsync(string deviceId, string bootId,
        IReadOnlyList<GuardianEvent> knownEvents, CancellationToken ct, int? processId = null)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // Null means all processes; zero or negative ids are rejected.
        if (processId is <= 0) throw new ArgumentOutOfRangeException(nameof(processId));
        ct.ThrowIfCancellationRequested();
        // A zero wait means a concurrent caller fails immediately instead of queuing behind a
        // running query.
        if (!await QueryGate.WaitAsync(0, ct))
            throw new TimeoutException("A previous bounded WMI request is still completing.");
        // The task gets CancellationToken.None so its delegate always starts; a task cancelled
        // before it started would never reach the finally block and would leave the gate held for
        // good.
        var task = Task.Run(() =>
        {
            try
            {
                if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
                return ReadWindows(deviceId, bootId, knownEvents, processId, ct);
            }
            finally { QueryGate.Release(); }
        }, CancellationToken.None);
        try
        {
            // The 12-second limit is longer than the 10-second deadline inside ReadWindows, so the
            // inner TimeoutException normally fires first; a timeout or cancellation here leaves
            // the task running.
            return await task.WaitAsync(TimeSpan.FromSeconds(12), ct);
        }
        catch
        {
            // Reads the abandoned task's Exception so a later fault is marked as observed rather
            // than left unobserved.
            _ = task.ContinueWith(failed => failed.Exception,
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            throw;
        }
    }
    [SupportedOSPlatform("windows")]
    static ProcessSnapshotResult ReadWindows(string deviceId, string bootId,
        IReadOnlyList<GuardianEvent> knownEvents, int? processId,
        CancellationToken ct)
    {
        var observedAt = DateTimeOffset.UtcNow;
        // Checked once per returned row, so a single slow WMI call can run past it until the next
        // row arrives.
        var deadline = observedAt.AddSeconds(10);
        var rows = new List<ProcessSnapshotRow>();
        var truncated = false;
        void Query(int? selected)
        {
            // No user race text can become SQL syntax: the only filter is an integer after checked conversion.
            var predicate = selected is { } pid ? " WHERE ProcessId=" + pid.ToString(CultureInfo.InvariantCulture) : "";
            using var searcher = new ManagementObjectSearcher(
                "SELECT ProcessId,ParentProcessId,CreationDate,ExecutablePath,CommandLine FROM Win32_Process" + predicate)
            { Options = new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(5), ReturnImmediately = true,
                Rewindable = false } };
            using var all = searcher.Get();
            foreach (ManagementObject win32 in all)
            {
                // Disposes each WMI object once its values have been copied into a row.
                using var _dispose = win32;
                ct.ThrowIfCancellationRequested();
                if (DateTimeOffset.UtcNow >= deadline)
                    throw new TimeoutException("Local process enumeration exceeded its deadline.");
                // Checked before adding, so the list holds at most MaximumRows entries.
                if (rows.Count >= MaximumRows) { truncated = true; break; }
                DateTimeOffset? created = null;
                try
                {
                    // A CIM datetime containing '*' has unspecified fields and is skipped; an
                    // unparseable one throws ArgumentException and leaves the start time null.
                    if (win32["CreationDate"] is string raw && !raw.Contains('*'))
                        created = new DateTimeOffset(ManagementDateTimeConverter.ToDateTime(raw).ToUniversalTime());
                }
                catch (ArgumentException) { }
                // A missing path becomes an empty string, and Normalize then drops the row.
                rows.Add(new ProcessSnapshotRow(
                    Convert.ToInt32(win32["ProcessId"], CultureInfo.InvariantCulture),
                    Convert.ToInt32(win32["ParentProcessId"], CultureInfo.InvariantCulture),
                    created, win32["ExecutablePath"]?.ToString() ?? "",
                    win32["CommandLine"]?.ToString()));
            }
        }
        Query(processId);
        if (processId is { } target)
        {
            // Include ancestry only for local provenance. The parent is never selected without its own row.
            var self = rows.FirstOrDefault(x => x.ProcessId == target);
            // The second query appends the parent's row to the same list so Normalize can link it;
            // a process that lists itself as parent is not queried twice.
            if (self?.ParentProcessId is > 0 and var parent && parent != target) Query(parent);
        }
        var snapshotEvents = Normalize(rows, deviceId, bootId, knownEvents, observedAt, processId);
        // In single-process mode only the target's row counts, so the parent row does not inflate
        // the totals; with 300 rows and 290 events, 10 are reported unavailable.
        var observed = rows.Count(x => processId is not { } wanted || x.ProcessId == wanted);
        return new ProcessSnapshotResult(
            snapshotEvents, observed, observed - snapshotEvents.Count, truncated, observedAt);
    }
    /// <summary>Converts a WMI snapshot to the canonical event/advisory shape. Unavailable or race-ambiguous parent
    /// identity is explicit; the independent child's stable instance remains correlatable by PID, path, and start.</summary>
    public static List<GuardianEvent> Normalize(IReadOnlyList<ProcessSnapshotRow> rows, string deviceId, string bootId,
        IReadOnlyList<GuardianEvent> knownEvents, DateTimeOffset observedAt, int? processId = null)
    {
        // Deterministic from device, PID and creation ticks, so the same running process yields
        // the same event id on every snapshot; it is called only on rows whose start time is
        // known.
        string SnapshotEventId(ProcessSnapshotRow row) =>
            IncidentEngine.StableId("snapshot-", $"{deviceId}/{row.ProcessId}/{row.CreatedAt!.Value.UtcTicks}");
        // Reused PIDs and multiple Sysmon creates for one PID are genuine identity ambiguity. Preserve unknowns.
        var uniquePids = rows.Where(row => row.ProcessId > 0 && row.CreatedAt is { } at
            && at <= observedAt.AddSeconds(1) && at > DateTimeOffset.UnixEpoch
            && !string.IsNullOrWhiteSpace(row.Image))
            .GroupBy(x => x.ProcessId).Where(x => x.Count() == 1).Select(x => x.Single())
            .ToDictionary(x => x.ProcessId);
        var knownByPid = knownEvents.Where(x => !x.IsDemo && x.DeviceId == deviceId && x.Kind == "process_start")
            .ToLookup(x => x.ProcessId);
        var instances = new Dictionary<int, (string Id, string BootId, string Confidence)>();
        foreach (var row in uniquePids.Values)
        {
            // Identity priority: an earlier snapshot event with the same id; otherwise sysmon
            // starts with the same PID, a case-insensitively equal image and a start within 1 ms,
            // adopted only if they share exactly one instance and boot pair; otherwise a new id
            // built from the current boot. The confidence label records which branch was taken.
            var known = knownByPid[row.ProcessId].FirstOrDefault(x => x.Source == "windows-process-snapshot"
                && x.EventId == SnapshotEventId(row));
            var samePath = knownByPid[row.ProcessId].Where(x => x.Source == "sysmon"
                && x.Image.Equals(row.Image, StringComparison.OrdinalIgnoreCase)
                && Math.Abs((x.EventTime - row.CreatedAt!.Value).TotalMilliseconds) < 1).ToList();
            var samePathInstances = samePath.GroupBy(x => (x.ProcessInstanceId, x.BootId)).ToList();
            instances[row.ProcessId] = known is not null
                ? (known.ProcessInstanceId, known.BootId, "stable_snapshot_identity")
                : samePathInstances.Count == 1
                    ? (samePathInstances[0].Key.ProcessInstanceId, samePathInstances[0].Key.BootId,
                        "sysmon_pid_path_start_time_match")
                : ($"{bootId}:snapshot:{row.ProcessId}:{row.CreatedAt!.Value.UtcTicks}",
                    bootId, samePathInstances.Count > 1 ? "ambiguous_sysmon_match_kept_separate" : "pid_path_creation_time");
        }
        var events = new List<GuardianEvent>();
        // Instances were built for every unique row, so the parent lookup works even when only one
        // process's event is emitted.
        foreach (var row in uniquePids.Values.Where(x => processId is not { } wanted || x.ProcessId == wanted))
        {
            var instance = instances[row.ProcessId];
            var startTime = row.CreatedAt!.Value.ToUniversalTime();
            string? parentInstance = null;
            var data = ProcessCommandMetadata.Inspect(row.Image, row.CommandLine);
            data["startTime"] = startTime.ToString("O");
            data["observedAt"] = observedAt.ToUniversalTime().ToString("O");
            data["observation"] = "already_running_snapshot";
            data["identityConfidence"] = instance.Confidence;
            data["parentProcessId"] = row.ParentProcessId.ToString(CultureInfo.InvariantCulture);
            data["parentIdentity"] = "unavailable_or_reused_pid";
            // Linking needs a different, unique parent PID created no later than the child and on
            // the same boot. A child started at 10:00:05 links to a parent started at 10:00:00,
            // but not to one started at 10:01, which points to a reused PID.
            if (row.ParentProcessId != row.ProcessId && uniquePids.TryGetValue(row.ParentProcessId, out var parent)
                && parent.CreatedAt <= row.CreatedAt && instances[parent.ProcessId].BootId == instance.BootId)
            {
                parentInstance = instances[parent.ProcessId].Id;
                data["parentIdentity"] = "observed_parent_created_no_later_than_child";
                data["parentStartTime"] = parent.CreatedAt!.Value.ToUniversalTime().ToString("O");
            }
            events.Add(new GuardianEvent
            {
                EventId = SnapshotEventId(row), DeviceId = deviceId, BootId = instance.BootId,
                Source = "windows-process-snapshot", SourceVersion = "1.0", ProcessId = row.ProcessId,
                ProcessInstanceId = instance.Id, ParentProcessInstanceId = parentInstance, Image = row.Image,
                Kind = "process_start", EventTime = startTime, IngestTime = observedAt,
                Summary = EvidenceRedactor.Redact($"{row.Image.Replace('\\', '/').Split('/').Last()} 현재 실행 관찰 (PID {row.ProcessId}, 시작 시각 확인; 명령 인자 미보관)"),
                Data = data,
            });
        }
        // Ordering by time and then by ordinal id makes the output order deterministic for equal
        // start times.
        return events.OrderBy(x => x.EventTime).ThenBy(x => x.EventId, StringComparer.Ordinal).ToList();
    }
}
