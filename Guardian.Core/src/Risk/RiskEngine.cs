/*
 * Turns a batch of risk signals, together with session, browser and helper context, into one
 * RiskAssessment holding a level, actions, contributing signals, a reason code and a summary.
 * Assess filters the signals to a time window and derives a few boolean conditions from them. It
 * then tests ordered rules where the first match wins, from critical remote-plus-financial
 * combinations down to "clear". The configuration sits behind a lock so ReplaceFromBundle can swap
 * it while assessments run. Static helpers build escalated assessments after failed interventions,
 * choose payload reason codes from chain features, and rewrite payload summaries to name a known
 * remote tool.
 */
using Guardian.Core.Correlation;
using Guardian.Core.Intelligence;
using Guardian.Core.Models;

namespace Guardian.Core.Risk;

/// <summary>
/// Central risk decision engine. Must not throw on weak signals. Must be deterministic and testable.
/// </summary>
public sealed class RiskEngine
{
    /// <summary>
    /// Replaced as a whole by ReplaceFromBundle, and read under _configGate in Assess.
    /// </summary>
    private RiskConfiguration _config;
    /// <summary>
    /// Case-insensitive copy of the configured FinancialCategories, rebuilt whenever _config is
    /// set, so category names match regardless of case.
    /// </summary>
    private HashSet<string> _financialCategories;
    private readonly object _configGate = new();

    public RiskEngine(RiskConfiguration? config = null)
    {
        _config = config ?? new RiskConfiguration();
        _financialCategories = new HashSet<string>(_config.FinancialCategories, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null bundle.Risk reaches the constructor as null and falls back to the default
    /// configuration.
    /// </summary>
    public static RiskEngine FromBundle(IntelligenceBundle bundle) => new(bundle.Risk);

    public void ReplaceFromBundle(IntelligenceBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        lock (_configGate)
        {
            // A bundle without risk settings resets to the defaults rather than keeping the
            // previous configuration. Both fields are replaced inside the same lock.
            _config = bundle.Risk ?? new RiskConfiguration();
            _financialCategories = new HashSet<string>(_config.FinancialCategories, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Shared action set attached to every Critical assessment that Assess produces.
    /// </summary>
    private static readonly RiskAction[] CriticalActions =
    {
        RiskAction.InterruptRemoteAccess,
        RiskAction.ShowEmergencyWarning,
        RiskAction.RecordIncident,
        RiskAction.AlertGuardianIfAvailable,
    };

    /// <summary>
    /// Overload without behavioral correlation, so the remote-payload rule can never fire from it.
    /// </summary>
    public RiskAssessment Assess(
        IEnumerable<RiskSignal> signals,
        RemoteSessionState sessionState,
        BrowserCategory? browserCategory,
        bool positivelyIdentifiedTrustedHelper,
        DateTimeOffset? now = null,
        bool connectionGateOpen = false)
        => Assess(
            signals,
            sessionState,
            browserCategory,
            positivelyIdentifiedTrustedHelper,
            correlation: null,
            now,
            connectionGateOpen);

    /// <param name="connectionGateOpen">
    /// True when a remote tool legitimately holds a live control channel (explicit approval path).
    /// It only clears the implied unknown-helper condition; it does not lower any critical outcome.
    /// </param>
    public RiskAssessment Assess(
        IEnumerable<RiskSignal> signals,
        RemoteSessionState sessionState,
        BrowserCategory? browserCategory,
        bool positivelyIdentifiedTrustedHelper,
        BehavioralChainFeatures? correlation,
        DateTimeOffset? now = null,
        bool connectionGateOpen = false)
    {
        // Copying the reference under the lock lets the rest of the call use one configuration
        // even if ReplaceFromBundle runs at the same time.
        RiskConfiguration config;
        lock (_configGate)
        {
            config = _config;
        }

        // Passing now makes results reproducible; otherwise the current UTC time drives both the
        // activity check and the window check.
        var at = now ?? DateTimeOffset.UtcNow;
        var signalWindowStart = at - config.SignalCorrelationWindow;

        // Keeps signals that are still active at the assessment time and no older than
        // SignalCorrelationWindow, newest first. With a 10-minute window, a signal stamped 11
        // minutes before now is dropped.
        var signalList = signals
            .Where(s => s.IsActive(at) && s.Timestamp >= signalWindowStart)
            .OrderByDescending(s => s.Timestamp)
            .ToList();

        var financialActive = IsFinancialCategory(browserCategory)
            || signalList.Any(s => IsFinancialSignal(s));

        // Compares the enum's numeric value with the configured threshold, so states at or above
        // it count as remote. Process-observed or suspected-session signals count whatever the
        // state is.
        var remoteSessionActive = (int)sessionState >= config.MinimumSessionStateForCritical
            || signalList.Any(s => s.Type is SignalType.SessionProcessObserved or SignalType.RemoteSessionSuspected);

        // The unknown helper is implied whenever nothing identifies the helper: the gate is
        // closed, there is no positive identification, and no TrustedHelperConfirmed signal of any
        // grant kind is present. An explicit UnknownHelper signal sets it regardless.
        var unknownHelperPresent = signalList.Any(s => s.Type == SignalType.UnknownHelper)
            || (!connectionGateOpen
                && !positivelyIdentifiedTrustedHelper
                && !signalList.Any(s => s.Type == SignalType.TrustedHelperConfirmed));

        // Stricter than the implied check above: a TrustedHelperConfirmed signal counts here only
        // when IsTrustedSupportSessionSignal accepts its grant kind.
        var trustedHelperOk = positivelyIdentifiedTrustedHelper
            || signalList.Any(IsTrustedSupportSessionSignal);

        // Set only by an explicit signal, never implied, so an absent helper identity alone does
        // not lower the financial rule's confidence.
        var unknownHelperSignal = signalList.Any(s => s.Type == SignalType.UnknownHelper);
        var scarewarePresent = browserCategory == BrowserCategory.ScarewareSuspect
            || signalList.Any(s => s.Type == SignalType.ScarewareDetected);
        var blockedSitePresent = signalList.Any(s => s.Type == SignalType.SuspiciousPageDetected);

        // Rules run in order and the first match returns, so a remote financial session is
        // Critical even with a trusted helper. Confidence changes only the reason code and
        // summary.
        if (remoteSessionActive && financialActive)
        {
            var highConfidence = trustedHelperOk && !unknownHelperSignal;
            return new RiskAssessment(
                RiskLevel.Critical,
                CriticalActions,
                signalList,
                highConfidence ? "REMOTE_FINANCIAL_DURING_APPROVED_SESSION" : "REMOTE_FINANCIAL_UNKNOWN_HELPER",
                highConfidence
                    ? "A remote session is active while a financial website is in use."
                    : "Someone may be controlling this computer while a financial website is in use.");
        }

        // When both are present, scareware takes precedence over a blocked site in choosing the
        // reason code and text.
        if (remoteSessionActive && (scarewarePresent || blockedSitePresent))
        {
            return new RiskAssessment(
                RiskLevel.Critical,
                CriticalActions,
                signalList,
                scarewarePresent ? "SCAREWARE_DURING_REMOTE_SESSION" : "BLOCKED_SITE_DURING_REMOTE_SESSION",
                scarewarePresent
                    ? "A full-screen fake security warning appeared during a remote session."
                    : "A blocked website was opened during a remote session.");
        }

        // Reached only when neither remote combination above matched. The chain features then pick
        // the specific payload reason code.
        if (correlation is not null && correlation.MatchesRemotePayloadCriticalPath)
        {
            var payloadReason = SelectRemotePayloadReasonCode(correlation);
            return new RiskAssessment(
                RiskLevel.Critical,
                CriticalActions,
                signalList,
                payloadReason,
                HumanSummaryForRemotePayload(payloadReason));
        }

        // Without a remote-plus-scareware match, scareware is High rather than Critical, and it
        // leaves out interrupting remote access.
        if (scarewarePresent)
        {
            return new RiskAssessment(
                RiskLevel.High,
                new[]
                {
                    RiskAction.ShowEmergencyWarning,
                    RiskAction.RecordIncident,
                    RiskAction.AlertGuardianIfAvailable,
                },
                signalList,
                "SCAREWARE_FULLSCREEN",
                "A full-screen page looks like a fake security warning.");
        }

        // Only records an incident. This is the only rule that connectionGateOpen can affect,
        // through unknownHelperPresent.
        if (remoteSessionActive && unknownHelperPresent)
        {
            return new RiskAssessment(
                RiskLevel.High,
                new[] { RiskAction.RecordIncident },
                signalList,
                "remote_session_unknown_helper",
                "A remote session looks active with an unknown helper.");
        }

        // Tests the raw state rather than remoteSessionActive, and is reached only when no earlier
        // rule matched.
        if (sessionState == RemoteSessionState.RunningIdle)
        {
            return new RiskAssessment(
                RiskLevel.Low,
                new[] { RiskAction.None },
                signalList,
                "remote_tool_idle",
                "A remote-support tool is installed or idle. No active high-risk session detected.");
        }

        // Financial activity during a remote session already returned Critical above, so in
        // practice this branch covers financial browsing alone.
        if (financialActive && !remoteSessionActive)
        {
            return new RiskAssessment(
                RiskLevel.Low,
                new[] { RiskAction.None },
                signalList,
                "financial_without_remote",
                "Financial browsing observed without a suspected remote session.");
        }

        // Fallback when no rule matched. The filtered signals are still attached as contributing
        // signals.
        return new RiskAssessment(
            RiskLevel.None,
            new[] { RiskAction.None },
            signalList,
            "clear",
            "No dangerous activity detected.");
    }

    /// <summary>
    /// Always Critical whatever the prior level was. It keeps the prior's contributing signals and
    /// adds retry and escalation actions.
    /// </summary>
    public static RiskAssessment ForInterventionFailure(RiskAssessment prior) =>
        new(
            RiskLevel.Critical,
            new[]
            {
                RiskAction.ShowEmergencyWarning,
                RiskAction.RecordIncident,
                RiskAction.RetryInterrupt,
                RiskAction.EscalateInterventionFailure,
                RiskAction.AlertGuardianIfAvailable,
            },
            prior.ContributingSignals,
            "intervention_failed",
            "Guardian could not stop remote access. Stay on this screen and call your Trusted Guardian.");

    /// <summary>
    /// Same level and actions as ForInterventionFailure; only the reason code and summary differ.
    /// </summary>
    public static RiskAssessment ForInterventionPartial(RiskAssessment prior) =>
        new(
            RiskLevel.Critical,
            new[]
            {
                RiskAction.ShowEmergencyWarning,
                RiskAction.RecordIncident,
                RiskAction.RetryInterrupt,
                RiskAction.EscalateInterventionFailure,
                RiskAction.AlertGuardianIfAvailable,
            },
            prior.ContributingSignals,
            "intervention_partial",
            "Guardian interrupted some remote-access processes, but remote control may still be active. Stay on this screen.");

    /// <summary>
    /// Specific patterns take priority: persistence first, then elevation together with an
    /// unexpected installer, then a count of introduction flags.
    /// </summary>
    public static string SelectRemotePayloadReasonCode(BehavioralChainFeatures features)
    {
        if (features.HasPersistenceCreation)
        {
            return "REMOTE_PERSISTENCE_CREATED";
        }

        if (features.HasElevation && features.HasUnexpectedInstaller)
        {
            return "REMOTE_ELEVATED_INSTALL";
        }

        // For example, elevation plus a temp or downloads origin without an installer counts 2 and
        // yields REMOTE_PAYLOAD_CHAIN. A single flag, or none, yields
        // REMOTE_NEW_PAYLOAD_EXECUTION.
        var introduction = (features.HasElevation ? 1 : 0)
            + (features.HasTempOrDownloadsOrigin ? 1 : 0)
            + (features.HasSuspiciousScriptHost ? 1 : 0)
            + (features.HasUnknownOrPoorSigner ? 1 : 0)
            + (features.HasUnexpectedInstaller ? 1 : 0);
        if (introduction >= 2)
        {
            return "REMOTE_PAYLOAD_CHAIN";
        }

        return "REMOTE_NEW_PAYLOAD_EXECUTION";
    }

    /// <summary>
    /// Every text here begins with "An unknown remote session", the phrase NameKnownRemoteTool
    /// replaces. Any other code, including null, gets the generic payload text.
    /// </summary>
    static string? HumanSummaryForRemotePayload(string? reasonCode) => reasonCode switch
    {
        "REMOTE_ELEVATED_INSTALL" =>
            "An unknown remote session launched an elevated installer. Remote access should be interrupted.",
        "REMOTE_PERSISTENCE_CREATED" =>
            "An unknown remote session created persistence. Remote access should be interrupted.",
        "REMOTE_PAYLOAD_CHAIN" =>
            "An unknown remote session introduced and executed a suspicious payload chain.",
        _ => "An unknown remote session introduced and executed a new payload.",
    };

    /// <summary>
    /// Appends remote-tool name to a summary when payload reason codes apply and a non-unknown stable id exists.
    /// </summary>
    public static string? NameKnownRemoteTool(string? summary, string? reasonCode, string? toolId)
    {
        // Null or blank summaries are returned unchanged.
        if (string.IsNullOrWhiteSpace(summary))
        {
            return summary;
        }

        // Only the four payload reason codes are rewritten, and they are matched exactly and
        // case-sensitively.
        var isPayload =
            reasonCode == "REMOTE_PAYLOAD_CHAIN"
            || reasonCode == "REMOTE_NEW_PAYLOAD_EXECUTION"
            || reasonCode == "REMOTE_ELEVATED_INSTALL"
            || reasonCode == "REMOTE_PERSISTENCE_CREATED";
        if (!isPayload)
        {
            return summary;
        }

        var display = RemoteToolApiNames.DisplayName(toolId);
        // A display name equal to the unknown-tool text, ignoring case, leaves the generic wording
        // in place.
        if (string.Equals(display, "Unknown remote tool", StringComparison.OrdinalIgnoreCase))
        {
            return summary;
        }

        // This replace is case-sensitive. With display name "ToolX", "An unknown remote session
        // created persistence." becomes "ToolX created persistence."; a summary without the phrase
        // comes back as is.
        return summary.Replace(
            "An unknown remote session",
            display,
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Matches the fixed financial categories first. Otherwise it checks the configured names
    /// against the enum value's name, ignoring case.
    /// </summary>
    private bool IsFinancialCategory(BrowserCategory? category) =>
        category is BrowserCategory.FinancialNormal
            or BrowserCategory.CryptoLimited
            or BrowserCategory.BankingLimited
            or BrowserCategory.PaymentLimited
            or BrowserCategory.WalletLimited
            || (category is not null && _financialCategories.Contains(category.ToString()!));

    /// <summary>
    /// True when a Trusted Helper signal represents confirmed remote support.
    /// </summary>
    private static bool IsTrustedSupportSessionSignal(RiskSignal signal)
    {
        if (signal.Type != SignalType.TrustedHelperConfirmed)
        {
            return false;
        }

        // A signal with no metadata, or with a missing or blank trustGrantKind, counts as trusted
        // support; only an explicit, different kind is rejected.
        if (signal.Metadata is null)
        {
            return true;
        }

        if (!signal.Metadata.TryGetValue("trustGrantKind", out var kind) || string.IsNullOrWhiteSpace(kind))
        {
            return true;
        }

        return string.Equals(kind, "TrustedSupportSession", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any of these three signal types marks financial activity even when the browser category is
    /// not financial.
    /// </summary>
    private static bool IsFinancialSignal(RiskSignal signal) =>
        signal.Type is SignalType.FinancialWebsiteObserved or SignalType.BankingEntityObserved or SignalType.LoginPageObserved;
}
