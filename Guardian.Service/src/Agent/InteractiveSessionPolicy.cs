using Guardian.Service.Monitoring;

namespace Guardian.Service.Agent;

public static class InteractiveSessionPolicy
{
    /// <summary>A user session (id above 0) that WTS reports Active with a user logged on; false off Windows.</summary>
    public static bool IsLoggedOnInteractiveSession(int sessionId)
    {
        if (sessionId <= 0 || !OperatingSystem.IsWindows())
            return false;
        try
        {
            return WtsNative.EnumerateSessions().Any(s =>
                s.SessionId == sessionId
                && s.ConnectState == WtsConnectState.Active
                && !string.IsNullOrWhiteSpace(s.UserName));
        }
        catch
        {
            return false;
        }
    }
}
