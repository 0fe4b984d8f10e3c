using System.Security.Principal;
using Guardian.Core;
using Guardian.Infrastructure;

namespace Guardian.Api;

/// <summary>
/// First-run setup: per-sensor consent kept in settings, and enable-only OS operations persisted in
/// the store and applied by the elevated agent (setup-apply).
/// </summary>
public sealed class SetupService(ApiRuntime runtime, ISetupCapabilitySource source, ISetupOperationLauncher launcher)
{
    public async Task<SetupView> Snapshot(CancellationToken ct)
    {
        var capabilities = await source.DiscoverAsync(ct);
        lock (runtime.Sync)
        {
            var operations = runtime.Store.GetSetupOperations().OrderByDescending(x => x.CreatedAt).ToList();
            var views = capabilities.Select(c =>
            {
                var sensor = c.Category != "configuration";
                var last = operations.FirstOrDefault(x => x.OperationKind == c.Id);
                return new SetupCapabilityView(c.Id, c.SensorId ?? "", c.Name, c.Category, c.Description, sensor ? "read_only" : "os_setting",
                    c.RequiresAdministrator, sensor && c.Status == "available", c.Enabled, c.Status, sensor ? c.Status != "unavailable" : !c.Enabled && c.Status != "unavailable",
                    sensor ? c.Consented : null, c.OperationKind, c.Limitations, last?.OperationId, last?.ApprovedAt, last?.State == "completed" ? last.CompletedAt : null);
            }).ToList();
            return new SetupView(runtime.Store.GetValue("setup.completed") == "true", OperatingSystem.IsWindows() ? "windows" : "unsupported_platform",
                source.EnsureDevice(), source.GetHardware(), views, operations);
        }
    }

    public async Task<SetupDecision> Decide(string id, bool enable, bool confirm, CancellationToken ct, bool acceptLicense = false)
    {
        if (enable && !confirm) throw new ApiException(400, "설정 변경을 확인해야 합니다.");
        var sid = OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().User?.Value ?? "" : "";
        if (SetupCatalog.SensorIds.Contains(id))
        {
            lock (runtime.Sync)
            {
                var settings = runtime.Store.GetSettings();
                settings.SensorPreferences[id] = enable;
                runtime.Store.SaveSettings(settings);
                var decision = new SetupDecision { Id = id, RequestedBySid = sid, Enable = enable, ConsentText = SetupCatalog.SensorName(id), DecidedAt = DateTimeOffset.UtcNow };
                runtime.Store.Audit("local-user", "setup.sensor." + (enable ? "consented" : "withdrawn"), id, "Individual sensor consent; OS settings unchanged.");
                return decision;
            }
        }
        if (!SetupCatalog.OperationIds.Contains(id)) throw new ApiException(404, "설정 항목을 찾을 수 없습니다.");
        if (!enable) throw new ApiException(400, "OS 설정 작업은 켜기만 지원합니다. 끄기는 Windows에서 직접 변경하세요.");
        if (id == "sysmon-install" && !acceptLicense) throw new ApiException(400, "Sysmon 설치에는 라이선스 동의가 필요합니다.");
        var capability = (await source.DiscoverAsync(ct)).First(x => x.Id == id);
        var now = DateTimeOffset.UtcNow;
        var operation = new SetupOperation { OperationId = Guid.NewGuid().ToString("N"), SensorId = capability.SensorId ?? "", OperationKind = id, RequestedBySid = sid, CreatedAt = now, ApprovedAt = now, ExpiresAt = now.AddMinutes(10), ConsentText = capability.Name + ": " + capability.Description, AcceptLicense = acceptLicense };
        lock (runtime.Sync)
        {
            runtime.Store.SaveSetupOperation(operation);
            runtime.Store.Audit("local-user", "setup.operation.approved", operation.OperationId, id);
        }
        var launch = await launcher.LaunchAsync(operation.OperationId, ct);
        lock (runtime.Sync)
        {
            // The agent records its own outcome; an operation it never picked up is closed here so it cannot be applied later.
            var stored = runtime.Store.GetSetupOperation(operation.OperationId) ?? operation;
            if (stored.State == "approved")
            {
                stored.State = "failed"; stored.Error = launch.Error ?? "관리자 설정 프로세스가 종료 코드 " + launch.ExitCode + "로 끝났습니다."; stored.CompletedAt = DateTimeOffset.UtcNow;
                runtime.Store.SaveSetupOperation(stored);
                runtime.Store.Audit("setup", "setup.failed", id, stored.Error);
            }
            if (stored.State == "failed") throw new ApiException(409, stored.Error ?? "설정 작업을 완료하지 못했습니다.");
            return new SetupDecision { Id = id, RequestedBySid = sid, Enable = true, OperationId = stored.OperationId, ConsentText = stored.ConsentText, DecidedAt = now };
        }
    }

    public Task Complete(CancellationToken ct)
    {
        lock (runtime.Sync)
        {
            runtime.Store.SetValue("setup.completed", "true");
            runtime.Store.Audit("local-user", "setup.completed", "local", "Setup finished; collection starts only for individually consented sensors.");
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// A settings PUT may withdraw sensor consent, but new consent goes through Decide, and
    /// collection can be switched on only after setup is completed.
    /// </summary>
    public void ValidateSettingsUpdate(GuardianSettings settings)
    {
        settings.SensorPreferences ??= new();
        if (settings.SensorPreferences.Keys.Any(x => !SetupCatalog.SensorIds.Contains(x))) throw new ApiException(400, "알 수 없는 센서 항목입니다.");
        var current = runtime.Store.GetSettings();
        if (settings.SensorPreferences.Any(x => x.Value && !SetupCatalog.IsConsented(current, x.Key)))
            throw new ApiException(409, "센서 수집 동의는 설정 화면에서 항목별로 결정하세요.");
        if (settings.CollectionEnabled && !current.CollectionEnabled && runtime.Store.GetValue("setup.completed") != "true")
            throw new ApiException(409, "먼저 초기 설정을 완료하세요.");
    }
}
