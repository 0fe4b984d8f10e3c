/*
 * Checks the risk engine built from the baseline intelligence bundle, and the correlation chain
 * builder that feeds it. The risk tests call Assess with signals, a remote session state, a
 * browser category and a trusted-helper flag, then compare the level, reason code and actions. The
 * chain tests build SecurityEvent sequences with Ev and let CorrelationChainBuilder link them
 * inside a fifteen-minute window. One of them then passes the resulting features back into Assess.
 * That covers the whole path from raw events, through links and features, to a Critical verdict.
 */
using Guardian.Core.Correlation;
using Guardian.Core.Events;
using Guardian.Core.Intelligence;
using Guardian.Core.Models;
using Guardian.Core.Risk;
using Xunit;

namespace Guardian.Tests.Core;

public sealed class RiskAndCorrelationTests
{
    /// <summary>
    /// Fixed reference instant. Every event and signal time is an offset from it, so the window
    /// checks do not depend on the clock.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Default user SID for Ev. The per-user theory overrides it to show that events of a different
    /// user are not chained.
    /// </summary>
    private const string Sid = "S-1-5-21-1";

    /// <summary>
    /// A new engine per call keeps the tests independent. All thresholds and rule order then come
    /// from the baseline bundle, whose correlation window the bundle test below pins at fifteen
    /// minutes.
    /// </summary>
    private static RiskEngine Engine() => RiskEngine.FromBundle(IntelligenceBundleSerializer.LoadBaseline());

    /// <summary>
    /// Uses the same instant for both event timestamps and sets the process id to 100 plus minute.
    /// So the event at minute 0 gets process id 100, which is the id the chain test sets as
    /// ParentProcessId.
    /// </summary>
    private static SecurityEvent Ev(string type, int minute, string? path = null, string? tool = null, string sid = Sid,
        string? signer = null, string? integrity = null) =>
        new(Guid.NewGuid(), type, Now.AddMinutes(minute), Now.AddMinutes(minute), "test", 0.9,
            ProcessId: 100 + minute, WindowsSessionId: 1, UserSid: sid, ExecutablePath: path, ToolId: tool,
            Signer: signer, IntegrityLevel: integrity);

    /// <summary>
    /// No signals, a confirmed session, a banking page and no trusted helper must select the
    /// financial rule and return exactly these four actions in this order.
    /// </summary>
    [Fact]
    public void Baseline_engine_rates_remote_control_during_banking_critical()
    {
        var result = Engine().Assess([], RemoteSessionState.SessionConfirmed, BrowserCategory.Banking, false, Now);
        Assert.Equal(RiskLevel.Critical, result.Level);
        Assert.Equal("REMOTE_FINANCIAL_UNKNOWN_HELPER", result.ReasonCode);
        Assert.Equal([RiskAction.InterruptRemoteAccess, RiskAction.ShowEmergencyWarning, RiskAction.RecordIncident,
            RiskAction.AlertGuardianIfAvailable], result.Actions);
    }

    /// <summary>
    /// Each row is one mix of inputs, and together they show the precedence. A trusted helper keeps
    /// a crypto page Critical but clears a general one. Scareware with a suspected session outranks
    /// plain full-screen scareware. An idle or merely installed tool on a financial page drops to
    /// Low.
    /// </summary>
    [Theory]
    [InlineData(RemoteSessionState.SessionConfirmed, BrowserCategory.Crypto, true, RiskLevel.Critical, "REMOTE_FINANCIAL_DURING_APPROVED_SESSION")]
    [InlineData(RemoteSessionState.SessionSuspected, BrowserCategory.ScarewareSuspect, false, RiskLevel.Critical, "SCAREWARE_DURING_REMOTE_SESSION")]
    [InlineData(RemoteSessionState.NotPresent, BrowserCategory.ScarewareSuspect, false, RiskLevel.High, "SCAREWARE_FULLSCREEN")]
    [InlineData(RemoteSessionState.SessionConfirmed, BrowserCategory.General, false, RiskLevel.High, "remote_session_unknown_helper")]
    [InlineData(RemoteSessionState.SessionConfirmed, BrowserCategory.General, true, RiskLevel.None, "clear")]
    [InlineData(RemoteSessionState.RunningIdle, BrowserCategory.Banking, false, RiskLevel.Low, "remote_tool_idle")]
    [InlineData(RemoteSessionState.Installed, BrowserCategory.WalletLimited, false, RiskLevel.Low, "financial_without_remote")]
    [InlineData(RemoteSessionState.NotPresent, BrowserCategory.Unknown, false, RiskLevel.None, "clear")]
    public void Rules_apply_in_priority_order(RemoteSessionState state, BrowserCategory category, bool trustedHelper,
        RiskLevel level, string reason)
    {
        var result = Engine().Assess([], state, category, trustedHelper, Now);
        Assert.Equal((level, reason), (result.Level, result.ReasonCode));
    }

    [Fact]
    public void Only_live_signals_inside_the_window_count()
    {
        // Each signal is stamped minutesAgo before Now and may carry an expiry time.
        RiskSignal Signal(SignalType type, int minutesAgo, DateTimeOffset? expires = null) =>
            new(type, Now.AddMinutes(-minutesAgo), "test", 0.9, null, expires);
        var engine = Engine();

        // Both signals are inside the window and unexpired, so together they give Critical even
        // though the state argument is NotPresent. Both are listed as contributing.
        var live = engine.Assess([Signal(SignalType.RemoteSessionSuspected, 1), Signal(SignalType.FinancialWebsiteObserved, 2)],
            RemoteSessionState.NotPresent, null, false, Now);
        Assert.Equal(RiskLevel.Critical, live.Level);
        Assert.Equal(2, live.ContributingSignals.Count);

        // The session signal is 16 minutes old, one past the 15-minute window, and the financial
        // signal expires exactly at Now. Neither counts, so the result is None with an empty
        // contributing list.
        var stale = engine.Assess([Signal(SignalType.RemoteSessionSuspected, 16), Signal(SignalType.FinancialWebsiteObserved, 2, Now)],
            RemoteSessionState.NotPresent, null, false, Now);
        Assert.Equal(RiskLevel.None, stale.Level);
        Assert.Empty(stale.ContributingSignals);
    }

    /// <summary>
    /// The rows trace the precedence. Persistence beats everything else. Elevation with an
    /// unexpected installer gives the elevated-install code, while elevation with a temp origin
    /// gives the payload chain. A temp origin alone gives new-payload execution.
    /// </summary>
    [Theory]
    [InlineData(true, true, false, false, "REMOTE_PERSISTENCE_CREATED")]
    [InlineData(false, true, false, true, "REMOTE_ELEVATED_INSTALL")]
    [InlineData(false, true, true, false, "REMOTE_PAYLOAD_CHAIN")]
    [InlineData(false, false, true, false, "REMOTE_NEW_PAYLOAD_EXECUTION")]
    public void Payload_reason_code_follows_precedence(bool persistence, bool elevation, bool temp, bool installer, string expected)
    {
        // Starting from Empty leaves every other feature at its default, so only these four flags
        // decide the code.
        var features = BehavioralChainFeatures.Empty with
        {
            HasPersistenceCreation = persistence, HasElevation = elevation,
            HasTempOrDownloadsOrigin = temp, HasUnexpectedInstaller = installer,
        };
        Assert.Equal(expected, RiskEngine.SelectRemotePayloadReasonCode(features));
    }

    /// <summary>
    /// The tool's display name replaces the generic wording only when the reason is the payload
    /// chain and a tool id is given. A null tool or any other reason returns the summary unchanged.
    /// </summary>
    [Theory]
    [InlineData("REMOTE_PAYLOAD_CHAIN", "anydesk", "AnyDesk introduced and executed a suspicious payload chain.")]
    [InlineData("REMOTE_PAYLOAD_CHAIN", null, "An unknown remote session introduced and executed a suspicious payload chain.")]
    [InlineData("clear", "anydesk", "An unknown remote session introduced and executed a suspicious payload chain.")]
    public void Known_tool_is_named_only_in_payload_summaries(string reason, string? tool, string expected) =>
        Assert.Equal(expected, RiskEngine.NameKnownRemoteTool(
            "An unknown remote session introduced and executed a suspicious payload chain.", reason, tool));

    [Fact]
    public void Chain_links_a_downloaded_payload_to_the_remote_session_and_scores_it_critical()
    {
        // A file in a Downloads folder, which the builder reports as a temp-or-downloads origin.
        const string payload = @"C:\Users\ann\Downloads\support.exe";
        // Session start at minute 0 (process id 100), creation of the file at minute 1, then a
        // High-integrity launch of that file at minute 2 whose parent is the session's process.
        SecurityEvent[] events =
        [
            Ev(SecurityEventTypes.RemoteSessionStarted, 0, tool: "anydesk"),
            Ev(SecurityEventTypes.ExecutableCreated, 1, payload),
            Ev(SecurityEventTypes.ProcessStarted, 2, payload, integrity: "High") with { ParentProcessId = 100 },
        ];
        var builder = new CorrelationChainBuilder(TimeSpan.FromMinutes(15));

        // Evaluated at minute 3 with no prior links, so all three events lie inside the window.
        var result = builder.Build(events, [], null, Now.AddMinutes(3));

        Assert.Contains(result.NewLinks, l => l.RelationType == "SameRemoteSession" && l.ToEventId == events[2].EventId);
        // Without the parent process id the launch gets no SameRemoteSession link, so that link
        // depends on parentage and not on timing.
        Assert.DoesNotContain(builder.Build([events[0], events[2] with { ParentProcessId = null }], [], null, Now.AddMinutes(3)).NewLinks,
            l => l.RelationType == "SameRemoteSession");
        // ExecutedFile runs from the creation event to the launch of the same path.
        Assert.Contains(result.NewLinks, l => l.RelationType == "ExecutedFile" && l.FromEventId == events[1].EventId);
        Assert.True(result.Features.MatchesRemotePayloadCriticalPath);
        Assert.True(result.Features.HasElevation && result.Features.HasTempOrDownloadsOrigin);
        // Passing the previous AllLinks back in as known links produces no new links, so repeated
        // builds over the same events do not duplicate them.
        Assert.Empty(builder.Build(events, result.AllLinks, null, Now.AddMinutes(3)).NewLinks);

        // The state is NotPresent and there are no signals or category, so the Critical verdict
        // here comes from the chain features passed to this Assess overload.
        var risk = Engine().Assess([], RemoteSessionState.NotPresent, null, false, result.Features, Now.AddMinutes(3));
        // Elevation plus an unexpected installer ranks above the payload chain, as the precedence
        // theory shows.
        Assert.Equal((RiskLevel.Critical, "REMOTE_ELEVATED_INSTALL"), (risk.Level, risk.ReasonCode));
        Assert.Equal("support.exe", result.Features.UnexpectedInstallerFileName);
    }

    [Theory]
    [InlineData("S-1-5-21-2", 1)]
    [InlineData(Sid, 20)]
    public void Events_of_another_user_or_outside_the_window_are_not_chained(string payloadSid, int payloadMinute)
    {
        // One row gives the payload a different user's SID at minute 1. The other keeps the same
        // user but places it twenty minutes after the session start, beyond the fifteen-minute
        // window.
        SecurityEvent[] events =
        [
            Ev(SecurityEventTypes.RemoteSessionStarted, 0, tool: "anydesk"),
            Ev(SecurityEventTypes.UnsignedExecutableLaunched, payloadMinute, @"C:\Users\ann\Downloads\x.exe", sid: payloadSid),
        ];
        var result = new CorrelationChainBuilder(TimeSpan.FromMinutes(15)).Build(events, [], null, Now.AddMinutes(2));
        Assert.DoesNotContain(result.NewLinks, l => l.RelationType is "SameRemoteSession" or "CausallyAssociated");
        Assert.False(result.Features.MatchesRemotePayloadCriticalPath);
    }

    /// <summary>
    /// A system path counts as payload when its signer is wrong, and a system name counts as
    /// payload when it sits in a download folder. The product's own updater path and a WinSxS
    /// servicing process are excluded even with no signer.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Windows\System32\svchost.exe", "Microsoft Windows", false)]
    [InlineData(@"C:\Windows\System32\svchost.exe", "Evil Corp", true)]
    [InlineData(@"C:\Users\ann\Downloads\svchost.exe", "Microsoft Windows", true)]
    [InlineData(@"C:\Program Files\QuasaRex\Guardian\Guardian.Updater.exe", null, false)]
    [InlineData(@"C:\Windows\WinSxS\amd64_x\TiWorker.exe", null, false)]
    public void Platform_and_own_setup_processes_are_not_payload(string path, string? signer, bool payload)
    {
        SecurityEvent[] events = [Ev(SecurityEventTypes.ElevatedProcessStarted, 1, path, signer: signer)];
        // With liveRemoteSessionActive set, a lone elevated launch is judged without any session
        // event. Newly introduced payload, elevation and the critical path all follow the same
        // expected flag.
        var features = new CorrelationChainBuilder().Build(events, [], null, Now.AddMinutes(2), liveRemoteSessionActive: true).Features;
        Assert.Equal((payload, payload), (features.HasNewlyIntroducedPayload, features.HasElevation));
        Assert.Equal(payload, features.MatchesRemotePayloadCriticalPath);
    }
}
