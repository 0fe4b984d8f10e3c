using Guardian.Core.Ipc;

namespace Guardian.Service.Ipc;

/// <summary>
/// Defense-in-depth before enforcement / host mutation / telemetry side effects.
/// Enrollment remains LocalSystem-only on the pipe; this gate adds an explicit policy check
/// and a stable rejection contract on any raw-pipe bypass or future call-site mistakes.
/// </summary>
public static class IpcSecurityGate
{
    public static bool TryAuthorizeSensitive(
        IpcConnectionAuth auth,
        IpcMessageType messageType,
        out string? error)
    {
        // Messages not marked sensitive pass here with an empty error string, not null as in
        // IpcConnectionAuth.Authorize.
        if (!IpcAuthPolicy.IsSecuritySensitive(messageType))
        {
            error = "";
            return true;
        }

        if (!auth.IsAuthenticated)
        {
            error = "unauthorized_client";
            return false;
        }

        // Sensitive messages are checked against the role again, even after Authorize, so a call
        // site that skipped it is still blocked.
        if (!IpcAuthPolicy.IsAuthorized(auth.Role, messageType))
        {
            error = "message_not_allowed_for_client";
            return false;
        }

        error = "";
        return true;
    }
}
