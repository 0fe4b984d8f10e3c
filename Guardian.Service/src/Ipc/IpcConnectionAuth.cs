/*
 * Tracks authentication for one IPC connection and decides per message type whether it may
 * proceed. Public types pass without authentication, except InvalidEnvelope; every other type
 * needs MarkAuthenticated first and a role that IpcAuthPolicy allows.
 */
using Guardian.Core.Ipc;

namespace Guardian.Service.Ipc;

/// <summary>
/// Auth state for one connection: starts unauthenticated with role Unknown until MarkAuthenticated is
/// called.
/// </summary>
public sealed class IpcConnectionAuth
{
    public bool IsAuthenticated { get; private set; }
    public string? ClientId { get; private set; }
    public IpcClientRole Role { get; private set; }
    public string? UserSid { get; private set; }

    /// <summary>
    /// Does no verification itself; the caller must already have authenticated the client.
    /// </summary>
    public void MarkAuthenticated(string clientId, IpcClientRole role, string userSid)
    {
        IsAuthenticated = true;
        ClientId = clientId;
        Role = role;
        UserSid = userSid;
    }

    public bool Authorize(IpcMessageType type, out string? error)
    {
        // InvalidEnvelope is excluded even if IpcAuthPolicy lists it as public, so it falls
        // through to the authentication and role checks.
        if (IpcAuthPolicy.IsPublic(type) && type != IpcMessageType.InvalidEnvelope)
        {
            error = null;
            return true;
        }

        if (!IsAuthenticated)
        {
            error = "unauthorized_client";
            return false;
        }

        if (!IpcAuthPolicy.IsAuthorized(Role, type))
        {
            error = "message_not_allowed_for_client";
            return false;
        }

        error = null;
        return true;
    }
}
