/*
 * Tests the file-backed cloud clients against a temporary CloudStorageRoot, and the device API
 * against a local HTTP server. Each test writes cache or pending files into its own root and then
 * checks what the clients return. The license and intelligence tests sign data with a newly
 * generated RSA key, so they exercise only the path where the key is rejected. Api builds device
 * API instances with the two GUARDIAN_CLOUD_* variables set only while the constructor runs.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Guardian.Cloud;
using Guardian.Cloud.Family;
using Guardian.Cloud.Intelligence;
using Guardian.Cloud.Licensing;
using Guardian.Cloud.Payments;
using Guardian.Cloud.Quasarex;
using Guardian.Core.Intelligence;
using Guardian.Core.Licensing;
using Guardian.Core.Models;
using Xunit;

namespace Guardian.Tests;

// Shares the GUARDIAN_CLOUD_* environment and the service pipe with IpcServerTests, so it runs apart from them.
[Collection("service pipe")]
public sealed class CloudClientTests : IDisposable
{
    /// <summary>
    /// The same id goes into the signed lease and into the client, and the device name dev-1 also
    /// matches, so in the refusal test the signing key is the only thing that differs.
    /// </summary>
    private const string InstallId = "i-0123456789abcdef0123456789abcdef";
    /// <summary>
    /// Each root gets a GUID-named temp path. xUnit creates a new class instance for each test, so
    /// no test sees another test's files.
    /// </summary>
    private readonly CloudStorageRoot _root = new(Path.Combine(Path.GetTempPath(), "guardian-cloud-" + Guid.NewGuid().ToString("N")));

    public void Dispose()
    {
        // The existence check skips the delete when no test step created the directory.
        if (Directory.Exists(_root.RootDirectory))
            Directory.Delete(_root.RootDirectory, recursive: true);
    }

    /// <summary>
    /// Builds a lease for acct-1/dev-1 that runs 30 days with grace until day 37, signed with the
    /// PKCS#8 PEM private key of the given RSA key.
    /// </summary>
    private static LicenseLease SignedLease(RSA key) => LicenseLeaseCrypto.SignLease(
        new LicenseLease("acct-1", "dev-1", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(30), DateTimeOffset.UtcNow.AddDays(37), "Family", 3, "", InstallId),
        key.ExportPkcs8PrivateKeyPem());

    [Fact]
    public async Task LicenseClient_refuses_a_lease_signed_by_an_untrusted_key()
    {
        // A key generated fresh on each run, so no client can trust it.
        using var key = RSA.Create(2048);
        var lease = SignedLease(key);
        // The same lease goes in both as the cached lease and as the pending lease, so
        // GetCachedLeaseAsync and RefreshAsync each have a candidate to reject.
        await CloudJson.WriteAtomicAsync(_root.LicenseLeasePath, lease, default);
        await CloudJson.WriteAtomicAsync(_root.PendingLeasePath, lease, default);
        var client = new FileLicenseClient(_root, machineName: "dev-1", installId: InstallId);

        Assert.Null(await client.GetCachedLeaseAsync(default));
        Assert.Null(await client.RefreshAsync(default));
        // The two reads return null, but persisting is expected to throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.PersistAsync(lease, default));
    }

    [Fact]
    public async Task Intelligence_store_and_client_ignore_a_bundle_signed_by_an_untrusted_key()
    {
        using var key = RSA.Create(2048);
        var baseline = IntelligenceBundleSerializer.LoadBaseline();
        // The bundle claims a version one above the baseline, so only its signature can keep it
        // from being adopted.
        var text = IntelligenceBundleSerializer.Serialize(new IntelligenceBundle { BundleVersion = baseline.BundleVersion + 1 });
        var sha = IntelligenceBundleCrypto.ComputeSha256Hex(text);
        var generatedAt = IntelligenceBundleCrypto.FormatGeneratedAt(DateTimeOffset.UtcNow);
        // Sign covers the version, the formatted timestamp and the SHA-256 hex of the serialized
        // text, so the envelope carries exactly those parts beside the text.
        var envelope = IntelligenceSignedEnvelope.FromParts(baseline.BundleVersion + 1, generatedAt, sha,
            IntelligenceBundleCrypto.Sign(baseline.BundleVersion + 1, generatedAt, sha, key.ExportPkcs8PrivateKeyPem()), text);
        var json = JsonSerializer.Serialize(envelope, IntelligenceSignedEnvelopeJson.Options);
        var store = new FileIntelligenceStore(_root);
        // The raw JSON is written both as the active envelope and as a pending download.
        File.WriteAllText(_root.ActiveIntelligenceEnvelopePath, json);
        File.WriteAllText(_root.PendingIntelligencePath, json);

        // The store falls back to the baseline instead of returning null.
        Assert.Equal(baseline.BundleVersion, store.LoadVerifiedOrBaseline().BundleVersion);
        Assert.Null(await store.GetActiveAsync(default));
        Assert.Null(await new FileIntelligenceClient(_root).FetchLatestAsync(baseline.BundleVersion, default));
    }

    [Fact]
    public async Task FamilySync_never_returns_null_and_upserts_by_device_id()
    {
        var family = new FileFamilySyncClient(_root);
        // A fresh root has no roster file, yet an empty device list is expected; the ! only
        // satisfies the nullable annotation.
        Assert.Empty((await family.GetRosterAsync(default))!.Devices);

        await family.UpsertDeviceAsync(new DeviceStatus("dev-1", "Old name", default, DateTimeOffset.UtcNow), default);
        // The id differs only in case, and a single entry with the newer name remains. So ids
        // compare case-insensitively and the later upsert replaces the earlier one.
        await family.UpsertDeviceAsync(new DeviceStatus("DEV-1", "New name", default, DateTimeOffset.UtcNow), default);
        Assert.Equal("New name", Assert.Single((await family.GetRosterAsync(default))!.Devices).DisplayName);

        await CloudJson.WriteAtomicAsync(_root.PendingFamilyRosterPath, new FamilyRosterDocument("acct-9", DateTimeOffset.UtcNow, []), default);
        // The account id changing to acct-9 shows that the pending roster file was adopted.
        Assert.Equal("acct-9", (await family.RefreshFromCloudAsync(default))!.AccountId);
    }

    [Fact]
    public async Task PaymentWebhook_records_each_event_once_and_grants_no_lease()
    {
        var license = new FileLicenseClient(_root, installId: InstallId);
        // The handler, the checkout client and the license client all share one root, so any lease
        // the handler wrote would appear at LicenseLeasePath.
        var handler = new FilePaymentWebhookHandler(_root, new FileCheckoutSessionClient(_root), license);
        var paid = new PaymentWebhookEnvelope("evt_1", "checkout.session.completed", "stripe-like", DateTimeOffset.UtcNow);

        Assert.Equal("recorded", (await handler.HandleAsync(paid, default)).Status);
        // Replaying the same EventId is reported as duplicate and is not recorded again.
        Assert.Equal("duplicate", (await handler.HandleAsync(paid, default)).Status);
        // An event id containing path traversal characters is refused rather than recorded.
        Assert.False((await handler.HandleAsync(paid with { EventId = "../evt" }, default)).Accepted);
        // Only the first event leaves a file; the duplicate and the refused id add nothing.
        Assert.Single(Directory.GetFiles(_root.PaymentWebhooksDirectory));
        // A completed checkout event on its own does not create a license lease.
        Assert.False(File.Exists(_root.LicenseLeasePath));
    }

    private static QuasarexDeviceApi Api(string? mode, string? baseUrl)
    {
        // Both old values are captured first so the finally block can restore them. Restoring null
        // removes the variable.
        var (oldMode, oldUrl) = (Environment.GetEnvironmentVariable("GUARDIAN_CLOUD_MODE"), Environment.GetEnvironmentVariable("GUARDIAN_CLOUD_BASE_URL"));
        Environment.SetEnvironmentVariable("GUARDIAN_CLOUD_MODE", mode);
        Environment.SetEnvironmentVariable("GUARDIAN_CLOUD_BASE_URL", baseUrl);
        try
        {
            // The variables are restored before the instance is used, so construction must capture
            // the settings.
            return new QuasarexDeviceApi(productVersion: "1.0.0");
        }
        finally
        {
            Environment.SetEnvironmentVariable("GUARDIAN_CLOUD_MODE", oldMode);
            Environment.SetEnvironmentVariable("GUARDIAN_CLOUD_BASE_URL", oldUrl);
        }
    }

    /// <summary>
    /// The cases are: no mode or URL at all, loopback port 1, and a host under the reserved
    /// .invalid domain, which never resolves.
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData("https", "http://127.0.0.1:1")]
    [InlineData("https", "http://example.invalid")]
    public async Task DeviceApi_reports_unreachable_without_a_usable_cloud(string? mode, string? baseUrl)
    {
        using var api = Api(mode, baseUrl);
        // Each case is expected to report UnreachableServer rather than throw.
        Assert.True((await api.PreviewAsync("ABC", default)).UnreachableServer);
    }

    [Fact]
    public async Task DeviceApi_links_checks_in_posts_events_and_is_refused_by_the_stand_in()
    {
        // Port 0 lets the OS choose a free port; the bound address is read back from Urls.
        await using var standIn = CloudStandIn.StandIn.Create(["--port", "0", "--Logging:LogLevel:Default=Warning"]);
        await standIn.StartAsync();
        var url = standIn.Urls.First();
        using var http = new HttpClient { BaseAddress = new Uri(url) };
        // POST /_codes returns a fresh link code in the code property, which is used for preview
        // and link.
        var code = (await (await http.PostAsync("/_codes", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString()!;
        using var api = Api("https", url);

        Assert.Equal("Stand-in account", (await api.PreviewAsync(code, default)).Body?.Account?.Name);
        var link = await api.LinkAsync(code, "Test PC", "1.0.0", "os", "pc", default, InstallId, null);
        Assert.True(link.Ok);
        // Linking succeeds, but the lease it returns is expected not to map to a local lease.
        Assert.Null(QuasarexLeaseMapper.TryMap(link.Body!.Lease));
        var token = link.Body.DeviceToken;

        var check = await api.CheckInAsync(token, new QuasarexCheckInRequest("1.0.0", "os", "pc", "on", "stable", InstallId), default);
        // Check-in reports plan_ended with zero PCs allowed and carries no lease.
        Assert.Equal(("plan_ended", 0), (check.Body?.LeaseStatus, check.Body?.PcsAllowed));
        Assert.Null(check.Body!.Lease);
        // An unknown token is reported as NotLinked rather than as an error.
        Assert.True((await api.CheckInAsync("wrong", new QuasarexCheckInRequest("1", "os", "pc", "on", "stable", InstallId), default)).NotLinked);
        Assert.True((await api.PostEventsAsync(token, [new QuasarexEvent("risk_alert", OccurredAt: DateTimeOffset.UtcNow)], default)).Ok);

        var created = await api.CreateRequestAsync(token, "203.0.113.7", "anydesk", "123456789", default);
        Assert.Equal("pending", created.Body?.Request.Status);
        var decided = (await api.WaitRequestAsync(token, created.Body!.Request.Id!, 25, default)).Body?.Request;
        // The request starts pending; waiting on it yields a denial that carries no signature.
        Assert.Equal(("denied", null), (decided?.Status, decided?.Signature));

        // /_recorded exposes what the server received, used here to confirm that the posted event
        // arrived.
        var recorded = await http.GetStringAsync("/_recorded");
        Assert.Contains("risk_alert", recorded);
        await standIn.StopAsync();
    }
}
