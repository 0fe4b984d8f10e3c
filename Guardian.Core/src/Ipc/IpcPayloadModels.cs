/*
 * Immutable positional records carrying risk alerts, temporary-unlock requests and replies,
 * trusted-helper lists and guardian contact details between processes.
 */
namespace Guardian.Core.Ipc;

/// <summary>
/// The last five parameters default to null, so a sender may omit them.
/// </summary>
public sealed record RiskAlertPayload(
    Guid IncidentId,
    string RiskLevel,
    string ReasonCode,
    string HumanSummary,
    string? RemoteToolId,
    string? GuardianContactDisplayName,
    string? GuardianContactPhone,
    bool InterventionSucceeded,
    string IncidentStatus,
    string? LastInterventionOutcome = null,
    string? ApprovalMode = null,
    string? ClientAddress = null,
    DateTimeOffset? ApprovalDeadline = null,
    string? RequestId = null);

public sealed record RequestTemporaryUnlockPayload(
    Guid IncidentId,
    string Mode);

public sealed record TemporaryUnlockAckPayload(
    bool Ok,
    string Status,
    DateTimeOffset? UnlockAvailableAt = null,
    string? Message = null);

public sealed record TrustedHelperListItem(
    string HelperId,
    string DisplayName,
    string RemoteToolId,
    string TrustId,
    bool Enabled);

/// <summary>
/// Record equality compares Items by reference, not element by element.
/// </summary>
public sealed record TrustedHelpersListPayload(
    DateTimeOffset GeneratedAt,
    IReadOnlyList<TrustedHelperListItem> Items);

public sealed record SetGuardianPayload(
    string DisplayName,
    string Phone);
