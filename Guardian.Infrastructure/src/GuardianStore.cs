/*
 * Persists events, incidents, devices, actions, setup operations, key-value settings, an audit log
 * and encrypted evidence copies in one SQLite database. Most records are stored as JSON text next
 * to a few indexed columns used for filtering. Exec, Scalar, Query, InTransaction, GetAudit and
 * Prune each take the SyncRoot lock while they use the single connection, so threads share it one
 * statement at a time. Only a writable opener creates the schema. Rows carry a demo flag, so demo
 * and live data are queried, pruned and deleted as separate scopes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Guardian.Core;
using Microsoft.Data.Sqlite;

namespace Guardian.Infrastructure;

/// <summary>One SQLite file, guardian.db, shared by the API (writer) and read-only openers (tray, uninstall check).</summary>
public sealed class GuardianStore : IDisposable
{
    // Populate keeps initialised members such as GuardianEvent.Data's case-insensitive dictionary.
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All) };
    /// <summary>
    /// This is the per-user local application data folder. The constructor still accepts any
    /// directory, so this is only the default for callers that pass it.
    /// </summary>
    public static string DefaultDataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AIGuardian");
    /// <summary>
    /// It is public so that IncidentEngine.Replay can hold it across several store calls. C# lock
    /// is reentrant, so the store's own nested locks do not deadlock under that hold.
    /// </summary>
    public object SyncRoot { get; } = new();
    /// <summary>
    /// There is one connection for the store's lifetime, and it is used only while SyncRoot is
    /// held.
    /// </summary>
    readonly SqliteConnection _db;
    /// <summary>
    /// The path is made absolute so that GetStorageBytes and the key file keep resolving to the
    /// same folder if the current directory changes later.
    /// </summary>
    readonly string _directory;
    /// <summary>
    /// WAL journaling lets read-only openers read while the writer commits. Every CREATE is IF NOT
    /// EXISTS, so running this on each writable open leaves an existing file intact. Times are UTC
    /// ticks and booleans bind as 0/1 integers, which is why Prune can test demo=0.
    /// </summary>
    const string Schema = """
        PRAGMA journal_mode=WAL;
        CREATE TABLE IF NOT EXISTS kv(key TEXT PRIMARY KEY, value TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS events(id TEXT PRIMARY KEY, demo INTEGER NOT NULL, device TEXT NOT NULL, instance TEXT NOT NULL, kind TEXT NOT NULL, time INTEGER NOT NULL, json TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS events_time ON events(demo, time);
        CREATE INDEX IF NOT EXISTS events_instance ON events(device, instance);
        CREATE TABLE IF NOT EXISTS incidents(id TEXT PRIMARY KEY, demo INTEGER NOT NULL, json TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS devices(id TEXT PRIMARY KEY, demo INTEGER NOT NULL, json TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS actions(id TEXT PRIMARY KEY, demo INTEGER NOT NULL, json TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS operations(id TEXT PRIMARY KEY, json TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS preserved(incident TEXT PRIMARY KEY, demo INTEGER NOT NULL, data BLOB NOT NULL);
        CREATE TABLE IF NOT EXISTS audit(id INTEGER PRIMARY KEY AUTOINCREMENT, time INTEGER NOT NULL, actor TEXT NOT NULL, action TEXT NOT NULL, target TEXT NOT NULL, detail TEXT NOT NULL);
        """;

    public GuardianStore(string directory, bool readOnly = false)
    {
        _directory = Path.GetFullPath(directory);
        var path = Path.Combine(_directory, "guardian.db");
        // Read-only never creates: a missing file fails the open and the caller reports it.
        if (readOnly && !File.Exists(path)) throw new FileNotFoundException("Guardian 저장소가 없습니다.", path);
        // Only a writer creates the folder. With ReadWriteCreate, the first writable open then
        // creates an empty database that Schema fills.
        if (!readOnly) Directory.CreateDirectory(_directory);
        // Pooling is off so that Dispose closes the file handle rather than parking it in a pool.
        // DefaultTimeout is the command timeout, in seconds.
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate, Pooling = false, DefaultTimeout = 10 }.ToString());
        _db.Open();
        // When another process holds the lock, the connection waits up to 10 seconds instead of
        // failing at once with SQLITE_BUSY. This applies to read-only openers too.
        Exec("PRAGMA busy_timeout=10000;");
        // This is skipped when read-only because the CREATE statements and the journal_mode change
        // need write access.
        if (!readOnly) Exec(Schema);
    }

    /// <summary>
    /// Disposal takes the lock, so a statement running on another thread finishes before the
    /// connection closes.
    /// </summary>
    public void Dispose() { lock (SyncRoot) _db.Dispose(); }

    /// <summary>
    /// This method does not lock, so callers must hold SyncRoot while creating and running the
    /// command. A null value is bound as DBNull, so SQLite stores NULL.
    /// </summary>
    SqliteCommand Command(string sql, params (string Name, object? Value)[] args)
    {
        var command = _db.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }
    /// <summary>
    /// Exec returns the changed-row count, which AddEvents uses to count inserts and Prune uses to
    /// stop deleting.
    /// </summary>
    int Exec(string sql, params (string, object?)[] args) { lock (SyncRoot) { using var c = Command(sql, args); return c.ExecuteNonQuery(); } }
    object? Scalar(string sql, params (string, object?)[] args) { lock (SyncRoot) { using var c = Command(sql, args); return c.ExecuteScalar(); } }
    /// <summary>
    /// Only column 0 is read and deserialised as T, so every query passed here must select the json
    /// column first.
    /// </summary>
    List<T> Query<T>(string sql, params (string, object?)[] args)
    {
        lock (SyncRoot)
        {
            using var c = Command(sql, args);
            using var reader = c.ExecuteReader();
            var rows = new List<T>();
            while (reader.Read()) rows.Add(JsonSerializer.Deserialize<T>(reader.GetString(0), Json)!);
            return rows;
        }
    }
    /// <summary>
    /// BEGIN IMMEDIATE takes the write lock up front, so a clash with another writer surfaces
    /// (after busy_timeout) before any work runs. Any exception rolls back and is rethrown.
    /// </summary>
    void InTransaction(Action work)
    {
        lock (SyncRoot)
        {
            Exec("BEGIN IMMEDIATE;");
            try { work(); Exec("COMMIT;"); }
            catch { Exec("ROLLBACK;"); throw; }
        }
    }
    static string ToJson<T>(T value) => JsonSerializer.Serialize(value, Json);

    /// <summary>
    /// Returns null both for a missing key and for a value that is not text.
    /// </summary>
    public string? GetValue(string key) => Scalar("SELECT value FROM kv WHERE key=@k", ("@k", key)) as string;
    public void SetValue(string key, string value) => Exec("INSERT INTO kv(key,value) VALUES(@k,@v) ON CONFLICT(key) DO UPDATE SET value=excluded.value", ("@k", key), ("@v", value));

    /// <summary>
    /// A missing key or a stored JSON null yields default settings, while malformed JSON throws
    /// from the deserializer.
    /// </summary>
    public GuardianSettings GetSettings() => GetValue("settings") is { } json ? JsonSerializer.Deserialize<GuardianSettings>(json, Json) ?? new() : new();
    public void SaveSettings(GuardianSettings settings) => SetValue("settings", ToJson(settings));

    /// <summary>
    /// The time comes from the clock here as UTC ticks, so Prune can compare audit rows with the
    /// same cut it uses for events.
    /// </summary>
    public void Audit(string actor, string action, string target, string detail) =>
        Exec("INSERT INTO audit(time,actor,action,target,detail) VALUES(@t,@a,@c,@g,@d)", ("@t", DateTimeOffset.UtcNow.UtcTicks), ("@a", actor), ("@c", action), ("@g", target), ("@d", detail));
    /// <summary>
    /// Rows come back newest first by insertion id rather than by time, capped at limit rows.
    /// </summary>
    public List<AuditEntry> GetAudit(int limit)
    {
        lock (SyncRoot)
        {
            using var c = Command("SELECT time,actor,action,target,detail FROM audit ORDER BY id DESC LIMIT @n", ("@n", limit));
            using var r = c.ExecuteReader();
            var rows = new List<AuditEntry>();
            while (r.Read()) rows.Add(new AuditEntry { Time = new DateTimeOffset(r.GetInt64(0), TimeSpan.Zero), Actor = r.GetString(1), Action = r.GetString(2), Target = r.GetString(3), Detail = r.GetString(4) });
            return rows;
        }
    }

    /// <summary>Inserts events that are not stored yet (by EventId) and returns how many were new.</summary>
    public int AddEvents(IEnumerable<GuardianEvent> events)
    {
        // INSERT OR IGNORE changes 0 rows for an EventId already stored, so duplicates from
        // earlier batches or within this batch add nothing. For example, 5 events of which 2 exist
        // returns 3.
        var added = 0;
        // The whole batch runs in one transaction, so a failure midway leaves no partial insert.
        InTransaction(() =>
        {
            foreach (var e in events)
                added += Exec("INSERT OR IGNORE INTO events(id,demo,device,instance,kind,time,json) VALUES(@i,@d,@v,@p,@k,@t,@j)",
                    ("@i", e.EventId), ("@d", e.IsDemo), ("@v", e.DeviceId), ("@p", e.ProcessInstanceId), ("@k", e.Kind), ("@t", e.EventTime.UtcTicks), ("@j", ToJson(e)));
        });
        return added;
    }
    /// <summary>
    /// Returns the newest events first, capped at limit (10,000 by default), from the live scope
    /// unless demo is true.
    /// </summary>
    public List<GuardianEvent> GetEvents(bool demo = false, int limit = 10_000) =>
        Query<GuardianEvent>("SELECT json FROM events WHERE demo=@d ORDER BY time DESC LIMIT @n", ("@d", demo), ("@n", limit));
    /// <summary>
    /// Returns every row of one process instance in time order with no limit. IncidentEngine relies
    /// on this order to find the first process_start.
    /// </summary>
    public List<GuardianEvent> GetProcessEvents(bool demo, string deviceId, string processInstanceId) =>
        Query<GuardianEvent>("SELECT json FROM events WHERE demo=@d AND device=@v AND instance=@p ORDER BY time", ("@d", demo), ("@v", deviceId), ("@p", processInstanceId));
    /// <summary>The events an incident cites plus the process_start rows of its process instance, each once.</summary>
    public List<GuardianEvent> GetEvidence(Incident incident) =>
        Query<GuardianEvent>("SELECT json FROM events WHERE demo=@d AND (id IN (SELECT value FROM json_each(@ids)) OR (device=@v AND instance=@p AND kind='process_start')) ORDER BY time",
            ("@d", incident.IsDemo), ("@ids", ToJson(incident.EvidenceIds.Concat(incident.Findings.SelectMany(f => f.EvidenceIds)).Distinct())), ("@v", incident.DeviceId), ("@p", incident.ProcessInstanceId));

    /// <summary>
    /// The query has no ORDER BY, so incidents come back in whatever order SQLite yields.
    /// </summary>
    public List<Incident> GetIncidents(bool demo = false) => Query<Incident>("SELECT json FROM incidents WHERE demo=@d", ("@d", demo));
    /// <summary>
    /// The lookup is by id alone across both scopes. Ids from IncidentEngine.StableId already
    /// include the scope in their hashed key.
    /// </summary>
    public Incident? GetIncident(string id) => Query<Incident>("SELECT json FROM incidents WHERE id=@i", ("@i", id)).FirstOrDefault();
    /// <summary>
    /// Upsert also rewrites demo, so saving an existing id with the other flag moves the row to
    /// that scope.
    /// </summary>
    public void SaveIncident(Incident incident) => Upsert("incidents", incident.IncidentId, incident.IsDemo, ToJson(incident));

    public List<DeviceInfo> GetDevices(bool demo = false) => Query<DeviceInfo>("SELECT json FROM devices WHERE demo=@d", ("@d", demo));
    public void SaveDevice(DeviceInfo device) => Upsert("devices", device.DeviceId, device.IsDemo, ToJson(device));

    public List<ActionRecord> GetActions(bool demo = false) => Query<ActionRecord>("SELECT json FROM actions WHERE demo=@d", ("@d", demo));
    public ActionRecord? GetAction(string id) => Query<ActionRecord>("SELECT json FROM actions WHERE id=@i", ("@i", id)).FirstOrDefault();
    public void SaveAction(ActionRecord action) => Upsert("actions", action.ActionId, action.IsDemo, ToJson(action));
    /// <summary>
    /// Loads and deserialises every live action to test each one. The result is false when there
    /// are none.
    /// </summary>
    public bool HasUnresolvedLiveNetworkActions() => GetActions(false).Any(ActionSafety.RequiresVerifiedNetworkRollback);

    public List<SetupOperation> GetSetupOperations() => Query<SetupOperation>("SELECT json FROM operations");
    public SetupOperation? GetSetupOperation(string id) => Query<SetupOperation>("SELECT json FROM operations WHERE id=@i", ("@i", id)).FirstOrDefault();
    /// <summary>
    /// Operations have no demo column, so neither DeleteData nor Prune ever removes them.
    /// </summary>
    public void SaveSetupOperation(SetupOperation operation) =>
        Exec("INSERT INTO operations(id,json) VALUES(@i,@j) ON CONFLICT(id) DO UPDATE SET json=excluded.json", ("@i", operation.OperationId), ("@j", ToJson(operation)));

    // Table names are constants of this class, never caller input.
    void Upsert(string table, string id, bool demo, string json) =>
        Exec($"INSERT INTO {table}(id,demo,json) VALUES(@i,@d,@j) ON CONFLICT(id) DO UPDATE SET demo=excluded.demo, json=excluded.json", ("@i", id), ("@d", demo), ("@j", json));

    /// <summary>Deletes one scope. A demo delete also clears the seed markers so DemoScenario.Seed runs again.</summary>
    public void DeleteData(bool demo) => InTransaction(() =>
    {
        // preserved is cleared here too, so this removes the encrypted copies that Prune keeps.
        // Audit and operations rows are untouched.
        foreach (var table in new[] { "events", "incidents", "devices", "actions", "preserved" }) Exec($"DELETE FROM {table} WHERE demo=@d", ("@d", demo));
        // A demo delete clears every demo: key. A live delete clears only live:inventory: keys, so
        // settings and live:detection:last-evaluated-at survive.
        Exec("DELETE FROM kv WHERE key LIKE @p", ("@p", demo ? "demo:%" : "live:inventory:%"));
    });

    /// <summary>Applies RetentionHours and MaxStorageMb to live events and the audit log; demo rows and preserved copies stay.</summary>
    public void Prune()
    {
        // The settings are read before taking the lock, and GetSettings locks on its own.
        var settings = GetSettings();
        // For example, with RetentionHours 72 every live event and audit row timed more than 72
        // hours before now is deleted.
        var cut = DateTimeOffset.UtcNow.AddHours(-settings.RetentionHours).UtcTicks;
        lock (SyncRoot)
        {
            Exec("DELETE FROM events WHERE demo=0 AND time<@t", ("@t", cut));
            Exec("DELETE FROM audit WHERE time<@t", ("@t", cut));
            // The 1024L forces long arithmetic, so a limit of 2048 MB or more does not overflow
            // int.
            var limit = settings.MaxStorageMb * 1024L * 1024;
            // Only the JSON text of live events is measured, not indexes, other tables or file
            // size. Each pass deletes the 1,000 oldest live events. The loop also stops once a
            // delete removes nothing, so an empty table cannot spin.
            while (Convert.ToInt64(Scalar("SELECT COALESCE(SUM(LENGTH(json)),0) FROM events WHERE demo=0")) > limit &&
                   Exec("DELETE FROM events WHERE id IN (SELECT id FROM events WHERE demo=0 ORDER BY time LIMIT 1000)") > 0) { }
        }
    }

    /// <summary>
    /// This counts the main file plus the WAL and shared-memory files, since with WAL recent writes
    /// sit in the -wal file. It is on-disk size, unlike the JSON size Prune limits.
    /// </summary>
    public long GetStorageBytes() =>
        new[] { "guardian.db", "guardian.db-wal", "guardian.db-shm" }.Select(n => new FileInfo(Path.Combine(_directory, n))).Where(f => f.Exists).Sum(f => f.Length);

    /// <summary>Keeps an encrypted copy of the incident's evidence outside retention: DPAPI on Windows, AES-GCM with a local key file elsewhere.</summary>
    public string PreserveEvidence(Incident incident)
    {
        // The cited events are gathered first, so events already pruned are simply absent from the
        // copy.
        var evidence = GetEvidence(incident);
        var plain = JsonSerializer.SerializeToUtf8Bytes(evidence, Json);
        byte[] sealedData;
        // DPAPI with CurrentUser scope means only the same Windows user can decrypt, and no key
        // file is written on this path.
        if (OperatingSystem.IsWindows()) sealedData = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
        else
        {
            // The second argument is the tag size in bytes and must match the 16-byte tag buffer
            // below.
            using var aes = new AesGcm(PreserveKey(), 16);
            // A fresh random 12-byte nonce is drawn on every call, so repeated preserves under one
            // key get distinct nonces. GCM ciphertext has the same length as the plaintext.
            var nonce = RandomNumberGenerator.GetBytes(12); var tag = new byte[16]; var cipher = new byte[plain.Length];
            aes.Encrypt(nonce, plain, cipher, tag);
            // The stored layout is nonce (12 bytes), tag (16), then ciphertext, so a reader splits
            // at offsets 12 and 28.
            sealedData = [.. nonce, .. tag, .. cipher];
        }
        // There is one row per incident. Preserving again replaces data but keeps the first demo
        // flag, since the update sets only data.
        Exec("INSERT INTO preserved(incident,demo,data) VALUES(@i,@d,@b) ON CONFLICT(incident) DO UPDATE SET data=excluded.data", ("@i", incident.IncidentId), ("@d", incident.IsDemo), ("@b", sealedData));
        return $"근거 {evidence.Count}건을 {(OperatingSystem.IsWindows() ? "DPAPI로" : "AES-GCM으로")} 암호화해 보관 기간과 별도로 보존했습니다.";
    }
    /// <summary>
    /// This drops only the encrypted copy; rows still in events are unaffected.
    /// </summary>
    public void ReleasePreservedEvidence(string incidentId) => Exec("DELETE FROM preserved WHERE incident=@i", ("@i", incidentId));
    /// <summary>
    /// This is used only off Windows. The first call writes a random 32-byte key beside the
    /// database, and later calls read it back.
    /// </summary>
    byte[] PreserveKey()
    {
        var path = Path.Combine(_directory, "preserve.key");
        lock (SyncRoot)
        {
            if (File.Exists(path)) return File.ReadAllBytes(path);
            var key = RandomNumberGenerator.GetBytes(32);
            // CreateNew fails if the file already exists rather than overwriting a key that
            // earlier copies need. UnixCreateMode limits the file to owner read and write.
            using (var file = new FileStream(path, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite })) file.Write(key);
            return key;
        }
    }
}
