/*
 * Tests the monitoring sensors against a real SQLite file, an in-memory event store and fakes. The
 * process monitor is fed processes, WTS sessions and TCP peers directly, and turns them into
 * observations, session rows and events. The realtime sensor and the persistence monitor poll and
 * report only what appeared since their previous poll. The post-remediation watch reports a
 * deleted payload that is written again and links the new event to the earlier one. Static cases
 * cover matcher identity levels, signal promotion, peer usability and temp-script detection.
 */
using System.Net;
using Guardian.Core.Events;
using Guardian.Core.Intelligence;
using Guardian.Core.Models;
using Guardian.Service;
using Guardian.Service.Data;
using Guardian.Service.Intervention;
using Guardian.Service.Monitoring;
using Guardian.Service.Monitoring.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Guardian.Tests.Service;

// Runs apart from ServiceStartTests, whose renamed AnyDesk would already be in the sensor's baseline.
[Collection("service pipe")]
public sealed class MonitoringTests : IDisposable
{
    /// <summary>
    /// The baseline bundle is loaded once for the class and shared by the matcher and the emitters.
    /// </summary>
    private static readonly IntelligenceBundle Baseline = IntelligenceBundleSerializer.LoadBaseline();
    private static readonly RemoteToolMatcher Matcher = new(Baseline);
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own database file and
    /// coordinator.
    /// </summary>
    private readonly string _dbPath = Path.Combine(Path.GetTempPath(), $"guardian-{Guid.NewGuid():N}.db");
    private readonly SqliteStore _store;
    private readonly ProtectionCoordinator _coordinator;

    public MonitoringTests()
    {
        _store = new SqliteStore(_dbPath);
        // The coordinator comes from ProtectionCoordinatorTests.Build over this store, with its
        // own fake process operations.
        _coordinator = ProtectionCoordinatorTests.Build(_store, new FakeSessionProcessOperations());
    }

    public void Dispose()
    {
        _store.Dispose();
        // Removes the database along with any companion files SQLite creates using its name as a
        // prefix.
        foreach (var file in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(_dbPath) + "*"))
            File.Delete(file);
    }

    /// <summary>
    /// The real snapshot provider is passed in, but the tests hand process, session and peer data
    /// straight to ReconcileOnceForTestsAsync.
    /// </summary>
    private ProcessMonitorHostedService Monitor(InMemorySecurityEventStore events) =>
        new(NullLogger<ProcessMonitorHostedService>.Instance, Snapshots(), Matcher, new RemoteSessionStateEvaluator(), _store, _coordinator, Emitter(events));

    /// <summary>
    /// Returns the polls in order and then keeps repeating the last one; with two polls, the third
    /// and every later call return the second.
    /// </summary>
    private sealed class Persistence(params PersistenceObservation[][] polls) : IPersistenceSnapshotProvider
    {
        private int _poll;
        public IReadOnlyList<PersistenceObservation> Capture() => polls[Math.Min(_poll++, polls.Length - 1)];
    }

    private static ProcessSecurityEventEmitter Emitter(InMemorySecurityEventStore store) =>
        new(store, NullLogger<ProcessSecurityEventEmitter>.Instance, new RemoteToolMatcher(Baseline));

    private static ProcessSnapshotProvider Snapshots() =>
        new(NullLogger<ProcessSnapshotProvider>.Instance, new ExecutableHashCache());

    private static ObservedProcess Process(int pid, string name, string? path) => new()
    {
        ProcessId = pid, ProcessName = name, Path = path, WindowsSessionId = 1, CreationTime = DateTimeOffset.UtcNow.AddMinutes(-1)
    };

    /// <summary>
    /// The local port comes from the pid: pid 4100 gives 50000 + 100 = 50100 and pid 4200 gives
    /// 50200. The scope is classified from the remote address, as it would be for a live endpoint.
    /// </summary>
    private static ObservedTcpEndpoint Peer(int pid, string address, int port) =>
        new(pid, "192.168.1.5", 50000 + pid % 1000, address, port, TcpPeerScopeClassifier.ClassifyPeer(IPAddress.Parse(address)), "Established");

    [Fact]
    public async Task Realtime_sensor_reports_a_process_started_after_it_by_polling()
    {
        // Copies /bin/sleep under the name AnyDesk and later reads /proc, so this test relies on a
        // Linux host.
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.Copy("/bin/sleep", Path.Combine(dir, "AnyDesk"));
        File.SetUnixFileMode(Path.Combine(dir, "AnyDesk"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var store = new InMemorySecurityEventStore();
        var sensor = new RealtimeProcessStartHostedService(NullLogger<RealtimeProcessStartHostedService>.Instance, Snapshots(), Emitter(store));
        // The first poll sets the sensor's baseline before the tool starts, so the second poll
        // reports only the newly started process.
        await sensor.PollOnceForTestsAsync();
        using var tool = System.Diagnostics.Process.Start(Path.Combine(dir, "AnyDesk"), "30");
        try
        {
            // The child may not have exec'd the copy yet, so wait until its image is the copy.
            for (var i = 0; i < 50 && new FileInfo($"/proc/{tool.Id}/exe").LinkTarget != Path.Combine(dir, "AnyDesk"); i++)
                await Task.Delay(20);
            await sensor.PollOnceForTestsAsync();

            // Single requires exactly one start event for the pid, from the polling source and
            // identified as anydesk, and a first-seen event must also exist.
            var started = store.Events.Single(e => e.ProcessId == tool.Id && e.EventType == SecurityEventTypes.ProcessStarted);
            Assert.Equal(("process-start-polling", "anydesk"), (started.Source, started.ToolId));
            Assert.Contains(store.Events, e => e.ProcessId == tool.Id && e.EventType == SecurityEventTypes.RemoteToolFirstSeen);
        }
        finally
        {
            // The process is killed and the folder removed even when an assertion fails.
            tool.Kill();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task Reconcile_reports_a_known_tool_an_rdp_session_and_an_unknown_networked_controller()
    {
        var store = new InMemorySecurityEventStore();
        var monitor = Monitor(store);

        // Feeds two processes, one active WTS session using the RDP client protocol, and one
        // established peer per process.
        await monitor.ReconcileOnceForTestsAsync(
            [Process(4100, "AnyDesk.exe", @"C:\Program Files (x86)\AnyDesk\AnyDesk.exe"), Process(4200, "vnchost.exe", @"C:\Tools\vnchost.exe")],
            default,
            [new WtsSessionInfo(2, "bob", "PC", WtsConnectState.Active, GenericRemoteSessionDetector.RdpClientProtocolType, "198.51.100.7")],
            [Peer(4100, "203.0.113.9", 7070), Peer(4200, "203.0.113.10", 5900)]);

        // ToDictionary throws on a repeated tool id, so each of anydesk, rdp and
        // unknown-remote-session must appear exactly once.
        var byTool = monitor.GetCurrentObservations().ToDictionary(o => o.Evidence.ToolId);
        Assert.Equal(InterventionCapability.ProcessTerminate, byTool["anydesk"].InterventionCapability);
        // The anydesk evidence takes its peer's remote address as the device fingerprint.
        Assert.Equal("203.0.113.9", byTool["anydesk"].Evidence.DeviceFingerprint);
        Assert.Equal(("WTS_REMOTE_ACTIVE", InterventionCapability.Hard, 2), (byTool["rdp"].DetectionRule, byTool["rdp"].InterventionCapability, byTool["rdp"].Evidence.WindowsSessionId));
        Assert.Equal(("UNKNOWN_NETWORKED_CONTROLLER", 4200), (byTool["unknown-remote-session"].DetectionRule, byTool["unknown-remote-session"].InterventionTargets.Single().ProcessId));
        // Queries the test's database file directly, expecting three rows in remote_sessions after
        // reconciliation.
        using (var db = new SqliteConnection($"Data Source={_dbPath}"))
        {
            db.Open();
            using var query = db.CreateCommand();
            query.CommandText = "SELECT COUNT(*) FROM remote_sessions";
            Assert.Equal(3L, query.ExecuteScalar());
        }
        Assert.True(_coordinator.CreateStatusSnapshot("pc-1").ProcessProtectionHealthy);
        var anydeskEvents = store.Events.Where(e => e.ToolId == "anydesk").Select(e => e.EventType).ToList();
        // The anydesk events must arrive in exactly this order: process started, first seen,
        // session process observed, session suspected.
        Assert.Equal([SecurityEventTypes.ProcessStarted, SecurityEventTypes.RemoteToolFirstSeen, SecurityEventTypes.RemoteSessionProcessObserved, SecurityEventTypes.RemoteSessionSuspected], anydeskEvents);
    }

    /// <summary>
    /// AnyDesk.exe with no path leaves the generic unknown-session row in place; with its catalog
    /// install path the generic row for that process is dropped.
    /// </summary>
    [Theory]
    [InlineData(null, true)]
    [InlineData(@"C:\Program Files (x86)\AnyDesk\AnyDesk.exe", false)]
    public async Task Generic_row_for_a_catalog_process_survives_only_while_the_tool_is_unverified(string? path, bool unknownRowKept)
    {
        var monitor = Monitor(new InMemorySecurityEventStore());

        await monitor.ReconcileOnceForTestsAsync([Process(4100, "AnyDesk.exe", path)], default, [], [Peer(4100, "203.0.113.9", 7070)]);

        Assert.Equal(unknownRowKept, monitor.GetCurrentObservations().Any(o => o.Evidence.ToolId == "unknown-remote-session"));
    }

    /// <summary>
    /// A name alone gives Unverified, and the AnyDesk name with its catalog path gives Verified;
    /// IdentifyBest returns null for notepad, which the test maps to NoMatch.
    /// </summary>
    [Theory]
    [InlineData("AnyDesk.exe", null, IdentityLevel.Unverified)]
    [InlineData("AnyDesk.exe", @"C:\Program Files (x86)\AnyDesk\AnyDesk.exe", IdentityLevel.Verified)]
    [InlineData("rutserv.exe", null, IdentityLevel.Unverified)]
    [InlineData("notepad.exe", @"C:\Windows\notepad.exe", IdentityLevel.NoMatch)]
    public void Matcher_levels(string name, string? path, IdentityLevel expected) =>
        Assert.Equal(expected, Matcher.IdentifyBest(new ObservedProcess { ProcessId = 1, ProcessName = name, Path = path })?.IdentityLevel ?? IdentityLevel.NoMatch);

    /// <summary>
    /// One strong signal promotes, as do two medium, or one medium with two weak; one medium with
    /// one weak does not, and neither do three weak alone.
    /// </summary>
    [Theory]
    [InlineData(1, 0, 0, true)]
    [InlineData(0, 2, 0, true)]
    [InlineData(0, 1, 2, true)]
    [InlineData(0, 1, 1, false)]
    [InlineData(0, 0, 3, false)]
    public void Promotion_needs_a_strong_or_layered_medium_signal(int strong, int medium, int weak, bool promoted) =>
        Assert.Equal(promoted, RemoteSessionSignalPromotion.ShouldPromote(strong, medium, weak));

    /// <summary>
    /// Established TCP peers at public, private and link-local addresses count; loopback, a
    /// non-Established state, a listening socket and UDP do not.
    /// </summary>
    [Theory]
    [InlineData("203.0.113.9", "Established", false, "tcp", true)]
    [InlineData("10.0.0.7", "Established", false, "tcp", true)]
    [InlineData("fe80::1", "Established", false, "tcp", true)]
    [InlineData("127.0.0.1", "Established", false, "tcp", false)]
    [InlineData("203.0.113.9", "Other", false, "tcp", false)]
    [InlineData("0.0.0.0", "Listen", true, "tcp", false)]
    [InlineData("203.0.113.9", "Established", false, "udp", false)]
    public void Usable_session_peer_is_an_established_tcp_link_to_a_non_loopback_address(string remote, string state, bool listening, string transport, bool usable)
    {
        // Listening sockets are classified by their local bind address, and all others by their
        // remote peer.
        var scope = listening ? TcpPeerScopeClassifier.ClassifyLocalBind(IPAddress.Parse(remote)) : TcpPeerScopeClassifier.ClassifyPeer(IPAddress.Parse(remote));
        Assert.Equal(usable, TcpPeerScopeClassifier.IsUsableSessionPeer(new ObservedTcpEndpoint(7, "10.0.0.2", 5000, remote, 443, scope, state, listening, transport)));
    }

    [Fact]
    public async Task Persistence_monitor_keeps_its_first_poll_silent_then_reports_and_watches_new_items()
    {
        var store = new InMemorySecurityEventStore();
        var watch = new PostRemediationWatch();
        var meta = new Dictionary<string, string>();
        var old = new PersistenceObservation(PersistenceMechanism.RegistryRun, "run|old", null, @"C:\App\app.exe", null, null, null, meta);
        var task = new PersistenceObservation(PersistenceMechanism.ScheduledTask, "task|\\Updater", null, @"C:\Users\a\AppData\Local\Temp\u.exe", null, null, null, meta);
        var service = new PersistenceObservation(PersistenceMechanism.WindowsService, "service|svc", null, @"C:\Svc\svc.exe", null, null, null, null);
        var monitor = new PersistenceMonitorHostedService(NullLogger<PersistenceMonitorHostedService>.Instance,
            new Persistence([old], [old, task, service]),
            new PersistenceSecurityEventEmitter(store, NullLogger<PersistenceSecurityEventEmitter>.Instance), watch);

        // The first poll only records the baseline and emits nothing; the second reports the task
        // and the service, not the entry seen both times.
        await monitor.PollOnceAsync(default);
        Assert.Empty(store.Events);
        await monitor.PollOnceAsync(default);

        Assert.Equal(["ScheduledTaskCreated", "ServiceCreated"], store.Events.Select(e => e.EventType));
        // Only one of the two new items is placed on the post-remediation watch.
        Assert.Equal(1, watch.WatchedCount);
    }

    [Fact]
    public async Task Post_remediation_watch_reports_a_payload_that_comes_back()
    {
        var store = new InMemorySecurityEventStore();
        var watch = new PostRemediationWatch();
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "payload.exe");
        File.WriteAllText(path, "x");
        var prior = Guid.NewGuid();
        var hosted = new PostRemediationWatchHostedService(NullLogger<PostRemediationWatchHostedService>.Instance, watch,
            new PersistenceSecurityEventEmitter(store, NullLogger<PersistenceSecurityEventEmitter>.Instance));

        // Remediate deletes the file and registers it with the watch; the first poll sees it gone,
        // and the file is written back 1.1 s later, before the second poll.
        var result = new PayloadRemediator(watch, NullLogger<PayloadRemediator>.Instance).Remediate(path, prior);
        await hosted.PollOnceAsync(default);
        await Task.Delay(1100);
        File.WriteAllText(path, "x");
        await hosted.PollOnceAsync(default);

        Assert.True(result.Deleted && result.WatchRegistered);
        // Exactly one ExecutableCreated event names the path, and one CausallyAssociated link runs
        // from the prior event id to it.
        var reappeared = Assert.Single(store.Events);
        Assert.Equal(("ExecutableCreated", path), (reappeared.EventType, reappeared.ExecutablePath));
        Assert.Equal((prior, reappeared.EventId, "CausallyAssociated"), store.Links.Select(l => (l.FromEventId, l.ToEventId, l.RelationType)).Single());
    }

    /// <summary>
    /// Rows: a Temp script run by cmd, a quoted Downloads script with a space in its name run by
    /// PowerShell, a cmd script outside a drop folder and a non-script host; the last two emit
    /// nothing.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Windows\System32\cmd.exe", @"cmd /c C:\Users\a\AppData\Local\Temp\x.bat", @"C:\Users\a\AppData\Local\Temp\x.bat")]
    [InlineData(@"C:\Windows\powershell.exe", "powershell -File \"C:\\Users\\a\\Downloads\\run me.ps1\"", @"C:\Users\a\Downloads\run me.ps1")]
    [InlineData(@"C:\Windows\System32\cmd.exe", @"cmd /c C:\Scripts\x.bat", null)]
    [InlineData(@"C:\Tools\notepad.exe", @"notepad C:\Users\a\AppData\Local\Temp\x.bat", null)]
    public async Task Temp_script_event_names_the_script_a_host_runs_from_a_drop_folder(string host, string commandLine, string? payload)
    {
        var emitter = new PersistenceSecurityEventEmitter(new InMemorySecurityEventStore(), NullLogger<PersistenceSecurityEventEmitter>.Instance);
        var emitted = await emitter.TryEmitTempScriptAsync(10, host, commandLine, null, null, null, null);
        Assert.Equal(payload, emitted?.ExecutablePath);
    }
}
