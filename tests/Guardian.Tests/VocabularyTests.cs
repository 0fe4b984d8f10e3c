/*
 * Checks that names shared between parts agree. With the baseline intelligence bundle, the signals
 * the coordinator builds must drive RiskEngine to the expected level, actions and reason code.
 * Trust grants must match as the expected kind. Message types must serialize to their camelCase
 * wire names and be allowed for their sender, and licence phases must survive an IPC reply as
 * text.
 */
using System.Text.Json;
using Guardian.Core.Intelligence;
using Guardian.Core.Ipc;
using Guardian.Core.Licensing;
using Guardian.Core.Models;
using Guardian.Core.Risk;
using Guardian.Core.Trust;
using Xunit;

namespace Guardian.Tests;

public sealed class VocabularyTests
{
    /// <summary>
    /// A fixed instant keeps the signal times and the grant's validity window deterministic.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData(RemoteSessionState.RemoteSessionActive)]
    [InlineData(RemoteSessionState.RemoteControlActive)]
    public void Untrusted_session_on_a_banking_page_yields_the_actions_the_coordinator_acts_on(RemoteSessionState state)
    {
        // The coordinator's signals for an untrusted session during financial browsing.
        var result = RiskEngine.FromBundle(IntelligenceBundleSerializer.LoadBaseline()).Assess(
            [new RiskSignal(SignalType.UnknownHelper, Now, "session-trust", 0.8, null, null),
             new RiskSignal(SignalType.FinancialWebsiteObserved, Now, "browser", 0.9, null, Now.AddMinutes(10))],
            state, BrowserCategory.Banking, false, Now);

        // An unknown helper plus a financial site seen now and expiring ten minutes later, on a
        // banking page, must reach at least High in either remote state.
        Assert.True(result.Level >= RiskLevel.High);
        Assert.Contains(RiskAction.InterruptRemoteAccess, result.Actions);
        Assert.Contains(RiskAction.ShowEmergencyWarning, result.Actions);
    }

    [Fact]
    public void Trusted_helper_grant_is_recognised_by_the_kinds_the_coordinator_tests()
    {
        // The grant is valid from a minute before Now to an hour after it, and it carries the
        // tool, id, IP and SID passed below.
        var grant = new TrustedSessionIdentity("t1", "anydesk", "unknown", "123456789", "203.0.113.5", "S-1-5-21-1",
            Now.AddMinutes(-1), Now.AddHours(1));
        var kind = SessionTrustMatcher.EvaluateGrantKind([grant], "anydesk", "path:c:\\a.exe", "123456789",
            "203.0.113.5", "S-1-5-21-1", Now);
        Assert.Equal(TrustGrantKind.TrustedSupportSession, kind);

        // The coordinator writes the kind's name into the signal metadata the engine reads.
        var result = RiskEngine.FromBundle(IntelligenceBundleSerializer.LoadBaseline()).Assess(
            [new RiskSignal(SignalType.TrustedHelperConfirmed, Now, "session-trust", 0.95,
                new Dictionary<string, string> { ["trustGrantKind"] = kind.ToString()! }, null)],
            RemoteSessionState.SessionConfirmed, BrowserCategory.Banking, false, Now);
        // The kind travels as its enum name in the trustGrantKind metadata, and with it the engine
        // treats the banking visit as one during an approved session.
        Assert.Equal("REMOTE_FINANCIAL_DURING_APPROVED_SESSION", result.ReasonCode);
    }

    [Theory]
    [InlineData(IpcMessageType.Status, IpcClientRole.Agent, "status")]
    [InlineData(IpcMessageType.PollPendingAlert, IpcClientRole.Agent, "pollPendingAlert")]
    [InlineData(IpcMessageType.RequestIncidentStory, IpcClientRole.Desktop, "requestIncidentStory")]
    [InlineData(IpcMessageType.RequestProtectionHistory, IpcClientRole.Desktop, "requestProtectionHistory")]
    [InlineData(IpcMessageType.ListTrustedHelpers, IpcClientRole.Desktop, "listTrustedHelpers")]
    [InlineData(IpcMessageType.GetConnectionApprovalSnapshot, IpcClientRole.Desktop, "getConnectionApprovalSnapshot")]
    [InlineData(IpcMessageType.PreviewDeviceTransfer, IpcClientRole.Desktop, "previewDeviceTransfer")]
    [InlineData(IpcMessageType.ExecuteDeviceTransfer, IpcClientRole.Desktop, "executeDeviceTransfer")]
    [InlineData(IpcMessageType.GetDeviceLinkStatus, IpcClientRole.Desktop, "getDeviceLinkStatus")]
    [InlineData(IpcMessageType.BrowserSignalReport, IpcClientRole.NativeHost, "browserSignalReport")]
    public void Renamed_message_types_round_trip_and_are_allowed_for_their_sender(IpcMessageType type, IpcClientRole role, string wireName)
    {
        // An empty payload is enough, since only the envelope's message type is checked.
        var json = JsonSerializer.Serialize(IpcEnvelope.Create(type, new { }), IpcSerializer.Options);
        var back = JsonSerializer.Deserialize<IpcEnvelope>(json, IpcSerializer.Options)!;

        // The wire name must appear exactly as "messageType":"<name>" in the JSON, and
        // deserializing must map it back to the same enum value.
        Assert.Contains($"\"messageType\":\"{wireName}\"", json);
        Assert.Equal(type, back.MessageType);
        Assert.True(IpcAuthPolicy.IsAuthorized(role, back.MessageType));
    }

    [Theory]
    [InlineData(LicenseLeasePhase.Missing)]
    [InlineData(LicenseLeasePhase.Valid)]
    [InlineData(LicenseLeasePhase.InGrace)]
    [InlineData(LicenseLeasePhase.Expired)]
    [InlineData(LicenseLeasePhase.Invalid)]
    public void Licence_phase_written_to_an_ipc_reply_reads_back_as_the_same_phase(LicenseLeasePhase phase)
    {
        // The phase is sent as its enum name, and Enum.Parse must turn it back into the same value
        // for every phase.
        var reply = IpcEnvelope.Create(IpcMessageType.LicenseStatus,
            new LicenseStatusPayload(phase.ToString(), "a", "d", "Family", 3, null, null, false));
        var json = JsonSerializer.Serialize(reply, IpcSerializer.Options);
        var payload = JsonSerializer.Deserialize<IpcEnvelope>(json, IpcSerializer.Options)!.DeserializePayload<LicenseStatusPayload>()!;

        Assert.Equal(phase, Enum.Parse<LicenseLeasePhase>(payload.Phase));
    }
}
