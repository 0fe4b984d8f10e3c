/*
 * Exercises the SQLite store directly on a fresh temporary database per test instance: incident
 * decisions with their evidence and events, purging of old risk events, replacement of the
 * restart-lock set, and trusted-session grants. Each test writes a few records, reads them back
 * through the query methods, and checks that only the expected rows come back.
 */
using Guardian.Core.Events;
using Guardian.Core.Models;
using Guardian.Core.Story;
using Guardian.Service.Data;
using Guardian.Service.Intervention;
using Xunit;

namespace Guardian.Tests.Service;

public sealed class SqliteStoreTests : IDisposable
{
    /// <summary>
    /// One timestamp shared by every record, so relative offsets such as minus two minutes compare
    /// exactly.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    private readonly string _dbPath = Path.Combine(Path.GetTempPath(), $"guardian-{Guid.NewGuid():N}.db");
    private readonly SqliteStore _store;

    public SqliteStoreTests() => _store = new SqliteStore(_dbPath);

    public void Dispose()
    {
        _store.Dispose();
        foreach (var file in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(_dbPath) + "*"))
            File.Delete(file);
    }

    /// <summary>
    /// Every event uses process id 42, which the purge test relies on when it looks events up by
    /// process.
    /// </summary>
    private static SecurityEvent Event(DateTimeOffset at) => new(Guid.NewGuid(), "ProcessStarted", at, at, "test", 0.9, ProcessId: 42);

    [Fact]
    public async Task Decisions_evidence_and_events_are_scoped_to_what_was_asked()
    {
        var (incident, other) = (Guid.NewGuid(), Guid.NewGuid());
        // Two decisions for one incident and one for another: the newest DecidedAt wins for each
        // incident, so listing the latest decisions gives latest, at Now, before otherDecision,
        // one minute earlier, and first never appears.
        var first = new IncidentDecisionRecord(Guid.NewGuid(), incident, Now.AddMinutes(-2), "High", "a", "NotAttempted", "v1");
        var latest = first with { DecisionId = Guid.NewGuid(), DecidedAt = Now, Outcome = "Succeeded" };
        var otherDecision = first with { DecisionId = Guid.NewGuid(), IncidentId = other, DecidedAt = Now.AddMinutes(-1) };
        foreach (var decision in new[] { first, latest, otherDecision })
            await _store.SaveIncidentDecisionAsync(decision);
        var (cited, uncited) = (Event(Now), Event(Now));
        await _store.AppendEventAsync(cited);
        await _store.AppendEventAsync(uncited);
        // Evidence links only the latest decision to the cited event, so the first decision has
        // none and the uncited event is never returned.
        await _store.SaveIncidentEvidenceAsync([new IncidentEvidenceRecord(latest.DecisionId, cited.EventId, "Related")]);

        Assert.Equal(latest, await _store.GetLatestIncidentDecisionAsync(incident));
        Assert.Equal(new[] { latest, otherDecision }, await _store.ListLatestIncidentDecisionsAsync(10));
        Assert.Empty(await _store.GetIncidentEvidenceAsync(first.DecisionId));
        var row = Assert.Single(await _store.GetIncidentEvidenceAsync(latest.DecisionId));
        Assert.Equal(cited.EventId, Assert.Single(await _store.GetEventsByIdsAsync([row.EventId])).EventId);
    }

    [Fact]
    public async Task Purge_removes_only_risk_events_older_than_the_cutoff()
    {
        // Events 8 days and 1 day old against a 7-day cutoff: exactly one is older, so the purge
        // count is 1 and only the recent event remains under process id 42.
        var (old, recent) = (Event(Now.AddDays(-8)), Event(Now.AddDays(-1)));
        await _store.AppendEventAsync(old);
        await _store.AppendEventAsync(recent);

        Assert.Equal(1, await _store.PurgeRiskEventsOlderThanAsync(Now.AddDays(-7)));
        Assert.Null(await _store.GetEventAsync(old.EventId));
        Assert.Equal(recent.EventId, Assert.Single(await _store.GetEventsByProcessIdAsync(42)).EventId);
    }

    [Fact]
    public async Task Restart_locks_round_trip_and_each_save_replaces_the_set()
    {
        var locks = new RestartLock(Guid.NewGuid(), "anydesk", ["AnyDesk.exe"], Now.AddMinutes(5),
            [new RestartLockIdentity("AnyDesk.exe", @"C:\AnyDesk\AnyDesk.exe")], "addr:203.0.113.7");
        // The first save writes two locks and the second only one, so a single lock read back
        // proves that a save replaces the whole set; the locked identity's image path must also
        // survive the round trip.
        await _store.SaveRestartLocksAsync([locks, locks with { IncidentId = Guid.NewGuid() }]);
        await _store.SaveRestartLocksAsync([locks]);

        var back = Assert.Single(await _store.GetRestartLocksAsync());
        Assert.Equal((locks.IncidentId, locks.SessionKey, @"C:\AnyDesk\AnyDesk.exe"),
            (back.IncidentId, back.SessionKey, back.LockedIdentities!.Single().ImagePath));
    }

    [Fact]
    public async Task Trusted_sessions_list_only_active_grants_and_disable_by_id_or_helper()
    {
        TrustedSessionIdentity Grant(string id, string helper, DateTimeOffset expires) =>
            new(id, "teamviewer", "unknown", null!, null!, null!, Now, expires, helper);
        // Grants a, b and c expire in an hour and d expired a minute ago; disabling helper h1
        // turns off a and b, leaving only c active, re-enabling a by id brings it back, and the
        // unfiltered listing still counts all 4.
        foreach (var grant in new[] { Grant("a", "h1", Now.AddHours(1)), Grant("b", "h1", Now.AddHours(1)),
                     Grant("c", "h2", Now.AddHours(1)), Grant("d", "h2", Now.AddMinutes(-1)) })
            await _store.UpsertTrustedSessionAsync(grant);

        await _store.DisableTrustedSessionsForHelperAsync("h1");
        Assert.Equal(new[] { "c" }, (await _store.GetTrustedSessionsAsync(activeOnly: true)).Select(g => g.TrustId));
        await _store.SetTrustedSessionEnabledAsync("a", true);
        Assert.Equal(new[] { "a", "c" }, (await _store.GetTrustedSessionsAsync(activeOnly: true)).Select(g => g.TrustId));
        Assert.Equal(4, (await _store.GetTrustedSessionsAsync(activeOnly: false)).Count);
    }
}
