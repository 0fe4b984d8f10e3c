/*
 * Starts the Agent inside a given user session on Windows, re-checking the image attestation and
 * that the session is logged on and interactive before handing off to the native
 * create-process-as-user helper.
 */
namespace Guardian.Service.Agent;

public sealed class InteractiveSessionLauncher(ILogger<InteractiveSessionLauncher> logger) : IInteractiveSessionLauncher
{
    /// <summary>
    /// Returns false with an error code at the first failed check; the error comes from
    /// IsApprovedAgentImage when attestation fails and from the native helper when process creation
    /// fails.
    /// </summary>
    public bool TryLaunchInSession(int sessionId, string executablePath, out string error)
    {
        if (!OperatingSystem.IsWindows())
        {
            error = "interactive_session_launch_requires_windows";
            logger.LogWarning("Agent launch into session {SessionId} skipped on non-Windows ({Path})", sessionId, executablePath);
            return false;
        }

        // verify the Agent image is our shipped, Authenticode-trusted binary.
        if (!AgentPathResolver.IsApprovedAgentImage(executablePath, out error))
        {
            return false;
        }

        if (!InteractiveSessionPolicy.IsLoggedOnInteractiveSession(sessionId))
        {
            error = "session_not_logged_on";
            logger.LogWarning(
                "Agent launch refused for session {SessionId}: not a logged-on interactive session",
                sessionId);
            return false;
        }

        return NativeInteractiveLaunch.TryCreateProcessAsUser(sessionId, executablePath, out error, logger);
    }
}
