/*
 * Drives the protection coordinator end to end through its public entry points, with a real SQLite
 * store on a temporary file, the baseline intelligence bundle, a real risk engine and real session
 * controllers working over fake process operations. Each test feeds in browser signals,
 * remote-session observations, trust grants, licence phases or stored incidents, then checks the
 * results through the store, the fake process list, the recording alert client and broker, and the
 * coordinator's own snapshots. Shared state lives in the fixture fields, and xUnit builds a new
 * instance for each test, so every test gets a fresh database, process list and approval book.
 */
using Guardian.Core.Abstractions;
using Guardian.Core.Approval;
using Guardian.Core.Correlation;
using Guardian.Core.Intelligence;
using Guardian.Core.Ipc;
using Guardian.Core.Licensing;
using Guardian.Core.Models;
using Guardian.Core.Risk;
using Guardian.Core.Story;
using Guardian.Service;
using Guardian.Service.Data;
using Guardian.Service.Intervention;
using Guardian.Service.Monitoring;
using Guardian.Service.Quasarex;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Guardian.Tests.Service;

/// <summary>The coordinator as the service builds it: real store, risk engine and controllers over simulated processes.</summary>
public sealed class ProtectionCoordinatorTests : IDisposable
{
    /// <summary>
    /// Fixed remote address used both as the session's device fingerprint and as the approval-book
    /// key, so the broker and approval assertions can compare against it.
    /// </summary>
    private const string Address = "203.0.113.7";
    /// <summary>
    /// A unique file name per test instance keeps tests from sharing a database, and Dispose
    /// deletes it along with any files that share its name as a prefix.
    /// </summary>
    private readonly string _dbPath = Path.Combine(Path.GetTempPath(), $"guardian-{Guid.NewGuid():N}.db");
    private readonly SqliteStore _store;
    private readonly FakeSessionProcessOperations _processes = new();
    private readonly ConnectionApprovalBook _approvals = new();
    private readonly RecordingAlertClient _alerts = new();
    private readonly RecordingBroker _broker = new();
    private readonly ProtectionCoordinator _coordinator;
    /// <summary>
    /// Counts calls to the persist-approvals callback handed to the coordinator, so a test can
    /// check how many times the approvals were saved.
    /// </summary>
    private int _approvalSaves;

    public ProtectionCoordinatorTests()
    {
        _store = new SqliteStore(_dbPath);
        // Runs after the field initializers, so the fake processes, approval book, alert client
        // and broker already exist when Build wires them in, and the store is assigned just before
        // it is needed.
        _coordinator = Build(_broker);
    }

    public void Dispose()
    {
        _store.Dispose();
        // Matching the file name plus any suffix also removes side files that SQLite can create
        // next to the database, such as journal or WAL files.
        foreach (var file in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(_dbPath) + "*"))
            File.Delete(file);
    }

    /// <summary>
    /// This instance overload wires in the fixture's shared fakes, so a test can build a second
    /// coordinator, for example one without a broker, over the same store and approval book.
    /// </summary>
    private ProtectionCoordinator Build(IQuasarexApprovalBroker? broker) =>
        Build(_store, _processes, _alerts, _approvals, () => _approvalSaves++, broker);

    /// <summary>
    /// Assembles the coordinator the way the service does; any optional collaborator left out is
    /// passed through as null.
    /// </summary>
    internal static ProtectionCoordinator Build(SqliteStore store, ISessionProcessOperations processes, IAlertClient? alerts = null,
        ConnectionApprovalBook? approvals = null, Action? persistApprovals = null, IQuasarexApprovalBroker? broker = null)
    {
        // The baseline bundle feeds the tool-specific controllers, the risk engine, the
        // correlation window and the coordinator itself, so all of them work from the same data.
        var bundle = IntelligenceBundleSerializer.LoadBaseline();
        // One restart-lock store is shared by every controller and the coordinator, so locks
        // recorded by one are seen by the others.
        var locks = new RestartLockStore();
        // Two tool-specific controllers that read the bundle, plus a generic process controller
        // that takes no bundle.
        var controllers = new RemoteSessionControllerSelector(new IRemoteSessionController[]
        {
            new AnyDeskController(bundle, processes, locks, NullLogger<AnyDeskController>.Instance),
            new TeamViewerController(bundle, processes, locks, NullLogger<TeamViewerController>.Instance),
            new GenericProcessController(processes, locks, NullLogger<GenericProcessController>.Instance),
        });
        return new ProtectionCoordinator(NullLogger<ProtectionCoordinator>.Instance, store, RiskEngine.FromBundle(bundle),
            new CorrelationChainBuilder(correlationWindow: bundle.Risk.SignalCorrelationWindow),
            controllers: controllers, restartLocks: locks, alertClient: alerts, approvals: approvals,
            persistApprovals: persistApprovals, quasarex: broker, intelligence: bundle);
    }

    /// <summary>
    /// Builds an active remote-control observation for the given tool id with confidence 0.9 in
    /// Windows session 1; the address is passed as the device fingerprint and may be null.
    /// </summary>
    private static RemoteSessionObservation Session(string toolId, string? address) =>
        new("obs-" + toolId,
            new RemoteSessionEvidence(toolId, RemoteSessionState.RemoteControlActive, 0.9, DateTimeOffset.UtcNow, "session",
                DeviceFingerprint: address, WindowsSessionId: 1),
            "KNOWN_TOOL_SESSION", InterventionCapability.Soft, []);

    /// <summary>
    /// Shared scenario: a running tool process, then a browser report for a banking page in window
    /// w1, then an active session from the fixed address; Assert.Single also proves that the
    /// sequence produced exactly one incident.
    /// </summary>
    private async Task<Guid> RunUntrustedSessionOnBankingPageAsync()
    {
        // Registers a fake running process with its install path so a controller has something to
        // terminate; later assertions expect this list to be empty.
        _processes.Add("AnyDesk.exe", @"C:\Program Files (x86)\AnyDesk\AnyDesk.exe");
        await _coordinator.OnBrowserSignalReportAsync(
            new BrowserSignalReportPayload("", DateTimeOffset.UtcNow, 0.9, Url: "https://www.chase.com/", WindowKey: "w1"), default);
        await _coordinator.OnRemoteObservationsUpdatedAsync([Session("anydesk", Address)], default);
        return Assert.Single(await _store.ListRecentIncidentsAsync(10)).IncidentId;
    }

    /// <summary>
    /// Both rows start from a saved protection state that shows InterventionFailed: a failed
    /// incident must come back as the sticky alert with that display, while a resolved one must
    /// leave no sticky alert and the display at Protected, which shows that start-up corrects the
    /// stale saved state.
    /// </summary>
    [Theory]
    [InlineData(IncidentStatus.InterventionFailed, InterventionOutcome.Failed, true)]
    [InlineData(IncidentStatus.Resolved, InterventionOutcome.Succeeded, false)]
    public async Task Start_up_restores_a_live_incident_and_heals_a_finished_one(IncidentStatus status, InterventionOutcome outcome, bool live)
    {
        var incident = new Incident(Guid.NewGuid(), DateTimeOffset.UtcNow, RiskLevel.Critical, status, "intervention_failed", "Not stopped",
            "anydesk", RemoteSessionState.Active, null, false, outcome);
        await _store.SaveIncidentAsync(incident);
        await _store.SaveProtectionStateAsync(new ProtectionState(ProtectionDisplayState.InterventionFailed, RiskLevel.Critical,
            DateTimeOffset.UtcNow, incident.IncidentId, "Not stopped"));

        await _coordinator.InitializeAsync(default);

        Assert.Equal(live ? incident.IncidentId : null, _coordinator.StickyAlert?.IncidentId);
        Assert.Equal(live ? ProtectionDisplayState.InterventionFailed : ProtectionDisplayState.Protected, _coordinator.CurrentState.Display);
    }

    [Fact]
    public async Task A_tool_level_incident_clears_when_the_tool_calms_under_a_session_key()
    {
        // The first observation has an empty key and the remote-control state, and the second has
        // the key vnc-1 and only the Installed state, so the incident opened under the empty key
        // must still resolve when the tool calms under a different key.
        RemoteSessionObservation Vnc(RemoteSessionState state, string key) =>
            new(key, new RemoteSessionEvidence("vnc", state, 0.9, DateTimeOffset.UtcNow, "vnc"), "KNOWN_TOOL_SESSION", InterventionCapability.None, []);
        await _coordinator.OnRemoteObservationsUpdatedAsync([Vnc(RemoteSessionState.RemoteControlActive, "")], default);
        // Assert.Single with the Open filter proves that the first observation opened exactly one
        // open incident.
        var incident = Assert.Single(await _store.ListRecentIncidentsAsync(10), i => i.Status == IncidentStatus.Open);
        Assert.Equal(ProtectionDisplayState.AttentionNeeded, _coordinator.CurrentState.Display);

        await _coordinator.OnRemoteObservationsUpdatedAsync([Vnc(RemoteSessionState.Installed, "vnc-1")], default);

        Assert.Equal(ProtectionDisplayState.Protected, _coordinator.CurrentState.Display);
        Assert.Equal(IncidentStatus.Resolved, (await _store.GetIncidentAsync(incident.IncidentId))!.Status);
    }

    [Fact]
    public async Task A_stopped_session_is_not_restored_without_a_granted_recovery_unlock()
    {
        // The incident is awaiting recovery and its intervention succeeded, yet the restore call
        // must return false because no recovery unlock was granted first.
        var incident = new Incident(Guid.NewGuid(), DateTimeOffset.UtcNow, RiskLevel.Critical, IncidentStatus.AwaitingRecovery, "stopped",
            "Stopped", "anydesk", RemoteSessionState.Active, null, false, InterventionOutcome.Succeeded);
        await _store.SaveIncidentAsync(incident);

        Assert.False(await _coordinator.RestoreSessionAsync(new RestoreSessionPayload(incident.IncidentId, "anydesk"), default));
    }

    [Fact]
    public async Task Untrusted_session_on_a_banking_page_is_interrupted_recorded_alerted_and_asked_about()
    {
        // Checks four effects of the shared scenario: the incident is Critical with a successful
        // intervention, the fake process was removed, exactly one alert went out for that
        // incident, and the broker was asked once about the fixed address.
        var incidentId = await RunUntrustedSessionOnBankingPageAsync();

        var incident = (await _store.GetIncidentAsync(incidentId))!;
        Assert.Equal((RiskLevel.Critical, IncidentStatus.InterventionSucceeded), (incident.RiskLevel, incident.Status));
        Assert.Empty(_processes.Snapshot);
        Assert.Equal(incidentId, Assert.Single(_alerts.Incidents).IncidentId);
        Assert.Equal(Address, Assert.Single(_broker.Asked));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_trusted_helpers_session_is_not_interrupted(bool trusted)
    {
        // Added without an install path, and the session below carries no address.
        _processes.Add("TeamViewer.exe");
        if (trusted)
            await _coordinator.ApplySetTrustedHelperAsync(new SetTrustedHelperPayload("teamviewer", true, HelperId: "helper-1"), default);

        await _coordinator.OnRemoteObservationsUpdatedAsync([Session("teamviewer", null)], default);

        // Without a trust grant the process is terminated and the list ends empty; with a grant
        // for the tool it survives, so one remaining process means exactly the trusted case.
        Assert.Equal(trusted, _processes.Snapshot.Count == 1);
    }

    [Fact]
    public async Task A_refused_connection_is_recorded_and_leaves_the_approval_snapshot()
    {
        // A second coordinator with no broker, over the same store and approval book, so no broker
        // takes part in the refusal.
        var coordinator = Build(broker: null);
        // Evaluating the address directly on the shared book creates the pending entry, and the
        // coordinator's snapshot reporting it shows that both use the same book instance.
        _approvals.Evaluate(Address, null, "vnc", DateTimeOffset.UtcNow);
        Assert.Equal(Address, Assert.Single(coordinator.GetConnectionApprovalSnapshot().Pending).Address);

        Assert.True(await coordinator.RefuseConnectionAsync(null, Address));

        Assert.Empty(coordinator.GetConnectionApprovalSnapshot().Pending);
        // After the refusal, the next evaluation of the same address is dropped, and the persist
        // callback has run exactly once.
        Assert.Equal(ConnectionGateDecision.Drop, _approvals.Evaluate(Address, null, "vnc", DateTimeOffset.UtcNow).Decision);
        Assert.Equal(1, _approvalSaves);
    }

    [Fact]
    public async Task Status_alerts_story_and_history_answer_from_what_happened()
    {
        var incidentId = await RunUntrustedSessionOnBankingPageAsync();

        // Every read-side view after the shared scenario: the status snapshot lists the incident
        // among held sessions, draining one pending alert yields it with its reason code, its
        // story ends as Interrupted, and the history holds only that incident.
        Assert.Contains(incidentId, _coordinator.CreateStatusSnapshot("pc-1").HeldSessionIncidentIds!);
        var alert = Assert.Single(_coordinator.DrainPendingAlerts(1));
        Assert.Equal((incidentId, "REMOTE_FINANCIAL_UNKNOWN_HELPER"), (alert.IncidentId, alert.ReasonCode));
        Assert.Equal(StoryOutcome.Interrupted, (await _coordinator.GetIncidentStoryAsync(incidentId, null))!.Outcome);
        Assert.Equal(incidentId, Assert.Single(await _coordinator.GetProtectionHistoryAsync()).IncidentId);
    }

    [Fact]
    public async Task A_session_the_connection_gate_stops_is_recorded_as_interrupted()
    {
        // No browser signal this time, so the session from the fixed address alone is stopped, yet
        // the incident still records a successful intervention and an interrupted story.
        _processes.Add("AnyDesk.exe", @"C:\Program Files (x86)\AnyDesk\AnyDesk.exe");
        await _coordinator.OnRemoteObservationsUpdatedAsync([Session("anydesk", Address)], default);

        var incident = Assert.Single(await _store.ListRecentIncidentsAsync(10));
        Assert.Empty(_processes.Snapshot);
        Assert.Equal((IncidentStatus.InterventionSucceeded, InterventionOutcome.Succeeded), (incident.Status, incident.LastInterventionOutcome));
        Assert.Equal(StoryOutcome.Interrupted, Assert.Single(await _coordinator.GetProtectionHistoryAsync()).Outcome);
        // An empty observation list, meaning no sessions remain, brings the display back to
        // Protected.
        await _coordinator.OnRemoteObservationsUpdatedAsync([], default);
        Assert.Equal(ProtectionDisplayState.Protected, _coordinator.CurrentState.Display);
    }

    [Theory]
    [InlineData("https://www.chase.com/", null, false, "Banking", false)]
    [InlineData("https://help-desk.example/", "Your computer is infected", true, "ScarewareSuspect", true)]
    public async Task A_browser_signal_gives_the_category_and_soft_block(string url, string? title, bool fullscreen, string category, bool softBlock)
    {
        // A plain banking page with no title, not fullscreen, is classed as Banking with no soft
        // block, while a fullscreen page with an alarming title is classed as ScarewareSuspect
        // with a soft block.
        var result = await _coordinator.OnBrowserSignalReportAsync(
            new BrowserSignalReportPayload("", DateTimeOffset.UtcNow, 0.9, Url: url, PageTitle: title, IsFullscreen: fullscreen), default);

        Assert.Equal((category, softBlock), (result.Category, result.SoftBlock));
    }

    [Theory]
    [InlineData(LicenseLeasePhase.Valid, "Protected")]
    [InlineData(LicenseLeasePhase.Expired, "LicenseGrace")]
    public async Task The_licence_phase_changes_the_display_even_when_set_before_start_up(LicenseLeasePhase phase, string display)
    {
        // The phase is applied before InitializeAsync, and the status snapshot must still reflect
        // it afterwards: a valid lease shows Protected and an expired one shows LicenseGrace.
        await _coordinator.ApplyLicensePhaseAsync(phase, null);
        await _coordinator.InitializeAsync(default);

        Assert.Equal(display, _coordinator.CreateStatusSnapshot("pc-1").ProtectionDisplay);
    }

    /// <summary>
    /// Keeps every incident passed to the alert client, in order, and ignores the cancellation
    /// token and the alert outcome.
    /// </summary>
    private sealed class RecordingAlertClient : IAlertClient
    {
        public List<Incident> Incidents { get; } = [];

        public Task NotifyGuardianAsync(Incident incident, CancellationToken cancellationToken, string? alertOutcome = null)
        {
            Incidents.Add(incident);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Approval broker stub that reports a linked account with protection on and records only the
    /// address of each pending request; the other reports do nothing, no request id is ever found,
    /// and refusal always returns true.
    /// </summary>
    private sealed class RecordingBroker : IQuasarexApprovalBroker
    {
        public List<string> Asked { get; } = [];
        public bool IsLinked => true;
        public string? AccountName => "Sam";
        public string? AccountPhone => null;
        public bool ProtectionEnabled => true;
        public bool AllowsNewCloudRequests => true;
        public bool ServerProtectionPaused => false;
        public bool HasLiveAllowedSession => false;
        public void TrackPending(string address, string toolId, string sessionKey, string? remoteId = null) => Asked.Add(address);
        public string? TryGetRequestId(string address) => null;
        public Task<bool> RefuseConnectionAsync(string requestId, string address, CancellationToken cancellationToken = default) => Task.FromResult(true);
        public void ReportSessionStopped(string address, string toolId, string? remoteId = null) { }
        public void ReportHelpRequested() { }
        public void ReportActiveRemoteAddresses(IReadOnlyCollection<string> addresses) { }
        public bool SetProtectionEnabled(bool enabled) => true;
        public void ReportUninstalling() { }
        public void ReportAppUpdated(string version) { }
        public void ReportAgentMissing(int sessionId) { }
        public void ReportInstallerTransferred(string address, string toolId, string remoteId, string fileName) { }
        public void ReportPrivilegeEscalation(string address, string toolId, string remoteId) { }
    }
}
