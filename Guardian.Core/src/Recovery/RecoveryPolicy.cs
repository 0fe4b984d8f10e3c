/*
 * Maps recovery mode strings and incident states to decisions that several callers share: which
 * unlock modes are valid, which ones the protected user may start, what to show during an open
 * incident, and when the emergency overlay must stay pinned. Every mode check compares strings
 * while ignoring case, so "Guardian_PIN" matches "guardian_pin". TemporaryUnlockResult packages
 * each outcome of an unlock attempt, and only its grant result carries Ok = true.
 */
using Guardian.Core.Models;
using Guardian.Core.Recovery;

namespace Guardian.Core.Recovery;

/// <summary>
/// Centralized recovery rules so shell, logging, and escalation agree on semantics.
/// </summary>
public static class RecoveryPolicy
{
    /// <summary>
    /// Mode strings as passed in by shell and API callers; the predicates below compare against
    /// them with OrdinalIgnoreCase.
    /// </summary>
    public const string ModeDelayedTemporaryRelease = "delayed_temporary_release";
    public const string ModeGuardianPin = "guardian_pin";
    /// <summary>
    /// Neither IsGuardianOwnedSecret nor AllowsProtectedUserInitiation matches this mode, so
    /// IsSupportedUnlockMode returns false for it.
    /// </summary>
    public const string ModeTrustedHelperAuth = "trusted_helper_auth";

    /// <summary>Guardian PIN only.</summary>
    public static bool IsGuardianOwnedSecret(string? mode) =>
        string.Equals(mode, ModeGuardianPin, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Declared after IsGuardianOwnedSecret, which does not match it; it counts only as a mode the
    /// protected user may start.
    /// </summary>
    public const string ModeRemoteGuardianApproval = "remote_guardian_approval";

    /// <summary>
    /// True for delayed release, remote approval and the literal "call_guardian". A null or unknown
    /// mode matches none of them and yields false.
    /// </summary>
    public static bool AllowsProtectedUserInitiation(string? mode) =>
        string.Equals(mode, ModeDelayedTemporaryRelease, StringComparison.OrdinalIgnoreCase)
        || string.Equals(mode, ModeRemoteGuardianApproval, StringComparison.OrdinalIgnoreCase)
        || string.Equals(mode, "call_guardian", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// What the protected user should see while an incident is actively open.
    /// </summary>
    public static ProtectionDisplayState DisplayDuringOpenIncident(IncidentStatus status) => status switch
    {
        IncidentStatus.InterventionFailed => ProtectionDisplayState.InterventionFailed,
        IncidentStatus.InterventionPartial => ProtectionDisplayState.InterventionFailed,
        IncidentStatus.InterventionSucceeded => ProtectionDisplayState.Protected,
        IncidentStatus.AwaitingRecovery => ProtectionDisplayState.InterventionInProgress,
        IncidentStatus.Escalated => ProtectionDisplayState.InterventionFailed,
        IncidentStatus.TemporaryReleaseGranted => ProtectionDisplayState.AttentionNeeded,
        IncidentStatus.Resolved => ProtectionDisplayState.Protected,
        _ => ProtectionDisplayState.AttentionNeeded,
    };

    /// <summary>
    /// Whether the overlay must stay pinned on at least one display (not droppable to AttentionNeeded).
    /// </summary>
    public static bool RequiresStickyEmergencyWarning(IncidentStatus status, RiskLevel risk) =>
        risk >= RiskLevel.High
            && status is IncidentStatus.Open
                or IncidentStatus.InterventionFailed
                or IncidentStatus.AwaitingRecovery
                or IncidentStatus.Escalated
                or IncidentStatus.InterventionPartial;

    /// <summary>
    /// Validate a shell/API unlock mode string.
    /// </summary>
    public static bool IsSupportedUnlockMode(string? mode) =>
        IsGuardianOwnedSecret(mode) || AllowsProtectedUserInitiation(mode);

    /// <summary>Delay before initiating delayed temporary release.</summary>
    public static readonly TimeSpan TemporaryReleaseDelay = TimeSpan.FromMinutes(5);
}

/// <summary>
/// Result of attempting temporary unlock via the engine.
/// </summary>
public sealed record TemporaryUnlockResult(
    bool Ok,
    string Status,
    DateTimeOffset? UnlockAvailableAt = null,
    string? Message = null)
{
    /// <summary>
    /// Values stored in Status. Of the factories below, only Granted pairs its status with Ok =
    /// true.
    /// </summary>
    public const string StatusGranted = "granted";
    public const string StatusPendingDelay = "pending_delay";
    public const string StatusRejected = "rejected";
    public const string StatusNoIncident = "no_incident";
    public const string StatusUnsupportedMode = "unsupported_mode";

    /// <summary>
    /// A null message falls back to the default grant text.
    /// </summary>
    public static TemporaryUnlockResult Granted(string? message = null)
        => new(true, StatusGranted, null, message ?? "Temporary release granted");

    /// <summary>
    /// Stores availableAt as UnlockAvailableAt so callers know when the delay ends. Ok stays false
    /// because nothing has been released yet.
    /// </summary>
    public static TemporaryUnlockResult PendingDelay(DateTimeOffset availableAt, string? message = null)
        => new(false, StatusPendingDelay, availableAt, message ?? "Delayed unlock in progress");

    /// <summary>
    /// Carries no timestamp and uses fixed text, so callers tell it apart by Status, not by
    /// Message.
    /// </summary>
    public static TemporaryUnlockResult NoIncident()
        => new(false, StatusNoIncident, null, "No active incident for unlock");

    public static TemporaryUnlockResult Rejected(string message)
        => new(false, StatusRejected, null, message);

    /// <summary>
    /// Echoes the rejected mode into Message; for example, "abc" becomes "Unsupported unlock mode:
    /// abc".
    /// </summary>
    public static TemporaryUnlockResult UnsupportedMode(string mode)
        => new(false, StatusUnsupportedMode, null, $"Unsupported unlock mode: {mode}");
}
