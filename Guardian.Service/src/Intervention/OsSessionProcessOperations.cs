/*
 * Lists running processes and terminates them by PID through System.Diagnostics.Process. Path,
 * start time and session ID are read on a best-effort basis: each one falls back to null when the
 * OS refuses it, and the process is still listed. This class always reports hash and signer as
 * null.
 */
using System.Diagnostics;

namespace Guardian.Service.Intervention;

/// <summary>OS-backed enumeration and termination.</summary>
public sealed class OsSessionProcessOperations : ISessionProcessOperations
{
    private readonly ILogger<OsSessionProcessOperations> _logger;

    public OsSessionProcessOperations(ILogger<OsSessionProcessOperations> logger)
    {
        _logger = logger;
    }

    public IReadOnlyList<SessionProcessInfo> ListProcesses()
    {
        var list = new List<SessionProcessInfo>();
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                string? path = null;
                // Reading MainModule throws for protected processes; the process is still listed,
                // with a null path.
                try { path = process.MainModule?.FileName; } catch { /* access denied */ }
                var name = process.ProcessName;
                // ProcessName has no extension, so "notepad" becomes "notepad.exe".
                if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    name += ".exe";
                list.Add(new SessionProcessInfo(
                    process.Id,
                    name,
                    path,
                    TryGetCreationTime(process),
                    TryGetSessionId(process),
                    FileHashSha256: null,
                    Signer: null));
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Skipping process during intervention scan");
            }
            finally
            {
                // Each Process object from GetProcesses is disposed, whether or not it was added
                // to the list.
                process.Dispose();
            }
        }
        return list;
    }

    private static DateTimeOffset? TryGetCreationTime(Process process)
    {
        try
        {
            // StartTime is local time; converting it gives a UTC DateTimeOffset with zero offset.
            return new DateTimeOffset(process.StartTime.ToUniversalTime());
        }
        catch
        {
            return null;
        }
    }

    private static int? TryGetSessionId(Process process)
    {
        try { return process.SessionId; } catch { return null; }
    }

    public bool TryTerminate(int processId, out string? error)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            // Descendant processes are killed too. The wait is capped at five seconds, and success
            // is reported even if the process has not exited by then.
            process.Kill(entireProcessTree: true);
            process.WaitForExit(5000);
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            // If the PID no longer exists, GetProcessById throws and its message becomes the
            // error.
            error = ex.Message;
            _logger.LogWarning(ex, "Failed to terminate PID {Pid}", processId);
            return false;
        }
    }
}
