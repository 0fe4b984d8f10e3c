using System.Diagnostics.CodeAnalysis;

namespace Guardian.Core.Risk;

/// <summary>
/// Machine-readable reason codes. Strings are deterministic, suitable for audit,
/// and must not be used as user-visible copy.
/// </summary>
[SuppressMessage("Design", "CA1515:Consider making public types internal", Justification = "Public API contract in Guardian.Core.")]
public static class ReasonCodes
{
    /// <summary>
    /// Audit records hold these exact strings, and the set mixes lowercase and upper-case
    /// spellings. Compare ordinally and never change a value, or older records stop matching.
    /// </summary>
    public const string Clear = "clear";
    public const string RemoteToolIdle = "remote_tool_idle";
    /// <summary>
    /// The string leaves out "session" from the member name; anything that logs or matches uses the
    /// value, not the name.
    /// </summary>
    public const string FinancialWithoutRemoteSession = "financial_without_remote";
    public const string RemoteSessionUnknownHelper = "remote_session_unknown_helper";

    /// <summary>Session present with an unrecognized/unverified address.</summary>
    public const string RemoteFinancialUnknownHelper = "REMOTE_FINANCIAL_UNKNOWN_HELPER";

    /// <summary>Session present with address already known or verified.</summary>
    public const string RemoteFinancialDuringApprovedSession = "REMOTE_FINANCIAL_DURING_APPROVED_SESSION";

    public const string ConnectionApprovalPending = "CONNECTION_APPROVAL_PENDING";
    public const string ConnectionApprovalExpired = "CONNECTION_APPROVAL_EXPIRED";
    public const string ConnectionAddressBlocked = "CONNECTION_ADDRESS_BLOCKED";
    public const string ProtectionPaused = "PROTECTION_PAUSED";

    /// <summary>A new payload was executed during a remote session.</summary>
    public const string RemoteNewPayloadExecution = "REMOTE_NEW_PAYLOAD_EXECUTION";

    /// <summary>An elevated install happened during a remote session.</summary>
    public const string RemoteElevatedInstall = "REMOTE_ELEVATED_INSTALL";

    /// <summary>A durable autostart/persistence entry was created within the remote-session window.</summary>
    public const string RemotePersistenceCreated = "REMOTE_PERSISTENCE_CREATED";

    /// <summary>The payload-drop → elevated-install → persistence chain linked together.</summary>
    public const string RemotePayloadChain = "REMOTE_PAYLOAD_CHAIN";

    /// <summary>
    /// These are lowercase like the first codes, unlike the remote-session codes; keep the existing
    /// spelling when adding siblings.
    /// </summary>
    public const string InterventionFailed = "intervention_failed";
    public const string InterventionPartial = "intervention_partial";

    /// <summary>Fullscreen tech-support / scareware page signal.</summary>
    public const string ScarewareFullscreen = "SCAREWARE_FULLSCREEN";

    /// <summary>Scareware page while a remote session is already present.</summary>
    public const string ScarewareDuringRemoteSession = "SCAREWARE_DURING_REMOTE_SESSION";

    /// <summary>Known-bad domain page while a remote-session controller is present.</summary>
    public const string BlockedSiteDuringRemoteSession = "BLOCKED_SITE_DURING_REMOTE_SESSION";
}
