using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using Guardian.Core;
using Guardian.Infrastructure;
using Microsoft.Win32.SafeHandles;

namespace Guardian.Api;

/// <summary>
/// Captures, revalidates and stops one live process of the current user for the process-stop playbook.
/// </summary>
public interface ILocalProcessResponder
{
    LocalProcessTarget Capture(Incident incident, List<GuardianEvent> evidence);
    void Revalidate(LocalProcessTarget approved);
    Task<LocalProcessStopResult> StopAsync(LocalProcessTarget target, Func<bool> stillAuthorized, CancellationToken ct);
}

public sealed class LocalProcessResponder : ILocalProcessResponder
{
    public LocalProcessTarget Capture(Incident incident, List<GuardianEvent> evidence)
    {
        var start = LocalProcessTarget.RequireUnambiguousEvidence(incident, evidence);
        using var process = Open(start.ProcessId);
        var live = Live(process, incident.DeviceId, incident.ProcessInstanceId);
        if (!LocalProcessTarget.MatchesStartEvidence(start, live.StartTime) || !string.Equals(live.Image, incident.Image, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("현재 실행이 탐지 근거의 실행과 다릅니다.");
        return live;
    }

    public void Revalidate(LocalProcessTarget approved)
    {
        using var process = Open(approved.ProcessId);
        approved.AssertSameExecution(Live(process, approved.DeviceId, approved.ProcessInstanceId));
    }

    public async Task<LocalProcessStopResult> StopAsync(LocalProcessTarget target, Func<bool> stillAuthorized, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) return new(false, false, "실행 종료는 Windows에서만 지원합니다. 프로세스를 변경하지 않았습니다.");
        Process? process = null;
        try
        {
            // The handle stays open from the check to the kill, so the checked process id cannot be reused in between.
            process = Open(target.ProcessId);
            target.AssertSameExecution(Live(process, target.DeviceId, target.ProcessInstanceId));
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        { process?.Dispose(); return new(false, false, "승인한 실행을 다시 확인하지 못했거나 이미 종료되었습니다. 종료하지 않았습니다."); }
        using (process)
        {
            if (!stillAuthorized()) return new(false, false, "승인 조건이 바뀌어 종료하지 않았습니다.");
            process.Kill(false);
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            wait.CancelAfter(TimeSpan.FromSeconds(10));
            try { await process.WaitForExitAsync(wait.Token); }
            catch (OperationCanceledException) { }
            return process.HasExited
                ? new(true, true, "선택한 실행 하나를 종료하고 종료를 확인했습니다. 자식 실행은 종료하지 않았습니다.")
                : new(false, true, "종료를 요청했지만 종료를 확인하지 못했습니다. 다시 자동 실행하지 않습니다.");
        }
    }

    private static Process Open(int processId)
    {
        if (!OperatingSystem.IsWindows()) throw new ProcessEvidenceException("실행 종료는 Windows에서만 지원합니다.");
        var process = Process.GetProcessById(processId);
        _ = process.SafeHandle;
        return process;
    }

    /// <summary>
    /// Reads the live identity; a process of another user or session, a critical process, or one
    /// that cannot be read throws.
    /// </summary>
    private static LocalProcessTarget Live(Process process, string deviceId, string processInstanceId)
    {
        if (process.Id == Environment.ProcessId || process.SessionId != Process.GetCurrentProcess().SessionId)
            throw new InvalidOperationException("현재 세션의 다른 실행만 종료할 수 있습니다.");
        if (!OpenProcessToken(process.SafeHandle, 0x0008, out var token)) throw new InvalidOperationException("실행 사용자를 확인할 수 없습니다.");
        string owner;
        using (token) using (var identity = new WindowsIdentity(token.DangerousGetHandle())) owner = identity.User?.Value ?? "";
        if (owner != WindowsIdentity.GetCurrent().User?.Value) throw new InvalidOperationException("현재 사용자의 실행이 아닙니다.");
        if (!IsProcessCritical(process.SafeHandle, out var critical) || critical) throw new InvalidOperationException("중요 시스템 프로세스는 종료하지 않습니다.");
        var path = process.MainModule?.FileName ?? throw new InvalidOperationException("실행 파일 경로를 확인할 수 없습니다.");
        string sha256;
        using (var file = File.OpenRead(path)) sha256 = Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();
        return new LocalProcessTarget(deviceId, processInstanceId, path, process.Id, new DateTimeOffset(process.StartTime.ToUniversalTime(), TimeSpan.Zero), sha256, owner, process.SessionId);
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool IsProcessCritical(SafeProcessHandle process, out bool critical);
}
