/*
 * Builds the setup screen's catalog: one entry per sensor, saying whether it can run and whether
 * it has consent, and one entry per administrative configuration operation with its current state.
 * Windows state is probed read-only through event log channel configurations, registry lookups and
 * the current user's group membership; off Windows, every entry reports unavailable. Consent comes
 * from IsConsented, which GetInventory also uses so that it returns cached inventory only for
 * consented sensors.
 */
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using Guardian.Core;
namespace Guardian.Infrastructure;

public static class SetupCatalog
{
    /// <summary>
    /// The thirteen sensor ids and ten operation ids match the ids that DiscoverAsync adds.
    /// </summary>
    public static readonly HashSet<string> SensorIds = ["inventory_pnp", "inventory_network", "inventory_disks", "process_resources", "process_snapshot", "sysmon_process", "sysmon_network", "sysmon_dns", "sysmon_file", "sysmon_registry", "defender_events", "security_process", "powershell_events"];
    public static readonly HashSet<string> OperationIds = ["eventlog-reader-group", "enable-defender-channel", "enable-powershell-channel", "security-process-audit", "security-command-line", "powershell-scriptblock", "defender-realtime", "defender-pua", "firewall-enable", "sysmon-install"];
    /// <summary>
    /// A null preference map or a missing id counts as not consented; only a stored true passes.
    /// </summary>
    public static bool IsConsented(GuardianSettings settings, string id) => settings.SensorPreferences?.GetValueOrDefault(id) == true;
    /// <summary>
    /// An unknown id falls back to the id itself.
    /// </summary>
    public static string SensorName(string id) => id switch { "inventory_pnp" => "연결된 장치 목록", "inventory_network" => "이 PC의 네트워크 어댑터", "inventory_disks" => "연결된 저장 장치", "process_resources" => "실행 프로세스와 자원 사용", "process_snapshot" => "실행 프로세스 스냅샷 (Sysmon 불필요)", "sysmon_process" => "Sysmon 프로세스 실행·종료", "sysmon_network" => "Sysmon 네트워크 연결", "sysmon_dns" => "Sysmon DNS 질의", "sysmon_file" => "Sysmon 선별 파일 생성", "sysmon_registry" => "Sysmon 자동 시작 변경", "defender_events" => "Defender 탐지·보호 이벤트", "security_process" => "Windows 프로세스 보안 감사", "powershell_events" => "PowerShell 실행 이벤트", _ => id };
    /// <summary>
    /// Reads the JSON cached under "live:inventory:" plus the sensor id; an unconsented sensor or a
    /// missing key adds nothing, and a null deserialization result adds an empty list.
    /// </summary>
    public static List<HardwareComponent> GetInventory(GuardianStore store)
    {
        var result = new List<HardwareComponent>(); var settings = store.GetSettings();
        foreach (var id in new[] { "inventory_pnp", "inventory_network", "inventory_disks" })
        { if (!IsConsented(settings, id)) continue; var json = store.GetValue("live:inventory:" + id); if (json is not null) result.AddRange(System.Text.Json.JsonSerializer.Deserialize<List<HardwareComponent>>(json, GuardianStore.Json) ?? []); }
        return result;
    }
    /// <summary>
    /// Runs synchronously and returns a completed task; the token is checked once, before any
    /// probing.
    /// </summary>
    public static Task<List<SetupCapability>> DiscoverAsync(GuardianStore store, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested(); var settings = store.GetSettings(); var capabilities = new List<SetupCapability>();
        void Add(string id, string name, string description, string? channel = null)
        {
            var status = OperatingSystem.IsWindows() ? "available" : "unavailable"; var ready = false; var limits = new List<string>();
            // A channel sensor takes its status from ProbeChannel, where a readable, enabled
            // channel reads "limited", not "available".
            if (channel is not null) { (status, ready) = ProbeChannel(channel); limits.Add("채널 접근 가능 여부만 확인했습니다. 개별 이벤트의 구성·수신·누락 여부는 수집 이후에 확인됩니다."); }
            else limits.Add("개별 동의 후 수집을 시작하며 접근할 수 없는 장치·프로세스는 제한으로 표시합니다.");
            // Collection runs only on Windows, with global collection on and sensor consent, and
            // for channel sensors only with an enabled channel. Consented is reported separately,
            // so consent still shows when collection cannot run.
            capabilities.Add(new SetupCapability { Id = id, SensorId = id, Name = name, Description = description, Status = status, Enabled = OperatingSystem.IsWindows() && settings.CollectionEnabled && IsConsented(settings, id) && (channel is null || ready), Consented = IsConsented(settings, id), Limitations = limits });
        }
        Add("inventory_pnp", "연결된 장치 목록", "이 PC의 USB·Bluetooth·카메라·마이크 등 PnP 장치 이름·종류·상태를 확인합니다. 영상·음성·장치 내부 콘텐츠는 수집하지 않습니다.");
        Add("inventory_network", "이 PC의 네트워크 어댑터", "유선·무선·가상 어댑터와 이 PC에 할당된 IP 주소·링크 상태를 확인합니다. 다른 PC나 네트워크 장치를 탐색하지 않습니다.");
        Add("inventory_disks", "연결된 저장 장치", "이 PC의 디스크 이름·연결 방식·용량과 볼륨의 파일 시스템·남은 공간을 확인합니다. 파일 목록이나 내용은 읽지 않습니다.");
        Add("process_resources", "실행 프로세스와 자원 사용", "접근 가능한 프로세스의 실행 경로·시작 시각·PID·CPU·메모리 사용량을 주기적으로 관찰합니다. 보호된 프로세스는 읽지 못할 수 있습니다.");
        Add("process_snapshot", SensorName("process_snapshot"), "Sysmon 없이 이 PC에서 실행 중인 프로세스의 경로·시작 시각·PID와 검증 가능한 부모 관계를 읽기 전용으로 관찰합니다. 명령 인자는 메모리에서 확인 후 원문·인코딩 본문을 버리고 길이·해시·정해진 탐지 신호만 보관합니다. 짧게 실행 후 종료한 프로세스·보호된 프로세스와 종료 시점은 놓칠 수 있습니다.");
        // The five Sysmon sensors each probe the same channel separately.
        Add("sysmon_process", "Sysmon 프로세스 실행·종료", "기존 Sysmon의 프로세스 GUID 및 부모 실행 관계를 읽습니다.", "Microsoft-Windows-Sysmon/Operational");
        Add("sysmon_network", "Sysmon 네트워크 연결", "기존 Sysmon의 연결 주소·포트 메타데이터를 읽습니다. 패킷 내용과 전송량은 수집하지 않습니다.", "Microsoft-Windows-Sysmon/Operational");
        Add("sysmon_dns", "Sysmon DNS 질의", "기존 Sysmon DNS 질의·응답 메타데이터를 읽습니다. 실제 연결·유출의 증거와는 다릅니다.", "Microsoft-Windows-Sysmon/Operational");
        Add("sysmon_file", "Sysmon 선별 파일 생성", "기존 Sysmon이 기록한 파일 생성 경로를 읽습니다. 모든 파일 읽기·쓰기·암호화를 감시하지 않습니다.", "Microsoft-Windows-Sysmon/Operational");
        Add("sysmon_registry", "Sysmon 자동 시작 변경", "기존 Sysmon의 선별 레지스트리 변경을 읽어 자동 시작 관련 항목을 확인합니다.", "Microsoft-Windows-Sysmon/Operational");
        Add("defender_events", "Microsoft Defender 탐지·보호 이벤트", "Defender의 탐지와 보호 설정 이벤트를 읽습니다. 백신의 처리 결과와 Guardian 조치를 구분합니다.", "Microsoft-Windows-Windows Defender/Operational");
        Add("security_process", "Windows 프로세스 보안 감사", "Security 로그 4688·4689의 프로세스 실행·종료를 읽습니다. 명령줄 기록은 별도 설정이며 로그 권한이 필요합니다.", "Security");
        Add("powershell_events", "Windows PowerShell 실행 이벤트", "Operational 로그 4103·4104의 실행 메타데이터와 스크립트 해시·길이를 읽습니다. 스크립트 본문은 저장하거나 전송하지 않습니다.", "Microsoft-Windows-PowerShell/Operational");
        // S-1-5-32-573 is the well-known SID of the built-in Event Log Readers group; the OS check
        // comes first, so the Windows identity APIs run only on Windows.
        var isEventLogReader = OperatingSystem.IsWindows() && new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(new SecurityIdentifier("S-1-5-32-573"));
        // Membership marks the operation enabled and available; otherwise it needs setup.
        AddOperation(capabilities, "eventlog-reader-group", "security_process", "이 사용자의 이벤트 로그 읽기 권한 추가", "현재 Windows 사용자를 Event Log Readers 로컬 그룹에 추가합니다. 다른 사용자나 로그 접근 ACL은 변경하지 않습니다.", isEventLogReader, isEventLogReader ? "available" : "requires_setup", "권한 반영에 로그아웃·재로그인이 필요할 수 있습니다. Security 채널은 조직 정책에 따라 계속 제한될 수 있습니다.");
        var defenderCh = ProbeChannel("Microsoft-Windows-Windows Defender/Operational");
        // The channel probe also serves as the operation state: enabled when the channel is on,
        // with the probe's status.
        AddOperation(capabilities, "enable-defender-channel", "defender_events", "Defender 이벤트 채널 켜기", "기존 Defender Operational 채널을 활성화합니다. 과거에 기록되지 않은 이벤트를 복구하지는 않습니다.", defenderCh.Enabled, defenderCh.Status);
        var powerShellCh = ProbeChannel("Microsoft-Windows-PowerShell/Operational");
        AddOperation(capabilities, "enable-powershell-channel", "powershell_events", "PowerShell 이벤트 채널 켜기", "기존 Windows PowerShell Operational 채널을 활성화합니다.", powerShellCh.Enabled, powerShellCh.Status);
        // The audit policy is not read here, so this entry starts not enabled with status
        // "unknown"; the same holds for the Defender and firewall entries below.
        AddOperation(capabilities, "security-process-audit", "security_process", "프로세스 생성·종료 보안 감사 켜기", "Windows 감사 정책의 프로세스 생성·종료 성공 감사를 켭니다. 보안 로그 사용량이 증가할 수 있습니다.", false, "unknown", "현재 감사 정책의 유효값은 적용 후 OS API로 확인합니다. 도메인 정책이 다시 덮어쓸 수 있습니다.");
        // Command-line auditing counts as on only when that policy value is the DWORD 1.
        var commandLine = RegistryEnabled(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System\Audit", "ProcessCreationIncludeCmdLine_Enabled");
        AddOperation(capabilities, "security-command-line", "security_process", "프로세스 명령줄 감사 켜기", "Windows 보안 로그에 명령줄을 포함하도록 설정합니다. 명령줄의 비밀값이 OS 로그에 기록될 수 있으며 Guardian 마스킹이 OS 원본 로그까지 수정하지 않습니다.", commandLine, commandLine ? "available" : "requires_setup");
        var scriptBlock = RegistryEnabled(@"SOFTWARE\Policies\Microsoft\Windows\PowerShell\ScriptBlockLogging", "EnableScriptBlockLogging");
        AddOperation(capabilities, "powershell-scriptblock", "powershell_events", "PowerShell 스크립트 블록 기록 켜기", "Windows PowerShell 스크립트 블록 로깅을 켭니다. OS 로그에는 코드·비밀값이 기록될 수 있습니다. Guardian은 본문을 보관하지 않습니다.", scriptBlock, scriptBlock ? "available" : "requires_setup", "Windows PowerShell 5.1 정책입니다. 별도로 설치된 PowerShell 7 정책은 변경하지 않습니다.");
        AddOperation(capabilities, "defender-realtime", "defender_events", "Defender 실시간 보호 켜기", "Defender 실시간 보호를 활성화하도록 요청하고 실제 보호 상태를 검증합니다. 제외를 추가하거나 다른 백신을 제거하지 않습니다.", false, "unknown", "Tamper Protection·다른 백신·조직 정책이 변경을 제한할 수 있습니다.");
        AddOperation(capabilities, "defender-pua", "defender_events", "원치 않는 앱 보호 켜기", "Microsoft Defender의 PUA 보호를 활성화합니다. 원치 않는 앱의 실행·설치가 제한될 수 있습니다.", false, "unknown", "조직 정책과 Defender 가용성에 따라 적용되지 않을 수 있습니다.");
        // An empty sensor id ties this operation to no sensor.
        AddOperation(capabilities, "firewall-enable", "", "Windows 방화벽 프로필 켜기", "도메인·개인·공용 프로필의 방화벽을 모두 켭니다. 기존 규칙은 변경하지 않습니다. 현재 통신에 영향을 줄 수 있습니다.", false, "unknown");
        var sys = ProbeChannel("Microsoft-Windows-Sysmon/Operational");
        // Install readiness is set when the Sysmon channel exists, enabled or not; a missing,
        // denied or unknown channel gives "requires_setup".
        var sysInstallReady = sys.Status is "limited" or "disabled";
        AddOperation(
            capabilities,
            "sysmon-install",
            "sysmon_process",
            "Microsoft Sysmon 신규 설치",
            "별도 라이선스 동의 후 Microsoft 공식 사이트에서 고정 버전 Sysmon을 내려받아 해시·서명을 확인하고 신규 설치합니다. 프로세스·네트워크·DNS·파일 생성·레지스트리 이벤트의 OS 기록을 켭니다. 기존 Sysmon 설치나 수집 구성은 덮어쓰지 않습니다.",
            sysInstallReady,
            OperatingSystem.IsWindows() ? sys.Status is "limited" or "disabled" ? "limited" : "requires_setup" : "unavailable",
            "인터넷 연결과 관리자 승인이 필요합니다. OS 서비스·드라이버는 Guardian 종료·제거 이후에도 남을 수 있습니다.",
            "OS 로그에 민감한 경로·명령줄·DNS가 기록될 수 있습니다. Guardian의 항목별 수집 동의는 OS 자체 기록 설정과 별도입니다.",
            "공식 배포본이 지정 버전과 달라지면 안전하게 실패하며 앱 업데이트가 필요합니다.",
            "https://learn.microsoft.com/en-us/sysinternals/downloads/sysmon");
        return Task.FromResult(capabilities);
    }
    /// <summary>
    /// Maps a channel's configuration to a status and an enabled flag. An enabled channel gives
    /// ("limited", true) and a disabled one ("disabled", false); a missing channel gives
    /// "unavailable", refused access "permission_denied" and any other event log error "unknown".
    /// EventLogNotFoundException derives from EventLogException, so it must be caught first to be
    /// told apart; exceptions of other types propagate.
    /// </summary>
    private static (string Status, bool Enabled) ProbeChannel(string channel)
    {
        if (!OperatingSystem.IsWindows()) return ("unavailable", false);
        try { using var config = new EventLogConfiguration(channel); return config.IsEnabled ? ("limited", true) : ("disabled", false); }
        catch (EventLogNotFoundException) { return ("unavailable", false); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException) { return ("permission_denied", false); }
        catch (EventLogException) { return ("unknown", false); }
    }
    private static bool RegistryEnabled(string path, string name)
    {
        if (!OperatingSystem.IsWindows()) return false;
        // Opens HKLM read-only; a missing key or value, or a value that is not an int (such as the
        // string "1"), reads as off. Access errors also read as off; other exceptions propagate.
        try { using var key = Registry.LocalMachine.OpenSubKey(path, false); return key?.GetValue(name) is int i && i == 1; }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException) { return false; }
    }
    /// <summary>
    /// Optional with DefaultParameterValue gives enabled and status defaults of false and
    /// "unknown", even though the params limits follow them. Every operation is flagged as
    /// configuration, requires an administrator and uses its id as OperationKind; off Windows, the
    /// status passed in is replaced by "unavailable".
    /// </summary>
    private static void AddOperation(List<SetupCapability> capabilities, string id, string? sensor, string name, string description, [System.Runtime.InteropServices.Optional, DefaultParameterValue(false)] bool enabled, [System.Runtime.InteropServices.Optional, DefaultParameterValue("unknown")] string status, params string[] limits)
        => capabilities.Add(new SetupCapability { Id = id, SensorId = sensor, Name = name, Description = description, Category = "configuration", RequiresAdministrator = true, OperationKind = id, Enabled = enabled, Status = OperatingSystem.IsWindows() ? status : "unavailable", Limitations = [.. limits] });
}
