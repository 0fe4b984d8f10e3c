/*
 * Defines an immutable record holding a device status snapshot: protection and risk text, the
 * active incident, per-area health flags, connection counts, lease, version and terms notice
 * details.
 */
namespace Guardian.Core.Ipc;

/// <summary>
/// Only the first six parameters are required; omitted ones default to healthy flags, zero counts
/// and nulls. Record equality compares HeldSessionIncidentIds by list reference, not contents.
/// </summary>
public sealed record StatusSnapshotPayload(
    string DeviceId,
    string ProtectionDisplay,
    string CurrentRisk,
    string StatusMessage,
    Guid? ActiveIncidentId,
    DateTimeOffset UpdatedAt,
    string? ActiveIncidentStatus = null,
    string? LastInterventionOutcome = null,
    bool RemoteProtectionHealthy = true,
    bool ProcessProtectionHealthy = true,
    bool BrowserProtectionConnected = true,
    bool FinancialProtectionHealthy = true,
    int ListeningConnections = 0,
    int EstablishedConnections = 0,
    string? LeaseMessage = null,
    DateTimeOffset? ProtectedUntil = null,
    string? AppVersion = null,
    int? IntelligenceBundleVersion = null,
    string? IntelligenceGeneratedAt = null,
    bool? ProtectionEnabled = null,
    IReadOnlyList<Guid>? HeldSessionIncidentIds = null,
    string? TermsNotice = null,
    string? TermsNoticeUrl = null,
    string? TermsNoticeVersion = null);
