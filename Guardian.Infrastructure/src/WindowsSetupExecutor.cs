/*
 * Applies one approved setup operation that turns a Windows logging or protection setting on, then
 * checks that the change took effect. ApplyAsync loads the operation and refuses it without
 * changes unless it is approved, enabling, unexpired and of a known kind, has the license accepted
 * for Sysmon, and runs on Windows as administrator. It then marks the operation executing,
 * dispatches to Apply, and saves the final state together with an audit entry. Apply reads each
 * setting back itself, requires a VERIFIED line from PowerShell, or relies on a tool's zero exit
 * code through Run.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using Guardian.Core;
using Microsoft.Win32;

namespace Guardian.Infrastructure;

/// <summary>
/// ExitCode is 0 only when the operation completed. Every refusal and failure returns 1.
/// </summary>
public sealed record SetupApplyResult(int ExitCode, string Message);

/// <summary>Applies one persisted, approved, unexpired enable-only setup operation in the elevated agent and records the outcome on it.</summary>
public static class WindowsSetupExecutor
{
    public static async Task<SetupApplyResult> ApplyAsync(GuardianStore store, string operationId, CancellationToken ct)
    {
        var operation = store.GetSetupOperation(operationId);
        if (operation is null) return new(1, "저장된 설정 승인을 찾을 수 없습니다. 아무것도 변경하지 않았습니다.");
        // All refusals happen before any state change, so a rejected operation is saved nowhere
        // and keeps its state.
        if (operation.State != "approved" || !operation.Enable || operation.ExpiresAt <= DateTimeOffset.UtcNow || !SetupCatalog.OperationIds.Contains(operation.OperationKind))
            return new(1, "승인 상태·만료 시각·작업 종류가 유효하지 않아 적용하지 않았습니다.");
        if (operation.OperationKind == "sysmon-install" && !operation.AcceptLicense) return new(1, "Sysmon 라이선스 동의가 없어 설치하지 않았습니다.");
        if (!OperatingSystem.IsWindows()) return new(1, "이 설정 작업은 Windows에서만 적용할 수 있습니다. 아무것도 변경하지 않았습니다.");
        // The Administrator role is checked on the current token before anything is changed.
        using (var identity = WindowsIdentity.GetCurrent())
            if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) return new(1, "관리자 권한 승격이 필요합니다. 아무것도 변경하지 않았습니다.");
        // The state is saved before running, so an interrupted change leaves the operation marked
        // executing instead of still approved and applicable again.
        operation.State = "executing"; store.SaveSetupOperation(operation);
        // Verification receives Apply's success text, and Error is cleared in case an earlier run
        // left one.
        try { operation.Verification = await Apply(operation, ct); operation.State = "completed"; operation.Error = null; }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // A cancelled run may have changed the setting part-way, so it needs a fresh check rather than a plain failure.
            operation.State = e is OperationCanceledException ? "verification_required" : "failed";
            // Exception text passes through EvidenceRedactor before it is stored and audited.
            operation.Error = EvidenceRedactor.Redact(e.Message);
        }
        operation.CompletedAt = DateTimeOffset.UtcNow;
        store.SaveSetupOperation(operation);
        // The audit action carries the final state, for example setup.completed or setup.failed.
        store.Audit("setup", "setup." + operation.State, operation.OperationKind, operation.Verification ?? operation.Error ?? "");
        return operation.State == "completed" ? new(0, operation.Verification!) : new(1, "설정 작업을 완료하지 못했습니다: " + operation.Error);
    }

    [SupportedOSPlatform("windows")]
    static async Task<string> Apply(SetupOperation operation, CancellationToken ct)
    {
        switch (operation.OperationKind)
        {
            case "eventlog-reader-group":
                // The parsed SID holds only "S-", digits and dashes, so it is safe inside the script text.
                var sid = new SecurityIdentifier(operation.RequestedBySid).Value;
                // The member is added only if absent. The group is then listed again, and VERIFIED
                // prints only when the SID is found, so an existing membership succeeds unchanged.
                await PowerShell("$m='" + sid + "'; if(-not (Get-LocalGroupMember -SID S-1-5-32-573 | Where-Object { $_.SID.Value -eq $m })) { Add-LocalGroupMember -SID S-1-5-32-573 -Member $m }; if(Get-LocalGroupMember -SID S-1-5-32-573 | Where-Object { $_.SID.Value -eq $m }) { 'VERIFIED' }", ct);
                return "요청한 사용자를 Event Log Readers 그룹에 추가하고 구성원임을 확인했습니다. 다시 로그인해야 반영될 수 있습니다.";
            case "enable-defender-channel" or "enable-powershell-channel":
                var channel = operation.OperationKind == "enable-defender-channel" ? "Microsoft-Windows-Windows Defender/Operational" : "Microsoft-Windows-PowerShell/Operational";
                // SaveChanges writes the enabled flag. A separate, fresh configuration object then
                // reads it back instead of trusting the in-memory value.
                using (var configuration = new EventLogConfiguration(channel)) { configuration.IsEnabled = true; configuration.SaveChanges(); }
                using (var check = new EventLogConfiguration(channel)) if (!check.IsEnabled) throw new InvalidOperationException("채널 활성화를 확인하지 못했습니다.");
                return channel + " 채널을 켜고 활성 상태를 확인했습니다.";
            case "security-process-audit":
                // Subcategory GUIDs of Process Creation and Process Termination; they do not depend on the display language.
                foreach (var guid in new[] { "{0CCE922B-69AE-11D9-BED3-505054503030}", "{0CCE922C-69AE-11D9-BED3-505054503030}" })
                    await Run(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "auditpol.exe"), ["/set", "/subcategory:" + guid, "/success:enable"], null, ct);
                return "프로세스 생성·종료 성공 감사를 적용했습니다(auditpol 종료 코드 0). 도메인 정책이 다시 덮어쓸 수 있습니다.";
            case "security-command-line":
                // The policy is written as DWORD 1 under HKEY_LOCAL_MACHINE and then read back.
                SetPolicy(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System\Audit", "ProcessCreationIncludeCmdLine_Enabled");
                return "프로세스 생성 감사에 명령줄 포함을 켜고 레지스트리 값을 확인했습니다.";
            case "powershell-scriptblock":
                SetPolicy(@"SOFTWARE\Policies\Microsoft\Windows\PowerShell\ScriptBlockLogging", "EnableScriptBlockLogging");
                return "Windows PowerShell 스크립트 블록 기록을 켜고 레지스트리 값을 확인했습니다.";
            case "defender-realtime":
                // Success requires the script's only output to be VERIFIED, and the Stop
                // preference added in PowerShell makes a failing cmdlet end the script with an
                // error.
                await PowerShell("Set-MpPreference -DisableRealtimeMonitoring $false; if((Get-MpComputerStatus).RealTimeProtectionEnabled) { 'VERIFIED' }", ct);
                return "Defender 실시간 보호가 켜진 것을 확인했습니다.";
            case "defender-pua":
                await PowerShell("Set-MpPreference -PUAProtection Enabled; if((Get-MpPreference).PUAProtection -eq 1) { 'VERIFIED' }", ct);
                return "Defender 원치 않는 앱 보호가 켜진 것을 확인했습니다.";
            case "firewall-enable":
                await PowerShell("Set-NetFirewallProfile -Profile Domain,Private,Public -Enabled True; if(-not (Get-NetFirewallProfile | Where-Object { -not $_.Enabled })) { 'VERIFIED' }", ct);
                return "도메인·개인·공용 방화벽 프로필이 모두 켜진 것을 확인했습니다.";
            case "sysmon-install":
                // SysmonInstaller's returned text becomes the operation's verification message.
                return await SysmonInstaller.InstallAsync(ct);
            default: throw new InvalidOperationException("지원하지 않는 설정 작업입니다.");
        }
    }

    [SupportedOSPlatform("windows")]
    static void SetPolicy(string path, string name)
    {
        // CreateSubKey creates the policy key if it is missing and opens it writable.
        using (var key = Registry.LocalMachine.CreateSubKey(path, true)) key.SetValue(name, 1, RegistryValueKind.DWord);
        using var check = Registry.LocalMachine.OpenSubKey(path, false);
        // Only a stored int 1 passes, so a missing key, a missing value or a value of another type
        // fails the check.
        if (check?.GetValue(name) is not 1) throw new InvalidOperationException("레지스트리 설정을 확인하지 못했습니다.");
    }

    static async Task PowerShell(string script, CancellationToken ct)
    {
        // Windows PowerShell is launched from the system folder rather than whatever powershell
        // comes first on PATH.
        var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
        // -EncodedCommand takes Base64 of UTF-16LE text, which is why Encoding.Unicode is used.
        // This also avoids quoting the script on the command line.
        var output = await Run(Path.Combine(system, "WindowsPowerShell", "v1.0", "powershell.exe"),
            ["-NoLogo", "-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes("$ErrorActionPreference='Stop'\n" + script))], system, ct);
        // Trim absorbs the trailing newline. Any other stdout text beside VERIFIED fails the
        // check.
        if (output.Trim() != "VERIFIED") throw new InvalidOperationException("적용 후 설정 상태를 확인하지 못했습니다.");
    }

    static async Task<string> Run(string exe, string[] args, string? cwd, CancellationToken ct)
    {
        // Stdout is redirected so the VERIFIED line can be read. Without a cwd, the working
        // directory is the tool's own folder.
        var start = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = cwd ?? Path.GetDirectoryName(exe)! };
        // ArgumentList passes each entry as one argument, so a value with spaces stays whole.
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start) ?? throw new IOException("설정 도구를 실행하지 못했습니다.");
        // Both streams are drained while the wait runs, so a tool that fills a pipe cannot stall
        // before exiting.
        var stdout = process.StandardOutput.ReadToEndAsync(ct); var stderr = process.StandardError.ReadToEndAsync(ct);
        try { await process.WaitForExitAsync(ct); }
        catch (OperationCanceledException) { if (!process.HasExited) process.Kill(true); throw; }
        // Stderr is awaited only to finish draining the pipe; its text is discarded.
        var output = await stdout; await stderr;
        // For example, auditpol exiting with code 1 throws here, and ApplyAsync records the
        // operation as failed.
        if (process.ExitCode != 0) throw new InvalidOperationException("설정 도구가 실패했습니다. 종료 코드: " + process.ExitCode);
        return output;
    }
}
