/*
 * Drives the remote-session intervention layer against a fake process table. The selector picks a
 * tool-specific controller or falls back to the generic one. Each controller stops a running
 * session and records a restart lock, and that lock kills a respawned copy of the process until
 * the session is restored. Build gives all five controllers the same fake process table and lock
 * store, which is what lets the selector enforce locks that individual controllers created.
 */
using Guardian.Core.Abstractions;
using Guardian.Core.Intelligence;
using Guardian.Core.Models;
using Guardian.Service.Intervention;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Guardian.Tests.Service;

public sealed class InterventionTests
{
    private static (RemoteSessionControllerSelector Selector, FakeSessionProcessOperations Processes, RestartLockStore Locks) Build()
    {
        var bundle = IntelligenceBundleSerializer.LoadBaseline();
        var processes = new FakeSessionProcessOperations();
        var locks = new RestartLockStore();
        IRemoteSessionController[] controllers =
        [
            new AnyDeskController(bundle, processes, locks, NullLogger<AnyDeskController>.Instance),
            new TeamViewerController(bundle, processes, locks, NullLogger<TeamViewerController>.Instance),
            new RemoteUtilitiesController(bundle, processes, locks, NullLogger<RemoteUtilitiesController>.Instance),
            new ScreenConnectController(bundle, processes, locks, NullLogger<ScreenConnectController>.Instance),
            new GenericProcessController(processes, locks, NullLogger<GenericProcessController>.Instance)
        ];
        // The generic controller sits last in the array and is the expected result for unknown or
        // null tool ids; " TeamViewer " still resolves to its dedicated controller despite the
        // padding and capitals.
        return (new RemoteSessionControllerSelector(controllers), processes, locks);
    }

    [Theory]
    [InlineData("anydesk", typeof(AnyDeskController))]
    [InlineData(" TeamViewer ", typeof(TeamViewerController))]
    [InlineData("remoteutilities", typeof(RemoteUtilitiesController))]
    [InlineData("screenconnect", typeof(ScreenConnectController))]
    [InlineData("rustdesk", typeof(GenericProcessController))]
    [InlineData(null, typeof(GenericProcessController))]
    public void Selector_resolves_a_dedicated_controller_or_the_generic_one(string? toolId, Type expected) =>
        Assert.IsType(expected, Build().Selector.Resolve(toolId));

    [Theory]
    [InlineData("anydesk", "AnyDesk.exe")]
    [InlineData("teamviewer", "TeamViewer.exe")]
    [InlineData("remoteutilities", "rfusclient.exe")]
    [InlineData("screenconnect", "ScreenConnect.WindowsClient.exe")]
    [InlineData("generic", "unknownhost.exe")]
    public async Task Controller_interrupts_the_session_and_its_restart_lock_kills_a_respawn_until_restored(string toolId, string name)
    {
        var (selector, processes, locks) = Build();
        var controller = selector.Resolve(toolId);
        var incident = Guid.NewGuid();
        var path = @"C:\Users\a\Downloads\" + name;
        // With no process running, the dedicated controllers report NotAttempted, while the
        // generic controller, which has no bound targets at this point, reports Failed.
        Assert.Equal(toolId == "generic" ? InterventionOutcome.Failed : InterventionOutcome.NotAttempted, await controller.InterruptAsync(incident, default));

        // The generic controller is handed this exact process as its target, with name-based
        // restart locking allowed; the dedicated controllers are given nothing and still find the
        // process in the shared table.
        var session = processes.Add(name, path, DateTimeOffset.UtcNow, 1, "ab12");
        (controller as GenericProcessController)?.BindInstanceTargets(
            [new InterventionTarget(session.ProcessId, session.CreationTime, path, 1, "ab12", null, name)], allowNameRestartLock: true);
        Assert.Equal(InterventionOutcome.Succeeded, await controller.InterruptAsync(incident, default));
        Assert.Empty(processes.ListProcesses());
        await controller.PreventImmediateRestartAsync(incident, default);

        // Interrupt followed by PreventImmediateRestartAsync leaves exactly one active lock; a
        // respawn with the same name, path and values is then killed by a single enforcement pass,
        // which returns 1 and empties the table again.
        Assert.Single(locks.GetActiveLocks());
        processes.Respawn(name, path, "ab12");
        Assert.Equal(1, selector.EnforceAllRestartLocks());
        Assert.Empty(processes.ListProcesses());
        // Once the session is restored the lock no longer applies, so the same respawn survives
        // and enforcement returns 0.
        Assert.True(await controller.RestoreIfAuthorizedAsync(incident, default));
        processes.Respawn(name, path, "ab12");
        Assert.Equal(0, selector.EnforceAllRestartLocks());
    }
}
