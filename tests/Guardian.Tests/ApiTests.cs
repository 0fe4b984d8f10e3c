/*
 * Integration tests for Guardian.Api hosted in-process through WebApplicationFactory. ApiHost sets
 * the environment variables for data folder, port, token and demo mode while the host is built,
 * then restores them. All ApiTests share one host through the "api" collection and run without
 * parallelism, so settings, demo data and setup state changed by one test are visible to those
 * that run after it. Tests go through the HTTP endpoints with the bearer token, and some plant
 * data through ApiRuntime's store. CloudInvestigationTests and SetupWorkerTests build their own
 * ApiRuntime on a temporary folder: one fakes the AI and VirusTotal answers through a custom
 * handler, the other checks how SetupWorker treats stored setup operations when it starts.
 */
extern alias Api;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Guardian.Api;
using Guardian.Core;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Guardian.Tests;

/// <summary>The API reads its settings from process environment variables, so its tests run alone.</summary>
[CollectionDefinition("api", DisableParallelization = true)]
public sealed class ApiCollection : ICollectionFixture<ApiHost> { }

public sealed class ApiHost : IDisposable
{
    /// <summary>
    /// The bearer token the API is configured with; Client sends it on every request.
    /// </summary>
    public const string Token = "guardian-test-token-0123456789abcdef";
    /// <summary>
    /// TestServer opens no socket, so the port only appears in GUARDIAN_PORT and in request URLs.
    /// </summary>
    public const int Port = 47188;
    /// <summary>
    /// Unique per host and deleted in Dispose.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "guardian-api-" + Guid.NewGuid().ToString("N"));
    internal WebApplicationFactory<Api::Program> Factory { get; }
    public HttpClient Client { get; }
    public ApiHost()
    {
        var values = new Dictionary<string, string?> { ["GUARDIAN_DATA_DIR"] = dir, ["GUARDIAN_PORT"] = Port.ToString(), ["GUARDIAN_ACCESS_TOKEN"] = Token, ["GUARDIAN_ENABLE_DEMO"] = "true" };
        // Keeps the previous values, null when unset, so the finally block restores the process
        // environment even if startup throws.
        var saved = values.Keys.ToDictionary(x => x, Environment.GetEnvironmentVariable);
        foreach (var (name, value) in values) Environment.SetEnvironmentVariable(name, value);
        try
        {
            // The factory builds the host lazily on the first CreateClient, which is why both
            // calls sit inside the try while the variables are set.
            Factory = new WebApplicationFactory<Api::Program>();
            Client = Factory.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri($"http://127.0.0.1:{Port}") });
        }
        finally { foreach (var (name, value) in saved) Environment.SetEnvironmentVariable(name, value); }
        Client.DefaultRequestHeaders.Authorization = new("Bearer", Token);
    }
    /// <summary>
    /// Gives tests direct access to the API's ApiRuntime and its Store.
    /// </summary>
    public ApiRuntime Runtime => Factory.Services.GetRequiredService<ApiRuntime>();
    /// <summary>
    /// An IOException while deleting, such as a file still held open, is ignored; any other
    /// exception propagates.
    /// </summary>
    public void Dispose() { Factory.Dispose(); try { Directory.Delete(dir, true); } catch (IOException) { } }
}

[Collection("api")]
public class ApiTests(ApiHost host)
{
    readonly HttpClient client = host.Client;

    /// <summary>
    /// Checks the status first, with the body in the failure message, then parses; a body that is
    /// not JSON throws.
    /// </summary>
    static async Task<JsonNode> Json(HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(expected == response.StatusCode, response.StatusCode + " " + text);
        return JsonNode.Parse(text)!;
    }
    /// <summary>
    /// Chains the request with parsing; x.Result rethrows a failed request wrapped in
    /// AggregateException.
    /// </summary>
    Task<JsonNode> Get(string path) => client.GetAsync(path).ContinueWith(x => Json(x.Result)).Unwrap();
    Task<HttpResponseMessage> Post(string path, object? body = null) => body is null ? client.PostAsync(path, null) : client.PostAsJsonAsync(path, body);
    static string S(JsonNode? node) => node!.GetValue<string>();
    /// <summary>
    /// With uninvestigated set, takes the first demo incident that has no investigation yet; First
    /// throws if there is none.
    /// </summary>
    async Task<string> DemoIncident(bool uninvestigated = false) =>
        S((await Get("/api/incidents?demo=true")).AsArray().First(x => !uninvestigated || x!["investigation"] is null)!["incidentId"]);

    [Fact]
    public async Task HealthAnswersWithoutToken()
    {
        // This client has no Authorization header, showing that /health needs no token.
        using var anonymous = host.Factory.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri($"http://127.0.0.1:{ApiHost.Port}") });
        var health = await Json(await anonymous.GetAsync("/health"));
        Assert.Equal("ok", S(health["status"]));
        Assert.Equal("0.3.0", S(health["version"]));
    }

    [Theory]
    [InlineData("127.0.0.1", null, HttpStatusCode.Unauthorized)]
    [InlineData("127.0.0.1", "wrong-token-0123456789abcdef0123456789", HttpStatusCode.Unauthorized)]
    [InlineData("example.test", ApiHost.Token, HttpStatusCode.Forbidden)]
    [InlineData("localhost", ApiHost.Token, HttpStatusCode.OK)]
    public async Task TokenAndHostGate(string hostName, string? token, HttpStatusCode expected)
    {
        // The host name goes into the absolute URL and so becomes the Host header the API sees: a
        // missing or wrong token from loopback gives 401, a non-local host gives 403 even with the
        // right token, and localhost passes.
        using var request = new HttpRequestMessage(HttpMethod.Get, $"http://{hostName}:{ApiHost.Port}/api/diagnostics");
        if (token is not null) request.Headers.Authorization = new("Bearer", token);
        // Created without options, so it has neither a base address nor the token header.
        using var anonymous = host.Factory.CreateClient();
        Assert.Equal(expected, (await anonymous.SendAsync(request)).StatusCode);
    }

    [Fact]
    public async Task OverviewCountsDemoWorkspace()
    {
        var overview = await Get("/api/overview?demo=true");
        Assert.True(overview["counts"]!["incidents"]!.GetValue<int>() > 0);
        Assert.Equal(24, overview["eventTrend"]!.AsArray().Count);
    }

    [Fact]
    public async Task IncidentsAreNewestFirstAndDetailHasEvidence()
    {
        var seen = (await Get("/api/incidents?demo=true")).AsArray().Select(x => x!["lastSeen"]!.GetValue<DateTimeOffset>()).ToList();
        Assert.NotEmpty(seen);
        // Equal to its own descending sort, so the incidents are listed newest first.
        Assert.Equal(seen.OrderByDescending(x => x), seen);
        var id = await DemoIncident();
        var detail = await Get($"/api/incidents/{id}");
        Assert.Equal(id, S(detail["incident"]!["incidentId"]));
        Assert.NotEmpty(detail["evidence"]!.AsArray());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/incidents/none")).StatusCode);
    }

    [Fact]
    public async Task InvestigationWritesLocalReport()
    {
        var id = await DemoIncident(uninvestigated: true);
        // The endpoint answers 202 with "queued" while the investigation runs in the background.
        Assert.Equal("queued", S((await Json(await Post($"/api/incidents/{id}/investigate"), HttpStatusCode.Accepted))["investigation"]));
        // Polls up to 100 times at 100 ms, about 10 seconds, until the status reads local_only; if
        // it never does, the assertions below fail.
        for (var i = 0; i < 100 && S((await Get($"/api/incidents/{id}"))["incident"]!["investigation"]!["status"]) != "local_only"; i++) await Task.Delay(100);
        var report = (await Get($"/api/incidents/{id}"))["incident"]!["investigation"]!;
        Assert.Equal("local_only", S(report["status"]));
        Assert.NotEmpty(report["observedFacts"]!.AsArray());
    }

    [Fact]
    public async Task FeedbackSavesRedactedContextAndRejectsUnknownStatus()
    {
        var id = await DemoIncident();
        // The context mixes a password=hunter2 pair with Korean text; the secret must be stripped
        // from the stored feedback.
        var incident = await Json(await Post($"/api/incidents/{id}/feedback", new { status = "reviewing", context = "password=hunter2 확인 중" }));
        Assert.Equal("reviewing", S(incident["status"]));
        Assert.DoesNotContain("hunter2", S(incident["feedback"]));
        // "closed" is not an accepted status and gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post($"/api/incidents/{id}/feedback", new { status = "closed", context = "" })).StatusCode);
    }

    [Fact]
    public async Task ExportRedactsEveryString()
    {
        var id = await DemoIncident();
        // Writes the secret straight into the stored feedback, bypassing the feedback endpoint's
        // redaction, so only the export's own redaction is tested.
        var incident = host.Runtime.Store.GetIncident(id)!;
        incident.Feedback = "token=hunter2";
        host.Runtime.Store.SaveIncident(incident);
        var response = await client.GetAsync($"/api/incidents/{id}/export");
        var text = await response.Content.ReadAsStringAsync();
        // The file name keeps only the id's letters and digits, e.g. id "inc-01" gives
        // guardian-inc01.json.
        Assert.Equal($"guardian-{new string(id.Where(char.IsLetterOrDigit).ToArray())}.json", response.Content.Headers.ContentDisposition!.FileName);
        Assert.True(JsonNode.Parse(text)!["redacted"]!.GetValue<bool>());
        Assert.DoesNotContain("hunter2", text);
    }

    [Fact]
    public async Task DevicesListDemoWorkstation() =>
        Assert.Contains((await Get("/api/devices?demo=true")).AsArray(), x => S(x!["deviceId"]) == "demo-workstation-01");

    [Theory]
    [InlineData("""{"mode":"Turbo"}""", HttpStatusCode.BadRequest)]
    [InlineData("""{"retentionHours":1}""", HttpStatusCode.BadRequest)]
    [InlineData("""{"sensorPreferences":{"unknown_sensor":true}}""", HttpStatusCode.BadRequest)]
    [InlineData("""{"sensorPreferences":{"inventory_disks":true}}""", HttpStatusCode.Conflict)]
    [InlineData("""{"retentionHours":100}""", HttpStatusCode.OK)]
    public async Task SettingsPutIsChecked(string body, HttpStatusCode expected)
    {
        // The raw JSON reaches the API unchanged. An unknown mode, 1 retention hour or an unknown
        // sensor gives 400, inventory_disks gives 409, and only the OK case is read back. That
        // case also leaves retention at 100 for later tests on the shared host.
        var response = await client.PutAsync("/api/settings", new StringContent(body, System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(expected, response.StatusCode);
        if (expected == HttpStatusCode.OK) Assert.Equal(100, (await Get("/api/settings"))["retentionHours"]!.GetValue<int>());
    }

    [Fact]
    public async Task AuditListsServiceStart() =>
        Assert.Contains((await Get("/api/audit")).AsArray(), x => S(x!["action"]) == "service.start");

    [Fact]
    public async Task DemoActionIsProposedApprovedAndRolledBack()
    {
        var id = await DemoIncident();
        var action = await Json(await Post($"/api/incidents/{id}/actions", new { playbookId = "PB_PRESERVE_01" }));
        Assert.Equal("pending_approval", S(action["state"]));
        var actionId = S(action["actionId"]);
        // A planHash other than the one returned when the action was proposed is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await Post($"/api/actions/{actionId}/approve", new { planHash = "0" })).StatusCode);
        // With the right hash, the demo action ends as simulated rather than executed.
        Assert.Equal("simulated", S((await Json(await Post($"/api/actions/{actionId}/approve", new { planHash = S(action["planHash"]) })))["state"]));
        Assert.Equal("rolled_back", S((await Json(await Post($"/api/actions/{actionId}/rollback")))["state"]));
        Assert.Contains((await Get("/api/actions?demo=true")).AsArray(), x => S(x!["actionId"]) == actionId);
    }

    [Fact]
    public async Task LiveProcessStopIsBlockedOffWindows()
    {
        // Only runs off Windows; on Windows it returns early.
        if (OperatingSystem.IsWindows()) return;
        var store = host.Runtime.Store;
        // Switches the shared host's settings to Assisted with the safety switch off, and they
        // stay that way for later tests.
        var settings = store.GetSettings(); settings.Mode = "Assisted"; settings.SafetySwitch = false; store.SaveSettings(settings);
        var start = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // startTime in Data repeats EventTime in the round-trip "O" format.
        store.AddEvents([new GuardianEvent { EventId = "live-start", Source = "windows-process-sample", DeviceId = "dev", ProcessInstanceId = "p1", Image = @"C:\tools\x.exe", ProcessId = 42, Kind = "process_start", EventTime = start, Data = new() { ["startTime"] = start.ToString("O") } }]);
        // The finding cites the live-start event, which ties the stop action to process p1 with id
        // 42.
        store.SaveIncident(new Incident { IncidentId = "live-stop", DeviceId = "dev", ProcessInstanceId = "p1", Image = @"C:\tools\x.exe", Findings = [new Finding { EvidenceIds = ["live-start"] }] });
        var action = await Json(await Post("/api/incidents/live-stop/actions", new { playbookId = "PB_PROCESS_STOP_01" }));
        Assert.Equal("blocked", S(action["state"]));
        Assert.Contains("Windows", S(action["reason"]));
    }

    [Fact]
    public async Task DeleteNeedsConfirmationAndDemoResetReseeds()
    {
        // The lower-case confirmation is refused; only "DELETE" is accepted.
        using var wrong = new HttpRequestMessage(HttpMethod.Delete, "/api/data?demo=true") { Content = JsonContent.Create(new { confirmation = "delete" }) };
        Assert.Equal(HttpStatusCode.BadRequest, (await client.SendAsync(wrong)).StatusCode);
        using var delete = new HttpRequestMessage(HttpMethod.Delete, "/api/data?demo=true") { Content = JsonContent.Create(new { confirmation = "DELETE" }) };
        // Removes the demo data from the shared host; the reset below seeds it again, so later
        // tests still find demo incidents.
        await Json(await client.SendAsync(delete));
        Assert.Empty((await Get("/api/incidents?demo=true")).AsArray());
        Assert.True((await Json(await Post("/api/demo/reset")))["reset"]!.GetValue<bool>());
        Assert.NotEmpty((await Get("/api/incidents?demo=true")).AsArray());
    }

    [Fact]
    public async Task CollectNeedsConsent() =>
        Assert.Equal(HttpStatusCode.Conflict, (await Post("/api/collect")).StatusCode);

    [Fact]
    public async Task SetupDecisionsAndCompletion()
    {
        var view = await Get("/api/setup");
        // Assumes no test has completed setup yet; this is the only test here that calls
        // /api/setup/complete.
        Assert.False(view["completed"]!.GetValue<bool>());
        // Turning collection on through settings is refused with 409 at this point, while setup is
        // not completed.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PutAsJsonAsync("/api/settings", new GuardianSettings { CollectionEnabled = true })).StatusCode);
        // A decision with confirm false gives 400, and the same decision confirmed is accepted.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("/api/setup/process_snapshot/decision", new { enable = true, confirm = false })).StatusCode);
        Assert.True((await Json(await Post("/api/setup/process_snapshot/decision", new { enable = true, confirm = true })))["enable"]!.GetValue<bool>());
        // The sysmon-install decision gives 400 even when confirmed.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("/api/setup/sysmon-install/decision", new { enable = true, confirm = true })).StatusCode);
        // Without an elevated agent beside the API the launch fails, and the stored operation says so.
        Assert.Equal(HttpStatusCode.Conflict, (await Post("/api/setup/firewall-enable/decision", new { enable = true, confirm = true })).StatusCode);
        // After completion the view reports completed, process_snapshot consent is on, the
        // firewall operation is failed, and the store holds setup.completed as "true".
        Assert.True((await Json(await Post("/api/setup/complete")))["accepted"]!.GetValue<bool>());
        view = await Get("/api/setup");
        Assert.True(view["completed"]!.GetValue<bool>());
        Assert.True(view["capabilities"]!.AsArray().First(x => S(x!["id"]) == "process_snapshot")!["consent"]!.GetValue<bool>());
        Assert.Equal("failed", S(view["operations"]!.AsArray().Single(x => S(x!["operationKind"]) == "firewall-enable")!["state"]));
        Assert.Equal("true", host.Runtime.Store.GetValue("setup.completed"));
    }
}

public class CloudInvestigationTests
{
    /// <summary>Answers as the AI service and VirusTotal do, or with a body missing their required parts.</summary>
    sealed class CloudHandler(bool wellFormed) : HttpMessageHandler
    {
        /// <summary>
        /// Records the host of every request in the order they arrive.
        /// </summary>
        public List<string> Hosts { get; } = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Hosts.Add(request.RequestUri!.Host);
            // The analysis text the fake AI returns: two hypotheses, benign and malicious, both
            // citing ev-1, and PB_PRESERVE_01 as the recommended playbook.
            var text = JsonSerializer.Serialize(new { summary = "요약", observedFacts = Array.Empty<object>(), hypotheses = new[] { new { kind = "benign", explanation = "정상 작업", evidenceIds = new[] { "ev-1" } }, new { kind = "malicious", explanation = "비인가 실행", evidenceIds = new[] { "ev-1" } } }, missingEvidence = Array.Empty<string>(), recommendedPlaybookIds = new[] { "PB_PRESERVE_01" }, uncertainty = "불확실" });
            // api.openai.com gets a completed response whose message output_text carries the
            // analysis; any other host gets a VirusTotal-style file object whose id is the last
            // URL segment, analysed an hour ago with 12 malicious verdicts.
            object body = request.RequestUri.Host == "api.openai.com"
                ? new { status = "completed", output = new[] { new { type = "message", content = new[] { new { type = "output_text", text } } } } }
                : new { data = new { type = "file", id = request.RequestUri.Segments[^1], attributes = new { last_analysis_date = DateTimeOffset.UtcNow.AddHours(-1).ToUnixTimeSeconds(), last_analysis_stats = new { malicious = 12, harmless = 50, undetected = 10 } } } };
            // In the malformed case both hosts get only {"status":"completed"}.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(wellFormed ? JsonSerializer.Serialize(body) : """{"status":"completed"}""") });
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task CloudAnswersAreUsedOnlyWhenWellFormed(bool wellFormed)
    {
        // A runtime of its own on a fresh temporary folder, given a model name and two key values.
        var runtime = new ApiRuntime(Path.Combine(Path.GetTempPath(), "guardian-cloud-" + Guid.NewGuid().ToString("N")), null, "test-model", "test-key", "vt-key", true, false);
        try
        {
            // Cloud consent is switched on.
            runtime.Store.SaveSettings(new GuardianSettings { CloudConsent = true });
            // The 64-character sha256 value gives the threat lookup something to query.
            runtime.Store.AddEvents([new GuardianEvent { EventId = "ev-1", DeviceId = "dev", ProcessInstanceId = "p1", Image = @"C:\tools\x.exe", Kind = "file_create", Summary = "파일 생성", Data = new() { ["sha256"] = new string('a', 64) } }]);
            runtime.Store.SaveIncident(new Incident { IncidentId = "inc-1", DeviceId = "dev", ProcessInstanceId = "p1", Image = @"C:\tools\x.exe", EvidenceIds = ["ev-1"] });
            var handler = new CloudHandler(wellFormed);
            using var http = new HttpClient(handler);
            var queue = new InvestigationQueue(runtime, http, new ThreatIntelLookup(runtime, http));
            queue.Enqueue("inc-1");
            // Handles exactly one queued item on this thread instead of relying on a background
            // loop.
            await queue.ProcessNext(CancellationToken.None);
            var report = runtime.Store.GetIncident("inc-1")!.Investigation!;
            // Exactly one call each, the AI service first and VirusTotal second, whether or not
            // the answers are well formed.
            Assert.Equal(["api.openai.com", "www.virustotal.com"], handler.Hosts);
            // Well-formed answers give provider openai and malicious_match; malformed ones fall
            // back to the local provider and the match is unavailable.
            Assert.Equal(wellFormed ? "openai" : "local", report.Provider);
            Assert.Equal(wellFormed ? "malicious_match" : "unavailable", report.ThreatMatches.Single().Status);
        }
        finally { runtime.Store.Dispose(); }
    }
}

public class SetupWorkerTests
{
    [Fact]
    public async Task RestartMarksInFlightOperationsAndExpiresOldApprovals()
    {
        // Demo data is off, so the store holds only the three operations below.
        var runtime = new ApiRuntime(Path.Combine(Path.GetTempPath(), "guardian-setup-" + Guid.NewGuid().ToString("N")), null, enableDemo: false);
        try
        {
            // An operation still executing when the worker starts, one approved but already
            // expired, and one approved that is still valid.
            runtime.Store.SaveSetupOperation(new SetupOperation { OperationId = "running", OperationKind = "firewall-enable", State = "executing", ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5) });
            runtime.Store.SaveSetupOperation(new SetupOperation { OperationId = "old", OperationKind = "firewall-enable", State = "approved", ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1) });
            runtime.Store.SaveSetupOperation(new SetupOperation { OperationId = "fresh", OperationKind = "firewall-enable", State = "approved", ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5) });
            var worker = new SetupWorker(runtime, Microsoft.Extensions.Logging.Abstractions.NullLogger<SetupWorker>.Instance);
            await worker.StartAsync(CancellationToken.None);
            // Polls up to 50 times at 100 ms until the expired approval leaves the approved state.
            for (var i = 0; i < 50 && runtime.Store.GetSetupOperation("old")!.State == "approved"; i++) await Task.Delay(100);
            await worker.StopAsync(CancellationToken.None);
            // The in-flight operation is marked verification_required, the stale approval expired,
            // and the valid approval stays approved.
            Assert.Equal("verification_required", runtime.Store.GetSetupOperation("running")!.State);
            Assert.Equal("expired", runtime.Store.GetSetupOperation("old")!.State);
            Assert.Equal("approved", runtime.Store.GetSetupOperation("fresh")!.State);
        }
        finally { runtime.Store.Dispose(); }
    }
}
