using Guardian.Core.Updates;

namespace Guardian.Core.Ipc;

/// <summary>Named-pipe protocol constants shared by the agent and its clients.</summary>
public static class IpcProtocol
{
    public const int Major = 1;
    public const int Minor = 2;
    /// <summary>
    /// This is PipeShortName under the local pipe namespace prefix; rename both together so clients
    /// still connect.
    /// </summary>
    public const string PipeName = "\\\\.\\pipe\\QuasarexGuardian.v1";
    public const string PipeShortName = "QuasarexGuardian.v1";
    public const string ClientIdAgent = "guardian-agent";
    public const string ClientIdDesktop = "guardian-desktop";
    public const string ClientIdDevTools = "guardian-devtools";
    public const string ClientIdNativeHost = "guardian-nativehost";

    /// <summary>The service's IPC folder: enrollment.json and clients\*.token.</summary>
    public static string DefaultIpcDirectory { get; } = Path.Combine(ProgramDataAcl.ProtectedRoot, "ipc");

    /// <summary>The token file the service writes for an enrolled client and the client presents.</summary>
    public static string ClientTokenPath(string ipcDirectory, string clientId) =>
        Path.Combine(ipcDirectory, "clients", clientId + ".token");
}
