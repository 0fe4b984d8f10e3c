using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Guardian.Agent.BrowserGuard;
using Guardian.Core.Ipc;

namespace Guardian.Agent.Ipc;

/// <summary>
/// The agent's connection to the service, authenticated as guardian-agent. The agent loop and the
/// browser guard share one instance; requests take turns on the one connection.
/// </summary>
public sealed class GuardianIpcClient : IAsyncDisposable
{
    private readonly IpcPipeClient _pipe;

    public GuardianIpcClient()
        : this(new IpcPipeClient(IpcProtocol.ClientIdAgent, IpcClientRole.Agent))
    {
    }

    internal GuardianIpcClient(IpcPipeClient pipe)
    {
        _pipe = pipe;
    }

    /// <summary>
    /// The reply payload is read as a status snapshot.
    /// </summary>
    public async Task<StatusSnapshotPayload?> HelloAsync(CancellationToken cancellationToken) =>
        (await _pipe.SendAsync(IpcMessageType.AgentHello, Hello(), cancellationToken)).DeserializePayload<StatusSnapshotPayload>();

    /// <summary>
    /// Sends the same hello payload each time; the reply is not read.
    /// </summary>
    public Task HeartbeatAsync(CancellationToken cancellationToken) =>
        _pipe.SendAsync(IpcMessageType.AgentHeartbeat, Hello(), cancellationToken);

    public async Task<StatusSnapshotPayload?> GetStatusAsync(CancellationToken cancellationToken) =>
        (await _pipe.SendAsync(IpcMessageType.Status, null, cancellationToken)).DeserializePayload<StatusSnapshotPayload>();

    /// <summary>
    /// A reply that deserializes to null becomes an empty list, so callers never get null.
    /// </summary>
    public async Task<IReadOnlyList<RiskAlertPayload>> FetchPendingAlertsAsync(CancellationToken cancellationToken) =>
        (await _pipe.SendAsync(IpcMessageType.PollPendingAlert, null, cancellationToken)).DeserializePayload<RiskAlertPayload[]>() ?? [];

    /// <summary>
    /// True only when the reply payload is an object whose ok is JSON true; any other shape counts
    /// as not refused.
    /// </summary>
    public async Task<bool> RefuseConnectionAsync(string? requestId, string? address, CancellationToken cancellationToken = default)
    {
        var reply = await _pipe.SendAsync(IpcMessageType.RefuseConnection, new RefuseConnectionPayload(requestId, address), cancellationToken);
        return reply.Payload.ValueKind == JsonValueKind.Object
               && reply.Payload.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// Null whenever BrowserSignalAckParser finds no usable answer.
    /// </summary>
    public async Task<BrowserSignalAck?> ReportBrowserSignalAsync(BrowserSignalReportPayload report, CancellationToken cancellationToken = default) =>
        BrowserSignalAckParser.Parse(await _pipe.SendAsync(IpcMessageType.BrowserSignalReport, report, cancellationToken));

    /// <summary>
    /// Rebuilt on every call. The version is null when the entry assembly or its version is not
    /// available.
    /// </summary>
    private static AgentHelloPayload Hello() => new(
        Process.GetCurrentProcess().SessionId,
        IpcPipeClient.CurrentUserSid,
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(),
        ClientId: IpcProtocol.ClientIdAgent);

    public ValueTask DisposeAsync() => _pipe.DisposeAsync();
}
