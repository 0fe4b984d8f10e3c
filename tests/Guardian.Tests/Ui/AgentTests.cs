/*
 * Tests the agent's side of the pipe protocol against StandInPipeServer. GuardianIpcClient
 * authenticates once per connection, then sends hello, heartbeat, status and alert polls. It
 * authenticates again after a refused token, reports an unreachable service as a timeout, and
 * sends connection refusals. A BrowserGuardLoop test checks the page report the loop sends and how
 * it acts on the reply, through a fake window reader that records its calls.
 */
using Guardian.Agent.BrowserGuard;
using Guardian.Agent.Ipc;
using Guardian.Core.Ipc;
using Xunit;

namespace Guardian.Tests.Ui;

public sealed class AgentTests
{
    private static readonly StatusSnapshotPayload Status =
        new("pc-1", "Protected", "Low", "All good", null, DateTimeOffset.UtcNow, ProtectionEnabled: true);

    [Fact]
    public async Task Agent_authenticates_once_then_says_hello_heartbeats_reads_status_and_polls_alerts()
    {
        await using var server = new StandInPipeServer();
        var alert = new RiskAlertPayload(Guid.NewGuid(), "High", "REMOTE_PAYLOAD_CHAIN", "Paused", "anydesk", "Ana", null, true, "InterventionSucceeded");
        server.Replies[IpcMessageType.AgentHello] = Status;
        server.Replies[IpcMessageType.AgentHeartbeat] = new { Ok = true };
        server.Replies[IpcMessageType.Status] = Status;
        server.Replies[IpcMessageType.PollPendingAlert] = new[] { alert };
        await using var ipc = new GuardianIpcClient(server.Client(IpcProtocol.ClientIdAgent, IpcClientRole.Agent));

        Assert.Equal("pc-1", (await ipc.HelloAsync(default))!.DeviceId);
        await ipc.HeartbeatAsync(default);
        Assert.Equal("Protected", (await ipc.GetStatusAsync(default))!.ProtectionDisplay);
        Assert.Equal(alert, Assert.Single(await ipc.FetchPendingAlertsAsync(default)));

        // The log must start with exactly one ClientAuthenticate followed by each call in order,
        // so the later calls reuse the authenticated connection.
        Assert.Equal(
            [IpcMessageType.ClientAuthenticate, IpcMessageType.AgentHello, IpcMessageType.AgentHeartbeat, IpcMessageType.Status, IpcMessageType.PollPendingAlert],
            server.Received.Select(e => e.MessageType));
        var auth = server.Received.First().DeserializePayload<ClientAuthenticatePayload>()!;
        Assert.Equal((IpcProtocol.ClientIdAgent, IpcClientRole.Agent, StandInPipeServer.Token), (auth.ClientId, auth.Role, auth.EnrollmentToken));
    }

    [Fact]
    public async Task Refused_token_throws_so_the_agent_reconnects_and_the_next_call_authenticates_again()
    {
        await using var server = new StandInPipeServer();
        server.Replies[IpcMessageType.AgentHello] = Status;
        // A token file that doesn't match makes the server answer token_mismatch, which the client
        // raises as InvalidOperationException.
        server.WriteToken(IpcProtocol.ClientIdAgent, "stale");
        await using var ipc = new GuardianIpcClient(server.Client(IpcProtocol.ClientIdAgent, IpcClientRole.Agent));

        await Assert.ThrowsAsync<InvalidOperationException>(() => ipc.HelloAsync(default));
        // Restoring the enrolled token before the next call shows the client authenticates afresh
        // instead of keeping the refused session, which is why two ClientAuthenticate messages are
        // expected.
        server.WriteToken(IpcProtocol.ClientIdAgent, StandInPipeServer.Token);
        Assert.NotNull(await ipc.HelloAsync(default));
        Assert.Equal(2, server.Received.Count(e => e.MessageType == IpcMessageType.ClientAuthenticate));
    }

    [Fact]
    public async Task Unreachable_service_times_out_as_a_failure_not_a_cancellation_so_the_agent_loop_retries()
    {
        // A random pipe name that no server listens on, with a 300 ms connect timeout.
        await using var ipc = new GuardianIpcClient(new IpcPipeClient(IpcProtocol.ClientIdAgent, IpcClientRole.Agent,
            "guardian-missing-" + Guid.NewGuid().ToString("N"), "missing.token", TimeSpan.FromMilliseconds(300)));

        // The failure must be a TimeoutException and not an OperationCanceledException, because
        // the caller's token was never cancelled.
        await Assert.ThrowsAsync<TimeoutException>(() => ipc.HelloAsync(default));
    }

    [Fact]
    public async Task Refuse_connection_sends_the_request_and_reads_the_answer()
    {
        await using var server = new StandInPipeServer();
        server.Replies[IpcMessageType.RefuseConnection] = new { Ok = true };
        await using var ipc = new GuardianIpcClient(server.Client(IpcProtocol.ClientIdAgent, IpcClientRole.Agent));

        Assert.True(await ipc.RefuseConnectionAsync("req-1", "203.0.113.5"));
        Assert.Equal(new RefuseConnectionPayload("req-1", "203.0.113.5"), server.Received.Last().DeserializePayload<RefuseConnectionPayload>());
    }

    [Fact]
    public async Task Browser_guard_reports_the_foreground_page_and_acts_on_a_soft_block_ack()
    {
        await using var server = new StandInPipeServer();
        // The acknowledgement asks for a soft block and for scanning all windows, and it supplies
        // one scareware phrase.
        server.Replies[IpcMessageType.BrowserSignalReport] = new
        {
            Ok = true, Category = "scareware", SoftBlock = true, Scareware = true, Financial = false,
            ScanAllWindows = true, Source = "uia", ScarewarePhrases = new[] { "call microsoft support" },
        };
        await using var ipc = new GuardianIpcClient(server.Client(IpcProtocol.ClientIdAgent, IpcClientRole.Agent));
        var reader = new FakeReader(new BrowserWindowObservation("chrome", "Virus alert", "https://support-alert.example.com/", true, 42, 7));
        await using var loop = new BrowserGuardLoop(ipc, reader);

        await loop.TickAsync();

        var report = server.Received.Last().DeserializePayload<BrowserSignalReportPayload>()!;
        // The report carries the URL, title and fullscreen flag of the observation the reader
        // returned.
        Assert.Equal(("https://support-alert.example.com/", "Virus alert", true), (report.Url, report.PageTitle, report.IsFullscreen));
        // The soft block navigated the window with handle 7, the observation's last argument, and
        // passed no tab title.
        Assert.Equal(((nint)7, (string?)null), Assert.Single(reader.Navigations));
        Assert.Equal(["call microsoft support"], reader.Phrases);
        Assert.True(loop.ScanAllWindows);

        // The first reply set ScanAllWindows, so the second tick reads all browser windows exactly
        // once.
        await loop.TickAsync();
        Assert.Equal(1, reader.AllWindowReads);
    }

    /// <summary>
    /// Returns the one given observation for every read and records navigations, phrases and
    /// all-window reads, so the test can see what the loop did.
    /// </summary>
    private sealed class FakeReader(BrowserWindowObservation window) : IBrowserWindowReader
    {
        public List<(nint, string?)> Navigations { get; } = [];
        public IReadOnlyList<string> Phrases { get; private set; } = [];
        public int AllWindowReads { get; private set; }

        public IReadOnlyList<BrowserWindowObservation> ReadForegroundBrowserWithTabs() => [window];

        public IReadOnlyList<BrowserWindowObservation> ReadAllBrowserWindows()
        {
            AllWindowReads++;
            return [window];
        }

        public bool TryNavigateWindowToWarning(nint hwnd, string? tabTitle)
        {
            Navigations.Add((hwnd, tabTitle));
            return true;
        }

        public void SetScarewarePhrases(IReadOnlyList<string> phrases) => Phrases = phrases;

        public void Dispose()
        {
        }
    }
}
