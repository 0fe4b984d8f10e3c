/*
 * Runs an in-process named-pipe server on a random name, with token files in a temp folder named
 * after the pipe. Each connection is served on its own task, which logs every request in Received
 * and answers from Replies. Tests create it, hand its Client to GuardianIpcClient, and dispose it
 * to stop serving and delete the token folder.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using Guardian.Core.Ipc;

namespace Guardian.Tests.Ui;

/// <summary>
/// Stands in for the service's pipe server: IpcFraming frames of IpcEnvelope JSON, a connection
/// authenticated by ClientAuthenticate with the enrolled token, Core's role table, and each message
/// answered under the reply type the service uses, with the payload the test sets.
/// </summary>
internal sealed class StandInPipeServer : IAsyncDisposable
{
    public const string Token = "enrolled-token";
    private readonly CancellationTokenSource _stop = new();
    private readonly string _ipcDirectory;
    private readonly Task _accepting;

    public StandInPipeServer()
    {
        // PipeName's initializer runs before this constructor body, so the folder name is already
        // set here.
        _ipcDirectory = Path.Combine(Path.GetTempPath(), PipeName);
        foreach (var clientId in new[] { IpcProtocol.ClientIdAgent, IpcProtocol.ClientIdDesktop })
        {
            WriteToken(clientId, Token);
        }
        // Accepting starts during construction, so a client can connect as soon as the server
        // exists.
        _accepting = AcceptAsync();
    }

    public string PipeName { get; } = "guardian-test-" + Guid.NewGuid().ToString("N");
    public ConcurrentQueue<IpcEnvelope> Received { get; } = new();
    public ConcurrentDictionary<IpcMessageType, object> Replies { get; } = new();

    /// <summary>
    /// The client reads its token from the same per-client path that WriteToken writes.
    /// </summary>
    public IpcPipeClient Client(string clientId, IpcClientRole role) =>
        new(clientId, role, PipeName, IpcProtocol.ClientTokenPath(_ipcDirectory, clientId), TimeSpan.FromSeconds(5));

    public void WriteToken(string clientId, string token)
    {
        var path = IpcProtocol.ClientTokenPath(_ipcDirectory, clientId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Rewriting the file during a test changes the token the next authentication presents.
        File.WriteAllText(path, token + "\n");
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            // A new server instance is made for each connection, and the instance limit lets
            // several clients be connected at once.
            var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await pipe.WaitForConnectionAsync(_stop.Token);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync();
                return;
            }
            // Not awaited, so the loop can accept the next client while this one is being served.
            _ = ServeAsync(pipe);
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        await using var _ = pipe;
        // The role belongs to this connection only. A failed authentication clears it, so every
        // later message is refused.
        IpcClientRole? role = null;
        try
        {
            // A null frame means the client closed the pipe, which ends the loop.
            while (await IpcFraming.ReadUtf8Async(pipe, _stop.Token) is { } line)
            {
                var request = JsonSerializer.Deserialize<IpcEnvelope>(line, IpcSerializer.Options)!;
                Received.Enqueue(request);
                IpcEnvelope reply;
                if (request.MessageType == IpcMessageType.ClientAuthenticate)
                {
                    var auth = request.DeserializePayload<ClientAuthenticatePayload>()!;
                    role = auth.EnrollmentToken == Token ? auth.Role : null;
                    // A successful authentication is acknowledged under the Error type with Ok set
                    // to true.
                    reply = role is null
                        ? Error("token_mismatch")
                        : IpcEnvelope.Create(IpcMessageType.Error, new { Ok = true, auth.ClientId, Role = role.ToString() });
                }
                else if (role is null || !IpcAuthPolicy.IsAuthorized(role.Value, request.MessageType))
                {
                    reply = Error(role is null ? "unauthorized_client" : "message_not_allowed_for_client");
                }
                else
                {
                    // Every allowed message a test sends needs an entry in Replies, or the indexer
                    // throws.
                    reply = IpcEnvelope.Create(ReplyType(request.MessageType), Replies[request.MessageType]);
                }
                await IpcFraming.WriteUtf8Async(pipe, JsonSerializer.Serialize(reply, IpcSerializer.Options), _stop.Token);
            }
        }
        catch (Exception) when (_stop.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Hello is answered as Status and alert polls as RiskAlert. Heartbeat, refusal and
    /// browser-report acknowledgements come under Error, and any other type is answered under its
    /// own type.
    /// </summary>
    private static IpcMessageType ReplyType(IpcMessageType request) => request switch
    {
        IpcMessageType.AgentHello => IpcMessageType.Status,
        IpcMessageType.PollPendingAlert => IpcMessageType.RiskAlert,
        IpcMessageType.AgentHeartbeat or IpcMessageType.RefuseConnection or IpcMessageType.BrowserSignalReport => IpcMessageType.Error,
        _ => request,
    };

    private static IpcEnvelope Error(string code) => IpcEnvelope.Create(IpcMessageType.Error, new { Ok = false, Error = code });

    public async ValueTask DisposeAsync()
    {
        // Cancelling ends the pending accept and every read or write in progress. The accept loop
        // is awaited before the token folder is deleted.
        _stop.Cancel();
        await _accepting;
        Directory.Delete(_ipcDirectory, recursive: true);
    }
}
