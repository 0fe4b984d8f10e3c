/*
 * Builds a read-only status report from store settings, devices, events and incidents, plus the
 * collector's in-memory diagnostics and the response broker. Snapshot composes an anonymous object
 * with service, collection, per-sensor, roadmap and response sections. Sensor rows come from the
 * catalog's sensor ids and are filled in from the first stored device. Response availability is
 * worked out per platform from the mode, the safety switch, the OS and whether the broker is
 * configured.
 */
namespace Guardian.Api;

using Guardian.Broker.Protocol;
using Guardian.Core;
using Guardian.Infrastructure;

using System.Security.Cryptography;
using System.Net.Http;
using System.Reflection;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileProviders.Physical;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.StaticFiles;


public sealed class DiagnosticsService(
    ApiRuntime runtime,
    CollectionDiagnostics collection,
    IResponseBroker broker)
{
    public object Snapshot()
    {
        var settings = runtime.Store.GetSettings();
        var collector = collection.Snapshot();
        // Only the first device is consulted; with no device, every sensor row falls back to its
        // defaults.
        var device = runtime.Store.GetDevices().FirstOrDefault();
        // Events are fetched only to count them and to find the newest EventTime, so the reported
        // count is bounded by what GetEvents returns for this limit.
        var events = runtime.Store.GetEvents(limit: 100000);
        var incidents = runtime.Store.GetIncidents();
        var brokerConfigured = broker.IsConfigured;
        // Response actions need Assisted mode with the safety switch off; for example Mode
        // "Assisted" with SafetySwitch true gives false, and each platform block below adds its
        // own extra requirement.
        var responsePreconditions = settings.Mode == "Assisted" && !settings.SafetySwitch;
        // Conditions are checked in order: non-Windows OS first, then mode, then safety switch, so
        // only the first failing one is reported; when all pass, the text states the per-incident
        // approval rule instead.
        var windowsReason = !OperatingSystem.IsWindows() ? "Windows에서만 지원합니다."
            : settings.Mode != "Assisted" ? "Assisted 모드가 필요합니다."
            : settings.SafetySwitch ? "안전 스위치가 켜져 있습니다."
            : "각 사건에서 현재 사용자·동일 세션의 실행을 검증하고 별도 승인해야 합니다. 자동 종료하지 않습니다.";
        // Empty event or incident lists give null timestamps rather than calling Max, which would
        // throw on an empty sequence; the last detection time is null when the stored value is
        // missing or not parseable as a date.
        return new
        {
            service = new
            {
                state = "running",
                version = "0.3.0",
                startedAt = runtime.StartedAt,
                uptimeSeconds = (long)(DateTimeOffset.UtcNow - runtime.StartedAt).TotalSeconds
            },
            collection = new
            {
                enabled = settings.CollectionEnabled,
                requested = runtime.CollectionRequested,
                enabledSensors = settings.SensorPreferences.Count(x => x.Value),
                intervalSeconds = 20,
                state = collector.State,
                lastHeartbeatAt = collector.LastHeartbeatAt,
                lastStartedAt = collector.LastStartedAt,
                lastCompletedAt = collector.LastCompletedAt,
                lastErrorAt = collector.LastErrorAt,
                lastError = collector.LastError,
                completedCycles = collector.CompletedCycles,
                lastDatabaseEventAt = events.Count == 0 ? (DateTimeOffset?)null : events.Max(x => x.EventTime)
            },
            sensors = SetupCatalog.SensorIds.Select(id =>
            {
                var capability = device?.Sensors.FirstOrDefault(item => item.Id == id);
                // A sensor missing from the preferences counts as disabled.
                var enabled = settings.SensorPreferences.GetValueOrDefault(id);
                // Status is "disabled" unless both the sensor preference and collection are on;
                // otherwise it is the capability's status, or "not_collected" when the device
                // reports nothing for this id.
                return new {
                    id,
                    name = SetupCatalog.SensorName(id),
                    enabled,
                    status = enabled && settings.CollectionEnabled ? capability?.Status ?? "not_collected" : "disabled",
                    description = capability?.Description ?? "현재 서비스에서 이 센서의 관측 결과를 아직 확인하지 못했습니다.",
                    eventCount = capability?.EventCount ?? 0,
                    lastEventAt = capability?.LastEventAt
                };
            }).ToList(),
            roadmap = new {
                version = "1.1.0",
                collectedEvents = events.Count,
                incidents = incidents.Count,
                lastIncidentAt = incidents.Count == 0 ? (DateTimeOffset?)null : incidents.Max(x => x.LastSeen),
                lastDetectionRunAt = DateTimeOffset.TryParse(runtime.Store.GetValue("live:detection:last-evaluated-at"), out var evaluatedAt) ? evaluatedAt : (DateTimeOffset?)null
            },
            response = new {
                mode = settings.Mode,
                safetySwitch = settings.SafetySwitch,
                brokerConfigured = brokerConfigured,
                windows = new {
                    enabled = responsePreconditions && OperatingSystem.IsWindows(),
                    reason = windowsReason,
                    requiresApproval = true,
                    processGuard = "single_process_instance"
                },
                linuxMac = new {
                    enabled = responsePreconditions && brokerConfigured,
                    reason = !responsePreconditions ? "Assisted 모드와 안전 스위치 해제가 필요합니다." : !brokerConfigured ? "관리자 권한 브로커가 연결되지 않았습니다." : "각 사건에서 실행 파일 경로를 검증하고 별도 승인해야 합니다.",
                    processGuard = "executable_path"
                }
            }
        };
    }
}
