namespace Guardian.Service.Intervention;

/// <summary>Process enumeration and termination used by the session controllers.</summary>
public interface ISessionProcessOperations
{
    IReadOnlyList<SessionProcessInfo> ListProcesses();

    bool TryTerminate(int processId, out string? error);
}
