/*
 * Wraps one pipe client with a typed method per service request: each sends a message type and an
 * optional payload, then deserializes the answer into the expected type. The shown callers create
 * one instance per refresh and dispose it with await using, which disposes the pipe. Nothing here
 * catches exceptions, so every failure of the pipe reaches the caller.
 */
using Guardian.Core.Ipc;
using Guardian.Core.Story;

namespace Guardian.Desktop.Services;

/// <summary>
/// The desktop's connection to the service, authenticated as guardian-desktop. Each call throws
/// when the service cannot be reached or refuses; callers fall back to what they last showed.
/// </summary>
public sealed class GuardianIpcClient : IAsyncDisposable
{
    private readonly IpcPipeClient _pipe;

    public GuardianIpcClient()
        : this(new IpcPipeClient(IpcProtocol.ClientIdDesktop, IpcClientRole.Desktop))
    {
    }

    /// <summary>
    /// Lets a caller supply the pipe; the client still disposes it in DisposeAsync.
    /// </summary>
    internal GuardianIpcClient(IpcPipeClient pipe)
    {
        _pipe = pipe;
    }

    public Task<StatusSnapshotPayload?> GetStatusAsync(CancellationToken cancellationToken = default) =>
        AskAsync<StatusSnapshotPayload>(IpcMessageType.Status, null, cancellationToken);

    public Task<DeviceLinkStatusPayload?> GetDeviceLinkAsync(CancellationToken cancellationToken = default) =>
        AskAsync<DeviceLinkStatusPayload>(IpcMessageType.GetDeviceLinkStatus, null, cancellationToken);

    public Task<LicenseStatusPayload?> GetLicenseStatusAsync(CancellationToken cancellationToken = default) =>
        AskAsync<LicenseStatusPayload>(IpcMessageType.LicenseStatus, null, cancellationToken);

    public Task<FamilyDevicesSnapshotPayload?> GetFamilyDevicesAsync(CancellationToken cancellationToken = default) =>
        AskAsync<FamilyDevicesSnapshotPayload>(IpcMessageType.FamilyDevicesSnapshot, null, cancellationToken);

    /// <summary>
    /// The limit travels inside the request payload; requests without parameters send a null
    /// payload.
    /// </summary>
    public Task<ProtectionHistoryListPayload?> GetProtectionHistoryAsync(int limit, CancellationToken cancellationToken = default) =>
        AskAsync<ProtectionHistoryListPayload>(IpcMessageType.RequestProtectionHistory, new ProtectionHistoryRequestPayload(limit), cancellationToken);

    public Task<IncidentStorySnapshot?> GetIncidentStoryAsync(Guid incidentId, Guid? decisionId, CancellationToken cancellationToken = default) =>
        AskAsync<IncidentStorySnapshot>(IpcMessageType.RequestIncidentStory, new IncidentStoryRequestPayload(incidentId, decisionId), cancellationToken);

    /// <summary>
    /// Send and deserialization happen in one awaited step, and T picks the payload type for the
    /// message type given.
    /// </summary>
    private async Task<T?> AskAsync<T>(IpcMessageType type, object? payload, CancellationToken cancellationToken) =>
        (await _pipe.SendAsync(type, payload, cancellationToken)).DeserializePayload<T>();

    public ValueTask DisposeAsync() => _pipe.DisposeAsync();
}
