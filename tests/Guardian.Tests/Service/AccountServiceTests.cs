/*
 * Drives the device account service end to end against an in-process cloud server created by
 * CloudStandIn.StandIn.Create. InitializeAsync writes an intelligence update signed with a
 * throwaway key and starts the server on a free port. It then builds a QuasarexDeviceApi while the
 * cloud environment variables point at that server. BuildAsync wires approvals, outbox, license,
 * database and protection coordinator around the service, using a lazily read coordinator
 * reference because the two refer to each other. The tests link a device, check in, send alerts,
 * run the uninstall steps and try updates, then read what the server recorded through its
 * underscore endpoints.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Guardian.Cloud;
using Guardian.Cloud.Alerts;
using Guardian.Cloud.Licensing;
using Guardian.Cloud.Quasarex;
using Guardian.Core.Approval;
using Guardian.Core.Correlation;
using Guardian.Core.Intelligence;
using Guardian.Core.Licensing;
using Guardian.Core.Models;
using Guardian.Core.Risk;
using UpdateManifest = Guardian.Core.Updates.UpdateManifest;
using Guardian.Service;
using Guardian.Service.Approval;
using Guardian.Service.Data;
using Guardian.Service.Quasarex;
using Guardian.Service.Updates;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Guardian.Tests.Service;

/// <summary>The device account service, built as the service's Program.cs builds it, against the cloud stand-in.</summary>
// Shares the GUARDIAN_CLOUD_* environment and the service pipe with IpcServerTests, so it runs apart from them.
[Collection("service pipe")]
public sealed class AccountServiceTests : IAsyncLifetime
{
    /// <summary>
    /// Root for state, cloud files, the database and the intelligence file; DisposeAsync deletes
    /// it.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "guardian-account-" + Guid.NewGuid().ToString("N"));
    private WebApplication _standIn = null!;
    private HttpClient _http = null!;
    private QuasarexDeviceApi _api = null!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_dir);
        // An intelligence update signed by a key the product does not trust.
        using var key = RSA.Create(2048);
        // One version above the baseline, so the update is newer than the current bundle.
        var version = IntelligenceBundleSerializer.LoadBaseline().BundleVersion + 1;
        var text = IntelligenceBundleSerializer.Serialize(new IntelligenceBundle { BundleVersion = version });
        // The hash covers the serialized bundle text. The signature covers version, generation
        // time and hash together.
        var sha = IntelligenceBundleCrypto.ComputeSha256Hex(text);
        var generatedAt = IntelligenceBundleCrypto.FormatGeneratedAt(DateTimeOffset.UtcNow);
        File.WriteAllText(Path.Combine(_dir, "intelligence.json"), JsonSerializer.Serialize(new
        {
            bundle_version = version, generated_at = generatedAt, sha256 = sha, key_id = "k1", bundle = text,
            signature = IntelligenceBundleCrypto.Sign(version, generatedAt, sha, key.ExportPkcs8PrivateKeyPem()),
        }));
        // Port 0 lets the server pick a free port; the actual address is read back from Urls after
        // StartAsync.
        _standIn = CloudStandIn.StandIn.Create(["--port", "0", "--intelligence-file", Path.Combine(_dir, "intelligence.json"),
            "--Logging:LogLevel:Default=Warning"]);
        await _standIn.StartAsync();
        _http = new HttpClient { BaseAddress = new Uri(_standIn.Urls.First()) };
        // The variables are set only around the QuasarexDeviceApi constructor, then restored to
        // their previous values. A null previous value removes the variable again.
        var (mode, url) = (Environment.GetEnvironmentVariable("GUARDIAN_CLOUD_MODE"), Environment.GetEnvironmentVariable("GUARDIAN_CLOUD_BASE_URL"));
        Environment.SetEnvironmentVariable("GUARDIAN_CLOUD_MODE", "https");
        Environment.SetEnvironmentVariable("GUARDIAN_CLOUD_BASE_URL", _standIn.Urls.First());
        _api = new QuasarexDeviceApi(productVersion: "1.0.0");
        Environment.SetEnvironmentVariable("GUARDIAN_CLOUD_MODE", mode);
        Environment.SetEnvironmentVariable("GUARDIAN_CLOUD_BASE_URL", url);
    }

    public async Task DisposeAsync()
    {
        _api.Dispose();
        _http.Dispose();
        await _standIn.DisposeAsync();
        // The directory goes last, after the server that reads the intelligence file has stopped.
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Asks the server for a fresh link code.
    /// </summary>
    private async Task<string> CodeAsync() =>
        (await (await _http.PostAsync("/_codes", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString()!;

    /// <summary>
    /// Returns everything the server has recorded as raw text, which the tests search for event
    /// names.
    /// </summary>
    private Task<string> RecordedAsync() => _http.GetStringAsync("/_recorded");

    private async Task<(QuasarexAccountService Service, ConnectionApprovalStore Approvals, QuasarexEventOutbox Outbox, ProtectionCoordinator Coordinator, SqliteStore Store)> BuildAsync()
    {
        // Install id, approvals, outbox, protection flag and device token all live in this
        // directory, which the uninstall test inspects directly.
        var state = Path.Combine(_dir, "state");
        var installId = InstallIdStore.GetOrCreate(state);
        var approvals = new ConnectionApprovalStore(state);
        var outbox = new QuasarexEventOutbox(state);
        var license = new FileLicenseClient(new CloudStorageRoot(Path.Combine(_dir, "cloud")), machineName: Environment.MachineName, installId: installId);
        var bundle = IntelligenceBundleSerializer.LoadBaseline();
        var store = new SqliteStore(Path.Combine(_dir, "guardian.db"));
        // Declared first so the service's lambda can capture it. The lambda reads it only when
        // called, after the coordinator has been assigned below.
        ProtectionCoordinator coordinator = null!;
        var service = new QuasarexAccountService(NullLogger<QuasarexAccountService>.Instance, approvals, _api, state,
            updates: new QuasarexUpdateCoordinator(new RecordingTrigger(), NullLogger<QuasarexUpdateCoordinator>.Instance),
            protection: new ProtectionEnabledStore(state), outbox: outbox, license: license,
            coordinator: () => coordinator, installId: installId)
        {
            // The stop reason comes from machine-wide markers; here it is always a plain service stop.
            ShutdownProbe = () => false, UpdateStopProbe = () => false, UninstallStopProbe = () => false,
        };
        // The correlation window comes from the bundle's risk settings, and the coordinator shares
        // the approval book and save call with the approval store.
        coordinator = new ProtectionCoordinator(NullLogger<ProtectionCoordinator>.Instance, store, RiskEngine.FromBundle(bundle),
            new CorrelationChainBuilder(correlationWindow: bundle.Risk.SignalCorrelationWindow),
            approvals: approvals.Book, persistApprovals: approvals.Save, quasarex: service, intelligence: bundle);
        // Each test receives a running service, and tests that look for stop events must stop it
        // themselves.
        await service.StartAsync(default);
        return (service, approvals, outbox, coordinator, store);
    }

    private static async Task UntilAsync(Func<Task<bool>> done)
    {
        // Polls up to 100 times at 100 ms intervals, about ten seconds, and returns without
        // failing on timeout. Callers assert afterwards.
        for (var i = 0; i < 100 && !await done(); i++)
            await Task.Delay(100);
    }

    [Fact]
    public async Task Links_checks_in_reports_an_alert_and_is_refused_an_approval()
    {
        var (service, approvals, outbox, coordinator, store) = await BuildAsync();
        using var db = store;
        var code = await CodeAsync();
        // Preview reports the account behind a code before any link is made.
        Assert.Equal("Stand-in account", (await service.PreviewAsync(code, default)).Body?.Account?.Name);
        Assert.True((await service.LinkAsync(code, "Test PC", default)).Ok);
        Assert.True(service.IsLinked);
        // Off Windows, the device token file must be readable and writable by its owner only.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(_dir, "state", DeviceTokenStore.FileName)));

        // Before the first check-in no seat count is known, so a connection is asked about; the stand-in refuses it unsigned.
        service.TrackPending("203.0.113.7", "anydesk", "s1", "123456789");
        // Waits until the server has recorded a denial and the pending request is gone. The
        // refusal adds nothing to the permanent approvals.
        await UntilAsync(async () => (await RecordedAsync()).Contains("\"denied\"") && approvals.Book.Export().Pending.Count == 0);
        Assert.Contains("\"denied\"", await RecordedAsync());
        Assert.Empty(approvals.Book.Export().Pending);
        Assert.Empty(approvals.Book.Export().Forever);

        // The check-in brings no lease: protection may not be turned on and no new request is asked for.
        Assert.True((await service.VerifyAsync(default)).CheckedOnline);
        // With no lease, the status is plan_ended and the phase Missing. The coordinator shows the
        // matching message.
        Assert.Equal(("plan_ended", LicenseLeasePhase.Missing), (service.LastLeaseStatus, service.CurrentLicensePhase));
        Assert.False(service.SetProtectionEnabled(true));
        Assert.False(service.AllowsNewCloudRequests);
        Assert.Equal("The plan has ended. The stand-in never issues a lease.", coordinator.CurrentState.StatusMessage);

        // The alert client queues through the outbox and flushes it through the service. An outbox
        // count of zero afterwards means the alert left, and the server records it as risk_alert.
        var alerts = new QuasarexAlertClient(new FileAlertClient(new CloudStorageRoot(Path.Combine(_dir, "cloud"))), outbox, _api,
            service.TryGetDeviceToken, service.FlushOutboxAsync);
        await alerts.NotifyGuardianAsync(new Incident(Guid.NewGuid(), DateTimeOffset.UtcNow, RiskLevel.High, IncidentStatus.Resolved,
            "KNOWN_TOOL_SESSION", "Guardian stopped remote access.", "anydesk", null, null, false, InterventionOutcome.Succeeded), default);
        Assert.Equal(0, outbox.Count);
        Assert.Contains("risk_alert", await RecordedAsync());

        // Stopping posts a service_stop event, since every stop probe reports a plain stop.
        await service.StopAsync(default);
        Assert.Contains("service_stop", await RecordedAsync());
    }

    [Fact]
    public async Task Uninstall_switches_back_up_restore_and_commit_the_device_link()
    {
        var (service, _, _, _, store) = await BuildAsync();
        using var db = store;
        Assert.True((await service.LinkAsync(await CodeAsync(), "Test PC", default)).Ok);
        await service.StopAsync(default);
        var state = Path.Combine(_dir, "state");

        // PostUninstalling returns 0 and removes the stored token. RestoreDeviceLink puts back the
        // same token the service holds. After a second PostUninstalling, a commit sends
        // uninstalling to the server, and a repeated commit returns 1.
        Assert.Equal(0, QuasarexLifecycleNotify.PostUninstalling(state));
        Assert.False(DeviceTokenStore.TryLoad(state, out _));
        Assert.Equal(0, QuasarexLifecycleNotify.RestoreDeviceLink(state));
        Assert.True(DeviceTokenStore.TryLoad(state, out var token));
        Assert.Equal(service.TryGetDeviceToken(), token);

        Assert.Equal(0, QuasarexLifecycleNotify.PostUninstalling(state));
        Assert.Equal(0, QuasarexLifecycleNotify.CommitUninstalling(state, _api));
        Assert.Contains("\"uninstalling\"", await RecordedAsync());
        Assert.Equal(1, QuasarexLifecycleNotify.CommitUninstalling(state, _api));
    }

    [Fact]
    public async Task Intelligence_client_falls_back_while_unlinked_and_refuses_an_untrusted_bundle()
    {
        var current = IntelligenceBundleSerializer.LoadBaseline().BundleVersion;
        var warnings = new List<string>();
        var fallback = new Guardian.Cloud.Intelligence.FileIntelligenceClient(new CloudStorageRoot(Path.Combine(_dir, "cloud")));
        string? token = null;
        // The token is read through a lambda over the local variable, so linking below changes
        // what the client sends. An unauthorised first fetch does not throw.
        var client = new QuasarexIntelligenceClient(_api, () => token, fallback, warnings.Add, _ => { }, throwIfFirstFetchUnauth: false);

        // Unlinked, so there is no token and the fetch returns null.
        Assert.Null(await client.FetchLatestAsync(current, default));
        // Linking directly through the API supplies a token. The fetch then reaches the update
        // signed with the untrusted key, refuses it with a warning and suggests checking again in
        // 3600 seconds.
        var link = await _api.LinkAsync(await CodeAsync(), "pc", "1.0.0", "os", "pc", default, "i-0123456789abcdef0123456789abcdef", null);
        token = link.Body!.DeviceToken;
        Assert.Null(await client.FetchLatestAsync(current, default));
        Assert.Contains(warnings, w => w.Contains("refused"));
        Assert.Equal(3600, client.SuggestedNextCheckSeconds);
    }

    [Theory]
    [InlineData("2.0.0", false, true)]
    [InlineData("2.0.0", true, false)]
    [InlineData("0.9.0", false, false)]
    public async Task Update_coordinator_hands_over_only_a_newer_release_while_no_session_is_allowed(
        string version, bool liveSession, bool triggered)
    {
        var trigger = new RecordingTrigger();
        var coordinator = new QuasarexUpdateCoordinator(trigger, NullLogger<QuasarexUpdateCoordinator>.Instance);
        // Only the version and the live-session flag vary. 2.0.0 over the current 1.0.0 is handed
        // over unless a session is live, and 0.9.0 is never handed over.
        var update = new QuasarexUpdate(version, "https://updates.example.invalid/guardian.msi", new string('0', 64), 13, "", false, null);

        await coordinator.TryApplyAsync(update, "1.0.0", liveSession, default);
        Assert.Equal(triggered, trigger.Manifests.Count == 1);
    }

    [Fact]
    public void Approval_store_keeps_blocks_across_restarts()
    {
        // A block saved by one store instance is read back by a new instance on the same
        // directory.
        var store = new ConnectionApprovalStore(_dir);
        store.Book.Block("203.0.113.9", "", null, DateTimeOffset.UtcNow);
        store.Save();
        Assert.Contains(new ConnectionApprovalStore(_dir).Book.BlockedAddresses(), b => b.Address == "203.0.113.9");
    }

    /// <summary>
    /// Records every manifest it receives and reports success, so tests can count handovers without
    /// installing anything.
    /// </summary>
    private sealed class RecordingTrigger : IUpdateTrigger
    {
        public List<UpdateManifest> Manifests { get; } = new();

        public Task<bool> TriggerAsync(UpdateManifest manifest, string currentVersion, CancellationToken cancellationToken)
        {
            Manifests.Add(manifest);
            return Task.FromResult(true);
        }
    }
}
