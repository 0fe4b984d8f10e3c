/*
 * Collects local Windows telemetry into a GuardianStore, but only when collection is enabled in
 * settings. CollectOnceAsync allows one run at a time behind a semaphore. On Windows it walks each
 * sensor ID from SetupCatalog, rechecks consent for each one and builds a SensorCapability status
 * per sensor. Inventory sensors reuse a one-minute cache, process sensors are keyed to the newest
 * boot, and event sensors read event log channels from a cursor persisted per sensor. Event XML is
 * turned into GuardianEvent objects by NormalizeXml and passed to IncidentEngine.Replay before the
 * cursor is saved, and each run ends by saving the device and pruning the store.
 */
namespace Guardian.Infrastructure;

using System.Diagnostics.Eventing.Reader;
using System.Runtime.Versioning;
using System.Xml;
using System.Xml.Linq;
using Guardian.Core;

public sealed class WindowsCollector
{
    GuardianStore db;
    /// <summary>
    /// Single-slot gate: only one collection run executes at a time, and db.Prune at the end of a
    /// run happens inside it.
    /// </summary>
    readonly SemaphoreSlim _poll = new(1, 1);
    /// <summary>
    /// Sampler kept for the collector's lifetime, so any state it holds carries over between runs.
    /// </summary>
    readonly ProcessResourceSampler _resources = new();
    /// <summary>
    /// Event IDs from the latest process snapshot that were already replayed by this instance. The
    /// set lives in memory only, so after a restart it is empty and the next snapshot replays
    /// everything.
    /// </summary>
    readonly HashSet<string> _snapshotCompleted = [];
    const string Sysmon = "Microsoft-Windows-Sysmon/Operational";
    const string Defender = "Microsoft-Windows-Windows Defender/Operational";
    /// <summary>
    /// The store is the only dependency; settings, cursors, device records and audit entries all go
    /// through it.
    /// </summary>
    public WindowsCollector(GuardianStore store) => db = store;
    public async Task CollectOnceAsync(CancellationToken ct)
    {
        // Consent is checked before the semaphore is taken, so a disabled collector fails fast
        // instead of queuing.
        if (!db.GetSettings().CollectionEnabled)
        {
            throw new InvalidOperationException("Local collection requires explicit consent in settings.");
        }
        // Read-only SQLite snapshots must not race with prune/audit deletions.
        await _poll.WaitAsync(ct);
        try
        {
            // Off Windows, nothing is read; the device is saved with a single "unavailable"
            // Windows sensor entry.
            if (!OperatingSystem.IsWindows()) { RecordUnsupported(); return; }
            // The platform check is repeated inside the lambda so the call to the Windows-only
            // method is guarded in the code that makes it. Task.Run keeps the blocking event-log
            // and WMI reads off the caller's thread.
            await Task.Run(() => { if (OperatingSystem.IsWindows()) CollectWindows(ct); }, ct);
        }
        finally { _poll.Release(); }
    }
    /// <summary>
    /// Generates the local device ID once, as "device-" plus a 32-hex-digit GUID, and stores it.
    /// Every later call returns the stored value.
    /// </summary>
    string DeviceId()
    {
        var existing = db.GetValue("device:local-id");
        if (existing is not null) return existing;
        var id = "device-" + Guid.NewGuid().ToString("N");
        db.SetValue("device:local-id", id);
        return id;
    }
    public DeviceInfo EnsureDevice()
    {
        // When a device with the local ID already exists, its hardware list and agent version are
        // refreshed and it is saved again. Otherwise a new record is created from the machine name
        // and OS version.
        var device = db.GetDevices(false).FirstOrDefault(x => x.DeviceId == DeviceId());
        if (device is not null)
        {
            device.Hardware = SetupCatalog.GetInventory(db);
            device.AgentVersion = "0.3.0";
            db.SaveDevice(device);
            return device;
        }
        device = new DeviceInfo { DeviceId = DeviceId(), Name = Environment.MachineName, OsVersion = Environment.OSVersion.ToString(), AgentVersion = "0.3.0" };
        db.SaveDevice(device);
        return device;
    }
    /// <summary>
    /// Overwrites the device's sensor list with the single unsupported entry; Hardware and LastSeen
    /// are not set here.
    /// </summary>
    void RecordUnsupported() => db.SaveDevice(new DeviceInfo { DeviceId = DeviceId(), Name = Environment.MachineName, OsVersion = Environment.OSVersion.ToString(), Sensors = [new() { Id = "windows", Name = "Windows Event Log", Status = "unavailable", Description = "Windows telemetry is available on Windows only."}] });
    [SupportedOSPlatform("windows")]
    void CollectWindows(CancellationToken ct)
    {
        // EnsureDevice has already saved the device, so it exists in the store even if a later
        // step throws.
        var device = EnsureDevice();
        var settings = db.GetSettings();
        device.Name = Environment.MachineName;
        device.OsVersion = Environment.OSVersion.ToString();
        device.LastSeen = DateTimeOffset.UtcNow;
        device.AgentVersion = "0.3.0";
        // The System log is read only when a consented event sensor needs it.
        var boots = settings.SensorPreferences.Any(x => x.Value && !x.Key.StartsWith("inventory_", StringComparison.Ordinal))
            ? ReadBoots() : [];
        // The sensor list is rebuilt from scratch on every run, so a sensor skipped this run shows
        // no stale status.
        device.Sensors = [];
        foreach (var id in SetupCatalog.SensorIds)
        {
            ct.ThrowIfCancellationRequested();
            // Settings are reloaded for each sensor, so consent withdrawn mid-run marks the
            // remaining sensors "disabled" without reading them.
            var latest = db.GetSettings();
            if (!latest.CollectionEnabled || !SetupCatalog.IsConsented(latest, id))
            {
                device.Sensors.Add(new SensorCapability { Id = id, Name = SetupCatalog.SensorName(id), Status = "disabled", Description = "이 항목의 개별 수집 동의가 없거나 수집이 중지되어 읽지 않았습니다."});
                continue;
            }
            if (id.StartsWith("inventory_", StringComparison.Ordinal))
            {
                try
                {
                    var existing = System.Text.Json.JsonSerializer.Deserialize<List<HardwareComponent>>(db.GetValue("live:inventory:" + id) ?? "[]", GuardianStore.Json) ?? [];
                    // The cached inventory is reused while its newest ObservedAt is under a minute
                    // old. For example, cached at 10:00:30 and checked at 10:01:00, it is kept;
                    // checked at 10:01:31, HardwareInventory.Collect runs again.
                    var components = existing.Count > 0 && existing.Max(x => x.ObservedAt) > DateTimeOffset.UtcNow.AddMinutes(-1) ? existing : HardwareInventory.Collect(id, ct);
                    db.SetValue("live:inventory:" + id, System.Text.Json.JsonSerializer.Serialize(components, GuardianStore.Json));
                    device.Sensors.Add(new SensorCapability { Id = id, Name = SetupCatalog.SensorName(id), Status = "limited", Description = $"이 PC에서 {components.Count}개 장치·항목 메타데이터를 조회했습니다. 접근 불가·비노출 장치까지 보장하지 않습니다. 콘텐츠·외부 장치는 수집하지 않았습니다.", EventCount = components.Count, LastEventAt = components.Count > 0 ? components.Max(x => x.ObservedAt) : DateTimeOffset.UtcNow });
                }
                catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException) { device.Sensors.Add(new SensorCapability { Id = id, Name = SetupCatalog.SensorName(id), Status = e is UnauthorizedAccessException ? "permission_denied" : "unavailable", Description = "로컬 장치 정보 조회 실패: " + e.GetType().Name }); }
                continue;
            }
            // ReadBoots always returns at least one time, so boots[0] below is safe. Because the
            // list is sorted newest first, boots[0] is the current boot.
            if (boots.Count == 0) boots = ReadBoots();
            if (id == "process_snapshot")
                device.Sensors.Add(CollectSnapshot(device, "boot-" + boots[0].ToUnixTimeSeconds(), ct));
            else if (id == "process_resources")
                device.Sensors.Add(_resources.Collect(db, device, "boot-" + boots[0].ToUnixTimeSeconds(), ct));
            else
            {
                // Every sysmon_ ID maps to the Sysmon channel. The other event IDs map to their
                // own channels, and an unknown ID gets an empty channel and is skipped without a
                // status entry.
                var channel = id.StartsWith("sysmon_", StringComparison.Ordinal) ? Sysmon : id switch { "defender_events" => Defender, "security_process" => "Security", "powershell_events" => "Microsoft-Windows-PowerShell/Operational", _ => "" };
                if (channel.Length > 0) device.Sensors.Add(ReadChannel(channel, id, device, boots, ct));
            }
        }
        // Hardware is reloaded after the loop so it includes any inventory just written under the
        // live:inventory: keys.
        device.Hardware = SetupCatalog.GetInventory(db);
        // A fixed "threat" entry is always appended as disabled, because this collector performs
        // no external reputation lookups.
        device.Sensors.Add(new SensorCapability { Id = "threat", Name = "외부 평판 조회 (별도 조사)", Status = "disabled", Description = "이 수집기는 외부 평판을 조회하지 않습니다. 조사 결과의 알려진 위협 탭에서 별도 조회 상태를 확인하세요."});
        db.SaveDevice(device);
        db.Prune();
    }
    /// <summary>
    /// Takes a process snapshot through WMI, replays new executions into IncidentEngine and reports
    /// the result as a SensorCapability. Failures other than cancellation and out-of-memory end up
    /// in Status and Description, not in an exception.
    /// </summary>
    SensorCapability CollectSnapshot(DeviceInfo device, string bootId, CancellationToken ct)
    {
        var sensor = new SensorCapability { Id = "process_snapshot", Name = SetupCatalog.SensorName("process_snapshot"), Status = "limited", DroppedEvents = null };
        try
        {
            // Stored events are captured before the snapshot (the call is asked for 10,000). They
            // show which snapshot events are already durable in the store.
            var before = db.GetEvents(false, 10_000);
            // Read WMI metadata off-lock; only the store update runs under the store lock.
            var snapshot = WindowsProcessSnapshotCollector.ReadAsync(device.DeviceId, bootId, before, ct).GetAwaiter().GetResult();
            // Consent is checked again under the store lock, so results are thrown away if consent
            // was withdrawn while WMI was being read.
            lock (db.SyncRoot)
            {
                var latest = db.GetSettings();
                if (!latest.CollectionEnabled || !SetupCatalog.IsConsented(latest, sensor.Id))
                {
                    sensor.Status = "disabled";
                    sensor.Description = "동의가 철회되어 진행 중 조회 결과를 저장하지 않았습니다.";
                    return sensor;
                }
                var durableIds = before.Select(x => x.EventId).ToHashSet(StringComparer.Ordinal);
                // An event is skipped only if it was replayed by this instance and is also in the
                // stored events. If either is missing, it is replayed again.
                var replay = snapshot.Events.Where(x => !_snapshotCompleted.Contains(x.EventId) || !durableIds.Contains(x.EventId)).ToList();
                new IncidentEngine(db).Replay(replay);
                // The set is trimmed to the current snapshot before the new IDs are added, so
                // processes that have disappeared drop out and the set never outgrows one
                // snapshot.
                _snapshotCompleted.IntersectWith(snapshot.Events.Select(x => x.EventId));
                foreach (var item in snapshot.Events) _snapshotCompleted.Add(item.EventId);
                sensor.EventCount = snapshot.Events.Count;
                sensor.LastEventAt = snapshot.ObservedAt;
                sensor.Description = $"이번 조회에서 실행 {snapshot.Events.Count}개를 확인했습니다. 경로·시작 시각 접근 불가 또는 경합 {snapshot.UnavailableCount}개. 같은 실행은 중복 저장하지 않습니다. 표시 시각은 마지막 스냅샷 시각입니다. 명령 인자·인코딩 본문은 보관하지 않습니다. 짧은 실행·종료·보호 프로세스는 놓칠 수 있습니다." + (snapshot.Truncated ? " 4,096개 조회 상한에 도달해 일부 실행이 생략되었습니다." : "");
            }
        }
        catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException)
        {
            // Security exceptions count as permission problems; everything else reports the sensor
            // as unavailable.
            sensor.Status = e is UnauthorizedAccessException or System.Security.SecurityException ? "permission_denied" : "unavailable";
            sensor.Description = "읽기 전용 프로세스 스냅샷을 완료하지 못했습니다: " + e.GetType().Name + ". WMI 지연·권한·공급자 상태를 확인하세요.";
        }
        return sensor;
    }
    [SupportedOSPlatform("windows")]
    List<DateTimeOffset> ReadBoots()
    {
        var boots = new List<DateTimeOffset>();
        try
        {
            // Reads Kernel-General event 12 records from the System log, newest first, and treats
            // their creation times as boot times. At most 64 are taken.
            var query = new EventLogQuery("System", PathType.LogName, "*[System[Provider[@Name='Microsoft-Windows-Kernel-General'] and EventID=12]]") { ReverseDirection = true };
            using var reader = new EventLogReader(query);
            for (var i = 0; i < 64; i++)
            {
                using var entry = reader.ReadEvent();
                if (entry is null) break;
                if (entry.TimeCreated is { } t) boots.Add(new DateTimeOffset(t.ToUniversalTime()));
            }
        }
        catch (Exception e) when (e is EventLogException or UnauthorizedAccessException or System.Security.SecurityException) { }
        if (boots.Count == 0)
        {
            // Boot estimate is the current time minus Environment.TickCount64 milliseconds of
            // uptime.
            var estimate = DateTimeOffset.UtcNow.AddMilliseconds(-Environment.TickCount64);
            // Preserve one sensible identity across restarts unless the host actually rebooted.
            if (DateTimeOffset.TryParse(db.GetValue("live:boot-estimate"), out var stored) && Math.Abs((stored - estimate).TotalMinutes) < 5) estimate = stored;
            db.SetValue("live:boot-estimate", estimate.ToString("O"));
            boots.Add(estimate);
        }
        // Newest first; callers rely on boots[0] being the latest boot.
        return boots.OrderDescending().ToList();
    }
    [SupportedOSPlatform("windows")]
    SensorCapability ReadChannel(string channel, string id, DeviceInfo device, List<DateTimeOffset> boots, CancellationToken ct)
    {
        // Reads new records from one event log channel through the saved cursor, normalizes and
        // replays them, and stores the advanced cursor. The status starts as "limited" and is
        // changed only by the checks and failures below.
        var sensor = new SensorCapability { Id = id, Name = SetupCatalog.SensorName(id), Status = "limited", Description = "동의한 기존 로그만 읽습니다. 공급자 필터·비활성 이벤트·이전 손실량은 완전히 검증할 수 없습니다."};
        sensor.DroppedEvents = null;
        var cursorKey = "live:cursor:" + id;
        // With no stored cursor, "{}" gives an empty cursor with RecordId 0, which means "read
        // from the retention window".
        var cursor = System.Text.Json.JsonSerializer.Deserialize<Cursor>(db.GetValue(cursorKey) ?? "{}", GuardianStore.Json) ?? new();
        try
        {
            using var configuration = new EventLogConfiguration(channel);
            if (!configuration.IsEnabled)
            {
                sensor.Status = "disabled";
                sensor.Description = "로그 채널이 비활성 상태입니다. Guardian은 설정을 변경하지 않습니다.";
                return sensor;
            }
            // The channel's oldest record number and its latest record are used to check that the
            // saved cursor still falls within the log.
            var logInfo = EventLogSession.GlobalSession.GetLogInformation(channel, PathType.LogName);
            using (var latest = new EventLogReader(new EventLogQuery(channel, PathType.LogName) { ReverseDirection = true }))
            using (var entry = latest.ReadEvent())
            {
                var latestRecordId = entry?.RecordId;
                if (!IsCursorWithinLog(cursor.RecordId, latestRecordId, logInfo.OldestRecordNumber))
                {
                    sensor.Description += " 이전 커서가 로그 범위 밖입니다. 로그 초기화 또는 덮어쓰기로 증거 공백이 있습니다.";
                    db.Audit("collector", "sensor.gap", id, "Event log cursor no longer exists; resuming available records. Historical loss quantity is unknown.");
                    // Resetting to 0 makes the query below fall back to the retention-time window.
                    cursor.RecordId = 0;
                }
            }
            // The saved record's ID and time must still match, which catches a log that was
            // cleared and refilled past the same record number.
            if (cursor.RecordId > 0 && cursor.RecordTime is { } savedEventTime)
            {
                using var identity = new EventLogReader(new EventLogQuery(channel, PathType.LogName, $"*[System[EventRecordID={cursor.RecordId}]]"));
                using var saved = identity.ReadEvent();
                if (!CursorMatches(cursor.RecordId, savedEventTime, saved?.RecordId, saved?.TimeCreated is { } savedTime ? new DateTimeOffset(savedTime.ToUniversalTime()) : null))
                {
                    db.Audit("collector", "sensor.gap", id, "Saved record identity no longer matches; log was replaced, cleared or overwritten. Available retention window will replay safely.");
                    cursor.RecordId = 0;
                    sensor.Description += " 저장한 로그 레코드가 변경되거나 소실되었습니다. 보존 범위를 다시 읽습니다.";
                }
            }
            var oldest = DateTimeOffset.UtcNow.AddHours(-db.GetSettings().RetentionHours);
            // oldest comes from UtcNow, so its offset is zero and the literal Z in the format is
            // accurate. With RetentionHours 24, the floor is 24 hours before now.
            var floor = oldest.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
            var selection = SelectionForSensor(id);
            // A cursor reads only records after it; without one, every record in retention is
            // read.
            var window = cursor.RecordId > 0 ? $"EventRecordID > {cursor.RecordId}" : $"TimeCreated[@SystemTime >= '{floor}']";
            var query = new EventLogQuery(channel, PathType.LogName, $"*[System[{selection} and {window}]]");
            using var reader = new EventLogReader(query);
            var engine = new IncidentEngine(db);
            var processed = new List<GuardianEvent>();
            long maxRecord = cursor.RecordId;
            DateTimeOffset? maxTime = cursor.RecordTime;
            int read = 0;
            // At most 512 records per run. read equals 512 only if the loop never hit a null entry
            // or a consent break.
            for (; read < 512; read++)
            {
                ct.ThrowIfCancellationRequested();
                var active = db.GetSettings();
                // Consent is checked before every record, so withdrawal stops reading after the
                // current event.
                if (!active.CollectionEnabled || !SetupCatalog.IsConsented(active, id)) { sensor.Description += " 수집 동의가 철회되어 읽기를 중지했습니다."; break; }
                using var entry = reader.ReadEvent();
                if (entry is null) break;
                // Record 255 is only noted here; NormalizeXml gives it no kind, so it is not
                // stored as an event.
                if (entry.Id == 255) sensor.Description += " Sysmon 내부 오류 이벤트가 기록되었습니다. 공급자 상태를 확인하세요.";
                GuardianEvent? normalized;
                try { normalized = Normalize(entry, channel, device.DeviceId, boots); }
                catch (Exception e) when (e is XmlException or InvalidDataException or ArgumentException)
                {
                    normalized = null;
                    sensor.Description += " 형식이 잘못된 이벤트 한 건을 건너뛰었습니다. 감사 기록을 확인하세요.";
                    // Record ID and source event ID are scalar metadata; raw XML/XPath text may contain secrets.
                    db.Audit("collector", "sensor.invalid_event", id, $"Skipped malformed record {entry.RecordId}; source event {entry.Id}. No untrusted XML or field content logged.");
                }
                if (normalized is not null) processed.Add(normalized);
                // The cursor advances past skipped and filtered records too, so they are not read
                // again next run.
                maxRecord = entry.RecordId ?? maxRecord;
                maxTime = entry.TimeCreated is { } created ? new DateTimeOffset(created.ToUniversalTime()) : (DateTimeOffset?)null;
            }
            // Replay runs before the cursor is saved. If it throws, the cursor stays where it was
            // and the batch is read again next run.
            engine.Replay(processed);
            // Count accumulates across runs, so EventCount reports the total normalized events for
            // the sensor, not just this batch.
            cursor.Count += processed.Count;
            if (processed.Count > 0) cursor.LastEventAt = processed.Max(x => x.EventTime);
            cursor.RecordId = maxRecord; cursor.RecordTime = maxTime;
            db.SetValue(cursorKey, System.Text.Json.JsonSerializer.Serialize(cursor, GuardianStore.Json));
            if (read == 512) sensor.Description += " 수집 배치 제한에 도달했습니다. 다음 주기에 이어서 읽습니다.";
            sensor.EventCount = cursor.Count; sensor.LastEventAt = cursor.LastEventAt;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException)
        {
            sensor.Status = "permission_denied"; sensor.Description = "현재 사용자는 로그를 읽을 권한이 없습니다. 권한을 자동 변경하지 않습니다.";
        }
        catch (EventLogNotFoundException) { sensor.Status = "unavailable"; sensor.Description = "로그 채널이 존재하지 않습니다. 센서를 설치하거나 구성하지 않았습니다."; }
        catch (EventLogException e) { sensor.Status = (e.HResult & 0xffff) == 5 ? "permission_denied" : "unavailable"; sensor.Description = "로그 읽기에 실패했습니다. Windows 오류 코드: " + (e.HResult & 0xffff); }
        catch (IOException e) { sensor.Status = "limited"; sensor.Description = "저장소 또는 입력 제한으로 수집이 중단되었습니다. " + EvidenceRedactor.Redact(e.Message); }
        return sensor;
    }
    [SupportedOSPlatform("windows")]
    GuardianEvent? Normalize(EventRecord entry, string channel, string deviceId, List<DateTimeOffset> boots) =>
        NormalizeXml(entry.ToXml(), channel, deviceId, boots);
    /// <summary>
    /// True for a fresh cursor (0). Otherwise the latest record must be at or past the saved ID,
    /// and the oldest retained record must be no later than saved+1. For example, saved 100 with
    /// oldest 101 passes, oldest 102 fails, and latest 90 fails.
    /// </summary>
    public static bool IsCursorWithinLog(long savedRecordId, long? latestRecordId, long? oldestRecordId) =>
        savedRecordId == 0 || (latestRecordId is { } latest && latest >= savedRecordId && (oldestRecordId is not { } oldest || oldest <= savedRecordId + 1));
    /// <summary>
    /// Matches only when the record IDs are equal and the saved time exists and is equal; a missing
    /// saved time never matches.
    /// </summary>
    public static bool CursorMatches(long savedRecordId, DateTimeOffset? savedTime, long? observedRecordId, DateTimeOffset? observedTime) =>
        savedRecordId == observedRecordId && savedTime.HasValue && savedTime == observedTime;
    /// <summary>
    /// XPath event ID filter for each event sensor; any other ID throws ArgumentException.
    /// </summary>
    public static string SelectionForSensor(string id) => id switch
    {
        "sysmon_process" => "(EventID=1 or EventID=5 or EventID=255)",
        "sysmon_network" => "(EventID=3)",
        "sysmon_dns" => "(EventID=22)",
        "sysmon_file" => "(EventID=11)",
        "sysmon_registry" => "(EventID=12 or EventID=13 or EventID=14)",
        "defender_events" => "(EventID=1116 or EventID=1117 or EventID=1118 or EventID=5001 or EventID=5007 or EventID=5010 or EventID=5012 or EventID=5013)",
        "security_process" => "(EventID=4688 or EventID=4689)",
        "powershell_events" => "(EventID=4103 or EventID=4104)",
        _ => throw new ArgumentException("Unsupported event sensor.")
    };
    /// <summary>
    /// Parses one event's XML into a GuardianEvent, or returns null for events outside the
    /// collected kinds. Missing System metadata, a non-numeric EventID or EventRecordID, or a
    /// missing TimeCreated throws InvalidDataException.
    /// </summary>
    public static GuardianEvent? NormalizeXml(string eventXml, string channel, string deviceId, IReadOnlyList<DateTimeOffset> boots)
    {
        if (eventXml.Length > 256 * 1024) throw new InvalidDataException("Event XML exceeds 256 KiB.");
        // Size is checked both before and during parsing, with DTDs prohibited and no resolver, so
        // oversized or entity-laden input fails instead of expanding.
        using var reader = XmlReader.Create(new StringReader(eventXml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 256 * 1024 });
        var document = XDocument.Load(reader);
        var system = document.Root?.Elements().FirstOrDefault(x => x.Name.LocalName == "System") ?? throw new InvalidDataException("Event System metadata is missing.");
        if (!int.TryParse(Field("EventID"), out var eventId)) throw new InvalidDataException("Event ID is missing.");
        var recordId = Field("EventRecordID");
        if (!long.TryParse(recordId, out _)) throw new InvalidDataException("Event record identity is missing.");
        if (!DateTimeOffset.TryParse(system.Elements().FirstOrDefault(x => x.Name.LocalName == "TimeCreated")?.Attribute("SystemTime")?.Value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var eventTime)) throw new InvalidDataException("Event timestamp is missing.");
        eventTime = eventTime.ToUniversalTime();
        bool IsAtOrBeforeEventTime(DateTimeOffset x) => x <= eventTime;
        // Data elements are keyed by their Name attribute, or "value" when it is unnamed. On
        // duplicate names the first one wins, and lookups ignore case.
        var fields = document.Descendants().Where(x => x.Name.LocalName == "Data")
            .GroupBy(x => x.Attribute("Name")?.Value ?? "value")
            .ToDictionary(x => x.Key, x => x.First().Value, StringComparer.OrdinalIgnoreCase);
        // Sysmon's UtcTime replaces the record time as the event time when it parses. The boot
        // choice below compares against that time too, since IsAtOrBeforeEventTime reads
        // eventTime when it is called.
        if (DateTimeOffset.TryParse(DataValue("UtcTime"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var sourceTime)) eventTime = sourceTime.ToUniversalTime();
        // Keep the process identity bounded to the newest boot at or before this event.
        var bootTime = boots.Where(IsAtOrBeforeEventTime).OrderDescending().FirstOrDefault();
        // An event older than every known boot gets "boot-history-unknown". For example, with
        // boots [10:00, 08:00], an event at 09:00 maps to 08:00, and one at 07:00 maps to unknown.
        var bootId = bootTime == default ? "boot-history-unknown" : "boot-" + bootTime.ToUnixTimeSeconds();
        var sysmon = channel == Sysmon;
        var procGuid = DataValue("ProcessGuid");
        // The event ID is a stable hash of device, channel, record ID and event time, so
        // re-reading the same record produces the same ID.
        var id = IncidentEngine.StableId("evt-", $"{deviceId}/{channel}/{recordId}/{eventTime:O}");
        if (channel is "Security" or "Microsoft-Windows-PowerShell/Operational")
        {
            var isSecurity = channel == "Security";
            // Only 4688/4689 from Security and 4103/4104 from PowerShell produce events; other IDs
            // return null.
            if (!isSecurity && eventId is not (4103 or 4104) || isSecurity && eventId is not (4688 or 4689)) return null; // Audit collector does not scan unrelated rule groups.
            var image = isSecurity ? eventId == 4688 ? DataValue("NewProcessName") : DataValue("ProcessName") : "Windows PowerShell";
            var auditPid = isSecurity ? (eventId == 4688 ? DataValue("NewProcessId") : DataValue("ProcessId")) : system.Elements().FirstOrDefault(x => x.Name.LocalName == "Execution")?.Attribute("ProcessID")?.Value ?? "";
            var hexPid = auditPid.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
            // Security audit PIDs may be hex, so "0x1a4" parses as 420; a PID that does not parse
            // leaves 0.
            int.TryParse(hexPid ? auditPid[2..] : auditPid, hexPid ? System.Globalization.NumberStyles.HexNumber : System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var pid);
            var auditData = new Dictionary<string, string> { { "eventRecordId", recordId }, { "sourceEventId", eventId.ToString() }, { "channel", channel }, { "identityConfidence", eventId == 4688 ? "start_event_identity" : "unattributed_no_pid_join" } };
            if (isSecurity && eventId == 4688) { auditData["startTime"] = eventTime.ToString("O"); if (DataValue("CommandLine") is { Length: > 0 } cl) auditData["commandLine"] = EvidenceRedactor.Redact(cl); }
            // For PowerShell, only the script's length, block ID and lowercase SHA-256 hex are
            // kept; the script text is not stored.
            if (!isSecurity) { var script = DataValue("ScriptBlockText"); auditData["scriptBlockId"] = DataValue("ScriptBlockId"); auditData["scriptLength"] = script.Length.ToString(System.Globalization.CultureInfo.InvariantCulture); if (script.Length > 0) auditData["scriptSha256"] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(script))).ToLowerInvariant(); auditData["contentCollection"] = "Script and pipeline body deliberately not stored"; }
            // Only 4688 gets a start-event instance ID; every other audit event gets an
            // unattributed instance built from its own event ID.
            return new GuardianEvent { EventId = id, DeviceId = deviceId, BootId = bootId, Source = isSecurity ? "windows-security" : "windows-powershell", SourceVersion = Field("Version"), EventTime = eventTime, ProcessId = pid, ProcessInstanceId = bootId + (eventId == 4688 ? ":security-start:" : ":unattributed:") + id, Image = image, Kind = isSecurity ? eventId == 4688 ? "process_start" : "process_stop" : "script_execution", Summary = isSecurity ? $"Windows 보안 감사 {eventId}: {Path.GetFileName(image)} (PID {pid}, 부모 실행 관계 미확인)" : $"PowerShell 이벤트 {eventId}: 실행 메타데이터 관찰 (본문 미보관)", Data = auditData };
        }
        var process = sysmon ? DataValue("Image") : DataValue("Process Name");
        int.TryParse(sysmon ? DataValue("ProcessId") : DataValue("Process ID"), out var processId);
        // A Sysmon ProcessGuid ties the instance to the boot as bootId plus the braced GUID.
        // Without a usable GUID, the event gets its own unattributed instance.
        var instance = Guid.TryParse(procGuid, out var g) && g != Guid.Empty ? bootId + ":" + g.ToString("B") : bootId + ":unattributed:" + id;
        string? kind;
        if (sysmon)
        {
            kind = eventId switch { 1 => "process_start", 5 => "process_stop", 3 => "network_connect", 22 => "dns_query", 11 => "file_create", 12 or 13 or 14 => "persistence_change", _ => null };
            if (kind is null) return null;
            // Registry events are kept only when TargetObject matches a known autostart location.
            if (kind == "persistence_change" && !IsPersistenceTarget(DataValue("TargetObject"))) return null;
        }
        else if (channel != Defender)
        {
            throw new ArgumentException("Unsupported event source channel.");
        }
        else
        {
            kind = eventId is 1116 or 1117 or 1118 ? "antivirus_detection" : "security_change";
            // Defender 5007 configuration changes are kept only if some field value contains one
            // of these keywords, ignoring case.
            if (eventId == 5007 && !new[] { "Exclusion", "Disable", "Tamper", "Real-Time Protection", "PUAProtection", "SpynetReporting" }.Any(v => fields.Values.Any(v2 => v2.Contains(v, StringComparison.OrdinalIgnoreCase)))) return null;
            if (process.Length == 0) process = "Microsoft Defender";
        }
        var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "eventRecordId", recordId }, { "sourceEventId", eventId.ToString() }, { "channel", channel } };
        foreach (var k in new[] { "CommandLine", "Hashes", "ParentImage", "ParentCommandLine", "DestinationIp", "DestinationHostname", "DestinationPort", "Protocol", "QueryName", "QueryResults", "TargetFilename", "TargetObject", "Details", "Threat Name", "Severity Name", "Action Name", "Error Description", "Old Value", "New Value" })
        {
            // Keys are camel-cased with spaces removed, so "Threat Name" becomes "threatName".
            // Each value is redacted before it is stored.
            var value = DataValue(k); if (value.Length > 0) data[char.ToLowerInvariant(k[0]) + k[1..].Replace(" ", "")] = EvidenceRedactor.Redact(value);
        }
        if (kind == "process_start") data["startTime"] = eventTime.ToString("O");
        if (kind == "antivirus_detection") data["actionStatus"] = eventId switch { 1117 => "Defender_action_reported", 1118 => "Defender_action_failed", _ => "detection_only" };
        if (!sysmon && eventId == 5013) data["outcome"] = "blocked_attempt";
        if (!sysmon && eventId == 5007) data["outcome"] = "configuration_change_observed";
        string summary;
        switch (kind)
        {
            case "process_start": summary = $"{Path.GetFileName(process)} 프로세스 실행 (PID {processId})"; break;
            case "process_stop": summary = $"{Path.GetFileName(process)} 프로세스 종료 (PID {processId})"; break;
            case "network_connect": summary = $"{Path.GetFileName(process)} → {DataValue("DestinationIp")}:{DataValue("DestinationPort")} 연결"; break;
            case "dns_query": summary = Path.GetFileName(process) + " DNS 질의: " + DataValue("QueryName"); break;
            case "file_create": summary = Path.GetFileName(process) + " 파일 생성: " + DataValue("TargetFilename"); break;
            case "persistence_change": summary = Path.GetFileName(process) + " 자동 시작 관련 레지스트리 변경: " + DataValue("TargetObject"); break;
            // actionStatus is always set for antivirus_detection by the line above, so the indexer
            // finds it.
            case "antivirus_detection": summary = $"Defender 이벤트 {eventId}: {DataValue("Threat Name")} ({data["actionStatus"]})"; break;
            default: summary = $"Defender 보안 설정 이벤트 {eventId}: {DataValue("New Value")}"; break;
        }
        // The parent instance is set only when ParentProcessGuid parses to a non-empty GUID;
        // otherwise it is null.
        return new GuardianEvent { EventId = id, Source = sysmon ? "sysmon" : "defender", SourceVersion = Field("Version"), EventTime = eventTime, IngestTime = DateTimeOffset.UtcNow, DeviceId = deviceId, BootId = bootId, ProcessInstanceId = instance, ParentProcessInstanceId = Guid.TryParse(DataValue("ParentProcessGuid"), out var p) && p != Guid.Empty ? bootId + ":" + p.ToString("B") : null, ProcessId = processId, Image = process, Kind = kind, Summary = EvidenceRedactor.Redact(summary), Data = data };

        string Field(string name) => system.Elements().FirstOrDefault(x => x.Name.LocalName == name)?.Value ?? "";
        string DataValue(string key) => fields.GetValueOrDefault(key) ?? "";
    }
    /// <summary>
    /// A case-insensitive substring match against Run/RunOnce, Winlogon, IFEO, Services and
    /// TaskCache registry paths.
    /// </summary>
    static bool IsPersistenceTarget(string value) => new[] { @"\CurrentVersion\Run", @"\CurrentVersion\RunOnce", @"\Winlogon\", @"\Image File Execution Options\", @"\Services\", @"\TaskCache\" }.Any(x => value.Contains(x, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Per-sensor cursor, stored as JSON under "live:cursor:" plus the sensor ID. RecordId 0 means
    /// no position yet.
    /// </summary>
    sealed class Cursor { public long RecordId { get; set; } public long Count { get; set; } public DateTimeOffset? LastEventAt { get; set; } public DateTimeOffset? RecordTime { get; set; }}
}
