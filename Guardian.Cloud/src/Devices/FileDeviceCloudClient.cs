/*
 * Keeps device registration and heartbeats in local files under a shared storage root.
 * Registration reuses the single stored record when its device id matches the request, ignoring
 * case; otherwise it writes a new record over whatever was stored. Heartbeats are serialized to
 * JSON and appended one per line to a heartbeats file.
 */
using Guardian.Core.Abstractions;
using Guardian.Core.Models;

namespace Guardian.Cloud.Devices;

public sealed class FileDeviceCloudClient : IDeviceCloudClient
{
    private readonly CloudStorageRoot _root;
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// Serializes appends from concurrent heartbeat calls on this instance, so that their lines do
    /// not interleave.
    /// </summary>
    private readonly object _heartbeatGate = new();

    public FileDeviceCloudClient(CloudStorageRoot root, Func<DateTimeOffset>? utcNow = null)
    {
        _root = root;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _root.EnsureDirectories();
    }

    public async Task<DeviceRegistrationResult> RegisterAsync(
        DeviceRegistrationRequest request,
        CancellationToken cancellationToken)
    {
        var existing = await CloudJson
            .TryReadAsync<DeviceRegistrationResult>(_root.DeviceRegistrationPath, cancellationToken)
            .ConfigureAwait(false);

        if (existing is not null
            && string.Equals(existing.DeviceId, request.DeviceId, StringComparison.OrdinalIgnoreCase))
        {
            // A repeat registration returns the stored record with Created set to false, so the
            // caller can tell the device was not newly registered.
            return existing with { Created = false };
        }

        var result = new DeviceRegistrationResult(
            request.DeviceId,
            request.AccountId ?? "local-dev-account",
            _utcNow(),
            Created: true);

        await CloudJson
            .WriteAtomicAsync(_root.DeviceRegistrationPath, result, cancellationToken)
            .ConfigureAwait(false);

        return result;
    }

    public async Task HeartbeatAsync(
        DeviceHeartbeatRequest request,
        CancellationToken cancellationToken)
    {
        var json = CloudJson.Serialize(request);

        lock (_heartbeatGate)
        {
            File.AppendAllText(_root.HeartbeatsPath, json + Environment.NewLine);
        }

        await Task.CompletedTask.ConfigureAwait(false);
    }
}
