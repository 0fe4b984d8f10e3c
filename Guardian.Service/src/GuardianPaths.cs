using Guardian.Core.Updates;

namespace Guardian.Service;

/// <summary>
/// Service data under CommonApplicationData\QuasaRex\Guardian and the fixed install folder under
/// Program Files. The Agent lives in the install folder, the only place IPC attestation accepts it.
/// </summary>
public static class GuardianPaths
{
    public static string ProgramDataRoot => ProgramDataAcl.ProtectedRoot;

    public static string StateDirectory => Path.Combine(ProgramDataRoot, "state");
    public static string LogsDirectory => Path.Combine(ProgramDataRoot, "logs");
    public static string IpcDirectory => Guardian.Core.Ipc.IpcProtocol.DefaultIpcDirectory;
    public static string DatabasePath => Path.Combine(ProgramDataRoot, "guardian.db");
    public static string AgentPathFile => Path.Combine(StateDirectory, "agent-path.txt");

    public static string DefaultInstallDirectory => Guardian.Core.Ipc.PipeServerAttestation.DefaultInstallDirectory;

    public static string DefaultServiceExecutable => Path.Combine(DefaultInstallDirectory, "Guardian.Service.exe");
    public static string DefaultAgentExecutable => Path.Combine(DefaultInstallDirectory, "Guardian.Agent.exe");

    /// <summary>Creates the tree and hardens it; false when hardening did not fully apply.</summary>
    public static bool EnsureDirectories()
    {
        Directory.CreateDirectory(ProgramDataRoot);
        Directory.CreateDirectory(StateDirectory);
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(IpcDirectory);
        return ProgramDataAcl.TryHardenProtectedTree(ProgramDataRoot);
    }
}
