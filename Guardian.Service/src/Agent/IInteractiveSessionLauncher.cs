namespace Guardian.Service.Agent;

/// <summary>Starts the Agent inside a user's interactive session.</summary>
public interface IInteractiveSessionLauncher
{
    bool TryLaunchInSession(int sessionId, string executablePath, out string error);
}
