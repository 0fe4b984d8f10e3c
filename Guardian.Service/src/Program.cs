/*
 * Runs the Windows service host (or a console run when not started as a service). It first refuses
 * to start unless the executable passes the install-location check. It then handles one-shot
 * uninstall and device-link command-line switches that exit at once. After that it sets up file
 * logging and builds a dependency-injection container that wires the cloud clients, the risk and
 * correlation engines, the remote-session controllers, the monitors and the hosted services.
 * Finally it runs the host until shutdown and flushes the log on every exit path that reaches the
 * try block.
 */
using Guardian.Core.Abstractions;
using Guardian.Cloud.Intelligence;
using Guardian.Core.Approval;
using Guardian.Core.Correlation;
using Guardian.Core.Intelligence;
using Guardian.Service;
using Guardian.Service.Approval;
using Guardian.Service.Agent;
using Guardian.Service.Commercial;
using Guardian.Service.Data;
using Guardian.Service.Intervention;
using Guardian.Service.Ipc;
using Guardian.Service.Monitoring;
using Guardian.Service.Monitoring.Persistence;
using Guardian.Service.Updates;
using Guardian.Service.Quasarex;
using Guardian.Cloud.Alerts;
using Guardian.Cloud.Devices;
using Guardian.Cloud.Family;
using Guardian.Cloud.Licensing;
using Guardian.Cloud.Payments;
using Guardian.Cloud.Quasarex;
using Guardian.Core.Risk;
using Guardian.Core.Updates;
using Guardian.Cloud;
using Microsoft.Extensions.Hosting.WindowsServices;
using Serilog;

// ── Service entry point (Windows Service / console debug) ───────────────────
// Detection, alert processing, and the named-pipe server live here. The guide
// (tray) is a separate process; the service starts a per-user guide session at
// boot via AgentLifecycleHostedService.

var ownInstallLocations = OwnInstallLocations.CreateDefault();
// This check runs before any logging exists, so a refusal is visible only on standard error and
// through exit code 1. The executable path is judged together with whether the process was started
// by the service control manager.
if (!OwnInstallTrust.IsApprovedServiceProcess(Environment.ProcessPath, WindowsServiceHelpers.IsWindowsService(), ownInstallLocations))
{
    Console.Error.WriteLine("refusing_start: Guardian.Service.exe is not under Program Files\\QuasaRex\\Guardian.");
    Environment.Exit(1);
}

// The result is kept and reported below, because no logger exists yet at this point.
var directoriesOk = Guardian.Service.GuardianPaths.EnsureDirectories();

// Each maintenance switch must match exactly, ignoring case. Because Environment.Exit ends the
// process, only the first matching switch in this order runs: notify, commit, restore, mark, then
// clear. None of these paths reaches logging or the host.
if (args.Any(a => string.Equals(a, "--notify-uninstalling", StringComparison.OrdinalIgnoreCase)))
{
    // The process exit code is whatever the call returns, so callers can see success or failure.
    Environment.Exit(Guardian.Service.Quasarex.QuasarexLifecycleNotify.PostUninstalling());
}

if (args.Any(a => string.Equals(a, "--commit-uninstalling", StringComparison.OrdinalIgnoreCase)))
{
    Environment.Exit(Guardian.Service.Quasarex.QuasarexLifecycleNotify.CommitUninstalling());
}

if (args.Any(a => string.Equals(a, "--restore-device-link", StringComparison.OrdinalIgnoreCase)))
{
    Environment.Exit(Guardian.Service.Quasarex.QuasarexLifecycleNotify.RestoreDeviceLink());
}

if (args.Any(a => string.Equals(a, "--mark-uninstall-stop", StringComparison.OrdinalIgnoreCase)))
{
    // Unlike the three switches above, the marker switches always exit with 0, whatever happens
    // inside Write or Clear.
    Guardian.Core.Updates.UninstallStopMarker.Write();
    Environment.Exit(0);
}

if (args.Any(a => string.Equals(a, "--clear-uninstall-stop", StringComparison.OrdinalIgnoreCase)))
{
    Guardian.Core.Updates.UninstallStopMarker.Clear();
    Environment.Exit(0);
}

// The file name gets a date stamp inserted before the extension by the daily rolling setting, and
// only the newest 7 files are kept. The size cap is 1024 × 1024 × 1024 = 1,073,741,824 bytes per
// file. With shared set to true, more than one process can write to the same file.
Log.Logger = new LoggerConfiguration()
    .MinimumLevel.Information()
    .Enrich.FromLogContext()
    .WriteTo.File(
        Path.Combine(Guardian.Service.GuardianPaths.LogsDirectory, "guardian-service-.log"),
        rollingInterval: RollingInterval.Day,
        fileSizeLimitBytes: 1024 * 1024 * 1024,
        retainedFileCountLimit: 7,
        shared: true,
        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
    .CreateLogger();

// This is the deferred report of the EnsureDirectories result from above.
if (!directoriesOk)
{
    Log.Warning("ProgramData permission hardening did not fully apply. See guardian-diagnostics.log.");
}

// TryCapture is evaluated against the current UTC time once at startup. Version and Until are
// logged only when it returns true, with Until in round-trip ("o") format.
if (OwnUpdateSetupTrust.TryCapture(DateTimeOffset.UtcNow))
{
    Log.Information("Own update in progress version={Version}; installer service processes count as our setup until {Until:o}",
        OwnUpdateSetupTrust.Version,
        OwnUpdateSetupTrust.Until);
}

// Everything from host construction to shutdown is inside this block. Any escaping exception is
// therefore logged as fatal before the log is flushed.
try
{
    var builder = Host.CreateApplicationBuilder(args);
    builder.Services.AddWindowsService(options => options.ServiceName = "Quasarex Guardian");
    // When the process runs as a service, the stock WindowsServiceLifetime registered by
    // AddWindowsService is replaced with GuardianServiceLifetime. The descriptor is matched by its
    // implementation type. If none is found, the custom lifetime is still added.
    if (WindowsServiceHelpers.IsWindowsService())
    {
        var defaultLifetime = builder.Services.FirstOrDefault(d =>
            d.ServiceType == typeof(IHostLifetime) &&
            d.ImplementationType == typeof(WindowsServiceLifetime));
        if (defaultLifetime is not null)
        {
            builder.Services.Remove(defaultLifetime);
        }

        builder.Services.AddSingleton<IHostLifetime, GuardianServiceLifetime>();
    }

    builder.Services.AddSerilog();

    // The cloud root is created and its directories ensured before the container is built. The
    // intelligence bundle can then be loaded synchronously and used for singletons that need it at
    // registration time.
    var cloudRoot = CloudClientFactory.CreateRoot();
    cloudRoot.EnsureDirectories();

    // This store instance is used only for the startup load. The IIntelligenceStore registered
    // further down is a separate instance over the same root.
    var intelligenceStore = new FileIntelligenceStore(cloudRoot);
    var intelligenceBundle = intelligenceStore.LoadVerifiedOrBaseline();
    builder.Services.AddSingleton(intelligenceBundle);
    // The risk engine is built once from the bundle loaded at startup, not from the container.
    builder.Services.AddSingleton(RiskEngine.FromBundle(intelligenceBundle));
    // The correlation window comes from the Risk section of the same bundle instance registered
    // just above.
    builder.Services.AddSingleton(sp => new CorrelationChainBuilder(
        correlationWindow: sp.GetRequiredService<IntelligenceBundle>().Risk.SignalCorrelationWindow));
    builder.Services.AddSingleton<SqliteStore>();
    // Forwarding registrations like this one, and the others in this file, resolve to the
    // concrete singleton. Every interface and the hosted service therefore share one
    // instance instead of each getting its own.
    builder.Services.AddSingleton<ISecurityEventStore>(sp => sp.GetRequiredService<SqliteStore>());
    builder.Services.AddSingleton(cloudRoot);
    builder.Services.AddSingleton(_ => new QuasarexDeviceApi(
        productVersion: ProductVersionStamp.FromAssembly(typeof(QuasarexAccountService).Assembly)));
    // The install ID is read or created once, before the host is built. The license client and the
    // account service receive the same value.
    var installId = InstallIdStore.GetOrCreate();
    builder.Services.AddSingleton(sp => new FileLicenseClient(
        sp.GetRequiredService<CloudStorageRoot>(),
        machineName: Environment.MachineName,
        installId: installId));
    builder.Services.AddSingleton<ILicenseClient>(sp => sp.GetRequiredService<FileLicenseClient>());

    // Intelligence updates: pull the current verified bundle from the cloud
    // drop-point (live from QUASAREX when signed in).
    builder.Services.AddSingleton<IIntelligenceStore>(sp => new FileIntelligenceStore(sp.GetRequiredService<CloudStorageRoot>()));
    // The token lambda resolves the account service only when a token is requested, not while this
    // client is being constructed. The file-based client is passed in alongside the device API.
    builder.Services.AddSingleton<Guardian.Core.Abstractions.IIntelligenceClient>(sp =>
    {
        var fileClient = new FileIntelligenceClient(sp.GetRequiredService<CloudStorageRoot>());
        var intelligenceLogger = sp.GetRequiredService<ILoggerFactory>().CreateLogger("Guardian.Intelligence");
        return new QuasarexIntelligenceClient(
            sp.GetRequiredService<QuasarexDeviceApi>(),
            () => sp.GetRequiredService<QuasarexAccountService>().TryGetDeviceToken(),
            fileClient,
            onWarning: msg => intelligenceLogger.LogWarning("{Message}", msg),
            onInfo: msg => intelligenceLogger.LogInformation("{Message}", msg),
            throwIfFirstFetchUnauth: false);
    });

    builder.Services.AddSingleton<IDeviceCloudClient>(sp => new FileDeviceCloudClient(
        sp.GetRequiredService<CloudStorageRoot>()));

    // The token delegate reads the device token store in the state directory on every call and
    // yields null when TryLoad fails. The flush delegate resolves the account service lazily, each
    // time it runs.
    builder.Services.AddSingleton<IAlertClient>(sp => new QuasarexAlertClient(
        new FileAlertClient(sp.GetRequiredService<CloudStorageRoot>()),
        sp.GetRequiredService<Guardian.Service.Quasarex.QuasarexEventOutbox>(),
        sp.GetRequiredService<QuasarexDeviceApi>(),
        () => Guardian.Service.Quasarex.DeviceTokenStore.TryLoad(Guardian.Service.GuardianPaths.StateDirectory, out var token)
            ? token
            : null,
        ct => sp.GetRequiredService<Guardian.Service.Quasarex.QuasarexAccountService>().FlushOutboxAsync(ct),
        sp.GetRequiredService<ILogger<Guardian.Service.Quasarex.QuasarexAlertClient>>()));

    builder.Services.AddSingleton<IFamilySyncClient>(sp => new FileFamilySyncClient(
        sp.GetRequiredService<CloudStorageRoot>()));
    builder.Services.AddSingleton<ICheckoutSessionClient>(sp => new FileCheckoutSessionClient(
        sp.GetRequiredService<CloudStorageRoot>()));
    // The handler receives the concrete FileLicenseClient. Because of the forwarding registration,
    // this is the same instance served as ILicenseClient.
    builder.Services.AddSingleton<IPaymentWebhookHandler>(sp => new FilePaymentWebhookHandler(
        sp.GetRequiredService<CloudStorageRoot>(),
        sp.GetRequiredService<ICheckoutSessionClient>(),
        sp.GetRequiredService<FileLicenseClient>()));

    builder.Services.AddSingleton<RestartLockStore>();
    builder.Services.AddSingleton<ISessionProcessOperations, OsSessionProcessOperations>();
    builder.Services.AddSingleton<ScreenConnectController>();
    builder.Services.AddSingleton<RemoteUtilitiesController>();
    builder.Services.AddSingleton<AnyDeskController>();
    builder.Services.AddSingleton<TeamViewerController>();
    builder.Services.AddSingleton<GenericProcessController>();
    // Five controllers are registered under one interface. Resolving
    // IEnumerable<IRemoteSessionController> yields all five in this order. Resolving a single
    // IRemoteSessionController yields the last one registered, GenericProcessController.
    builder.Services.AddSingleton<IRemoteSessionController>(sp => sp.GetRequiredService<ScreenConnectController>());
    builder.Services.AddSingleton<IRemoteSessionController>(sp => sp.GetRequiredService<RemoteUtilitiesController>());
    builder.Services.AddSingleton<IRemoteSessionController>(sp => sp.GetRequiredService<AnyDeskController>());
    builder.Services.AddSingleton<IRemoteSessionController>(sp => sp.GetRequiredService<TeamViewerController>());
    builder.Services.AddSingleton<IRemoteSessionController>(sp => sp.GetRequiredService<GenericProcessController>());
    builder.Services.AddSingleton<IRemoteSessionControllerSelector, RemoteSessionControllerSelector>();
    builder.Services.AddSingleton<IpcClientEnrollmentStore>();
    builder.Services.AddSingleton<ConnectionApprovalStore>();
    builder.Services.AddSingleton<ProtectionEnabledStore>();
    builder.Services.AddSingleton<QuasarexEventOutbox>();
    builder.Services.AddSingleton<Guardian.Service.Agent.IInteractiveSessionLauncher, Guardian.Service.Agent.InteractiveSessionLauncher>();
    builder.Services.AddSingleton<Guardian.Service.Updates.IUpdateTrigger, Guardian.Service.Updates.ProcessUpdateTrigger>();
    builder.Services.AddSingleton<Guardian.Service.Quasarex.QuasarexUpdateCoordinator>();
    // ProtectionCoordinator takes QuasarexAccountService directly. In turn, QuasarexAccountService
    // receives only a factory for the coordinator. Injecting each into the other directly
    // would make a circular dependency that the container rejects.
    builder.Services.AddSingleton(sp => new ProtectionCoordinator(
        sp.GetRequiredService<ILogger<ProtectionCoordinator>>(),
        sp.GetRequiredService<SqliteStore>(),
        sp.GetRequiredService<RiskEngine>(),
        sp.GetRequiredService<CorrelationChainBuilder>(),
        controllers: sp.GetRequiredService<IRemoteSessionControllerSelector>(),
        restartLocks: sp.GetRequiredService<RestartLockStore>(),
        alertClient: sp.GetRequiredService<IAlertClient>(),
        approvals: sp.GetRequiredService<ConnectionApprovalStore>().Book,
        persistApprovals: sp.GetRequiredService<ConnectionApprovalStore>().Save,
        quasarex: sp.GetRequiredService<QuasarexAccountService>(),
        intelligence: sp.GetRequiredService<IntelligenceBundle>()));
    // The coordinator argument is a factory, so the ProtectionCoordinator singleton is created
    // only the first time the account service invokes it.
    builder.Services.AddSingleton(sp => new QuasarexAccountService(
        sp.GetRequiredService<ILogger<QuasarexAccountService>>(),
        sp.GetRequiredService<ConnectionApprovalStore>(),
        sp.GetRequiredService<QuasarexDeviceApi>(),
        updates: sp.GetRequiredService<Guardian.Service.Quasarex.QuasarexUpdateCoordinator>(),
        protection: sp.GetRequiredService<ProtectionEnabledStore>(),
        outbox: sp.GetRequiredService<QuasarexEventOutbox>(),
        license: sp.GetRequiredService<ILicenseClient>(),
        coordinator: () => sp.GetRequiredService<ProtectionCoordinator>(),
        installId: installId)); // stable install identity
    // The generic host starts hosted services one after another in registration order. The account
    // service therefore starts before the bootstrap, sensor and monitor services registered below.
    builder.Services.AddHostedService(sp => sp.GetRequiredService<QuasarexAccountService>());
    // The approval broker and the hosted service are the same account-service instance.
    builder.Services.AddSingleton<IQuasarexApprovalBroker>(sp => sp.GetRequiredService<QuasarexAccountService>());
    builder.Services.AddSingleton<ExecutableHashCache>();
    builder.Services.AddSingleton<ProcessSnapshotProvider>();
    builder.Services.AddSingleton<RemoteToolMatcher>();
    builder.Services.AddSingleton<RemoteSessionStateEvaluator>();
    builder.Services.AddSingleton<KnownRemoteSessionDetector>();
    builder.Services.AddSingleton<GenericRemoteSessionDetector>();
    builder.Services.AddSingleton<IAccountSidResolver, WindowsAccountSidResolver>();
    builder.Services.AddSingleton<IWtsSessionProvider, WindowsWtsSessionProvider>();
    builder.Services.AddSingleton<ITcpEndpointProvider, WindowsTcpEndpointProvider>();
    builder.Services.AddSingleton<PostRemediationWatch>();
    builder.Services.AddSingleton<IPayloadRemediator, PayloadRemediator>();
    builder.Services.AddSingleton<PersistenceSecurityEventEmitter>();
    builder.Services.AddSingleton<IPersistenceSnapshotProvider, WindowsPersistenceSnapshotProvider>();
    builder.Services.AddSingleton<ProcessSecurityEventEmitter>();
    builder.Services.AddSingleton<RealtimeProcessStartHostedService>();
    // The process-start sensor interface and the hosted service registered further down resolve to
    // this same object. Whatever consumes IProcessStartSensor therefore talks to the running
    // service.
    builder.Services.AddSingleton<IProcessStartSensor>(sp => sp.GetRequiredService<RealtimeProcessStartHostedService>());
    builder.Services.AddSingleton<ProcessMonitorHostedService>();
    builder.Services.AddSingleton<IProcessMonitor>(sp => sp.GetRequiredService<ProcessMonitorHostedService>());
    // The bootstrap service starts ahead of the sensors and monitors registered after it, but
    // after the account service.
    builder.Services.AddHostedService<ServiceBootstrapHostedService>();
    builder.Services.AddHostedService(sp => sp.GetRequiredService<RealtimeProcessStartHostedService>());
    builder.Services.AddHostedService(sp => sp.GetRequiredService<ProcessMonitorHostedService>());
    builder.Services.AddHostedService<PersistenceMonitorHostedService>();
    builder.Services.AddHostedService<PostRemediationWatchHostedService>();
    builder.Services.AddHostedService<NamedPipeServerHostedService>();
    builder.Services.AddHostedService<AgentLifecycleHostedService>();
    // ── Release checks: poll for update + periodic profile refresh ─────────
    builder.Services.AddHostedService<UpdateCheckHostedService>();
    builder.Services.AddHostedService<CommercialSyncHostedService>();

    // Building the container validates nothing about the factory lambdas above. A missing
    // dependency inside one surfaces only when that service is first resolved.
    var host = builder.Build();
    // RunAsync returns only when the host stops, whether through the service control manager or a
    // console shutdown signal.
    await host.RunAsync();
}
catch (Exception ex)
{
    // The exception is logged and then rethrown, so the process still ends with the failure rather
    // than exiting as if it had succeeded.
    Log.Fatal(ex, "Guardian.Service terminated unexpectedly");
    throw;
}
finally
{
    // The flush runs on both normal shutdown and failure, so buffered entries written to the
    // shared log file are not lost.
    await Log.CloseAndFlushAsync();
}
