/*
 * Runs the service's local named-pipe endpoint. An accept loop creates a pipe instance, with an
 * access list on Windows, waits for a client, and hands each connection to its own unawaited
 * handler task before opening the next instance. The handler observes the client's process
 * evidence once and caps concurrent connections per user SID through a shared limiter. It then
 * reads framed UTF-8 JSON envelopes one at a time and writes back a response envelope for each
 * message that parses. Each connection keeps its own authentication state, so a client must
 * authenticate on that connection before sensitive messages pass the gates in DispatchAsync.
 * Dispatch routes by message type to the protection coordinator, the SQLite store, the account
 * service, or the license and family clients.
 */
using System.IO.Pipes;
using System.Text.Json;
using Guardian.Core.Abstractions;
using Guardian.Core.Intelligence;
using Guardian.Core.Ipc;
using Guardian.Core.Models;
using Guardian.Core.Security;
using Guardian.Cloud.Quasarex;
using Guardian.Core.Licensing;
using Guardian.Service.Agent;
using Guardian.Core.Story;
using Guardian.Service.Quasarex;

namespace Guardian.Service.Ipc;

/// <summary>
/// Hosted as a background service whose ExecuteAsync runs the accept loop for the life of the host.
/// Every message handler runs on the thread-pool task spawned per connection, so the injected
/// collaborators are called from several connections at once.
/// </summary>
public sealed class NamedPipeServerHostedService : BackgroundService
{
    private readonly ILogger<NamedPipeServerHostedService> _logger;
    private readonly ProtectionCoordinator _coordinator;
    private readonly Guardian.Service.Data.SqliteStore _store;
    private readonly IpcClientEnrollmentStore _enrollment;
    private readonly IntelligenceBundle _intelligence;
    private readonly IFamilySyncClient? _family;
    private readonly ILicenseClient? _license;
    private readonly IAlertClient? _alerts;
    private readonly QuasarexAccountService _quasarex;
    /// <summary>
    /// Taken from the machine name at construction. It is used as this PC's device id in status
    /// snapshots and to flag this PC in the family roster.
    /// </summary>
    private readonly string _deviceId;

    /// <summary>
    /// One limiter is shared by every connection handler. It is keyed by the client's user SID; the
    /// log in HandleClientAsync reports the same 4 as the per-user limit.
    /// </summary>
    private readonly Guardian.Core.Ipc.PipeConnectionLimiter _connectionLimiter = new(4);

    public NamedPipeServerHostedService(
        ILogger<NamedPipeServerHostedService> logger,
        ProtectionCoordinator coordinator,
        Guardian.Service.Data.SqliteStore store,
        IpcClientEnrollmentStore enrollment,
        IntelligenceBundle intelligence,
        QuasarexAccountService quasarex,
        IFamilySyncClient? family = null,
        ILicenseClient? license = null,
        IAlertClient? alerts = null)
    {
        _logger = logger;
        _coordinator = coordinator;
        _store = store;
        _enrollment = enrollment;
        _intelligence = intelligence;
        _family = family;
        _license = license;
        _alerts = alerts;
        _quasarex = quasarex;
        // The machine name is read once here, so a rename while the service runs is not picked up
        // by status or roster replies.
        _deviceId = Environment.MachineName;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Enrollment state is initialised before the first pipe instance exists, so the first
        // ClientAuthenticate can never reach an uninitialised store.
        _enrollment.EnsureInitialized();
        _logger.LogInformation("Named pipe server listening on {Pipe} (IPC auth gate enabled)",
            @"\\.\pipe\QuasarexGuardian.v1");

        // Each pass creates one pipe instance and serves exactly one client with it. A new
        // instance is created for the next client while earlier ones are still being handled.
        while (!stoppingToken.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                server = CreateServer();
                await server.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
                // The handler task is deliberately not awaited, so the loop can accept the next
                // client at once. The handler owns the stream from here and disposes it through
                // its using block.
                _ = HandleClientAsync(server, stoppingToken);
                // Clearing the local hands ownership to the handler. Without this, an exception on
                // the next pass could make the catch blocks below dispose a stream that is still
                // in use by a live connection.
                server = null;
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Only a stream that never got a connection is still referenced here, so disposing
                // it cannot cut off an accepted client.
                server?.Dispose();
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Named pipe accept failed");
                server?.Dispose();
                // The one-second pause keeps a persistent failure, such as a pipe that cannot be
                // created, from spinning the loop. If the service stops during the pause,
                // Task.Delay throws OperationCanceledException from inside this catch block, which
                // ends ExecuteAsync.
                await Task.Delay(1000, stoppingToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Rights granted on the pipe to Administrators, Interactive and Authenticated Users;
    /// SYSTEM gets full control.
    /// </summary>
    internal static PipeAccessRights ClientConnectRights { get; } =
        PipeAccessRights.ReadData
        | PipeAccessRights.WriteData
        | PipeAccessRights.ReadExtendedAttributes
        | PipeAccessRights.WriteExtendedAttributes
        | PipeAccessRights.ReadAttributes
        | PipeAccessRights.WriteAttributes
        | PipeAccessRights.ReadPermissions
        | PipeAccessRights.Synchronize;

    /// <summary>
    /// Builds one server instance of the shared pipe name in byte mode, with asynchronous I/O and
    /// 65536-byte buffers each way. MaxAllowedServerInstances lets a new instance be created while
    /// earlier connections are still open. Only Windows gets an explicit access list; elsewhere the
    /// plain constructor is used with no security argument.
    /// </summary>
    private static NamedPipeServerStream CreateServer()
        => !OperatingSystem.IsWindows()
            ? new NamedPipeServerStream(IpcProtocol.PipeShortName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 65536, 65536)
            : NamedPipeServerStreamAcl.Create(
            IpcProtocol.PipeShortName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 65536,
            outBufferSize: 65536,
            pipeSecurity: CreatePipeSecurity());

    /// <summary>
    /// Builds the Windows access list for each pipe instance from four allow rules. Local SYSTEM
    /// gets FullControl. Administrators, interactive logons and authenticated users all get
    /// ClientConnectRights, which lists no CreateNewInstance, ChangePermissions, TakeOwnership or
    /// Delete flag. Other principals match no rule.
    /// </summary>
    internal static PipeSecurity CreatePipeSecurity()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
            ClientConnectRights,
            System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.InteractiveSid, null),
            ClientConnectRights,
            System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null),
            ClientConnectRights,
            System.Security.AccessControl.AccessControlType.Allow));
        return security;
    }

    /// <summary>
    /// Serves one connected client until it disconnects, sends bad framing, or the service stops.
    /// Each message gets its own reply before the next line is read, so replies come back in
    /// request order on the same stream.
    /// </summary>
    private async Task HandleClientAsync(NamedPipeServerStream server, CancellationToken stoppingToken)
    {
        string? connectionSid = null;
        try
        {
            using (server)
            {
                // Process evidence is taken once, right after connect. Every later message on this
                // connection is judged against this snapshot, including the user SID, process id,
                // image path and session id.
                var evidence = PipeClientIdentity.Observe(server, _logger);
                // A client whose SID cannot be observed is counted under the shared key "unknown".
                // All such clients therefore draw on one common per-user quota.
                var userSid = evidence.UserSid ?? "unknown";
                if (!_connectionLimiter.TryAcquire(userSid))
                {
                    _logger.LogWarning("Rejected pipe connection from {Sid} — per-user limit {Limit}",
                        userSid, 4);
                    // This return happens inside the using block, so the rejected stream is still
                    // disposed. The finally block releases nothing because connectionSid is still
                    // null.
                    return;
                }
                // Set only after a successful acquire, so the finally block releases exactly the
                // slots this connection took.
                connectionSid = userSid;
                // Authentication state lives per connection and is lost when the stream closes. A
                // reconnecting client must therefore authenticate again.
                var auth = new IpcConnectionAuth();

                while (server.IsConnected && !stoppingToken.IsCancellationRequested)
                {
                    string? line;
                    try
                    {
                        line = await IpcFraming.ReadUtf8Async(server, stoppingToken).ConfigureAwait(false);
                    }
                    catch (InvalidDataException ex)
                    {
                        // A framing error ends the whole connection rather than skipping one
                        // message. After a bad frame, the position of the next frame in the byte
                        // stream cannot be relied on.
                        _logger.LogWarning(ex, "IPC framing rejected from {Sid}", connectionSid);
                        break;
                    }

                    if (line is null)
                    {
                        // A null line means the client closed its end cleanly, so the loop ends
                        // without logging.
                        break;
                    }

                    var sid = evidence.UserSid ?? "unknown";

                    IpcEnvelope? envelope;
                    try
                    {
                        envelope = JsonSerializer.Deserialize<IpcEnvelope>(line, IpcSerializer.Options);
                    }
                    catch (JsonException ex)
                    {
                        _logger.LogWarning(ex, "Invalid IPC JSON from {Sid}", sid);
                        // Malformed JSON is logged and skipped without a reply, and the connection
                        // stays open for the next frame.
                        continue;
                    }

                    if (envelope is null || !envelope.IsCompatibleMajor())
                    {
                        _logger.LogWarning("Incompatible IPC protocol from {Sid}", sid);
                        // A null envelope (for example the JSON literal null) or an incompatible
                        // major version is dropped the same way: no reply is sent and reading
                        // continues.
                        continue;
                    }

                    var response = await DispatchAsync(envelope, evidence, auth, stoppingToken);
                    if (response is not null)
                    {
                        var json = JsonSerializer.Serialize(response, IpcSerializer.Options);
                        // The reply is written on the same stream before the next read, which is
                        // how a client pairs each request with its response.
                        await IpcFraming.WriteUtf8Async(server, json, stoppingToken).ConfigureAwait(false);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other exception, such as a write to a pipe the client has already closed, is
            // treated as an ordinary disconnect and logged at debug level. Cancellation is
            // excluded and propagates out of the task, but the finally block still runs.
            _logger.LogDebug(ex, "IPC client disconnected");
        }
        finally
        {
            if (connectionSid is not null)
            {
                // Releasing under the same SID key used at acquire frees the slot for that user's
                // next connection.
                _connectionLimiter.Release(connectionSid);
            }
        }
    }

    /// <summary>
    /// Applies gates in a fixed order before routing by message type. First the lab-ingest block,
    /// then the per-connection Authorize check, then the rule that security-sensitive types need
    /// authentication, then the role rule for sensitive types. Many cases add their own role check
    /// on top. Acknowledgements, including successes, are often sent with IpcMessageType.Error; the
    /// anonymous object's Ok field tells success from failure.
    /// </summary>
    private async Task<IpcEnvelope?> DispatchAsync(
        IpcEnvelope envelope,
        PipeClientProcessEvidence evidence,
        IpcConnectionAuth auth,
        CancellationToken cancellationToken)
    {
        var pipeSid = evidence.UserSid ?? "unknown";

        // Checked before any authentication, so this type is refused even for authenticated
        // clients.
        if (envelope.MessageType == IpcMessageType.LabIngestRemotePayloadChain)
        {
            _logger.LogWarning("Rejected LabIngestRemotePayloadChain from {Sid} — not available in release builds",
                pipeSid);
            return IpcEnvelope.Create(
                IpcMessageType.Error,
                new { Ok = false, Error = "lab_ingest_not_available" });
        }

        // A failed Authorize is forgiven only for ClientAuthenticate and AgentHello, the two
        // messages that can authenticate the connection. Without this exception a new connection
        // could never get past the gate.
        if (!auth.Authorize(envelope.MessageType, out var error)
            && envelope.MessageType != IpcMessageType.ClientAuthenticate
            && envelope.MessageType != IpcMessageType.AgentHello)
        {
            _logger.LogWarning("Rejected IPC {Type} from {Sid} client={Client}: {Error}",
                envelope.MessageType, pipeSid, auth.ClientId ?? "none", error);
            return IpcEnvelope.Create(
                IpcMessageType.Error,
                new { Ok = false, Error = error ?? "unauthorized" });
        }

        // This check runs even when Authorize passed, so a sensitive type still needs a completed
        // authentication on this connection.
        if (IpcAuthPolicy.IsSecuritySensitive(envelope.MessageType) && !auth.IsAuthenticated)
        {
            _logger.LogWarning("Rejected sensitive IPC {Type} from unauthenticated {Sid}", envelope.MessageType, pipeSid);
            return IpcEnvelope.Create(
                IpcMessageType.Error,
                new { Ok = false, Error = "unauthorized_client" });
        }

        // Authenticated clients are limited by role. For example, a client whose role the policy
        // does not allow for a sensitive type gets message_not_allowed_for_client rather than
        // unauthorized_client.
        if (auth.IsAuthenticated
            && IpcAuthPolicy.IsSecuritySensitive(envelope.MessageType)
            && !IpcAuthPolicy.IsAuthorized(auth.Role, envelope.MessageType))
        {
            return IpcEnvelope.Create(
                IpcMessageType.Error,
                new { Ok = false, Error = "message_not_allowed_for_client" });
        }

        switch (envelope.MessageType)
        {
            case IpcMessageType.ClientAuthenticate:
            {
                var authPayload = envelope.DeserializePayload<ClientAuthenticatePayload>();
                if (authPayload is null)
                {
                    return IpcEnvelope.Create(IpcMessageType.Error, new { Ok = false, Error = "bad_payload" });
                }

                // Enrollment is checked against the client id, the claimed role, the token and the
                // image path observed on the pipe. The token alone is not enough if the calling
                // executable does not match what enrollment expects.
                if (!_enrollment.TryAuthenticate(
                        authPayload.ClientId,
                        authPayload.Role,
                        authPayload.EnrollmentToken,
                        evidence.ImagePath,
                        out var authError))
                {
                    _logger.LogWarning(
                        "ClientAuthenticate failed for {Client} from {Sid} pid={Pid} image={Image}: {Error}",
                        authPayload.ClientId,
                        pipeSid,
                        evidence.ProcessId,
                        evidence.ImagePath ?? "(none)",
                        authError);
                    return IpcEnvelope.Create(
                        IpcMessageType.Error,
                        new { Ok = false, Error = authError });
                }

                // The role granted to the connection comes from the enrollment store for this
                // client id, not from the role the payload claimed.
                var authenticatedRole = _enrollment.ResolveRole(authPayload.ClientId);
                // The SID is bound only after the token is accepted. A mismatch here leaves the
                // connection unauthenticated even though the token itself was valid.
                if (!TryResolveAuthenticatedUserSid(
                        evidence.UserSid,
                        authPayload.UserSid,
                        out var boundSid,
                        out var sidError))
                {
                    _logger.LogWarning(
                        "ClientAuthenticate user SID mismatch for {Client}: {Error}",
                        authPayload.ClientId,
                        sidError);
                    return IpcEnvelope.Create(
                        IpcMessageType.Error,
                        new { Ok = false, Error = sidError });
                }

                // From here on, the connection's auth state carries this client id, role and SID
                // for every later message. The reply echoes the granted role as text.
                auth.MarkAuthenticated(authPayload.ClientId, authenticatedRole, boundSid);
                return IpcEnvelope.Create(
                    IpcMessageType.Error,
                    new { Ok = true, ClientId = authPayload.ClientId, Role = authenticatedRole.ToString() });
            }

            case IpcMessageType.AgentHello:
            {
                var hello = envelope.DeserializePayload<AgentHelloPayload>();
                if (hello is null)
                {
                    return IpcEnvelope.Create(IpcMessageType.Error, new { Ok = false, Error = "invalid_hello" });
                }

                // A hello with a token authenticates the connection in one step. A hello without a
                // token only passes if an earlier message on this connection already authenticated
                // it.
                if (!string.IsNullOrWhiteSpace(hello.EnrollmentToken))
                {
                    // The client id defaults when blank, and the role follows from the id. For
                    // example, ClientId "" becomes "guardian-agent" with role Agent, while
                    // "Guardian-Desktop" matches case-insensitively and is checked as Desktop.
                    var enrolledClientId = string.IsNullOrWhiteSpace(hello.ClientId) ? "guardian-agent" : hello.ClientId;
                    var enrolledRole = string.Equals(enrolledClientId, "guardian-desktop", StringComparison.OrdinalIgnoreCase)
                        ? IpcClientRole.Desktop
                        : IpcClientRole.Agent;
                    if (!_enrollment.TryAuthenticate(
                            enrolledClientId,
                            enrolledRole,
                            hello.EnrollmentToken,
                            evidence.ImagePath,
                            out var helloAuthError))
                    {
                        _logger.LogWarning(
                            "AgentHello token rejected for {Client}: {Error}",
                            enrolledClientId,
                            helloAuthError);
                        return IpcEnvelope.Create(
                            IpcMessageType.Error,
                            new { Ok = false, Error = helloAuthError });
                    }

                    if (!TryResolveAuthenticatedUserSid(
                            evidence.UserSid,
                            hello.UserSid,
                            out var helloBoundSid,
                            out var helloSidError))
                    {
                        _logger.LogWarning(
                            "AgentHello user SID mismatch for {Client}: {Error}",
                            enrolledClientId,
                            helloSidError);
                        return IpcEnvelope.Create(
                            IpcMessageType.Error,
                            new { Ok = false, Error = helloSidError });
                    }

                    // As with ClientAuthenticate, the final role is read back from the enrollment
                    // store, not taken from the role used for the token check.
                    var helloRole = _enrollment.ResolveRole(enrolledClientId);
                    auth.MarkAuthenticated(enrolledClientId, helloRole, helloBoundSid);
                }

                if (!auth.IsAuthenticated)
                {
                    _logger.LogWarning("Rejected unauthenticated AgentHello from {Sid}", pipeSid);
                    return IpcEnvelope.Create(
                        IpcMessageType.Error,
                        new { Ok = false, Error = "unauthorized_client" });
                }

                // Only authenticated Agent-role connections are recorded. For Desktop or other
                // roles this call returns without writing anything, and the hello still gets a
                // status snapshot.
                await TryRecordAuthenticatedAgentHeartbeatAsync(auth, evidence, hello, cancellationToken).ConfigureAwait(false);
                _logger.LogDebug(
                    "Agent hello session={SessionId} sid={Sid} auth={Auth} pid={Pid} desktop={Desktop}",
                    evidence.SessionId ?? hello.SessionId,
                    evidence.UserSid ?? hello.UserSid,
                    auth.IsAuthenticated,
                    evidence.ProcessId,
                    auth.Role == IpcClientRole.Desktop);
                return IpcEnvelope.Create(IpcMessageType.Status, _coordinator.CreateStatusSnapshot(_deviceId));
            }

            case IpcMessageType.AgentHeartbeat:
            {
                if (!auth.IsAuthenticated)
                {
                    return IpcEnvelope.Create(IpcMessageType.Error, new { Ok = false, Error = "unauthorized_client" });
                }

                // The payload may be null here; the recording method copes with a missing hello
                // and then stores no agent version.
                var heartbeatHello = envelope.DeserializePayload<AgentHelloPayload>();
                await TryRecordAuthenticatedAgentHeartbeatAsync(auth, evidence, heartbeatHello, cancellationToken).ConfigureAwait(false);
                return IpcEnvelope.Create(IpcMessageType.Error, new { Ok = true });
            }

            case IpcMessageType.PollPendingAlert:
            {
                if (!auth.IsAuthenticated)
                {
                    return IpcEnvelope.Create(IpcMessageType.Error, new { Ok = false, Error = "unauthorized_client" });
                }

                // Alerts are drained only for an Agent connection and only for the session
                // observed on the pipe. Other roles, or an agent whose session could not be
                // observed, get an empty list, and no queue is touched.
                if (auth.Role != IpcClientRole.Agent || evidence.SessionId is not { } agentSessionId)
                {
                    return IpcEnvelope.Create(IpcMessageType.RiskAlert, Array.Empty<RiskAlertPayload>());
                }

                // Draining removes the alerts for that session, so a second poll does not return
                // the same alerts again.
                var alerts = _coordinator.DrainPendingAlerts(agentSessionId);
                return IpcEnvelope.Create(IpcMessageType.RiskAlert, alerts);
            }

            case IpcMessageType.DebugInjectSignals:
                _logger.LogWarning(
                    "Rejected DebugInjectSignals in Release from {Sid}",
                    pipeSid);
                return IpcEnvelope.Create(
                    IpcMessageType.Error,
                    new { Ok = false, Error = "not_allowlisted" });

            case IpcMessageType.BrowserSignalReport:
                // Only Agent and NativeHost roles may report browser signals; Desktop and other
                // roles are refused.
                if (!auth.IsAuthenticated
                    || auth.Role is not (IpcClientRole.Agent or IpcClientRole.NativeHost))
                {
                    return IpcEnvelope.Create(
                        IpcMessageType.Error,
                        new { Ok = false, Error = "unauthorized_client" });
                }

                var browserSignal = envelope.DeserializePayload<BrowserSignalReportPayload>();
                if (browserSignal is null)
                {
                    return IpcEnvelope.Create(
                        IpcMessageType.Error,
                        new { Ok = false, Error = "bad_payload" });
                }

                try
                {
                    // The with-expression builds a copy, leaving the deserialized payload
                    // unchanged. A blank Source is filled from the sender's role: an Agent becomes
                    // "browser-uiautomation" and a NativeHost becomes "browser-nativehost". A
                    // non-blank Source is kept as sent.
                    var enriched = browserSignal with
                    {
                        Source = string.IsNullOrWhiteSpace(browserSignal.Source)
                            ? auth.Role == IpcClientRole.Agent
                                ? "browser-uiautomation"
                                : "browser-nativehost"
                            : browserSignal.Source
                    };

                    var result = await _coordinator.OnBrowserSignalReportAsync(enriched, cancellationToken);
                    return IpcEnvelope.Create(
                        IpcMessageType.Error,
                        new
                        {
                            Ok = true,
                            result.Category,
                            result.SoftBlock,
                            result.Scareware,
                            result.Financial,
                            result.ScanAllWindows,
                            enriched.Source,
                            result.ScarewarePhrases
                        });
                }
                catch (ArgumentException ex)
                {
                    // The coordinator's ArgumentException text goes back to the client as the
                    // error string. Other exception types escape to HandleClientAsync and end the
                    // connection.
                    return IpcEnvelope.Create(
                        IpcMessageType.Error,
                        new { Ok = false, Error = ex.Message });
                }

            case IpcMessageType.ApprovalRespond:
                if (!auth.IsAuthenticated)
                {
                    return IpcEnvelope.Create(
                        IpcMessageType.Error,
                        new { Ok = false, Error = "unauthorized_client" });
                }

                return IpcEnvelope.Create(IpcMessageType.Error, new { Ok = true });

            case IpcMessageType.RequestGuardianCall:
                if (!auth.IsAuthenticated)
                {
                    return IpcEnvelope.Create(
                        IpcMessageType.Error,
                        new { Ok = false, Error = "unauthorized_client" });
                }

                // A failure while reporting the help request is logged and still answered with Ok
                // true, but HelpRequested false. The client can then tell the request was received
                // but not passed on.
                try
                {
                    _quasarex?.ReportHelpRequested();
                    return IpcEnvelope.Create(
                        IpcMessageType.Error,
                        new { Ok = true, HelpRequested = true });
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "RequestGuardianCall help_requested failed (non-fatal)");
                    return IpcEnvelope.Create(
                        IpcMessageType.Error,
                        new { Ok = true, HelpRequested = false });
                }

            case IpcMessageType.FamilyDevicesSnapshot:
                // The family roster and license status below are Desktop-only replies.
                if (!auth.IsAuthenticated || auth.Role != IpcClientRole.Desktop)
                {
                    return IpcEnvelope.Create(
                        IpcMessageType.Error,
                        new { Ok = false, Error = "unauthorized_client" });
                }

                var familyPayload = await BuildFamilySnapshotAsync(cancellationToken);
                return IpcEnvelope.Create(IpcMessageType.FamilyDevicesSnapshot, familyPayload);

            case IpcMessageType.LicenseStatus:
                if (!auth.IsAuthenticated || auth.Role != IpcClientRole.Desktop)
                {
                    return IpcEnvelope.Create(
                        IpcMessageType.Error,
                        new { Ok = false, Error = "unauthorized_client" });
                }

                var licensePayload = await BuildLicenseStatusAsync(cancellationToken);
                return IpcEnvelope.Create(IpcMessageType.LicenseStatus, licensePayload);

            case IpcMessageType.RequestIncidentStory:
                if (!auth.IsAuthenticated
                    || auth.Role is not (IpcClientRole.Desktop or IpcClientRole.Agent or IpcClientRole.WebOperatorCloud))
                {
                    return IpcEnvelope.Create(
                        IpcMessageType.Error,
                        new { Ok = false, Error = "unauthorized_client" });
                }

                var storyRequest = envelope.DeserializePayload<IncidentStoryRequestPayload>();
                // Since && binds tighter than ||, the request is refused when the payload is null
                // or when both ids are missing or Guid.Empty. For example, an empty IncidentId
                // with a set DecisionId is accepted and looked up by decision.
                if (storyRequest is null
                    || (storyRequest.IncidentId is null || storyRequest.IncidentId == Guid.Empty)
                    && (storyRequest.DecisionId is null || storyRequest.DecisionId == Guid.Empty))
                {
                    return IpcEnvelope.Create(
                        IpcMessageType.Error,
                        new { Ok = false, Error = "bad_payload" });
                }

                var story = await _coordinator.GetIncidentStoryAsync(
                    storyRequest.IncidentId,
                    storyRequest.DecisionId,
                    cancellationToken);
                if (story is null)
                {
                    // A lookup that finds nothing gets its own error, story_not_found, apart from
                    // bad_payload for a request that names no id.
                    return IpcEnvelope.Create(
                        IpcMessageType.Error,
                        new { Ok = false, Error = "story_not_found" });
                }

                return IpcEnvelope.Create(IpcMessageType.RequestIncidentStory, story);

            case IpcMessageType.RequestProtectionHistory:
                if (!auth.IsAuthenticated
                    || auth.Role is not (IpcClientRole.Desktop or IpcClientRole.WebOperatorCloud))
                {
                    return IpcEnvelope.Create(
                        IpcMessageType.Error,
                        new { Ok = false, Error = "unauthorized_client" });
                }

                var historyRequest = envelope.DeserializePayload<ProtectionHistoryRequestPayload>();
                // A missing payload, a missing limit, zero or a negative value all fall back to 20
                // items. For example, Limit 0 gives 20 and Limit 50 gives 50.
                var historyLimit = historyRequest?.Limit is > 0 ? historyRequest.Limit : 20;
                var historySnapshots = await _coordinator.GetProtectionHistoryAsync(historyLimit, cancellationToken);
                // Each stored snapshot is first mapped to the customer-facing history item, then
                // flattened into the IPC item, with Outcome sent as its enum name.
                var historyItems = historySnapshots
                    .Select(Guardian.Core.Presentation.CustomerStoryMapper.ToHistoryItem)
                    .Select(h => new ProtectionHistoryIpcItem(
                        h.IncidentId,
                        h.DecisionId,
                        h.DecidedAt,
                        h.WhenLabel,
                        h.Headline,
                        h.Detail,
                        h.OutcomeLabel,
                        h.Outcome.ToString()))
                    .ToList();
                return IpcEnvelope.Create(
                    IpcMessageType.RequestProtectionHistory,
                    new ProtectionHistoryListPayload(DateTimeOffset.UtcNow, historyItems));

            case IpcMessageType.ListTrustedHelpers:
                if (!auth.IsAuthenticated
                    || auth.Role is not (IpcClientRole.Desktop or IpcClientRole.WebOperatorCloud))
                {
                    return IpcEnvelope.Create(
                        IpcMessageType.Error,
                        new { Ok = false, Error = "unauthorized_client" });
                }

                // One timestamp is used both to test which grants are active and as the payload's
                // time, so the list and its timestamp agree.
                var listAt = DateTimeOffset.UtcNow;
                // Only grants that are enabled, active at listAt and tied to a non-blank tool are
                // listed. A blank HelperId falls back to the TrustId, and a blank DisplayName
                // becomes "Trusted helper".
                var trustedHelpers = _coordinator.PeekTrustedSessions()
                    .Where(grant => grant.IsEnabled && grant.IsActive(listAt) && !string.IsNullOrWhiteSpace(grant.ToolId))
                    .Select(grant => new TrustedHelperListItem(
                        string.IsNullOrWhiteSpace(grant.HelperId) ? grant.TrustId : grant.HelperId,
                        string.IsNullOrWhiteSpace(grant.DisplayName) ? "Trusted helper" : grant.DisplayName,
                        grant.ToolId,
                        grant.TrustId,
                        grant.IsEnabled))
                    .ToList();
                return IpcEnvelope.Create(
                    IpcMessageType.ListTrustedHelpers,
                    new TrustedHelpersListPayload(listAt, trustedHelpers));

            case IpcMessageType.SetTrustedHelper:
                // This case adds no authentication or role check of its own; access depends only
                // on the gates at the top of this method.
                var setHelper = envelope.DeserializePayload<SetTrustedHelperPayload>();
                if (setHelper is null)
                {
                    return IpcEnvelope.Create(IpcMessageType.Error, new { Ok = false, Error = "bad_payload" });
                }

                // The change is logged with the client, role and pipe SID before it is applied, so
                // the log shows the attempt even if applying it throws.
                _logger.LogInformation(
                    "SetTrustedHelper authorized client={Client} role={Role} sid={Sid} helper={Helper} tool={Tool} enabled={Enabled}",
                    auth.ClientId,
                    auth.Role,
                    pipeSid,
                    setHelper.HelperId,
                    setHelper.RemoteToolId,
                    setHelper.Enabled);

                await _coordinator.ApplySetTrustedHelperAsync(setHelper, cancellationToken);
                return IpcEnvelope.Create(
                    IpcMessageType.Error,
                    new { Ok = true });

            case IpcMessageType.ApplyPendingDecision:
            case IpcMessageType.RequestElevatedAction:
            case IpcMessageType.ApproveElevatedAction:
            case IpcMessageType.DenyConnection:
                // All four of these message types get the same fixed error without calling any
                // collaborator.
                return IpcEnvelope.Create(
                    IpcMessageType.Error,
                    new { Ok = false, Error = "local_approval_removed" });

            case IpcMessageType.RestoreSession:
            {
                var restore = envelope.DeserializePayload<RestoreSessionPayload>();
                if (restore is null)
                {
                    return IpcEnvelope.Create(IpcMessageType.Error, new { Ok = false, Error = "bad_payload" });
                }

                // The reply's Ok is the coordinator's boolean result, so a restore that did not
                // happen is reported as Ok false rather than as an error string.
                var restored = await _coordinator.RestoreSessionAsync(restore, cancellationToken);
                return IpcEnvelope.Create(IpcMessageType.Error, new { Ok = restored });
            }

            case IpcMessageType.SetGuardian:
            {
                var guardian = envelope.DeserializePayload<SetGuardianPayload>();
                // A blank display name is refused here. Other validation happens in
                // ConfigureGuardian, whose ArgumentException text is returned as the error.
                if (guardian is null || string.IsNullOrWhiteSpace(guardian.DisplayName))
                {
                    return IpcEnvelope.Create(IpcMessageType.Error, new { Ok = false, Error = "bad_payload" });
                }

                try
                {
                    var profile = _coordinator.ConfigureGuardian(guardian.DisplayName, guardian.Phone);
                    // The reply echoes the stored profile, including whether a PIN is configured,
                    // but not the PIN itself.
                    return IpcEnvelope.Create(
                        IpcMessageType.Error,
                        new { Ok = true, profile.DisplayName, profile.Phone, profile.PinConfigured });
                }
                catch (ArgumentException ex)
                {
                    return IpcEnvelope.Create(IpcMessageType.Error, new { Ok = false, Error = ex.Message });
                }
            }

            case IpcMessageType.GetGuardian:
            {
                return IpcEnvelope.Create(IpcMessageType.GetGuardian, _coordinator.GetGuardianProfile());
            }

            case IpcMessageType.TestEscalation:
                return IpcEnvelope.Create(IpcMessageType.Error, new { Ok = true, Tested = true });

            case IpcMessageType.GetDeviceLinkStatus:
            {
                // Linked state and the public record are read once each, so the reply's fields
                // come from the same snapshot of the account service.
                var linked = _quasarex.IsLinked;
                var record = _quasarex.PublicRecord;
                return IpcEnvelope.Create(
                    IpcMessageType.GetDeviceLinkStatus,
                    new DeviceLinkStatusPayload(
                        linked,
                        null,
                        record.DeviceId,
                        record.AccountName,
                        record.AccountEmail,
                        record.Plan,
                        record.UpdateVersion,
                        linked ? "This PC is linked." : "This PC is not linked yet. Enter the code from the account page.",
                        CheckedOnline: linked && _quasarex.LastCheckInSucceeded,
                        PcsAllowed: record.PcsAllowed,
                        ProtectionEnabled: _quasarex.ProtectionEnabled,
                        InstallId: _quasarex.InstallId,
                        AccountPhone: record.AccountPhone));
            }

            case IpcMessageType.PreviewDeviceTransfer:
            {
                var code = envelope.DeserializePayload<DeviceCodePayload>();
                // A missing or blank code is answered here without contacting the account service,
                // using the same preview payload shape as a real preview.
                if (code is null || string.IsNullOrWhiteSpace(code.Code))
                {
                    return IpcEnvelope.Create(
                        IpcMessageType.PreviewDeviceTransfer,
                        new DeviceLinkPreviewPayload(false, "bad_code", "Enter the code from the account page."));
                }

                // The preview reply copies Ok, Error and Message from the service result, plus the
                // account's name and email and the terms version and URL when the body carries
                // them. Absent parts stay null.
                var preview = await _quasarex.PreviewAsync(code.Code, cancellationToken);
                return IpcEnvelope.Create(
                    IpcMessageType.PreviewDeviceTransfer,
                    new DeviceLinkPreviewPayload(
                        preview.Ok,
                        preview.Error,
                        preview.Message,
                        preview.Body?.Account?.Name,
                        preview.Body?.Account?.Email,
                        preview.Body?.Terms?.Version,
                        preview.Body?.Terms?.Url));
            }

            case IpcMessageType.ExecuteDeviceTransfer:
            {
                var code = envelope.DeserializePayload<DeviceCodePayload>();
                // Linking runs three checks before any network call, in order: a usable code, that
                // the PC is not already linked, and that the user ticked the terms box. The first
                // failure is returned.
                if (code is null || string.IsNullOrWhiteSpace(code.Code))
                {
                    return IpcEnvelope.Create(
                        IpcMessageType.Error,
                        new DeviceLinkPreviewPayload(false, "bad_code", "Enter the code from the account page."));
                }

                if (_quasarex.IsLinked)
                {
                    return IpcEnvelope.Create(
                        IpcMessageType.Error,
                        new DeviceLinkPreviewPayload(false, "already_linked", "This PC is already linked. Unlink it from the account page before linking it to another account.",
                            _quasarex.PublicRecord.AccountName,
                            _quasarex.PublicRecord.AccountEmail));
                }

                if (!code.Agreed)
                {
                    return IpcEnvelope.Create(
                        IpcMessageType.Error,
                        new DeviceLinkPreviewPayload(false, "terms_required",
                            "Tick the box to agree to the Terms of Service and Privacy Policy before linking this PC."));
                }

                // The terms version the client agreed to is passed along with the code and the
                // optional device name.
                var link = await _quasarex.LinkAsync(code.Code, code.Name, cancellationToken, code.TermsVersion);
                return IpcEnvelope.Create(
                    IpcMessageType.Error,
                    new DeviceLinkPreviewPayload(
                        link.Ok && !string.IsNullOrWhiteSpace(link.Body?.DeviceToken),
                        link.Error,
                        link.Message ?? (link.Ok ? "This PC is linked." : "This PC was not linked."),
                        link.Body?.Account?.Name,
                        link.Body?.Account?.Email));
            }

            case IpcMessageType.DismissTermsNotice:
            {
                var dismiss = envelope.DeserializePayload<DismissTermsNoticePayload>();
                // A missing payload passes a null version; the account service decides what that
                // means, and its boolean is returned as Ok.
                var handled = _quasarex.DismissTermsNotice(dismiss?.Version);
                return IpcEnvelope.Create(IpcMessageType.Error, new { Ok = handled });
            }

            case IpcMessageType.RefuseConnection:
            {
                // A null payload is replaced by one with both fields null, so it falls into the
                // bad_payload check below instead of throwing.
                var refuse = envelope.DeserializePayload<RefuseConnectionPayload>() ?? new RefuseConnectionPayload(null, null);
                // At least one of RequestId or Address must be non-blank; either alone is enough
                // to identify the connection to refuse.
                if (string.IsNullOrWhiteSpace(refuse.RequestId) && string.IsNullOrWhiteSpace(refuse.Address))
                {
                    return IpcEnvelope.Create(IpcMessageType.Error, new { Ok = false, Error = "bad_payload" });
                }

                var refused = await _coordinator.RefuseConnectionAsync(
                    refuse.RequestId,
                    refuse.Address,
                    cancellationToken);
                return IpcEnvelope.Create(IpcMessageType.Error, new { Ok = refused });
            }

            case IpcMessageType.SetProtectionEnabled:
            {
                var p = envelope.DeserializePayload<SetProtectionEnabledPayload>();
                if (p is null)
                {
                    return IpcEnvelope.Create(IpcMessageType.Error, new { Ok = false, Error = "bad_payload" });
                }

                // Only turning protection on is gated by the license phase; turning it off always
                // goes through. A refused enable reports the current state, Changed false, and a
                // status message built from the phase and the last lease status.
                if (p.Enabled && !LicenseLeaseEvaluator.MayEnableProtection(_quasarex.CurrentLicensePhase))
                {
                    return IpcEnvelope.Create(
                        IpcMessageType.Error,
                        new
                        {
                            Ok = false,
                            ProtectionEnabled = _quasarex.ProtectionEnabled,
                            Changed = false,
                            Error = "license_required",
                            Message = LicenseLeaseEvaluator.SoftDegradeStatusMessage(
                                _quasarex.CurrentLicensePhase,
                                _quasarex.LastLeaseStatus)
                        });
                }

                // Changed reports whether the setting actually moved. For example, enabling
                // protection that is already on returns Ok true with Changed false.
                var changed = _quasarex.SetProtectionEnabled(p.Enabled);
                return IpcEnvelope.Create(
                    IpcMessageType.Error,
                    new
                    {
                        Ok = true,
                        ProtectionEnabled = _quasarex.ProtectionEnabled,
                        Changed = changed
                    });
            }

            case IpcMessageType.GetConnectionApprovalSnapshot:
                return IpcEnvelope.Create(
                    IpcMessageType.GetConnectionApprovalSnapshot,
                    _coordinator.GetConnectionApprovalSnapshot());

            // Status requests get the same snapshot an authenticated AgentHello receives, built
            // for this PC's device id.
            case IpcMessageType.Status when envelope.MessageType == IpcMessageType.Status:
                return IpcEnvelope.Create(IpcMessageType.Status, _coordinator.CreateStatusSnapshot(_deviceId));

            default:
                _logger.LogWarning(
                    "Rejected non-allowlisted IPC message {Type} from {Sid}",
                    envelope.MessageType,
                    pipeSid);
                // Any message type without a case, and any that passes the gates but has no
                // handler here, is logged and refused.
                return IpcEnvelope.Create(
                    IpcMessageType.Error,
                    new { Ok = false, Error = "not_allowlisted" });
        }
    }

    /// <summary>
    /// Records a heartbeat only when three things hold: the connection is authenticated as Agent,
    /// the calling executable is an approved agent image, and the pipe gave a session id the OS
    /// confirms is a logged-on interactive session. Any other caller returns quietly after a log
    /// line. The session claimed in the hello is only logged and never stored.
    /// </summary>
    private async Task TryRecordAuthenticatedAgentHeartbeatAsync(
        IpcConnectionAuth auth,
        PipeClientProcessEvidence evidence,
        AgentHelloPayload? hello,
        CancellationToken cancellationToken)
    {
        if (!auth.IsAuthenticated || auth.Role != IpcClientRole.Agent)
        {
            return;
        }

        if (!AgentPathResolver.IsApprovedAgentImage(evidence.ImagePath, out _))
        {
            _logger.LogWarning("Ignoring Agent heartbeat from unapproved image {Image}",
                evidence.ImagePath ?? "(none)");
            return;
        }

        if (evidence.SessionId is not { } sessionId
            || !InteractiveSessionPolicy.IsLoggedOnInteractiveSession(sessionId))
        {
            _logger.LogWarning(
                "Ignoring Agent heartbeat without an OS-attested interactive session (claimed={Claimed})",
                hello?.SessionId);
            return;
        }

        // Prefer the pipe-observed SID, then the authenticated SID, then the client's claim.
        var heartbeatSid = evidence.UserSid ?? auth.UserSid ?? hello?.UserSid ?? "unknown";

        // The session is recorded as known before the heartbeat row is written for it; the
        // coordinator is told last, after both writes complete.
        await _store
            .UpsertKnownInteractiveSessionAsync(sessionId, heartbeatSid, cancellationToken)
            .ConfigureAwait(false);
        await _store
            .UpsertAgentHeartbeatAsync(sessionId, heartbeatSid, hello?.AgentVersion, cancellationToken)
            .ConfigureAwait(false);
        _coordinator.NoteAgentHeartbeat(sessionId);
    }

    /// <summary>
    /// Resolves the user SID bound to an authenticated client: the SID observed on the pipe wins,
    /// the claimed SID is used when the pipe gives none, and a conflict between the two is rejected.
    /// </summary>
    internal static bool TryResolveAuthenticatedUserSid(
        string? pipeUserSid,
        string? claimedUserSid,
        out string boundSid,
        out string? error)
    {
        string? fromPipe = null;
        // A value that is already a SID string is used as is after trimming. Otherwise a non-blank
        // account name is looked up and converted to a SID. The placeholders "pending" and
        // "unknown" are skipped so they are never looked up as account names.
        if (PipeClientIdentity.IsSecurityIdentifierString(pipeUserSid))
        {
            fromPipe = pipeUserSid!.Trim();
        }
        else if (!string.IsNullOrWhiteSpace(pipeUserSid)
                 && pipeUserSid != "pending"
                 && pipeUserSid != "unknown"
                 && PipeClientIdentity.TryResolveAccountNameToSid(pipeUserSid, out var lookedUpPipe))
        {
            fromPipe = lookedUpPipe;
        }

        string? fromClaim = null;
        // The claim is resolved the same way, except that the placeholders are not filtered here.
        // For example, a claimed "unknown" is passed to the account-name lookup.
        if (PipeClientIdentity.IsSecurityIdentifierString(claimedUserSid))
        {
            fromClaim = claimedUserSid!.Trim();
        }
        else if (!string.IsNullOrWhiteSpace(claimedUserSid)
                 && PipeClientIdentity.TryResolveAccountNameToSid(claimedUserSid, out var lookedUpClaim))
        {
            fromClaim = lookedUpClaim;
        }

        // SIDs are compared case-insensitively, so the same SID in different letter case is not a
        // conflict. On a conflict, boundSid still carries the pipe value, but the method returns
        // false.
        if (fromPipe is not null && fromClaim is not null
            && !string.Equals(fromPipe, fromClaim, StringComparison.OrdinalIgnoreCase))
        {
            boundSid = fromPipe;
            error = "user_sid_mismatch";
            return false;
        }

        // With no conflict, the pipe SID wins, then the claim. If neither resolves, the bound SID
        // is "unknown" and the method still succeeds.
        boundSid = fromPipe ?? fromClaim ?? "unknown";
        error = null;
        return true;
    }

    private bool IsDebugBrowserInjectAllowed() => false;

    /// <summary>
    /// Builds the family-devices reply from the best available lease and roster, filling defaults
    /// so that a PC with no license or family client still gets a one-device roster.
    /// </summary>
    private async Task<FamilyDevicesSnapshotPayload> BuildFamilySnapshotAsync(CancellationToken cancellationToken)
    {
        // The coordinator's lease is preferred, then the cached lease from the license client if
        // there is one. The phase is recomputed from the lease only when the coordinator reports
        // Missing.
        var lease = _coordinator.CurrentLicenseLease
            ?? (_license is null ? null : await _license.GetCachedLeaseAsync(cancellationToken));
        var phase = _coordinator.CurrentLicensePhase;
        if (lease is not null && phase == LicenseLeasePhase.Missing)
        {
            phase = LicenseLeaseEvaluator.Evaluate(lease, DateTimeOffset.UtcNow);
        }

        FamilyRosterDocument? roster = null;
        if (_family is not null)
        {
            roster = await _family.GetRosterAsync(cancellationToken);
        }

        // With no family client or no roster, the roster contains only this PC, under the
        // lease account or "local-dev-account".
        roster ??= new FamilyRosterDocument(
            lease?.AccountId ?? "local-dev-account",
            DateTimeOffset.UtcNow,
            [
                new DeviceStatus(
                    _deviceId,
                    Environment.MachineName + " (This PC)",
                    _coordinator.CurrentState.Display,
                    DateTimeOffset.UtcNow)
            ]);

        // Each device is flagged as this PC by a case-insensitive comparison of its id with the
        // machine-name device id. Its protection state is sent as the enum name.
        var devices = roster.Devices
            .Select(d => new FamilyDeviceIpcItem(
                d.DeviceId,
                d.DisplayName,
                d.ProtectionState.ToString(),
                d.LastHeartbeat,
                d.LocalVersion,
                string.Equals(d.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // A missing lease reports plan "Personal" and a device limit of 1; the account id comes
        // from the roster, not the lease.
        return new FamilyDevicesSnapshotPayload(
            roster.AccountId,
            lease?.PlanName ?? "Personal",
            lease?.DeviceLimit ?? 1,
            phase.ToString(),
            roster.UpdatedAt,
            devices);
    }

    /// <summary>
    /// Builds the license-status reply, using the coordinator's lease first and then the license
    /// client's cached lease.
    /// </summary>
    private async Task<LicenseStatusPayload> BuildLicenseStatusAsync(CancellationToken cancellationToken)
    {
        var lease = _coordinator.CurrentLicenseLease
            ?? (_license is null ? null : await _license.GetCachedLeaseAsync(cancellationToken));
        // The phase is always recomputed from the lease at the current time. With no lease it is
        // Missing.
        var phase = lease is null
            ? LicenseLeasePhase.Missing
            : LicenseLeaseEvaluator.Evaluate(lease, DateTimeOffset.UtcNow);

        // Fields the lease lacks are sent as null, except the device limit, which defaults to 1.
        // The cloud-feature-limited flag follows from the phase computed above.
        return new LicenseStatusPayload(
            phase.ToString(),
            lease?.AccountId,
            lease?.DeviceId,
            lease?.PlanName,
            lease?.DeviceLimit ?? 1,
            lease?.ExpiresAt,
            lease?.GraceExpiresAt,
            LicenseLeaseEvaluator.IsCloudFeatureLimited(phase));
    }
}
