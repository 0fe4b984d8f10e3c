/*
 * Runs the service's startup sequence once when the host starts. The order is: directories, IPC
 * enrollment, SQLite initialization, restart locks, then the coordinator. Restart locks are wired
 * to save through SqliteStore and loaded from it before ProtectionCoordinator initializes.
 * StartAsync then starts a background task that caps the database size and purges old risk events,
 * and returns without waiting for it. StopAsync disposes the restart-lock store.
 */
using Guardian.Cloud;
using Guardian.Core.Cloud;
using Guardian.Core.Diagnostics;
using Guardian.Core.Presentation;
using Guardian.Service.Data;
using Guardian.Service.Intervention;
using Guardian.Service.Ipc;

namespace Guardian.Service;

/// <summary>
/// Ensures ProgramData tree, SQLite bootstrap, and coordinator initialization on host start.
/// </summary>
public sealed class ServiceBootstrapHostedService : IHostedService
{
    private readonly ILogger<ServiceBootstrapHostedService> _logger;
    private readonly SqliteStore _store;
    private readonly ProtectionCoordinator _coordinator;
    private readonly IpcClientEnrollmentStore _enrollment;
    private readonly RestartLockStore _restartLocks;

    public ServiceBootstrapHostedService(
        ILogger<ServiceBootstrapHostedService> logger,
        SqliteStore store,
        ProtectionCoordinator coordinator,
        IpcClientEnrollmentStore enrollment,
        RestartLockStore restartLocks)
    {
        _logger = logger;
        _store = store;
        _coordinator = coordinator;
        _enrollment = enrollment;
        _restartLocks = restartLocks;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // A failed directory hardening is only logged; startup continues.
        if (!GuardianPaths.EnsureDirectories())
            _logger.LogWarning("ProgramData permission hardening did not fully apply. See guardian-diagnostics.log.");

        _enrollment.EnsureInitialized();
        // The database is initialized before the restart locks are read from it below.
        await _store.InitializeAsync(cancellationToken);

        // Hydrate the durable restart-lock store BEFORE the coordinator initializes so
        // any persisted locks are visible to it. Subsequent updates persist through
        // SqliteStore.
        _restartLocks.AttachPersistence(
            (locks, ct) => _store.SaveRestartLocksAsync(locks, ct));
        // Startup work honours the host's cancellation token, but the background cleanup below
        // uses CancellationToken.None.
        IReadOnlyList<RestartLock> durableLocks = await _store.GetRestartLocksAsync(cancellationToken);
        _restartLocks.Load(durableLocks);

        await _coordinator.InitializeAsync(cancellationToken);

        _logger.LogInformation(
            "Guardian.Service ready. Data root={Root} DB={Db} IPC enrollment={Enrollment} sticky={Sticky} locks={Locks}",
            GuardianPaths.ProgramDataRoot,
            GuardianPaths.DatabasePath,
            _enrollment.EnrollmentPath,
            _coordinator.StickyAlert?.IncidentId,
            durableLocks.Count);

        // Reclaim disk from an oversized database and old risk_events rows in the background.
        _ = Task.Run(
            async () =>
            {
                try
                {
                    // Hard safety cap: if guardian.db has grown past 1 GB, drop the sensor
                    // event tables and reclaim before doing anything else.
                    string dbPath = GuardianPaths.DatabasePath;
                    // A missing database file counts as 0 bytes, so the reset branch is skipped.
                    long dbBytes = File.Exists(dbPath) ? new FileInfo(dbPath).Length : 0;
                    // 1 GB here is 1024^3 bytes; the log divides by 1,048,576, so 1,610,612,736
                    // bytes is reported as 1536 MB.
                    const long OneGbBytes = 1_073_741_824L;
                    if (dbBytes >= OneGbBytes)
                    {
                        _logger.LogWarning(
                            "guardian.db is {SizeMb} MB — resetting sensor event tables and reclaiming disk",
                            dbBytes / 1_048_576);
                        await _store.ResetSensorEventTablesAsync(CancellationToken.None);
                        await _store.ReclaimDiskSpaceAsync(CancellationToken.None);
                        _logger.LogInformation(
                            "Sensor tables reset; guardian.db now {SizeMb} MB",
                            File.Exists(dbPath) ? new FileInfo(dbPath).Length / 1_048_576 : 0);
                    }

                    // Risk events older than the TechnicalActivityRetention window, measured back
                    // from now, are purged.
                    DateTimeOffset cutoffUtc = TechnicalActivityRetention.CutoffUtc(DateTimeOffset.UtcNow);

                    int purged = await _store.PurgeRiskEventsOlderThanAsync(
                        cutoffUtc,
                        CancellationToken.None);
                    if (purged > 0)
                    {
                        _logger.LogInformation(
                            "Purged {Count} risk_events older than {Days} days",
                            purged,
                            TechnicalActivityRetention.Window.TotalDays);
                        // Disk space is reclaimed only after a large purge of 50,000 rows or more;
                        // smaller purges skip the reclaim pass.
                        if (purged >= 50_000)
                            await _store.ReclaimDiskSpaceAsync(CancellationToken.None);
                    }
                }
                catch (Exception ex)
                {
                    // Nothing awaits this task, so failures are visible only through this warning.
                    _logger.LogWarning(ex, "Background risk_events retention / reclaim failed");
                }
            },
            CancellationToken.None);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Guardian.Service stopping");
        // Disposing the restart-lock store is the only shutdown work besides the log line.
        await _restartLocks.DisposeAsync().ConfigureAwait(false);
    }
}
