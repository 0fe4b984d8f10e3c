namespace Guardian.Service.Intervention;

/// <summary>In-memory process simulator for host/unit tests. No OS calls.</summary>
public sealed class FakeSessionProcessOperations : ISessionProcessOperations
{
    private readonly object _gate = new();
    private readonly List<SessionProcessInfo> _processes = new();
    private int _nextPid = 1000;

    public IReadOnlyList<SessionProcessInfo> Snapshot
    {
        get
        {
            lock (_gate)
                return _processes.ToList();
        }
    }

    public SessionProcessInfo Add(string processName, string? path = null, DateTimeOffset? creationTime = null, int? windowsSessionId = null, string? fileHashSha256 = null, string? signer = null)
    {
        lock (_gate)
        {
            // Names go through RestartLockStore.Normalize so they have the same form that lookups
            // use.
            var name = RestartLockStore.Normalize(processName);
            var info = new SessionProcessInfo(_nextPid++, name, path, creationTime, windowsSessionId, fileHashSha256, signer);
            _processes.Add(info);
            return info;
        }
    }

    /// <summary>
    /// Adds a pre-built simulated process carrying an explicit PID and creation time so a test
    /// can construct the "same image respawned under a new PID" case that defeats a pure
    /// image-path match and needs the process identity (PID + creation time) to target precisely.
    /// <c>Add</c> always auto-assigns a fresh PID, so it cannot express that scenario.
    /// </summary>
    public SessionProcessInfo AddInstance(Guardian.Core.Models.InterventionTarget target)
    {
        lock (_gate)
        {
            // Falls back to the image file name, then to "unknown.exe", when the target has no
            // process name.
            var name = RestartLockStore.Normalize(target.ProcessName ?? Path.GetFileName(target.ImagePath) ?? "unknown.exe");
            var info = new SessionProcessInfo(
                target.ProcessId,
                name,
                target.ImagePath,
                target.CreationTime,
                target.WindowsSessionId,
                target.FileHashSha256,
                target.Signer);
            _processes.Add(info);
            // The PID counter is moved past explicit PIDs so a later Add never reuses a PID that
            // AddInstance inserted.
            if (target.ProcessId >= _nextPid)
                _nextPid = target.ProcessId + 1;
            return info;
        }
    }

    public IReadOnlyList<SessionProcessInfo> ListProcesses()
    {
        lock (_gate)
            return _processes.ToList();
    }

    public bool TryTerminate(int processId, out string? error)
    {
        lock (_gate)
        {
            // Only the first entry with the PID is removed; AddInstance can add duplicate PIDs,
            // which then need repeated calls.
            var idx = _processes.FindIndex(p => p.ProcessId == processId);
            if (idx < 0)
            {
                // "not_found" mirrors an OS lookup failure, so callers take their failure path.
                error = "not_found";
                return false;
            }
            _processes.RemoveAt(idx);
            error = null;
            return true;
        }
    }

    /// <summary>
    /// A respawn is a fresh Add: same image, new PID, and no creation time unless one is given.
    /// </summary>
    public SessionProcessInfo Respawn(string processName, string? path = null, string? fileHashSha256 = null, string? signer = null)
        => Add(processName, path, fileHashSha256: fileHashSha256, signer: signer);
}
