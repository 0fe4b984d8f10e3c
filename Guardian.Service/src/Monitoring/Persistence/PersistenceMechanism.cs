namespace Guardian.Service.Monitoring.Persistence;

/// <summary>
/// Selects the event type and the source name the emitter stamps on each observation.
/// </summary>
public enum PersistenceMechanism
{
    ScheduledTask,
    WindowsService,
    RegistryRun,
    StartupFolder,
    Wmi,
    Bits
}
