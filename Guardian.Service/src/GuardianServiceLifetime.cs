using System.Runtime.Versioning;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Options;

namespace Guardian.Service;

/// <summary>
/// The service control manager lifetime; a stop or system shutdown first marks
/// <see cref="WindowsPowerState"/> shutting down, then runs the base behaviour.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class GuardianServiceLifetime : WindowsServiceLifetime
{
    public GuardianServiceLifetime(
        IHostEnvironment environment,
        IHostApplicationLifetime applicationLifetime,
        ILoggerFactory loggerFactory,
        IOptions<HostOptions> optionsAccessor,
        IOptions<WindowsServiceLifetimeOptions> windowsServiceOptionsAccessor)
        : base(environment, applicationLifetime, loggerFactory, optionsAccessor, windowsServiceOptionsAccessor)
    {
    }

    protected override void OnStop()
    {
        WindowsPowerState.MarkShuttingDown();
        base.OnStop();
    }

    protected override void OnShutdown()
    {
        WindowsPowerState.MarkShuttingDown();
        base.OnShutdown();
    }
}
