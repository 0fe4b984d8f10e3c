namespace Guardian.Core.Ipc;

/// <summary>Agent hello and heartbeat; the token is optional once the connection is authenticated.</summary>
public sealed record AgentHelloPayload(
    int? SessionId,
    string? UserSid,
    string? AgentVersion,
    string? EnrollmentToken = null,
    string? ClientId = null);

public sealed record ClientAuthenticatePayload(
    string ClientId,
    IpcClientRole Role,
    string EnrollmentToken,
    string? UserSid = null);
