/*
 * Keeps the source strings as const fields. C# copies const values into every assembly that
 * references them, so changing a string means recompiling the callers, and events already stored
 * under the old spelling will no longer match queries that use the new one.
 */
namespace Guardian.Core.Events;

/// <summary>
/// Canonical <see cref="SecurityEvent.Source"/> identifiers for built-in detector observation
/// paths, so the same observation is always recorded under one spelling.
/// </summary>
public static class SecurityEventSources
{
    /// <summary>
    /// Process starts have separate ETW and polling sources, so a query that needs every process
    /// start must match both strings.
    /// </summary>
    public const string ProcessStartEtw = "process-start-etw";
    public const string ProcessStartPolling = "process-start-polling";
    public const string ProcessReconcile = "process-reconcile";
    public const string ProcessStartEnrichment = "process-start-enrichment";
    public const string ServiceMonitor = "service-monitor";
    public const string ScheduledTaskMonitor = "scheduled-task-monitor";
    public const string WindowsServiceMonitor = "windows-service-monitor";
    public const string RegistryPersistenceMonitor = "registry-persistence-monitor";
    public const string StartupPersistenceMonitor = "startup-persistence-monitor";
    public const string WmiPersistenceMonitor = "wmi-persistence-monitor";
    public const string BitsPersistenceMonitor = "bits-persistence-monitor";
    public const string TempScriptMonitor = "temp-script-monitor";
    public const string PostRemediationWatch = "post-remediation-watch";
    public const string BrowserNativeHost = "browser-nativehost";
    public const string BrowserUiAutomation = "browser-uiautomation";
    public const string ScreenConnectController = "screenconnect-controller";
}
