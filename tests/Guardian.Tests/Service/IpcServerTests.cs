using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Text.Json;
using Guardian.Cloud;
using Guardian.Cloud.Alerts;
using Guardian.Cloud.Family;
using Guardian.Cloud.Licensing;
using Guardian.Cloud.Quasarex;
using Guardian.Core.Correlation;
using Guardian.Core.Intelligence;
using Guardian.Core.Ipc;
using Guardian.Core.Models;
using Guardian.Core.Risk;
using Guardian.Service;
using Guardian.Service.Approval;
using Guardian.Service.Data;
using Guardian.Service.Ipc;
using Guardian.Service.Quasarex;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Guardian.Tests.Service;

/// <summary>
/// The pipe server as Program.cs wires it (coordinator, store, account service against the cloud stand-in, file cloud
/// clients), with its enrollment in a temp folder. Enrolled clients talk through stubs/PipeClientStandIn copied under
/// the install folder as Guardian.Agent.exe / Guardian.Desktop.exe, the image the server attests from the pipe peer.
/// </summary>
public sealed class IpcServerFixture : IAsyncLifetime
{
    /// <summary>
    /// A fresh GUID-based folder per fixture keeps enrollment, state and database files from
    /// colliding with other runs.
    /// </summary>
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "guardian-ipc-" + Guid.NewGuid().ToString("N"));
    // Off Windows this is relative to the working folder, as the server resolves it.
    public string InstallDir { get; } = Path.GetFullPath(GuardianPaths.DefaultInstallDirectory);
    public string IpcDir => Path.Combine(Dir, "ipc");
    public SqliteStore Store { get; private set; } = null!;
    public HttpClient Cloud { get; private set; } = null!;
    private WebApplication _standIn = null!;
    private QuasarexAccountService _account = null!;
    private NamedPipeServerHostedService _server = null!;
    // The coordinator keeps the guardian contact in the service's state folder; it is put back after the run.
    private readonly string _contact = Path.Combine(GuardianPaths.StateDirectory, "guardian-contact.json");
    private string? _contactBefore;
    private readonly List<string> _copies = [];

    public async Task InitializeAsync()
    {
        // Remembers the existing contact file, if any, so DisposeAsync can put it back or delete
        // the one this run created.
        _contactBefore = File.Exists(_contact) ? File.ReadAllText(_contact) : null;
        _standIn = CloudStandIn.StandIn.Create(["--port", "0", "--Logging:LogLevel:Default=Warning"]);
        await _standIn.StartAsync();
        Cloud = new HttpClient { BaseAddress = new Uri(_standIn.Urls.First()) };
        var (mode, url) = (Environment.GetEnvironmentVariable("GUARDIAN_CLOUD_MODE"), Environment.GetEnvironmentVariable("GUARDIAN_CLOUD_BASE_URL"));
        Environment.SetEnvironmentVariable("GUARDIAN_CLOUD_MODE", "https");
        Environment.SetEnvironmentVariable("GUARDIAN_CLOUD_BASE_URL", _standIn.Urls.First());
        var api = new QuasarexDeviceApi(productVersion: "1.0.0");
        Environment.SetEnvironmentVariable("GUARDIAN_CLOUD_MODE", mode);
        Environment.SetEnvironmentVariable("GUARDIAN_CLOUD_BASE_URL", url);

        var state = Path.Combine(Dir, "state");
        var root = new CloudStorageRoot(Path.Combine(Dir, "cloud"));
        // The install id, approvals, outbox, protection flag and account state all live under the
        // same state folder inside Dir.
        var installId = InstallIdStore.GetOrCreate(state);
        var approvals = new ConnectionApprovalStore(state);
        var outbox = new QuasarexEventOutbox(state);
        var license = new FileLicenseClient(root, machineName: Environment.MachineName, installId: installId);
        var bundle = IntelligenceBundleSerializer.LoadBaseline();
        Store = new SqliteStore(Path.Combine(Dir, "guardian.db"));
        // The account service and the coordinator need each other, so the account service gets a
        // lambda that reads this variable later, once the coordinator has been assigned below.
        ProtectionCoordinator coordinator = null!;
        _account = new QuasarexAccountService(NullLogger<QuasarexAccountService>.Instance, approvals, api, state,
            protection: new ProtectionEnabledStore(state), outbox: outbox, license: license, coordinator: () => coordinator, installId: installId);
        // The alert client receives the account service's token lookup and outbox flush as
        // delegates.
        var alerts = new QuasarexAlertClient(new FileAlertClient(root), outbox, api, _account.TryGetDeviceToken, _account.FlushOutboxAsync);
        coordinator = new ProtectionCoordinator(NullLogger<ProtectionCoordinator>.Instance, Store, RiskEngine.FromBundle(bundle),
            new CorrelationChainBuilder(correlationWindow: bundle.Risk.SignalCorrelationWindow), alertClient: alerts,
            approvals: approvals.Book, persistApprovals: approvals.Save, quasarex: _account, intelligence: bundle);
        // The store, then the coordinator, then the account service are initialized and started
        // before the pipe server begins accepting connections.
        await Store.InitializeAsync();
        await coordinator.InitializeAsync(default);
        await _account.StartAsync(default);
        _server = new NamedPipeServerHostedService(NullLogger<NamedPipeServerHostedService>.Instance, coordinator, Store,
            new IpcClientEnrollmentStore(NullLogger<IpcClientEnrollmentStore>.Instance, Path.Combine(IpcDir, "enrollment.json")),
            bundle, _account, new FileFamilySyncClient(root), license, alerts);
        await _server.StartAsync(default);

        // The apphost has an .exe suffix only on Windows, but the copies are always named
        // Guardian.Agent.exe and Guardian.Desktop.exe, the images the server attests.
        var apphost = "PipeClientStandIn" + (OperatingSystem.IsWindows() ? ".exe" : "");
        foreach (var folder in new[] { InstallDir, Path.Combine(Dir, "elsewhere") })
        {
            Directory.CreateDirectory(folder);
            // Pairs with an empty target keep their own file name, so the dll, runtimeconfig and
            // deps files sit beside the renamed apphost, which needs them in order to start.
            foreach (var (from, to) in new[] { (apphost, "Guardian.Agent.exe"), (apphost, "Guardian.Desktop.exe"), ("PipeClientStandIn.dll", ""),
                         ("PipeClientStandIn.runtimeconfig.json", ""), ("PipeClientStandIn.deps.json", "") })
            {
                // Each copy is recorded so that DisposeAsync can delete the files placed in the
                // install folder, which lies outside Dir.
                _copies.Add(Path.Combine(folder, to == "" ? from : to));
                File.Copy(Path.Combine(AppContext.BaseDirectory, from), _copies[^1], overwrite: true);
            }
        }
    }

    public async Task DisposeAsync()
    {
        // The server stops first, so no open connection reaches the account service or the store
        // while those shut down.
        await _server.StopAsync(default);
        await _account.StopAsync(default);
        Store.Dispose();
        Cloud.Dispose();
        await _standIn.DisposeAsync();
        _copies.ForEach(File.Delete);
        Directory.Delete(Dir, recursive: true);
        // Returns the contact file to its state before the run: it is deleted if none existed,
        // otherwise it is rewritten with the saved text.
        if (_contactBefore is null)
            File.Delete(_contact);
        else
            File.WriteAllText(_contact, _contactBefore);
    }
}

/// <summary>
/// xUnit does not run tests from the same collection in parallel, so these tests never overlap with
/// the other class that uses the service pipe collection.
/// </summary>
[Collection("service pipe")]
public sealed class IpcServerTests(IpcServerFixture server) : IClassFixture<IpcServerFixture>
{
    private const string Agent = "Guardian.Agent.exe", Desktop = "Guardian.Desktop.exe";

    /// <summary>
    /// For a raw pipe, input and output are the same stream; for a launched client, they are its
    /// stdin and stdout.
    /// </summary>
    private sealed class Peer(Stream input, Stream output, Action close) : IDisposable
    {
        public Task WriteAsync(string json) => IpcFraming.WriteUtf8Async(input, json, default);

        /// <summary>
        /// Waits at most 10 seconds for a frame, and WaitAsync throws if it takes longer; when the
        /// framing read returns no line, as after the server drops the connection, the result is
        /// null instead of an envelope.
        /// </summary>
        public async Task<IpcEnvelope?> ReadAsync() =>
            await IpcFraming.ReadUtf8Async(output, default).WaitAsync(TimeSpan.FromSeconds(10)) is { } line
                ? JsonSerializer.Deserialize<IpcEnvelope>(line, IpcSerializer.Options)
                : null;

        /// <summary>
        /// Sends one envelope, reads exactly one reply and returns its raw payload for substring
        /// checks. The expected type defaults to Error because several acknowledgements, such as
        /// {"ok":true}, arrive with that type; callers expecting a typed answer pass it explicitly.
        /// </summary>
        public async Task<string> SendAsync(IpcMessageType type, object? payload = null, IpcMessageType? replyType = null)
        {
            await WriteAsync(JsonSerializer.Serialize(IpcEnvelope.Create(type, payload), IpcSerializer.Options));
            var reply = (await ReadAsync())!;
            Assert.Equal(replyType ?? IpcMessageType.Error, reply.MessageType);
            return reply.Payload.GetRawText();
        }

        public void Dispose() => close();
    }

    /// <summary>An empty exe name connects from the test process itself, whose image no enrollment accepts.</summary>
    private async Task<Peer> ConnectAsync(string exe, string folder = "")
    {
        // Connects within 5000 ms; the same pipe stream serves as both the input and the output of
        // the peer.
        if (exe == "")
        {
            var pipe = new NamedPipeClientStream(".", IpcProtocol.PipeShortName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(5000);
            return new Peer(pipe, pipe, pipe.Dispose);
        }

        var process = Process.Start(new ProcessStartInfo(Path.Combine(folder == "" ? server.InstallDir : folder, exe), IpcProtocol.PipeShortName)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        })!;
        // Closing kills the relay process, which ends its pipe connection.
        return new Peer(process.StandardInput.BaseStream, process.StandardOutput.BaseStream, () =>
        {
            process.Kill();
            process.Dispose();
        });
    }

    /// <summary>
    /// Reads the token file the server writes for the client id under the IPC folder; Trim drops
    /// any surrounding whitespace or newline.
    /// </summary>
    private string Token(string clientId) => File.ReadAllText(IpcProtocol.ClientTokenPath(server.IpcDir, clientId)).Trim();

    /// <summary>
    /// Fails the test at once unless authentication answers ok, so the callers always start from an
    /// authenticated connection.
    /// </summary>
    private async Task<Peer> AuthenticatedAsync(string exe, string clientId, IpcClientRole role)
    {
        var peer = await ConnectAsync(exe);
        Assert.Contains("\"ok\":true", await peer.SendAsync(IpcMessageType.ClientAuthenticate, new ClientAuthenticatePayload(clientId, role, Token(clientId))));
        return peer;
    }

    /// <summary>
    /// Clone detaches the element from its JsonDocument, so the payload can still be serialized on
    /// its own later.
    /// </summary>
    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement.Clone();

    [Fact]
    public async Task Agent_says_hello_beats_polls_reports_a_page_calls_the_guardian_and_refuses_a_connection()
    {
        // The agent is not authenticated beforehand; its AgentHello carries the agent token and
        // client id, and the Status reply names this machine as the device.
        using var agent = await ConnectAsync(Agent);
        Assert.Contains($"\"deviceId\":\"{Environment.MachineName}\"", await agent.SendAsync(IpcMessageType.AgentHello,
            new AgentHelloPayload(null, null, "1.0.0", Token(IpcProtocol.ClientIdAgent), IpcProtocol.ClientIdAgent), IpcMessageType.Status));
        // The heartbeat reuses the hello payload type, this time without a token, and is
        // acknowledged with {"ok":true}.
        Assert.Equal("{\"ok\":true}", await agent.SendAsync(IpcMessageType.AgentHeartbeat, new AgentHelloPayload(null, null, "1.0.0")));
        // No session id is observed off Windows, so nothing is drained.
        Assert.Equal("[]", await agent.SendAsync(IpcMessageType.PollPendingAlert, replyType: IpcMessageType.RiskAlert));
        // A banking page report is accepted, and the reply records its source as
        // browser-uiautomation.
        var page = await agent.SendAsync(IpcMessageType.BrowserSignalReport,
            new BrowserSignalReportPayload("banking", DateTimeOffset.UtcNow, 0.9, "www.chase.com", "https://www.chase.com/"));
        Assert.Contains("\"ok\":true", page);
        Assert.Contains("\"source\":\"browser-uiautomation\"", page);
        Assert.Contains("\"helpRequested\":true", await agent.SendAsync(IpcMessageType.RequestGuardianCall));
        // A refusal needs an address: the same message with an empty payload is answered with
        // bad_payload.
        Assert.Contains("\"ok\":true", await agent.SendAsync(IpcMessageType.RefuseConnection, new RefuseConnectionPayload(Address: "203.0.113.7")));
        Assert.Contains("bad_payload", await agent.SendAsync(IpcMessageType.RefuseConnection, new RefuseConnectionPayload()));
    }

    [Theory]
    [InlineData(IpcMessageType.Status, "{}", IpcMessageType.Status, "\"protectionDisplay\"")]
    [InlineData(IpcMessageType.FamilyDevicesSnapshot, "{}", IpcMessageType.FamilyDevicesSnapshot, "\"planName\":\"Personal\"")]
    [InlineData(IpcMessageType.LicenseStatus, "{}", IpcMessageType.LicenseStatus, "\"phase\":\"Missing\"")]
    [InlineData(IpcMessageType.RequestProtectionHistory, "{\"limit\":5}", IpcMessageType.RequestProtectionHistory, "\"items\":[]")]
    [InlineData(IpcMessageType.ListTrustedHelpers, "{}", IpcMessageType.ListTrustedHelpers, "\"items\":[]")]
    [InlineData(IpcMessageType.GetConnectionApprovalSnapshot, "{}", IpcMessageType.GetConnectionApprovalSnapshot, "\"pending\":[]")]
    [InlineData(IpcMessageType.RequestIncidentStory, "{\"incidentId\":\"6f1c9a52-7a53-4e3a-9d1e-2f0e5c1b7a10\"}", IpcMessageType.Error, "story_not_found")]
    [InlineData(IpcMessageType.RequestGuardianCall, "{}", IpcMessageType.Error, "\"helpRequested\":true")]
    [InlineData(IpcMessageType.SetProtectionEnabled, "{\"enabled\":true}", IpcMessageType.Error, "license_required")]
    [InlineData(IpcMessageType.SetProtectionEnabled, "{\"enabled\":false}", IpcMessageType.Error, "\"ok\":true")]
    [InlineData(IpcMessageType.SetTrustedHelper, "{\"remoteToolId\":\"anydesk\",\"enabled\":false}", IpcMessageType.Error, "\"ok\":true")]
    [InlineData(IpcMessageType.DismissTermsNotice, "{\"version\":\"stand-in-1\"}", IpcMessageType.Error, "{\"ok\":false}")]
    public async Task Desktop_gets_each_answer(IpcMessageType type, string payload, IpcMessageType replyType, string expected)
    {
        // Each row opens its own authenticated desktop connection.
        using var desktop = await AuthenticatedAsync(Desktop, IpcProtocol.ClientIdDesktop, IpcClientRole.Desktop);
        Assert.Contains(expected, await desktop.SendAsync(type, Json(payload), replyType));
    }

    [Fact]
    public async Task Desktop_sets_the_guardian_and_reads_it_and_a_stored_incident_story_back()
    {
        // The incident is written straight into the fixture's store, so the story request must
        // read it back from the same database the server uses.
        var incident = Guid.NewGuid();
        await server.Store.SaveIncidentAsync(new Incident(incident, DateTimeOffset.UtcNow, RiskLevel.High, IncidentStatus.Resolved,
            "KNOWN_TOOL_SESSION", "Guardian stopped remote access.", "anydesk", null, null, false, InterventionOutcome.Succeeded));
        using var desktop = await AuthenticatedAsync(Desktop, IpcProtocol.ClientIdDesktop, IpcClientRole.Desktop);

        // SetGuardian is acknowledged with the Error-typed ok reply, and GetGuardian then returns
        // the display name just set.
        Assert.Contains("\"ok\":true", await desktop.SendAsync(IpcMessageType.SetGuardian, new SetGuardianPayload("Ana", "+34600000000")));
        Assert.Contains("\"displayName\":\"Ana\"", await desktop.SendAsync(IpcMessageType.GetGuardian, replyType: IpcMessageType.GetGuardian));
        Assert.Contains(incident.ToString(), await desktop.SendAsync(IpcMessageType.RequestIncidentStory,
            new IncidentStoryRequestPayload(incident), IpcMessageType.RequestIncidentStory));
    }

    [Fact]
    public async Task Desktop_previews_and_links_this_pc_through_the_cloud_stand_in()
    {
        var code = (await (await server.Cloud.PostAsync("/_codes", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString()!;
        using var desktop = await AuthenticatedAsync(Desktop, IpcProtocol.ClientIdDesktop, IpcClientRole.Desktop);

        // The PC starts unlinked. The preview shows the account name and terms version, and a
        // transfer without accepted terms gets terms_required. With the terms version and
        // acceptance it succeeds and the status turns linked, after which the same code is refused
        // as already_linked.
        Assert.Contains("\"linked\":false", await desktop.SendAsync(IpcMessageType.GetDeviceLinkStatus, replyType: IpcMessageType.GetDeviceLinkStatus));
        var preview = await desktop.SendAsync(IpcMessageType.PreviewDeviceTransfer, new DeviceCodePayload(code), IpcMessageType.PreviewDeviceTransfer);
        Assert.Contains("\"accountName\":\"Stand-in account\"", preview);
        Assert.Contains("\"termsVersion\":\"stand-in-1\"", preview);
        Assert.Contains("terms_required", await desktop.SendAsync(IpcMessageType.ExecuteDeviceTransfer, new DeviceCodePayload(code, "Test PC")));
        Assert.Contains("\"ok\":true", await desktop.SendAsync(IpcMessageType.ExecuteDeviceTransfer, new DeviceCodePayload(code, "Test PC", "stand-in-1", true)));
        Assert.Contains("\"linked\":true", await desktop.SendAsync(IpcMessageType.GetDeviceLinkStatus, replyType: IpcMessageType.GetDeviceLinkStatus));
        Assert.Contains("already_linked", await desktop.SendAsync(IpcMessageType.ExecuteDeviceTransfer, new DeviceCodePayload(code, "Test PC", "stand-in-1", true)));
        Assert.Contains("/link", await server.Cloud.GetStringAsync("/_recorded"));
    }

    /// <summary>
    /// Rows cover the test process's own image, the right name in another folder, the agent image
    /// claiming the desktop id, the right image with a wrong token and an unknown client id, each
    /// with its own error. A refused connection stays unauthenticated, so a following LicenseStatus
    /// gets unauthorized_client.
    /// </summary>
    [Theory]
    [InlineData("", "", IpcProtocol.ClientIdDesktop, null, "path_attestation_failed")]
    [InlineData(Desktop, "elsewhere", IpcProtocol.ClientIdDesktop, null, "path_attestation_failed")]
    [InlineData(Agent, "", IpcProtocol.ClientIdDesktop, null, "path_attestation_failed")]
    [InlineData(Desktop, "", IpcProtocol.ClientIdDesktop, "wrong", "bad_token")]
    [InlineData(Desktop, "", "guardian-other", null, "client_not_enrolled")]
    public async Task Refuses_authentication_to_a_client_that_is_not_enrolled_and_attested(string exe, string folder, string clientId, string? token, string error)
    {
        using var peer = await ConnectAsync(exe, folder == "" ? "" : Path.Combine(server.Dir, folder));
        var role = clientId == IpcProtocol.ClientIdDesktop ? IpcClientRole.Desktop : IpcClientRole.Agent;
        Assert.Contains(error, await peer.SendAsync(IpcMessageType.ClientAuthenticate,
            new ClientAuthenticatePayload(clientId, role, token ?? Token(IpcProtocol.ClientIdDesktop))));
        Assert.Contains("unauthorized_client", await peer.SendAsync(IpcMessageType.LicenseStatus));
    }

    /// <summary>
    /// From the test process even AgentHello is refused. The agent may not send desktop messages,
    /// and the desktop may not poll alerts or restore sessions. UpdateSettings from the desktop
    /// gets a different refusal, not_allowlisted.
    /// </summary>
    [Theory]
    [InlineData("", IpcMessageType.LicenseStatus, "unauthorized_client")]
    [InlineData("", IpcMessageType.SetProtectionEnabled, "unauthorized_client")]
    [InlineData("", IpcMessageType.AgentHello, "unauthorized_client")]
    [InlineData(Agent, IpcMessageType.LicenseStatus, "message_not_allowed_for_client")]
    [InlineData(Agent, IpcMessageType.SetProtectionEnabled, "message_not_allowed_for_client")]
    [InlineData(Desktop, IpcMessageType.PollPendingAlert, "message_not_allowed_for_client")]
    [InlineData(Desktop, IpcMessageType.RestoreSession, "message_not_allowed_for_client")]
    [InlineData(Desktop, IpcMessageType.UpdateSettings, "not_allowlisted")]
    public async Task Refuses_a_message_the_connection_may_not_send(string exe, IpcMessageType type, string error)
    {
        using var peer = exe == "" ? await ConnectAsync("")
            : exe == Agent ? await AuthenticatedAsync(Agent, IpcProtocol.ClientIdAgent, IpcClientRole.Agent)
            : await AuthenticatedAsync(Desktop, IpcProtocol.ClientIdDesktop, IpcClientRole.Desktop);
        // Every row sends the same payload; only the refusal text is checked.
        Assert.Contains(error, await peer.SendAsync(type, Json("{\"enabled\":true}")));
    }

    [Fact]
    public async Task Skips_bad_json_and_other_versions_without_a_reply_and_drops_a_bad_frame()
    {
        using var peer = await ConnectAsync("");
        // Neither the non-JSON line nor the envelope with protocol major 2 gets a reply; the next
        // read must be the Status answer to the following request, which shows that nothing else
        // was queued ahead of it.
        await peer.WriteAsync("not json");
        await peer.WriteAsync(JsonSerializer.Serialize(IpcEnvelope.Create(IpcMessageType.Status, new { }) with { ProtocolMajor = 2 }, IpcSerializer.Options));
        await peer.SendAsync(IpcMessageType.Status, replyType: IpcMessageType.Status);

        // A second connection sends four bytes that the server does not accept as a frame; it
        // drops the connection, so the read returns null instead of waiting for the timeout.
        using var raw = new NamedPipeClientStream(".", IpcProtocol.PipeShortName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await raw.ConnectAsync(5000);
        await raw.WriteAsync(new byte[] { 0xFF, 0xFF, 0xFF, 0x7F });
        Assert.Null(await new Peer(raw, raw, () => { }).ReadAsync());
    }
}
