/*
 * Tests AppSession against StandInPipeServer. One refresh gathers the status, device link, licence
 * and family-device replies into the home model and the session fields. An unreachable service
 * gives the NotSure status. Protection history and an incident story are read back, and the
 * request payloads the desktop sends are checked.
 */
using Guardian.Core.Demo;
using Guardian.Core.Ipc;
using Guardian.Core.Presentation;
using Guardian.Core.Story;
using Guardian.Desktop.Services;
using Guardian.Desktop.ViewModels;
using Xunit;

namespace Guardian.Tests.Ui;

public sealed class DesktopTests
{
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    [Fact]
    public async Task AppSession_builds_the_home_model_from_status_link_licence_and_family_answers()
    {
        await using var server = new StandInPipeServer();
        server.Replies[IpcMessageType.Status] = new StatusSnapshotPayload("pc-1", "Protected", "Low", "AnyDesk idle", null, Now, ProtectionEnabled: true);
        // The link's account name and phone become the guardian contact the session exposes.
        server.Replies[IpcMessageType.GetDeviceLinkStatus] = new DeviceLinkStatusPayload(true, null!, "pc-1", "Ana Lopez", "ana@example.com", "Family", "1.2.0", AccountPhone: "+1 555 0100");
        server.Replies[IpcMessageType.LicenseStatus] = new LicenseStatusPayload("Active", "acct-1", "pc-1", "Family", 5, null, null, false);
        server.Replies[IpcMessageType.FamilyDevicesSnapshot] = new FamilyDevicesSnapshotPayload("acct-1", "Family", 5, "Active", Now,
            [new FamilyDeviceIpcItem("pc-1", "Den", "Protected", Now, "1.2.0", true), new FamilyDeviceIpcItem("pc-2", "Laptop", "SetupRequired", Now.AddDays(-3), "1.1.0", false)]);
        await using var ipc = new GuardianIpcClient(server.Client(IpcProtocol.ClientIdDesktop, IpcClientRole.Desktop));
        var session = new AppSession();

        await session.RefreshFromServiceAsync(ipc);
        var home = session.BuildHome();

        Assert.Equal(CustomerProtectionStatus.Protected, home.Status);
        Assert.Equal(CustomerStatusMapper.Headline(CustomerProtectionStatus.Protected), home.Headline);
        // The only "AnyDesk" in the replies is in the status summary "AnyDesk idle".
        Assert.Equal(("Ana Lopez", "+1 555 0100", "AnyDesk"), (session.GuardianContactName, session.GuardianContactPhone, session.DetectedRemoteTool));
        Assert.Equal(("Family", 5, "Active"), (session.PlanName, session.DeviceLimit, session.LicensePhase));
        // Den is labelled "(This PC)", and only the laptop, which is in SetupRequired and was last
        // seen three days ago, is expected to need attention.
        Assert.Equal([("Den (This PC)", false), ("Laptop", true)], session.FamilyDevices.Select(d => (d.Name, d.NeedsAttention)));
        Assert.Equal(IpcClientRole.Desktop, server.Received.First().DeserializePayload<ClientAuthenticatePayload>()!.Role);
    }

    [Fact]
    public async Task Unreachable_service_shows_not_sure()
    {
        var session = new AppSession();
        await using var ipc = new GuardianIpcClient(new IpcPipeClient(IpcProtocol.ClientIdDesktop, IpcClientRole.Desktop,
            "guardian-missing-" + Guid.NewGuid().ToString("N"), "missing.token", TimeSpan.FromMilliseconds(300)));

        // Refreshing must not throw when the pipe is missing. The session falls back to the
        // NotSure status instead.
        await session.RefreshStatusAsync(ipc);

        Assert.Equal(CustomerProtectionStatus.NotSure, session.BuildHome().Status);
    }

    [Fact]
    public async Task Desktop_reads_protection_history_and_an_incident_story()
    {
        await using var server = new StandInPipeServer();
        var story = ProductDemoScenario.BuildStoppedRemoteAccessStory(Now);
        // The second item's outcome string is not a known outcome, so it is expected to read as
        // StoryOutcome.Unknown. Only the first item counts as an incident in Activity.
        server.Replies[IpcMessageType.RequestProtectionHistory] = new ProtectionHistoryListPayload(Now,
            [new ProtectionHistoryIpcItem(story.IncidentId, story.DecisionId, Now, "", "Remote access stopped", "Guardian ended it", "Stopped", "Interrupted"),
             new ProtectionHistoryIpcItem(Guid.NewGuid(), Guid.NewGuid(), Now, "Today", "Noticed", "", "Noted", "later-version-outcome")]);
        server.Replies[IpcMessageType.RequestIncidentStory] = story;
        await using var ipc = new GuardianIpcClient(server.Client(IpcProtocol.ClientIdDesktop, IpcClientRole.Desktop));
        var session = new AppSession();

        await session.RefreshProtectionHistoryAsync(ipc);
        var fetched = await ipc.GetIncidentStoryAsync(story.IncidentId, story.DecisionId);

        Assert.Equal(ProtectionHistoryAvailability.Available, session.ProtectionHistoryAvailability);
        Assert.Equal([StoryOutcome.Interrupted, StoryOutcome.Unknown], session.ProtectionHistory.Select(h => h.Outcome));
        Assert.Equal([true, false], session.Activity.Select(a => a.IsIncident));
        // The desktop asks for at most 20 history items.
        Assert.Equal(20, server.Received.Single(e => e.MessageType == IpcMessageType.RequestProtectionHistory).DeserializePayload<ProtectionHistoryRequestPayload>()!.Limit);
        Assert.Equal(new IncidentStoryRequestPayload(story.IncidentId, story.DecisionId), server.Received.Last().DeserializePayload<IncidentStoryRequestPayload>());
        // The story round-trips through the pipe with its decision, its outcome and its number of
        // beats unchanged.
        Assert.Equal((story.DecisionId, story.Outcome, story.Beats.Count), (fetched!.DecisionId, fetched.Outcome, fetched.Beats.Count));
    }
}
