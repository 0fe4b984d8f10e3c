/*
 * Every public method passes a lambda to RunAsync. RunAsync lets one call at a time use a single
 * shared connection, which it opens, and whose schema it creates, on first use. Command, Exec,
 * Query and Rows bind parameters and read rows. Guids are bound as text and DateTimeOffsets as UTC
 * ticks, and records go in and out as JSON under one set of serializer options. Writes made of
 * several statements go through InTransaction. Dispose closes the connection, but a later call
 * reopens it, because RunAsync only checks that the field is null.
 */
using System.Text.Json;
using Guardian.Core.Abstractions;
using Guardian.Core.Events;
using Guardian.Core.Models;
using Guardian.Core.Story;
using Guardian.Service.Intervention;
using Guardian.Service.Monitoring;
using Microsoft.Data.Sqlite;

namespace Guardian.Service.Data;

/// <summary>
/// guardian.db: protection state, incidents and their decisions, security events and links, trusted
/// sessions, restart locks and Agent sessions. Each row keeps its record as JSON beside the columns
/// that are searched. The file and schema are made on first use, so calls that come before
/// InitializeAsync (the account service starts first) work too.
/// </summary>
public sealed class SqliteStore : ISecurityEventStore, IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. Changing these options changes
    /// the stored JSON and can stop older rows from reading back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// This script runs on every open. IF NOT EXISTS makes it harmless on an existing file, and WAL
    /// mode, once set, stays with the database file. The CHECK(id=1) keeps protection_state to one
    /// row. restart_locks has no key because it is always replaced as a whole. The composite key on
    /// incident_evidence rejects a repeated decision/event pair.
    /// </summary>
    private const string Schema = """
        PRAGMA journal_mode=WAL;
        CREATE TABLE IF NOT EXISTS protection_state(id INTEGER PRIMARY KEY CHECK(id=1), json TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS incidents(id TEXT PRIMARY KEY, created_at INTEGER NOT NULL, json TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS incident_decisions(id TEXT PRIMARY KEY, incident_id TEXT NOT NULL, decided_at INTEGER NOT NULL, json TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS incident_decisions_incident ON incident_decisions(incident_id, decided_at);
        CREATE TABLE IF NOT EXISTS incident_evidence(decision_id TEXT NOT NULL, event_id TEXT NOT NULL, role TEXT NOT NULL, PRIMARY KEY(decision_id, event_id));
        CREATE TABLE IF NOT EXISTS risk_events(id TEXT PRIMARY KEY, type TEXT NOT NULL, process_id INTEGER, occurred_at INTEGER NOT NULL, json TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS risk_events_time ON risk_events(occurred_at);
        CREATE TABLE IF NOT EXISTS event_links(id TEXT PRIMARY KEY, from_id TEXT NOT NULL, to_id TEXT NOT NULL, created_at INTEGER NOT NULL, json TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS event_links_from ON event_links(from_id);
        CREATE INDEX IF NOT EXISTS event_links_to ON event_links(to_id);
        CREATE TABLE IF NOT EXISTS trusted_sessions(id TEXT PRIMARY KEY, helper_id TEXT, enabled INTEGER NOT NULL, expires_at INTEGER NOT NULL, json TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS restart_locks(incident_id TEXT NOT NULL, json TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS remote_sessions(key TEXT PRIMARY KEY, observed_at INTEGER NOT NULL, json TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS agent_sessions(session_id INTEGER PRIMARY KEY, user_sid TEXT NOT NULL, agent_version TEXT, last_seen_at INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS known_sessions(session_id INTEGER PRIMARY KEY, user_sid TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS recovery_unlocks(incident_id TEXT PRIMARY KEY, json TEXT NOT NULL);
        """;

    private readonly string _path;
    /// <summary>
    /// One permit means the shared connection is never used by two calls at once.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private SqliteConnection? _db;

    public SqliteStore(string? databasePath = null)
    {
        _path = databasePath ?? GuardianPaths.DatabasePath;
    }

    public void Dispose()
    {
        // Dispose blocks until any running call has finished before closing the connection.
        _lock.Wait();
        try
        {
            _db?.Dispose();
            _db = null;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// The work does nothing; the call exists to force the open and the schema script.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default) => RunAsync(_ => 0, cancellationToken);

    /// <summary>Empties the sensor tables (events and links) when the file has grown too large.</summary>
    public Task ResetSensorEventTablesAsync(CancellationToken cancellationToken = default) =>
        RunAsync(db => Exec(db, "DELETE FROM event_links; DELETE FROM risk_events;"), cancellationToken);

    /// <summary>
    /// VACUUM rewrites the file to give free pages back to the disk. It runs here as a lone
    /// statement, outside any transaction.
    /// </summary>
    public Task ReclaimDiskSpaceAsync(CancellationToken cancellationToken = default) =>
        RunAsync(db => Exec(db, "VACUUM;"), cancellationToken);

    /// <summary>
    /// This returns the number of deleted rows. The cutoff is compared as UTC ticks and is
    /// exclusive.
    /// </summary>
    public Task<int> PurgeRiskEventsOlderThanAsync(DateTimeOffset cutoffUtc, CancellationToken cancellationToken = default) =>
        RunAsync(db => Exec(db, "DELETE FROM risk_events WHERE occurred_at < @t", ("@t", cutoffUtc)), cancellationToken);

    /// <summary>
    /// Ordering by rowid returns the locks in the list order that SaveRestartLocksAsync inserted.
    /// </summary>
    public Task<IReadOnlyList<RestartLock>> GetRestartLocksAsync(CancellationToken cancellationToken = default) =>
        RunAsync<IReadOnlyList<RestartLock>>(db => Rows<RestartLock>(db, "SELECT json FROM restart_locks ORDER BY rowid"), cancellationToken);

    /// <summary>Replaces every stored lock with <paramref name="locks"/>.</summary>
    public Task SaveRestartLocksAsync(IReadOnlyList<RestartLock> locks, CancellationToken cancellationToken = default) =>
        RunAsync(db => InTransaction(db, () =>
        {
            // The delete and the inserts share one immediate transaction, so a failure leaves the
            // old set in place. An empty list clears every lock.
            Exec(db, "DELETE FROM restart_locks");
            foreach (var item in locks)
                Exec(db, "INSERT INTO restart_locks(incident_id,json) VALUES(@i,@j)", ("@i", item.IncidentId), ("@j", ToJson(item)));
        }), cancellationToken);

    /// <summary>
    /// The cutoff is now minus staleAfter and the test is strict. For example, with staleAfter at 2
    /// minutes and now at 10:00, a session last seen at 09:57 is returned and one seen at 09:58 is
    /// not.
    /// </summary>
    public Task<IReadOnlyList<(int sessionId, string userSid, DateTimeOffset lastHeartbeat)>> GetStaleAgentsAsync(
        TimeSpan staleAfter, CancellationToken cancellationToken = default) =>
        RunAsync<IReadOnlyList<(int, string, DateTimeOffset)>>(db => Query(db, r => (r.GetInt32(0), r.GetString(1), Time(r, 2)),
            "SELECT session_id,user_sid,last_seen_at FROM agent_sessions WHERE last_seen_at < @t ORDER BY session_id",
            ("@t", DateTimeOffset.UtcNow - staleAfter)), cancellationToken);

    public Task<IReadOnlyList<(int sessionId, string userSid, DateTimeOffset lastSeenAt)>> GetAllAgentSessionsAsync(
        CancellationToken cancellationToken = default) =>
        RunAsync<IReadOnlyList<(int, string, DateTimeOffset)>>(db => Query(db, r => (r.GetInt32(0), r.GetString(1), Time(r, 2)),
            "SELECT session_id,user_sid,last_seen_at FROM agent_sessions ORDER BY session_id"), cancellationToken);

    /// <summary>
    /// The stored time is the service's clock at write, not a time reported by the Agent. The
    /// upsert keeps exactly one row per session id.
    /// </summary>
    public Task UpsertAgentHeartbeatAsync(int sessionId, string userSid, string? agentVersion, CancellationToken cancellationToken = default) =>
        RunAsync(db => Exec(db,
            "INSERT INTO agent_sessions(session_id,user_sid,agent_version,last_seen_at) VALUES(@s,@u,@v,@t) " +
            "ON CONFLICT(session_id) DO UPDATE SET user_sid=excluded.user_sid, agent_version=excluded.agent_version, last_seen_at=excluded.last_seen_at",
            ("@s", sessionId), ("@u", userSid), ("@v", agentVersion), ("@t", DateTimeOffset.UtcNow)), cancellationToken);

    public Task<IReadOnlyList<(int sessionId, string userSid)>> GetKnownInteractiveSessionsAsync(CancellationToken cancellationToken = default) =>
        RunAsync<IReadOnlyList<(int, string)>>(db => Query(db, r => (r.GetInt32(0), r.GetString(1)),
            "SELECT session_id,user_sid FROM known_sessions ORDER BY session_id"), cancellationToken);

    /// <summary>
    /// A repeat session id only overwrites the stored user SID.
    /// </summary>
    public Task UpsertKnownInteractiveSessionAsync(int sessionId, string userSid, CancellationToken cancellationToken = default) =>
        RunAsync(db => Exec(db,
            "INSERT INTO known_sessions(session_id,user_sid) VALUES(@s,@u) ON CONFLICT(session_id) DO UPDATE SET user_sid=excluded.user_sid",
            ("@s", sessionId), ("@u", userSid)), cancellationToken);

    /// <summary>Keeps the latest evidence per observation (or tool, when it has no observation key).</summary>
    public Task SaveRemoteSessionSnapshotAsync(RemoteSessionEvidence evidence, CancellationToken cancellationToken = default) =>
        RunAsync(db => Exec(db, "INSERT OR REPLACE INTO remote_sessions(key,observed_at,json) VALUES(@k,@t,@j)",
            ("@k", evidence.ObservationKey ?? evidence.ToolId), ("@t", evidence.ObservedAt), ("@j", ToJson(evidence))), cancellationToken);

    /// <summary>
    /// With no stored row, a Protected state stamped with the current time is returned but not
    /// saved.
    /// </summary>
    public Task<ProtectionState> GetProtectionStateAsync(CancellationToken cancellationToken = default) =>
        RunAsync(db => Rows<ProtectionState>(db, "SELECT json FROM protection_state WHERE id=1").FirstOrDefault()
            ?? new ProtectionState(ProtectionDisplayState.Protected, RiskLevel.None, DateTimeOffset.UtcNow, null, "No dangerous activity detected"),
            cancellationToken);

    public Task SaveProtectionStateAsync(ProtectionState state, CancellationToken cancellationToken = default) =>
        RunAsync(db => Exec(db, "INSERT OR REPLACE INTO protection_state(id,json) VALUES(1,@j)", ("@j", ToJson(state))), cancellationToken);

    public Task<Incident?> GetIncidentAsync(Guid incidentId, CancellationToken cancellationToken = default) =>
        RunAsync(db => Rows<Incident>(db, "SELECT json FROM incidents WHERE id=@i", ("@i", incidentId)).FirstOrDefault(), cancellationToken);

    /// <summary>
    /// OR REPLACE rewrites the whole row, so the JSON and the created_at column always come from
    /// the same save.
    /// </summary>
    public Task SaveIncidentAsync(Incident incident, CancellationToken cancellationToken = default) =>
        RunAsync(db => Exec(db, "INSERT OR REPLACE INTO incidents(id,created_at,json) VALUES(@i,@t,@j)",
            ("@i", incident.IncidentId), ("@t", incident.CreatedAt), ("@j", ToJson(incident))), cancellationToken);

    /// <summary>
    /// The limit is applied after sorting newest first.
    /// </summary>
    public Task<IReadOnlyList<Incident>> ListRecentIncidentsAsync(int limit, CancellationToken cancellationToken = default) =>
        RunAsync<IReadOnlyList<Incident>>(db => Rows<Incident>(db, "SELECT json FROM incidents ORDER BY created_at DESC LIMIT @n", ("@n", limit)),
            cancellationToken);

    public Task SaveIncidentDecisionAsync(IncidentDecisionRecord decision, CancellationToken cancellationToken = default) =>
        RunAsync(db => Exec(db, "INSERT OR REPLACE INTO incident_decisions(id,incident_id,decided_at,json) VALUES(@i,@n,@t,@j)",
            ("@i", decision.DecisionId), ("@n", decision.IncidentId), ("@t", decision.DecidedAt), ("@j", ToJson(decision))), cancellationToken);

    public Task<IncidentDecisionRecord?> GetIncidentDecisionAsync(Guid decisionId, CancellationToken cancellationToken = default) =>
        RunAsync(db => Rows<IncidentDecisionRecord>(db, "SELECT json FROM incident_decisions WHERE id=@i", ("@i", decisionId)).FirstOrDefault(),
            cancellationToken);

    /// <summary>
    /// Decisions with equal decided_at are ordered by rowid, so the row with the larger rowid
    /// counts as the latest.
    /// </summary>
    public Task<IncidentDecisionRecord?> GetLatestIncidentDecisionAsync(Guid incidentId, CancellationToken cancellationToken = default) =>
        RunAsync(db => Rows<IncidentDecisionRecord>(db,
            "SELECT json FROM incident_decisions WHERE incident_id=@i ORDER BY decided_at DESC, rowid DESC LIMIT 1", ("@i", incidentId)).FirstOrDefault(),
            cancellationToken);

    /// <summary>The latest decision of each incident, newest first.</summary>
    public Task<IReadOnlyList<IncidentDecisionRecord>> ListLatestIncidentDecisionsAsync(int limit, CancellationToken cancellationToken = default) =>
        RunAsync<IReadOnlyList<IncidentDecisionRecord>>(db => Rows<IncidentDecisionRecord>(db,
            "SELECT json FROM incident_decisions d WHERE rowid = (SELECT rowid FROM incident_decisions WHERE incident_id=d.incident_id " +
            "ORDER BY decided_at DESC, rowid DESC LIMIT 1) ORDER BY decided_at DESC LIMIT @n", ("@n", limit)), cancellationToken);

    /// <summary>
    /// All rows go in one transaction. A pair already present keeps its first role, and a new role
    /// for it is dropped without error.
    /// </summary>
    public Task SaveIncidentEvidenceAsync(IReadOnlyList<IncidentEvidenceRecord> rows, CancellationToken cancellationToken = default) =>
        RunAsync(db => InTransaction(db, () =>
        {
            foreach (var row in rows)
                Exec(db, "INSERT OR IGNORE INTO incident_evidence(decision_id,event_id,role) VALUES(@d,@e,@r)",
                    ("@d", row.DecisionId), ("@e", row.EventId), ("@r", row.EvidenceRole));
        }), cancellationToken);

    /// <summary>
    /// Guid.Parse throws if a stored id is not a valid Guid string.
    /// </summary>
    public Task<IReadOnlyList<IncidentEvidenceRecord>> GetIncidentEvidenceAsync(Guid decisionId, CancellationToken cancellationToken = default) =>
        RunAsync<IReadOnlyList<IncidentEvidenceRecord>>(db => Query(db,
            r => new IncidentEvidenceRecord(Guid.Parse(r.GetString(0)), Guid.Parse(r.GetString(1)), r.GetString(2)),
            "SELECT decision_id,event_id,role FROM incident_evidence WHERE decision_id=@d ORDER BY rowid", ("@d", decisionId)), cancellationToken);

    /// <summary>
    /// All ids travel as one JSON array parameter that json_each expands, so any count needs a
    /// single parameter. An empty list returns nothing. Results come back by time, not in input
    /// order.
    /// </summary>
    public Task<IReadOnlyList<SecurityEvent>> GetEventsByIdsAsync(IReadOnlyList<Guid> eventIds, CancellationToken cancellationToken = default) =>
        RunAsync<IReadOnlyList<SecurityEvent>>(db => Rows<SecurityEvent>(db,
            "SELECT json FROM risk_events WHERE id IN (SELECT value FROM json_each(@ids)) ORDER BY occurred_at",
            ("@ids", ToJson(eventIds.Select(id => id.ToString())))), cancellationToken);

    public Task<RecoveryUnlockState?> GetRecoveryUnlockAsync(Guid incidentId, CancellationToken cancellationToken = default) =>
        RunAsync(db => Rows<RecoveryUnlockState>(db, "SELECT json FROM recovery_unlocks WHERE incident_id=@i", ("@i", incidentId)).FirstOrDefault(),
            cancellationToken);

    /// <summary>With activeOnly, only enabled grants whose expiry is still ahead.</summary>
    public Task<IReadOnlyList<TrustedSessionIdentity>> GetTrustedSessionsAsync(bool activeOnly, CancellationToken cancellationToken = default) =>
        RunAsync<IReadOnlyList<TrustedSessionIdentity>>(db => Rows<TrustedSessionIdentity>(db,
            "SELECT json FROM trusted_sessions WHERE @all OR (enabled=1 AND expires_at > @t) ORDER BY rowid",
            ("@all", !activeOnly), ("@t", DateTimeOffset.UtcNow)), cancellationToken);

    public Task UpsertTrustedSessionAsync(TrustedSessionIdentity session, CancellationToken cancellationToken = default) =>
        RunAsync(db => PutTrusted(db, session), cancellationToken);

    /// <summary>
    /// The stored JSON is read and written back with IsEnabled changed, so the column and the
    /// record stay in step. An unknown id changes nothing.
    /// </summary>
    public Task SetTrustedSessionEnabledAsync(string trustId, bool enabled, CancellationToken cancellationToken = default) =>
        RunAsync(db => SetTrustedEnabled(db, "id=@v", trustId, enabled), cancellationToken);

    /// <summary>
    /// Every grant of the helper is disabled, whatever its expiry.
    /// </summary>
    public Task DisableTrustedSessionsForHelperAsync(string helperId, CancellationToken cancellationToken = default) =>
        RunAsync(db => SetTrustedEnabled(db, "helper_id=@v", helperId, false), cancellationToken);

    /// <summary>
    /// An event whose id already exists keeps its first version; the new one is dropped silently.
    /// </summary>
    public Task AppendEventAsync(SecurityEvent securityEvent, CancellationToken cancellationToken = default) =>
        RunAsync(db => Exec(db, "INSERT OR IGNORE INTO risk_events(id,type,process_id,occurred_at,json) VALUES(@i,@y,@p,@t,@j)",
            ("@i", securityEvent.EventId), ("@y", securityEvent.EventType), ("@p", securityEvent.ProcessId),
            ("@t", securityEvent.OccurredAt), ("@j", ToJson(securityEvent))), cancellationToken);

    public Task AppendLinkAsync(EventLink link, CancellationToken cancellationToken = default) =>
        RunAsync(db => Exec(db, "INSERT OR IGNORE INTO event_links(id,from_id,to_id,created_at,json) VALUES(@i,@f,@o,@t,@j)",
            ("@i", link.LinkId), ("@f", link.FromEventId), ("@o", link.ToEventId), ("@t", link.CreatedAt), ("@j", ToJson(link))), cancellationToken);

    public Task<SecurityEvent?> GetEventAsync(Guid eventId, CancellationToken cancellationToken = default) =>
        RunAsync(db => Rows<SecurityEvent>(db, "SELECT json FROM risk_events WHERE id=@i", ("@i", eventId)).FirstOrDefault(), cancellationToken);

    public Task<IReadOnlyList<SecurityEvent>> GetEventsByProcessIdAsync(int processId, CancellationToken cancellationToken = default) =>
        Events("process_id=@v ORDER BY occurred_at", cancellationToken, ("@v", processId));

    /// <summary>Newest first; a null limit returns every event of the type.</summary>
    public Task<IReadOnlyList<SecurityEvent>> GetEventsByTypeAsync(string eventType, int? limit = null, CancellationToken cancellationToken = default) =>
        Events("type=@v ORDER BY occurred_at DESC LIMIT @n", cancellationToken, ("@v", eventType), ("@n", limit ?? -1));

    /// <summary>
    /// The bound is inclusive.
    /// </summary>
    public Task<IReadOnlyList<SecurityEvent>> GetEventsSinceAsync(DateTimeOffset since, CancellationToken cancellationToken = default) =>
        Events("occurred_at >= @v ORDER BY occurred_at", cancellationToken, ("@v", since));

    /// <summary>
    /// Links sorts every link query by created_at.
    /// </summary>
    public Task<IReadOnlyList<EventLink>> GetLinksFromAsync(Guid fromEventId, CancellationToken cancellationToken = default) =>
        Links("from_id=@a", fromEventId, null, cancellationToken);

    public Task<IReadOnlyList<EventLink>> GetLinksToAsync(Guid toEventId, CancellationToken cancellationToken = default) =>
        Links("to_id=@a", toEventId, null, cancellationToken);

    public Task<IReadOnlyList<EventLink>> GetLinksBetweenAsync(Guid fromEventId, Guid toEventId, CancellationToken cancellationToken = default) =>
        Links("from_id=@a AND to_id=@b", fromEventId, toEventId, cancellationToken);

    public Task<IReadOnlyList<EventLink>> GetLinksSinceAsync(DateTimeOffset since, CancellationToken cancellationToken = default) =>
        Links("created_at >= @a", since, null, cancellationToken);

    /// <summary>
    /// Only the fixed fragments written in this class are concatenated; all values travel as
    /// parameters.
    /// </summary>
    private Task<IReadOnlyList<SecurityEvent>> Events(string where, CancellationToken cancellationToken, params (string, object?)[] args) =>
        RunAsync<IReadOnlyList<SecurityEvent>>(db => Rows<SecurityEvent>(db, "SELECT json FROM risk_events WHERE " + where, args), cancellationToken);

    private Task<IReadOnlyList<EventLink>> Links(string where, object a, object? b, CancellationToken cancellationToken) =>
        RunAsync<IReadOnlyList<EventLink>>(db => Rows<EventLink>(db, "SELECT json FROM event_links WHERE " + where + " ORDER BY created_at",
            ("@a", a), ("@b", b)), cancellationToken);

    /// <summary>
    /// This upserts by TrustId and copies HelperId, IsEnabled and ExpiresAt into columns so that
    /// the SQL filters see the same values the JSON holds.
    /// </summary>
    private static int PutTrusted(SqliteConnection db, TrustedSessionIdentity session) =>
        Exec(db, "INSERT INTO trusted_sessions(id,helper_id,enabled,expires_at,json) VALUES(@i,@h,@e,@t,@j) ON CONFLICT(id) DO UPDATE SET " +
            "helper_id=excluded.helper_id, enabled=excluded.enabled, expires_at=excluded.expires_at, json=excluded.json",
            ("@i", session.TrustId), ("@h", session.HelperId), ("@e", session.IsEnabled), ("@t", session.ExpiresAt), ("@j", ToJson(session)));

    /// <summary>
    /// Rows are read and rewritten one by one inside the same RunAsync call, but without a
    /// transaction. The return value is the number of rows matched.
    /// </summary>
    private static int SetTrustedEnabled(SqliteConnection db, string where, string value, bool enabled)
    {
        var rows = Rows<TrustedSessionIdentity>(db, "SELECT json FROM trusted_sessions WHERE " + where, ("@v", value));
        foreach (var row in rows)
            PutTrusted(db, row with { IsEnabled = enabled });
        return rows.Count;
    }

    /// <summary>One connection, used by one call at a time; opened (and the schema made) on first use.</summary>
    private async Task<T> RunAsync<T>(Func<SqliteConnection, T> work, CancellationToken cancellationToken)
    {
        // The token can cancel only the wait; once work starts it runs to the end, since the work
        // is synchronous and never sees the token.
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // If Open or the schema script throws, _db stays null and the next call tries again.
            if (_db is null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
                // With pooling off, disposing the connection really closes the file.
                // DefaultTimeout is the command timeout in seconds.
                var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _path, Pooling = false, DefaultTimeout = 10 }.ToString());
                db.Open();
                Exec(db, Schema);
                _db = db;
            }

            // The work runs while the semaphore is held, so it must not call back into RunAsync or
            // it will wait forever.
            return work(_db);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Each tuple becomes a named parameter after the conversion below. Other values, such as ints,
    /// strings and bools, are bound as they come.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection db, string sql, (string Name, object? Value)[] args)
    {
        var command = db.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in args)
        {
            // Ids are kept as text and times as UTC ticks, so they compare and sort in SQL.
            command.Parameters.AddWithValue(name, value switch
            {
                null => DBNull.Value,
                Guid id => id.ToString(),
                DateTimeOffset at => at.UtcTicks,
                _ => value,
            });
        }

        return command;
    }

    private static int Exec(SqliteConnection db, string sql, params (string, object?)[] args)
    {
        using var command = Command(db, sql, args);
        // This returns the affected row count that callers such as PurgeRiskEventsOlderThanAsync
        // pass on.
        return command.ExecuteNonQuery();
    }

    private static List<T> Query<T>(SqliteConnection db, Func<SqliteDataReader, T> read, string sql, params (string, object?)[] args)
    {
        using var command = Command(db, sql, args);
        using var reader = command.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read())
            rows.Add(read(reader));
        return rows;
    }

    private static List<T> Rows<T>(SqliteConnection db, string sql, params (string, object?)[] args) =>
        Query(db, r => JsonSerializer.Deserialize<T>(r.GetString(0), Json)!, sql, args);

    private static int InTransaction(SqliteConnection db, Action work)
    {
        // BEGIN IMMEDIATE takes the write lock at the start, so another writer waits rather than
        // failing at commit.
        Exec(db, "BEGIN IMMEDIATE;");
        try
        {
            work();
            return Exec(db, "COMMIT;");
        }
        catch
        {
            // Any exception rolls back and is rethrown to the caller. These transactions cannot be
            // nested.
            Exec(db, "ROLLBACK;");
            throw;
        }
    }

    /// <summary>
    /// Times come back at offset zero; the original offset of a saved value is not kept.
    /// </summary>
    private static DateTimeOffset Time(SqliteDataReader reader, int column) => new(reader.GetInt64(column), TimeSpan.Zero);

    private static string ToJson<T>(T value) => JsonSerializer.Serialize(value, Json);
}
