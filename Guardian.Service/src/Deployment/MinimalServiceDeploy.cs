/*
 * Gathers the Windows service name, display name and description with the service, agent and data
 * paths from GuardianPaths. Agent path configuration is delegated to AgentPathResolver.
 */
namespace Guardian.Service.Deployment;

/// <summary>Paths and constants for Windows service deployment (install/uninstall/start/stop).</summary>
public static class MinimalServiceDeploy
{
    public const string WindowsServiceName = "QuasarexGuardian";
    public const string WindowsServiceDisplayName = "Quasarex Guardian";
    public const string WindowsServiceDescription = "Quasarex Guardian local protection service (detect / interrupt remote sessions).";

    /// <summary>Canonical service install path.</summary>
    public static string ServiceExecutablePath => GuardianPaths.DefaultServiceExecutable;

    /// <summary>Canonical agent install path.</summary>
    public static string AgentExecutablePath => GuardianPaths.DefaultAgentExecutable;

    public static string ProgramDataRoot => GuardianPaths.ProgramDataRoot;
    public static string AgentPathConfigFile => GuardianPaths.AgentPathFile;

    /// <summary>
    /// Persists the agent executable location through AgentPathResolver rather than writing
    /// AgentPathConfigFile itself.
    /// </summary>
    public static void ConfigureAgentPath(string agentExecutablePath)
        => Agent.AgentPathResolver.WriteConfiguredPath(agentExecutablePath);

    /// <summary>
    /// Three escalating delays in order: 5, 30, then 60 seconds.
    /// </summary>
    public static readonly TimeSpan[] RecoveryRestartDelays =
    [
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60)
    ];
}
