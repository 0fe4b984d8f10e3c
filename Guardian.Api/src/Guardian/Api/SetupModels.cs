/*
 * Defines the records the setup API returns and two Windows adapters. One adapter reads setup
 * capabilities, device info and the hardware inventory through the runtime store. The other runs
 * the agent executable elevated so that it applies a stored setup operation. The launcher checks
 * the operation id and finds the agent binary. It rejects any path that passes through a reparse
 * point, then waits up to three minutes for the exit code.
 */
using Guardian.Core;

namespace Guardian.Api;

public sealed record SetupCapabilityView(string Id, string SensorId, string Title, string Category,
    string Description, string Impact, bool RequiresAdmin, bool Recommended, bool Enabled,
    string Status, bool CanEnable, bool? Consent, string OperationKind, List<string> Limitations,
    string? LastOperationId, DateTimeOffset? DecidedAt, DateTimeOffset? VerifiedAt);
public sealed record SetupView(bool Completed, string Profile, DeviceInfo Device,
    List<HardwareComponent> Hardware, List<SetupCapabilityView> Capabilities, List<SetupOperation> Operations);
/// <summary>
/// Every error result leaves ExitCode null, and a non-null ExitCode means the process ran until it
/// exited.
/// </summary>
public sealed record SetupLaunchResult(int? ExitCode, string? Error = null);
public sealed class WindowsSetupCapabilitySource(ApiRuntime runtime) : ISetupCapabilitySource
{
    public Task<List<SetupCapability>> DiscoverAsync(CancellationToken ct)
        => Guardian.Infrastructure.SetupCatalog.DiscoverAsync(runtime.Store, ct);
    public DeviceInfo EnsureDevice() => new Guardian.Infrastructure.WindowsCollector(runtime.Store).EnsureDevice();
    public List<HardwareComponent> GetHardware() => Guardian.Infrastructure.SetupCatalog.GetInventory(runtime.Store);
}
public sealed class ElevatedSetupOperationLauncher(ApiRuntime runtime) : ISetupOperationLauncher
{
    public async Task<SetupLaunchResult> LaunchAsync(string operationId, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) return new(null, "Windows에서만 관리자 설정을 지원합니다.");
        // The "N" format accepts exactly 32 hex digits with no hyphens or braces, so the id passed
        // as an argument can only be hex.
        if (!Guid.TryParseExact(operationId, "N", out _)) return new(null, "설정 작업 식별자가 올바르지 않습니다.");
        // Tried in order: the installed layout beside the API, then the Debug build output, then
        // Release. The first file that exists wins.
        var candidates = new[]
        {
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "agent", "Guardian.Agent.exe")),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "agent", "Guardian.Agent", "bin", "Debug", "net8.0", "Guardian.Agent.exe")),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "agent", "Guardian.Agent", "bin", "Release", "net8.0", "Guardian.Agent.exe"))
        };
        var agentPath = candidates.FirstOrDefault(File.Exists);
        if (agentPath is null) return new(null, "동일 설치 패키지의 Guardian Agent 실행 파일이 없습니다. 설치를 복구하세요.");
        // Walks from the file up through every parent to the root, and a symlink or junction at
        // any level rejects the launch.
        FileSystemInfo? check = new FileInfo(agentPath);
        while (check is not null)
        {
            if ((check.Attributes & FileAttributes.ReparsePoint) != 0)
                return new(null, "링크 또는 재분석 지점이 포함된 설정 실행 경로는 허용하지 않습니다.");
            check = check is FileInfo file ? file.Directory : ((DirectoryInfo)check).Parent;
        }
        // The "runas" verb needs UseShellExecute to raise the UAC elevation prompt.
        var start = new System.Diagnostics.ProcessStartInfo(agentPath)
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetDirectoryName(agentPath)!
        };
        start.ArgumentList.Add("setup-apply");
        start.ArgumentList.Add(operationId);
        start.ArgumentList.Add("--data-dir");
        start.ArgumentList.Add(runtime.DataDirectory);
        // Native error 1223 means the user declined elevation. A cancellation while ct is not
        // cancelled can only be the timeout, and a real caller cancellation propagates.
        try
        {
            // Start runs on a pool thread because it can block while the elevation prompt waits
            // for the user.
            using var process = await Task.Run(() => System.Diagnostics.Process.Start(start), ct);
            if (process is null) return new(null, "관리자 설정 프로세스를 시작하지 못했습니다.");
            // The linked source ends the wait on caller cancellation or after three minutes, and
            // neither kills the process.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromMinutes(3));
            await process.WaitForExitAsync(deadline.Token);
            return new(process.ExitCode);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        { return new(null, "Windows 관리자 권한 요청을 취소했습니다."); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { return new(null, "설정 완료를 기다리는 시간이 지났습니다. 실제 적용 여부를 확인하세요."); }
        catch (Exception ex) when (ex is not OutOfMemoryException && !ct.IsCancellationRequested)
        { return new(null, "관리자 설정 프로세스를 확인하지 못했습니다: " + ex.GetType().Name); }
    }
}
