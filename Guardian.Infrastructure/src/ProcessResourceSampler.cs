/*
 * Samples the CPU use of running processes across repeated Collect calls on one instance, keyed by
 * PID plus creation ticks so that a reused PID counts as a new process. _previous holds the last
 * CPU reading for each key, and _started records the keys that already produced a start row; both
 * are pruned to the processes seen in the current pass. A process therefore needs two passes
 * before any CPU row can appear. Events reach the store only through IncidentEngine.Replay, under
 * the store's lock, and only if consent still holds at the end of the pass.
 */
using Guardian.Core;
namespace Guardian.Infrastructure;
/// <summary>현재 접근 가능한 프로세스의 CPU 사용률을 연속 두 표본의 차이로 계산합니다.</summary>
public sealed class ProcessResourceSampler
{
    private readonly Dictionary<string, (double Cpu, DateTimeOffset Time)> _previous = [];
    /// <summary>
    /// The result is the average share of all logical processors: 3 CPU-seconds used over 2 s on 4
    /// processors gives 3 / 2 / 4 × 100 = 37.5. It returns null for a non-positive elapsed time or
    /// processor count, or for a CPU counter that went backwards.
    /// </summary>
    public static double? CalculateCpuPercent(double previousCpuSeconds, double currentCpuSeconds, TimeSpan elapsed, int logicalProcessors)
    { if (elapsed.TotalSeconds <= 0 || logicalProcessors <= 0 || currentCpuSeconds < previousCpuSeconds) return null; return Math.Clamp((currentCpuSeconds - previousCpuSeconds) / elapsed.TotalSeconds / logicalProcessors * 100d, 0, 100); }
    private readonly HashSet<string> _started = [];
    /// <summary>
    /// Emits one process_start per execution (exact creation time) and a resource_usage row only for
    /// samples at or above 80 % CPU, so a quiet system does not store one row per process per cycle.
    /// </summary>
    public SensorCapability Collect(GuardianStore db, DeviceInfo device, string bootId, CancellationToken ct)
    {
        var sensor = new SensorCapability { Id = "process_resources", Name = SetupCatalog.SensorName("process_resources"), Status = "limited", DroppedEvents = null };
        if (!OperatingSystem.IsWindows()) { sensor.Status = "unavailable"; sensor.Description = "Windows에서만 지원됩니다."; return sensor; }
        var now = DateTimeOffset.UtcNow; var events = new List<GuardianEvent>(); var seen = new HashSet<string>(); var unavailable = 0;
        // Stored process_start events for this device, grouped by PID, let a sample reuse an
        // existing instance id; a PID with no match yields an empty group.
        var known = db.GetEvents(false, 10_000).Where(x => x.Kind == "process_start" && x.DeviceId == device.DeviceId).ToLookup(x => x.ProcessId);
        foreach (var process in System.Diagnostics.Process.GetProcesses())
            using (process)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var start = new DateTimeOffset(process.StartTime.ToUniversalTime());
                    var image = process.MainModule?.FileName ?? "";
                    if (image.Length == 0) { unavailable++; continue; }
                    var cpu = process.TotalProcessorTime.TotalSeconds;
                    var key = $"{process.Id}/{start.UtcTicks}"; seen.Add(key);
                    // Reuses the instance of a stored start of the same PID, path and creation time (Sysmon or snapshot).
                    var instance = known[process.Id].FirstOrDefault(x => x.Image.Equals(image, StringComparison.OrdinalIgnoreCase) && Math.Abs((x.EventTime - start).TotalMilliseconds) < 1)?.ProcessInstanceId ?? $"{bootId}:sample:{process.Id}:{start.UtcTicks}";
                    // EventId is a hash of the device, key, kind and time, so the same row built
                    // twice gets the same id.
                    GuardianEvent Row(string kind, DateTimeOffset time, string summary, Dictionary<string, string> data) => new() { EventId = IncidentEngine.StableId("sample-", $"{device.DeviceId}/{key}/{kind}/{time.UtcTicks}"), Source = "windows-process-sample", DeviceId = device.DeviceId, BootId = bootId, ProcessId = process.Id, ProcessInstanceId = instance, Image = image, Kind = kind, EventTime = time, IngestTime = now, Summary = EvidenceRedactor.Redact(summary), Data = new(data, StringComparer.OrdinalIgnoreCase) };
                    if (_started.Add(key)) events.Add(Row("process_start", start, $"{Path.GetFileName(image)} 실행 관찰 (PID {process.Id})", new() { ["startTime"] = start.ToString("O") }));
                    // The first sighting of a key only seeds _previous below, so no usage row is
                    // possible for it until the next call.
                    if (_previous.TryGetValue(key, out var previous) && CalculateCpuPercent(previous.Cpu, cpu, now - previous.Time, Environment.ProcessorCount) is double percent && percent >= 80)
                        events.Add(Row("resource_usage", now, $"{Path.GetFileName(image)} CPU 사용률 {percent:0}% 샘플", new() { ["cpuPercent"] = percent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture), ["sampleSeconds"] = (now - previous.Time).TotalSeconds.ToString("0", System.Globalization.CultureInfo.InvariantCulture), ["workingSetBytes"] = process.WorkingSet64.ToString(System.Globalization.CultureInfo.InvariantCulture) }));
                    _previous[key] = (cpu, now);
                }
                catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or UnauthorizedAccessException or NotSupportedException) { unavailable++; }
            }
        // ToList copies the keys first because removing from a dictionary while enumerating it
        // throws.
        foreach (var gone in _previous.Keys.Where(x => !seen.Contains(x)).ToList()) _previous.Remove(gone);
        _started.IntersectWith(seen);
        lock (db.SyncRoot)
        {
            // Settings are reread inside the lock, so consent withdrawn during the scan drops this
            // pass's events, although the sampler state has already advanced.
            var latest = db.GetSettings();
            if (!latest.CollectionEnabled || !SetupCatalog.IsConsented(latest, sensor.Id)) { sensor.Status = "disabled"; sensor.Description = "동의가 철회되어 진행 중 조회 결과를 저장하지 않았습니다."; return sensor; }
            new IncidentEngine(db).Replay(events);
        }
        // EventCount is the number of processes sampled, not the number of rows stored.
        sensor.EventCount = seen.Count; sensor.LastEventAt = now;
        sensor.Description = $"접근 가능한 실행 {seen.Count}개의 CPU·메모리를 표본 조사했습니다. 접근 불가 {unavailable}개. CPU 80% 이상 표본만 저장합니다.";
        return sensor;
    }
}
