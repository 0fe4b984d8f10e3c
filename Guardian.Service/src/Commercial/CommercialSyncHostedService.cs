/*
 * Runs a background loop that calls SyncOnceAsync, then waits Interval, until the host stops. A
 * failed cycle is logged and the loop carries on. Each cycle has a fixed order: a one-time device
 * registration, a heartbeat carrying the coordinator's displayed state, a family roster upsert
 * then pull, a license refresh, an account license-phase refresh, and finally a drain of the
 * payment webhook inbox. An exception at any step skips the remaining steps of that cycle,
 * including the inbox drain, until the next cycle.
 */
using System.Text.Json;
using Guardian.Cloud;
using Guardian.Core.Abstractions;
using Guardian.Core.Models;
using Guardian.Core.Updates;
using Guardian.Service.Quasarex;

namespace Guardian.Service.Commercial;

/// <summary>
/// The periodic profile refresh: registers this PC once, then on each cycle sends a heartbeat, puts
/// this PC in the family roster and re-pulls it, promotes a pending lease, and hands payment webhook
/// envelopes waiting in cloud/inbox/payment-webhooks to the webhook handler.
/// </summary>
public sealed class CommercialSyncHostedService : BackgroundService
{
    /// <summary>
    /// The first sync runs at once on start; the wait comes after each cycle.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);

    private readonly ILogger<CommercialSyncHostedService> _logger;
    private readonly IDeviceCloudClient _devices;
    private readonly IFamilySyncClient _family;
    private readonly ILicenseClient _license;
    private readonly IPaymentWebhookHandler _webhooks;
    private readonly CloudStorageRoot _root;
    private readonly ProtectionCoordinator _coordinator;
    private readonly QuasarexAccountService _account;
    /// <summary>
    /// The machine name serves as the device id and is also sent as the display name.
    /// </summary>
    private readonly string _deviceId = Environment.MachineName;
    private readonly string _version = ProductVersionStamp.FromAssembly(typeof(CommercialSyncHostedService).Assembly);
    /// <summary>
    /// This flag is kept in memory only, so every service start registers again. It is set only
    /// after RegisterAsync returns, so a failed registration is retried on the next cycle.
    /// </summary>
    private bool _registered;

    public CommercialSyncHostedService(
        ILogger<CommercialSyncHostedService> logger,
        IDeviceCloudClient devices,
        IFamilySyncClient family,
        ILicenseClient license,
        IPaymentWebhookHandler webhooks,
        CloudStorageRoot root,
        ProtectionCoordinator coordinator,
        QuasarexAccountService account)
    {
        _logger = logger;
        _devices = devices;
        _family = family;
        _license = license;
        _webhooks = webhooks;
        _root = root;
        _coordinator = coordinator;
        _account = account;
    }

    internal string PendingWebhooksDirectory => Path.Combine(_root.CloudInboxDirectory, "payment-webhooks");

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Commercial sync started (every {Minutes} min)", Interval.TotalMinutes);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await SyncOnceAsync(stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Commercial sync failed");
            }

            try
            {
                await Task.Delay(Interval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the wait ends the loop quietly.
                break;
            }
        }
    }

    internal async Task SyncOnceAsync(CancellationToken cancellationToken)
    {
        // One timestamp is shared by the heartbeat and the roster entry, so both report the same
        // moment.
        var now = DateTimeOffset.UtcNow;
        var state = _coordinator.CurrentState.Display;
        if (!_registered)
        {
            var lease = await _license.GetCachedLeaseAsync(cancellationToken);
            var registration = await _devices.RegisterAsync(
                new DeviceRegistrationRequest(_deviceId, Environment.MachineName, lease?.AccountId ?? "local-dev-account", _version),
                cancellationToken);
            _registered = true;
            _logger.LogInformation("Device {DeviceId} registered (account {AccountId}, new={Created})",
                registration.DeviceId, registration.AccountId, registration.Created);
        }
        await _devices.HeartbeatAsync(new DeviceHeartbeatRequest(_deviceId, state, _version, now), cancellationToken);
        await _family.UpsertDeviceAsync(new DeviceStatus(_deviceId, Environment.MachineName, state, now, _version), cancellationToken);
        await _family.RefreshFromCloudAsync(cancellationToken);
        await _license.RefreshAsync(cancellationToken);
        await _account.RefreshLicensePhaseAsync(cancellationToken);

        if (!Directory.Exists(PendingWebhooksDirectory))
            return;
        // Only top-level .json files are read, in whatever order the file system returns them.
        foreach (var path in Directory.GetFiles(PendingWebhooksDirectory, "*.json"))
        {
            PaymentWebhookEnvelope? envelope;
            try
            {
                envelope = await CloudJson.TryReadAsync<PaymentWebhookEnvelope>(path, cancellationToken);
            }
            catch (JsonException)
            {
                envelope = null;
            }
            // When the envelope is null, the handler is skipped and the log shows "unreadable".
            var result = envelope is null ? null : await _webhooks.HandleAsync(envelope, cancellationToken);
            _logger.LogInformation("Payment webhook {File}: {Status} {Detail}", Path.GetFileName(path),
                result?.Status ?? "unreadable", result?.Detail);
            // The file is deleted whether the webhook was handled, rejected or unreadable. If
            // HandleAsync throws, the delete is never reached and the same file is tried again
            // next cycle.
            File.Delete(path);
        }
    }
}
